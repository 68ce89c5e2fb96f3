/*
 * Rebuilds the rankless main menu into category-grouped, scrollable lists and moves a few menu
 * buttons that other plugins add. Start caches the level thumbnails. LateUpdate then polls each
 * frame for the difficulty screen, the chapter screen, the save slots and those buttons. The
 * _updated flags make each rebuild start only once. JsonReader decides which category each button
 * belongs to. Each rebuild copies existing scene objects as templates, reorders children by
 * category and wraps them in a scroll view made by DefineScrollingArea. RedoLayers runs only after
 * the chapter rebuild has finished, because it reads the chapter buttons grouped by that step.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using HarmonyLib;
using TMPro;
using UltrakillLayerConfigurator.Data;
using UltrakillLayerConfigurator.Data.Layers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace UltrakillLayerConfigurator.Scripts;

/// <summary>
/// The high execution order makes this component's LateUpdate run after most other scripts in the
/// same frame, so the menu objects it looks for already exist.
/// </summary>
[DefaultExecutionOrder(5000)]
public class CustomMainMenuManager : MonoBehaviour
{
    /// <summary>
    /// Set by Create. A destroyed instance compares false under Unity's overloaded bool, so Create
    /// treats it the same as null.
    /// </summary>
    public static CustomMainMenuManager Instance { get; private set; }
    
    /// <summary>
    /// Both types are looked up by name once, when the class is first used. They stay null if no
    /// loaded assembly defines them, and the reflection code further down checks for that.
    /// </summary>
    private static readonly System.Type PluginType = AccessTools.TypeByName("BillionNemesis.NemesisThorn");
    private static readonly System.Type ConfigurableType = AccessTools.TypeByName("ThornClient.Core.Configurable");
    
    /// <summary>
    /// Root "/Canvas" object, assigned in Start. LateUpdate does nothing while it is null, so no
    /// rebuild runs before Start has finished.
    /// </summary>
    private GameObject canvas;
    private GameObject saves;
    private GameObject gameController;

    private GameObject mainMenu;
    
    private GameObject difficultySelection;
    private GameObject chapterSelection;
    
    private GameObject chapters;
    
    private ScrollRect _difficultyRect;

    /// <summary>
    /// One-shot guards, one per rebuild. Each flag is set as soon as its rebuild is started, not
    /// when it completes, so a rebuild that fails partway is not retried.
    /// </summary>
    private bool _updatedDifficulties = false;
    private bool _updatedChapters = false;
    private bool _updatedSaves = false;
    private bool _updatedLayers = false;
    private bool _updatedUltraskins = false;
    private bool _updatedStrayMode = false;

    /// <summary>
    /// Last seen active state of the difficulty screen. TryRedoDifficulties compares it each frame
    /// so it can tell when the screen opens or closes.
    /// </summary>
    private bool _openedDifficulties = false;
    private bool _openedChapters = false;
    private bool _openedSaves = false;

    /// <summary>
    /// Level thumbnails keyed by level number. Levels 100 and 666 are offset by their position in
    /// the layer, so each of their panels gets its own key. The dictionary is static, so entries
    /// survive scene reloads, and TryAdd keeps the first sprite stored for a key.
    /// </summary>
    private static readonly Dictionary<int, Sprite> PanelIconCache = new();
    /// <summary>
    /// Level number to display name, filled by RedoLayers for every mission with a non-empty name.
    /// </summary>
    public static readonly Dictionary<int, string> NameCache = new();

    /// <summary>
    /// Colour tables keyed by the UI component they style, filled in RedoLayers from the chapter
    /// definitions. Dictionary.Add throws if the same component is added twice.
    /// </summary>
    public static readonly Dictionary<ChapterSelectButton, Color> ChapterPRankColorCache = new();
    public static readonly Dictionary<LayerSelect, Color> LayerPRankColorCache = new();
    public static readonly Dictionary<LevelSelectPanel, Color> LevelPRankColorCache = new();
    
    public static readonly Dictionary<ChapterSelectButton, Color> ChapterBaseColorCache = new();
    public static readonly Dictionary<LayerSelect, Color> LayerBaseColorCache = new();
    public static readonly Dictionary<LevelSelectPanel, Color> LevelBaseColorCache = new();
    
    /// <summary>
    /// Does nothing outside the rankless scene. Otherwise it creates a new host object when there
    /// is no live Instance or when no CustomMainMenuManager exists in the scene.
    /// </summary>
    public static void Create()
    {
        if (!SceneHelper.IsSceneRankless)
            return;
        
        if (!Instance || FindObjectsOfType<CustomMainMenuManager>().Length == 0)
        {
            GameObject gm = new GameObject("CustomMainMenuManager");
            Instance = gm.AddComponent<CustomMainMenuManager>();
        }
    }
    
    /// <summary>
    /// Contains no await, so the whole body runs synchronously during Unity's Start call.
    /// </summary>
    private async void Start()
    {

        // Inactive panels are included so that levels whose panels are hidden still get a cached
        // icon.
        foreach (LevelSelectPanel panel in FindObjectsByType<LevelSelectPanel>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID))
        {
            int level = panel.levelNumber;
            // Example: a panel with levelNumber 666 and levelNumberInLayer 3 is stored under 668,
            // while a normal level 5 stays at 5. RedoLayers computes the same key when it looks
            // icons up.
            if (level is 100 or 666)
            {
                level += panel.levelNumberInLayer - 1;
            }

            // Assumes every LevelSelectPanel has a child named "Image" that carries an Image
            // component.
            PanelIconCache.TryAdd(level, panel.transform.Find("Image").GetComponent<Image>().sprite);
        }
        
        canvas = GameObject.Find("/Canvas");
        saves = canvas.transform.Find("OptionsMenu").Find("Save Slots").gameObject;
        gameController = GameObject.Find("GameController");
        // TryRedoChapters re-sorts whenever ChapterNumber differs from the number of chapter
        // buttons. Starting both counters at 999 makes that comparison differ from any smaller
        // button count.
        JsonReader.ChapterNumber = 999;
        JsonReader.SavesNumber = 999;
    }

    void LateUpdate()
    {
        // The call order matters only for which rebuild is started first in a frame.
        // TryRedoChapters and RedoSaves are asynchronous and are not awaited, so their work
        // continues in later frames.
        if (canvas != null)
        {
            TryRedoDifficulties();
            TryRedoChapters();
            RedoSaves();
            TryRedoMainMenu();
        }
    }

    private void TryRedoMainMenu()
    {
        // The button is moved only when both required plugins are reported installed. The flag is
        // set right after the coroutine starts, so later frames do not start a second mover.
        if (!_updatedStrayMode && LayerPlugin.IsStrayModeInstalled && LayerPlugin.IsUltraStatsInstalled)
        {
            StartCoroutine(RedoStrayMode());
            _updatedStrayMode = true;
        }

        if (!_updatedUltraskins && LayerPlugin.IsUltraskinsInstalled)
        {
            StartCoroutine(RedoUltraSkins());
            _updatedUltraskins = true;
        }
    }
    
    /// <summary>
    /// Turns the polling task into a coroutine step by yielding until the task completes, then
    /// reads Result, which cannot block at that point.
    /// </summary>
    private IEnumerator RedoStrayMode()
    {
        Stopwatch sw = Stopwatch.StartNew();
        LayerPlugin.Log.Log("Starting to move Straymode Button");
        Task<Transform> findTask = FindStraymodeButton();
        if (!findTask.IsCompleted)
        {
            yield return new WaitUntil(() => findTask.IsCompleted);
        }

        Transform result = findTask.Result;
        RectTransform rect = result.GetComponent<RectTransform>();
        // The same amount is added to the bottom and top edges, so the button moves up by that
        // much and keeps its height.
        float offset = 172.9219f;
        rect.offsetMin = new Vector2(rect.offsetMin.x, rect.offsetMin.y + offset);
        rect.offsetMax = new Vector2(rect.offsetMax.x, rect.offsetMax.y + offset);
        sw.Stop();
        LayerPlugin.Log.Log($"Moved Straymode Button after {sw.ElapsedMilliseconds} ms");
    }

    /// <summary>
    /// Polls every 5 ms, first for the root object and then for its "STRAYMODE Collapsed" child.
    /// There is no limit on attempts, so the task completes only once both exist.
    /// </summary>
    private async Task<Transform> FindStraymodeButton()
    {
        GameObject search;
        do
        {
            search = GameObject.Find("Straymode Site Links(Clone)");
            if (search == null)
            {
                await Task.Delay(5);
            }
        } while (search == null);
        
        Transform search2;
        do
        {
            search2 = search.transform.Find("STRAYMODE Collapsed");
            if (search2 == null)
            {
                await Task.Delay(5);
            }
        } while (search2 == null);
        
        return search2;
    }
    
    /// <summary>
    /// Same task-to-coroutine pattern as RedoStrayMode. The button is then given a fixed 70 by 70
    /// square anchored at its top-left corner.
    /// </summary>
    private IEnumerator RedoUltraSkins()
    {
        Stopwatch sw = Stopwatch.StartNew();
        Task<Transform> findTask = FindULTRASKINSButton();
        if (!findTask.IsCompleted)
        {
            yield return new WaitUntil(() => findTask.IsCompleted);
        }

        Transform search = findTask.Result;

        search.localScale = Vector3.one;
        RectTransform rect = search.GetComponent<RectTransform>();
        // Shifts the button right when the quick-access plugin is present. With it, the left and
        // right edges become 452 and 522; without it, 376 and 446.
        float offset = LayerPlugin.IsTitleScreenQuickAccessInstalled ? 76 : 0;
        rect.offsetMin = new Vector2(offset + 376, -315);
        rect.offsetMax = new Vector2(offset + 446, -245);
        rect.pivot = new Vector2(0, 1);
        // A HudOpenEffect is reused if one exists, otherwise added, and both of its speed values
        // are set to the same value.
        var effect = search.GetOrAddComponent<HudOpenEffect>();
        effect.originalSpeed = 30;
        effect.speed = 30;

        // The first child is the icon. It becomes a 45 by 45 box anchored at the top-left corner
        // and is then scaled by 1.5, which gives 67.5 units on screen.
        var imageRect = search.GetChild(0).GetComponent<RectTransform>();
        imageRect.transform.localScale = new Vector3(1.5f, 1.5f, 1);
        imageRect.offsetMin = new Vector2(-22.5f, -22.5f);
        imageRect.offsetMax = new Vector2(22.5f, 22.5f);
        imageRect.anchorMin = new Vector2(0, 1);
        imageRect.anchorMax = new Vector2(0, 1);
        
        sw.Stop();
        LayerPlugin.Log.Log($"Moved ULTRASKINS Button in {sw.ElapsedMilliseconds} ms");
    }

    /// <summary>
    /// Polls every 5 ms until the cloned button exists. There is no timeout.
    /// </summary>
    private async Task<Transform> FindULTRASKINSButton()
    {
        GameObject search;
        do
        {
            search = GameObject.Find("ultraskinsmenubutton(Clone)");
            if (search == null)
            {
                await Task.Delay(5);
            }
        } while (search == null);

        return search.transform;
    }

    private async void RedoLayers()
    {
        if (!_updatedLayers)
        {
            if (chapterSelection)
            {
                Transform parent = chapterSelection.transform.parent;
                Transform ChapterBaseTransform = parent.Find("Level Select (Act I)");
                if (ChapterBaseTransform)
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    GameObject ChapterTemplate = Instantiate(ChapterBaseTransform.gameObject, parent);
                    ChapterTemplate.name = "Chapter";
                    ScrollRect scroll = ChapterTemplate.GetComponentInChildren<ScrollRect>();
                    GameObject layerTemplate = Instantiate(scroll.content.transform.Find("Layer 1 Limbo").gameObject, scroll.content.transform);
                    layerTemplate.name = "Layer";
                    // Unity's Destroy is deferred to the end of the frame, so deleting children
                    // while iterating the transform does not skip any. The template is compared by
                    // reference so it survives.
                    foreach (Transform child in scroll.content.transform)
                    {
                        if (child.gameObject != layerTemplate)
                            Destroy(child.gameObject);
                    }
                    
                    GameObject levelRow = layerTemplate.transform.Find("Level Row").gameObject;
                    GameObject levelTemplate = Instantiate(levelRow.transform.GetChild(0).gameObject, levelRow.transform);
                    levelTemplate.name = "Level";
                    foreach (Transform child in levelRow.transform)
                    {
                        if (child.gameObject != levelTemplate)
                            Destroy(child.gameObject);
                    }

                    // The flag is set before the first await, so any later call that arrives
                    // during the await returns immediately.
                    _updatedLayers = true;
                    await JsonReader.PopulateCategories();
                    foreach (string category in JsonReader.ChapterCategoriesWithButtons.Keys)
                    {
                        for (var i = 0; i < JsonReader.ChapterCategoriesWithButtons[category].Count; i++)
                        {
                            var b = JsonReader.ChapterCategoriesWithButtons[category][i];
                            var chapSelect = b.GetComponent<ChapterSelectButton>();
                            if (!chapSelect)
                            {
                                continue;
                            }
                            
                            // A button is matched to its definition through its first child's
                            // label, lower-cased. Buttons with no matching definition are left as
                            // they are and get no page.
                            string buttonName = b.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text.ToLower();
                            if (JsonReader.ChapterDefinitions.ContainsKey(buttonName))
                            {
                                ChapterEntry entry = JsonReader.ChapterDefinitions[buttonName];
                                ChapterBaseColorCache.Add(chapSelect, ChapterDatabase.ToColor(entry.DefaultColor));
                                ChapterPRankColorCache.Add(chapSelect, ChapterDatabase.ToColor(entry.PrankColor));

                                GameObject chapterBase = Instantiate(ChapterBaseTransform.gameObject, parent);
                                chapterBase.name = entry.Name;
                                var levelSelectAct = chapterBase.GetComponent<LevelSelectAct>();
                                
                                // Assigning a new event removes every earlier listener, including
                                // those serialized in the scene, so the button only opens the
                                // generated page.
                                var button = chapSelect.GetComponent<Button>();
                                button.onClick = new Button.ButtonClickedEvent();
                                button.onClick.AddListener(() =>
                                {
                                    // Clearing the selection first stops the hidden chapter button
                                    // from staying selected while the new page is shown.
                                    EventSystem.current.SetSelectedGameObject(null);
                                    chapterSelection.SetActive(false);
                                    chapterBase.SetActive(true);
                                });

                                // Copies the unlock rules from the definition into the existing
                                // MenuActSelect component, which controls when the chapter is
                                // shown or disabled.
                                var menuActSelect = chapSelect.GetComponent<MenuActSelect>();
                                menuActSelect.nameWhenDisabled = entry.DisabledName;
                                menuActSelect.requiredLevels = entry.RequiredLevels;
                                menuActSelect.hideWhenOff = entry.HideWhenOff;
                                menuActSelect.primeLevels = entry.PrimeLevels;
                                menuActSelect.forceOff = entry.ForceOff;
                                
                                ScrollRect scrollRect = chapterBase.GetComponentInChildren<ScrollRect>();
                                foreach (Transform child in scrollRect.content.transform)
                                {
                                    Destroy(child.gameObject);
                                }
                                
                                List<LayerSelect> layers = new List<LayerSelect>();
                                foreach (LayerEntry layer in entry.Layers)
                                {
                                    GameObject layerObject = Instantiate(layerTemplate, scrollRect.content.transform);
                                    layerObject.name = layer.Name;
                                    LayerSelect l = layerObject.GetComponent<LayerSelect>();
                                    LayerBaseColorCache.Add(l, ChapterDatabase.ToColor(layer.DefaultColor));
                                    LayerPRankColorCache.Add(l, ChapterDatabase.ToColor(layer.PrankColor));
                                    layers.Add(l);
                                    l.layerNumber = layer.LayerNumber;
                                    l.levelAmount = layer.Missions.Count;
                                    LayerPlugin.Log.LogDebug(l.levelAmount + " levels in layer " + l.layerNumber);
                                    
                                    // A secret mission LevelNumber of -1 means the layer has none.
                                    // In that case the panel's missionNumber keeps its template
                                    // value, but the click handler is still replaced.
                                    l.noSecretMission = layer.SecretMission.LevelNumber == -1;
                                    if (!l.noSecretMission)
                                    {
                                        l.secretMissionPanel.missionNumber = layer.SecretMission.LevelNumber;
                                    }
                                    var secretLevelButton = l.secretMissionPanel.GetComponent<Button>();
                                    secretLevelButton.onClick = new Button.ButtonClickedEvent();
                                    // The foreach variable layer is a fresh variable on each pass,
                                    // so every handler loads its own layer's secret level by name,
                                    // for example "Level 7" when LeaderboardLevel is 7.
                                    secretLevelButton.onClick.AddListener(() =>
                                    {
                                        gameController.GetComponent<OptionsManager>().ChangeLevelAbrupt("Level " + layer.SecretMission.LeaderboardLevel);
                                    });

                                    // Child 0 of a layer object is its header, and child 1 is the
                                    // row that holds the level panels.
                                    var Header = layerObject.transform.GetChild(0).gameObject;
                                    Header.GetComponentInChildren<TextMeshProUGUI>().text = layer.Name;
                                    
                                    var levels = layerObject.transform.GetChild(1).gameObject;
                                    foreach (Transform child in levels.transform)
                                    {
                                        Destroy(child.gameObject);
                                    }
                                    
                                    foreach (MissionEntry mission in layer.Missions)
                                    {
                                        GameObject levelObject = Instantiate(levelTemplate, levels.transform);
                                        Button levelButton = levelObject.GetComponent<Button>();
                                        levelButton.onClick = new Button.ButtonClickedEvent();
                                        levelButton.onClick.AddListener(() =>
                                        {
                                            gameController.GetComponent<OptionsManager>().ChangeLevelAbrupt("Level "+ mission.LeaderboardLevel);
                                        });
                                        levelObject.name = mission.Name;
                                        LevelSelectPanel level = levelObject.GetComponent<LevelSelectPanel>();
                                        LevelBaseColorCache.Add(level, ChapterDatabase.ToColor(mission.DefaultColor));
                                        LevelPRankColorCache.Add(level, ChapterDatabase.ToColor(mission.PrankColor));
                                        // IndexOf returns the first equal entry, so for distinct
                                        // missions this gives 1, 2, 3 in list order.
                                        level.levelNumberInLayer = layer.Missions.IndexOf(mission) + 1;
                                        level.levelNumber = mission.LevelNumber;
                                        if (mission.Name != "")
                                        {
                                            level.transform.Find("Name").GetComponent<TextMeshProUGUI>().text = mission.Name;
                                            NameCache[level.levelNumber] = mission.Name;
                                        }
                                        // A custom thumbnail path is resolved against the folder
                                        // of this assembly. If that file does not exist, the panel
                                        // keeps the template's sprite, and the cached icon is not
                                        // used either.
                                        if (!string.IsNullOrWhiteSpace(mission.UnlockedThumbnailPath))
                                        {
                                            string thumbnailPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), mission.UnlockedThumbnailPath);
                                            if (File.Exists(thumbnailPath))
                                            {
                                                // The 2 by 2 size is a placeholder. LoadImage
                                                // resizes the texture to the decoded image, and the
                                                // sprite then covers the whole texture with a
                                                // centred pivot.
                                                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                                                texture.LoadImage(File.ReadAllBytes(thumbnailPath));
                                                level.transform.Find("Image").GetComponent<Image>().sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                                            }
                                        }
                                        else
                                        {
                                            int iconLevel = mission.LevelNumber;
                                            // Uses the same key as Start. For levels 100 and 666
                                            // the challenge icon is hidden and cleared. The rank
                                            // badge is moved to a 60 by 60 box centred
                                            // horizontally, 10 to 70 units above the panel's
                                            // bottom edge.
                                            if (iconLevel is 100 or 666)
                                            {
                                                iconLevel += level.levelNumberInLayer - 1;
                                                level.challengeIcon.gameObject.SetActive(false);
                                                level.challengeIcon = null;
                                                var rank = level.transform.Find("Stats").Find("Rank").GetComponent<RectTransform>();
                                                rank.anchorMin = new Vector2(0.5f, 0);
                                                rank.anchorMax = new Vector2(0.5f, 0);
                                                rank.pivot = new Vector2(0.5f, 0.5f);
                                                rank.offsetMin = new Vector2(-30, 10);
                                                rank.offsetMax = new Vector2(30, 70);
                                            }
                                            
                                            // If no icon was cached under the key,
                                            // GetValueOrDefault returns null and the panel gets no
                                            // sprite.
                                            level.transform.Find("Image").GetComponent<Image>().sprite = PanelIconCache.GetValueOrDefault(iconLevel);
                                        }
                                        
                                        level.leaderboardPanel.GetComponent<LevelSelectLeaderboard>().layerLevelNumber = mission.LeaderboardLevel;
                                    }
                                }
                                // The chapter button gets its generated layers so that CheckScore
                                // can evaluate progress across them right away.
                                chapSelect.layersInChapter = layers.ToArray();
                                chapSelect.CheckScore();
                            }
                        }   
                    }   
                    
                    sw.Stop();
                    LayerPlugin.Log.Log($"Loaded Layers in {sw.ElapsedMilliseconds} ms");
                }
            }   
        }
    }

    /// <summary>
    /// Called every frame without being awaited, so each call waits 10 ms before acting. The first
    /// time, it finds "Chapter Select" and starts the one-time rebuild. After that, it starts a
    /// re-sort whenever the chapter button count differs from JsonReader.ChapterNumber.
    /// </summary>
    private async Task TryRedoChapters()
    {
        await Task.Delay(10);
        if (!_updatedChapters)
        {
            var search = canvas.transform.Find("Chapter Select");
            if (search == null)
                return;
            
            chapterSelection = search.gameObject;
            if (chapterSelection)
            {
                _updatedChapters = true;
                StartCoroutine(RedoChaptersCoroutine());
            }
        }
        else
        {
            if (chapterSelection)
            {
                if (chapters)
                {
                    // Inactive buttons are counted too, so the count does not change just because
                    // chapters are shown or hidden.
                    var allChapters = chapters.GetComponentsInChildren<Button>(true);
                    List<Button> allButtons = new List<Button>(allChapters);

                    if (JsonReader.ChapterNumber != allButtons.Count && allButtons.Count != 0)
                    {
                        StartCoroutine(SortChaptersCoroutine(allButtons));
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Lets JsonReader regroup the buttons first, then reorders the hierarchy to match, waiting for
    /// each task in turn.
    /// </summary>
    private IEnumerator SortChaptersCoroutine(List<Button> allButtons)
    {
        LayerPlugin.Log.LogDebug($"{JsonReader.ChapterNumber} != {allButtons.Count}");
        var t1 = JsonReader.SortAllChapters(allButtons);
        if (!t1.IsCompleted)
        {
            yield return new WaitUntil(() => t1.IsCompleted);
        }
        var t2 = SortChapters(chapters);
        if (!t2.IsCompleted)
        {
            yield return new WaitUntil(() => t2.IsCompleted);
        }
    }
    
    /// <summary>
    /// Main chapter rebuild. It collects the chapter buttons and adds extra copies when the Nemesis
    /// plugin is present. It then has JsonReader group the buttons, creates a header per category,
    /// orders everything and wraps the list in a scroll view. RedoLayers starts last.
    /// </summary>
    private IEnumerator RedoChaptersCoroutine()
    {
        Stopwatch sw = Stopwatch.StartNew();
        chapters = chapterSelection.transform.Find("Chapters").gameObject;
        var allChapters = chapters.GetComponentsInChildren<Button>(true);
        List<Button> allButtons = new List<Button>(allChapters);
        // _updatedChapters is already true at this point, so an empty button list ends the rebuild
        // for good.
        if (allButtons.Count == 0)
            yield break;
        
        // "Primary" is kept as the template for category headers and removed after cloning.
        // "Secondary" is not needed and is removed right away.
        GameObject parentTemplate = chapters.transform.Find("Primary").gameObject;
        GameObject otherTemplate = chapters.transform.Find("Secondary").gameObject;
        Destroy(otherTemplate);

        if (LayerPlugin.IsBillionNemesisInstalled)
        {
            GameObject main = chapterSelection.transform.Find("Title (2)").gameObject;
            string txt = main.GetComponent<TextMeshProUGUI>().text;
            txt = txt.Replace("\n<color=#ff00af>(NEMESIS)</color>", "");
            main.GetComponent<TextMeshProUGUI>().text = txt;
            GameObject prelude = chapters.transform.Find("Prelude").gameObject;
            GameObject act1 = chapters.transform.Find("Act I").gameObject;
            GameObject act2 = chapters.transform.Find("Act II").gameObject;
            GameObject act3 = chapters.transform.Find("Act III").gameObject;
            
            var nem = AccessTools.TypeByName("BillionNemesis.ChangedInfo");
            if (nem != null)
            {
                var field = AccessTools.Field(nem, "ChangedLayers");
                var val = field?.GetValue(null);
                if (val is IEnumerable<string> packs)
                {
                    if (packs.ToArray().Length > 0)
                    {
                        // The copies start under chapterSelection. SortChapters later moves any
                        // copy that JsonReader placed in a category under the chapter list.
                        GameObject actPrelude = Instantiate(prelude, chapterSelection.transform);
                        actPrelude.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text = "<color=#ff00af>[NEMESIS]</color> PRELUDE";
                        allButtons.Add(actPrelude.GetComponent<Button>());
                    }
                    if (packs.ToArray().Length > 1)
                    {
                        GameObject actOne = Instantiate(act1, chapterSelection.transform);
                        actOne.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text = "<color=#ff00af>[NEMESIS]</color> ACT I";
                        allButtons.Add(actOne.GetComponent<Button>());
                    }
                    if (packs.ToArray().Length > 4)
                    {
                        GameObject actTwo = Instantiate(act2, chapterSelection.transform);
                        actTwo.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text = "<color=#ff00af>[NEMESIS]</color> ACT II";
                        allButtons.Add(actTwo.GetComponent<Button>());
                    }
                    if (packs.ToArray().Length > 7)
                    {
                        GameObject actThree = Instantiate(act3, chapterSelection.transform);
                        actThree.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text = "<color=#ff00af>[NEMESIS]</color> ACT III";
                        allButtons.Add(actThree.GetComponent<Button>());
                    }
                }
            }
        }
        
        LayerPlugin.Log.LogDebug("LOAD ALL CHAPTERS");
        var loadChaptersTask = JsonReader.LoadAllChapters(allButtons);
        if (!loadChaptersTask.IsCompleted)
        {
            yield return new WaitUntil(() => loadChaptersTask.IsCompleted);
        }
        
        LayerPlugin.Log.LogDebug($"CREATE TITLES [{JsonReader.ChapterCategoriesWithButtons.Keys.Count}]");
        // Each header's ChapterTitle is linked to the one created before it, so the headers form a
        // chain in category order.
        ChapterTitle prev = null;
        foreach (string category in JsonReader.ChapterCategoriesWithButtons.Keys)
        {
            GameObject parent = Instantiate(parentTemplate, chapters.transform);
            parent.transform.localScale = Vector3.one;
            parent.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text = category;
            var ct = parent.AddComponent<ChapterTitle>();
            ct.buttons = JsonReader.ChapterCategoriesWithButtons[category];
            if (prev)
            {
                ct.previous = prev;
            }
            prev = ct;
        }
        Destroy(parentTemplate);

        // Sorting happens before the scroll view is created. The fixed 54-unit element height is
        // then applied to the children in their final order.
        var sortTask = SortChapters(chapters);
        if (!sortTask.IsCompleted)
        {
            yield return new WaitUntil(() => sortTask.IsCompleted);
        }
        // This overload moves the existing chapter list into the new viewport as its content,
        // instead of using a new empty content object.
        ScrollRect rect = DefineScrollingArea("Chapters", chapters.GetComponent<RectTransform>(), chapterSelection.transform, new ScrollViewParameters
        {
            //ScrollViewSettings
            scrollSensitivity = 5f, 
            elasticity = 0.1f,
            //ScrollingArea Settings
            preferredElementHeight = 54f,
            viewportAnchorMax = new Vector2(1f, 1f),
            viewportAnchorMin = new Vector2(0f, 0f),
            viewportOffsetMin = new Vector2(0f, 0f),
            viewportOffsetMax = new Vector2(0f, 0f),
            contentAnchorMax = new Vector2(1f, 1f),
            contentAnchorMin = new Vector2(0f, 0f),
            contentOffsetMin = new Vector2(0f, 0f),
            contentOffsetMax = new Vector2(0f, 0f),
            contentPivot = new Vector2(0.5f, 1f),
            anchorMax = new Vector2(1f, 1f),
            anchorMin = new Vector2(0f, 0f),
            pivot = new Vector2(.5f, .5f),
            offsetMin = new Vector2(0f, 50f),
            offsetMax = new Vector2(0f, -140f),
            scrollbarPivot = new Vector2(0f, 0.5f),
            scrollbarAnchorMax = new Vector2(0.5f, 1f),
            scrollbarAnchorMin = new Vector2(0.5f, 0f),
            scrollbarOffsetMax = new Vector2(240f, 0f),
            scrollbarOffsetMin = new Vector2(220f, 0f),
        });
        // (0, 1) scrolls to the top of the list.
        rect.normalizedPosition = new Vector2(0, 1);
        RedoLayers();
        sw.Stop();
        LayerPlugin.Log.Log($"Loaded Chapters in {sw.ElapsedMilliseconds} ms");
    }
    
    /// <summary>
    /// Rebuilds the parent's children in category order: each category's header, then that
    /// category's buttons. It has no await, so it runs synchronously to the end. At the end, the
    /// sequential activator is pointed at the new order.
    /// </summary>
    private async Task SortChapters(GameObject parent)
    {
        Dictionary<string, Transform> titles = new Dictionary<string, Transform>();
        List<Transform> buttons = new List<Transform>();
        for (int i = 0; i < parent.transform.childCount; i++)
        {
            Transform t = parent.transform.GetChild(i);
            if (t.GetComponent<Button>() != null)
            {
                buttons.Add(t);
                continue;
            }
            
            // Headers are keyed by their ChapterTitle object's name when the component exists,
            // otherwise by their first child's text. Only headers whose key equals a category name
            // are reattached below.
            string s = t.GetComponent<ChapterTitle>()?.name ?? t.GetChild(0).GetComponent<TextMeshProUGUI>().text;
            titles[s] = t;
        }

        if (buttons.Count == 0)
            return;
        
        LayerPlugin.Log.LogDebug($"DETACH FROM [{parent.name} ({parent.transform.parent.name})]");
        // Every child is detached, so anything that is not reattached below, such as an unmatched
        // header or button, is left outside the list.
        parent.transform.DetachChildren();
        for (var i = 0; i < JsonReader.ChapterCategoriesWithButtons.Keys.Count; i++)
        {
            string category = JsonReader.ChapterCategoriesWithButtons.Keys.ToArray()[i];
            if (!titles.ContainsKey(category))
                continue;

            titles[category].SetParent(parent.transform);
            LayerPlugin.Log.LogDebug($"[{category}]");
            
            foreach (Button b in JsonReader.ChapterCategoriesWithButtons[category])
            {
                b.transform.SetParent(parent.transform);
                LayerPlugin.Log.LogDebug($"[{b.name}] attached to [{parent.name}]");
                // Adds a listener on every run rather than replacing the event. Each sort adds
                // another copy of these listeners to buttons that were already handled.
                b.onClick.AddListener(() =>
                {
                    EventSystem.current.SetSelectedGameObject(null);
                });
                if (LayerPlugin.IsBillionNemesisInstalled)
                {
                    if (b.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text.ToLower().Contains("nemesis"))
                    {
                        // For chapters whose label contains "nemesis", the click reads the
                        // plugin's static Instance through reflection and sets its _isEnabled
                        // field, looked up on the configurable type, to true. It then rechecks the
                        // chapter score.
                        b.onClick.AddListener(() =>
                        {
                            if (PluginType != null)
                            {
                                FieldInfo CurrentInstance = AccessTools.Field(PluginType, "Instance");
                                var instance = CurrentInstance?.GetValue(null);
                                if (instance != null)
                                {
                                    FieldInfo IsEnabled = AccessTools.Field(ConfigurableType, "_isEnabled");
                                    IsEnabled?.SetValue(instance, true);
                                }
                            }
                                
                            b.GetComponent<ChapterSelectButton>().CheckScore();
                        });
                    }
                }
            }
        }

        // The activator gets the children in their new order, so they appear in that sequence when
        // the menu opens.
        List<GameObject> toActivate = new List<GameObject>();
        for (int i = 0; i < parent.transform.childCount; i++)
        {
            toActivate.Add(parent.transform.GetChild(i).gameObject);
        }

        parent.GetComponent<ObjectActivateInSequence>().objectsToActivate = toActivate.ToArray();
    }

    /// <summary>
    /// Called every frame, but it acts only while the save slot panel is active. It waits 50 ms and
    /// then does the one-time rebuild: category titles, ordering and a scroll view for the slots.
    /// </summary>
    private async void RedoSaves()
    {
        if (saves.activeSelf)
        {
            await Task.Delay(50);
            if (!_updatedSaves)
            {
                var search = canvas.transform.Find("OptionsMenu");
                if (search == null)
                    return;
                
                GameObject saveSelection = search.gameObject;
                if (saveSelection)
                {
                    _updatedSaves = true;
                    Stopwatch sw = Stopwatch.StartNew();

                    GameObject slots = saveSelection.transform.Find("Save Slots").gameObject;
                    GameObject grid = slots.transform.Find("Grid").gameObject;
                    var allSaveSlots = grid.GetComponentsInChildren<SlotRowPanel>(true);
                    List<SlotRowPanel> allButtons = new List<SlotRowPanel>(allSaveSlots);

                    LayerPlugin.Log.LogDebug("LOAD ALL SAVE SLOTS");
                    await JsonReader.LoadAllSaves(allButtons);
                    LayerPlugin.Log.LogDebug($"CREATE TITLES [{JsonReader.SavesCategoriesWithButtons.Keys.Count}]");
                    
                    // The title template is built in code: an empty RectTransform with a centred
                    // text child 75 units tall. Its font is copied from the first slot's "Slot
                    // Text" label.
                    GameObject titleTemplate = new GameObject("Title", typeof(RectTransform));
                    GameObject titleText = new GameObject("Title Text", typeof(TextMeshProUGUI), typeof(RectTransform));
                    titleTemplate.transform.SetParent(grid.transform);
                    titleText.transform.SetParent(titleTemplate.transform);

                    TextMeshProUGUI text = titleText.GetComponent<TextMeshProUGUI>();
                    text.autoSizeTextContainer = false;
                    text.font = grid.transform.GetChild(0).Find("Slot Text").GetComponent<TextMeshProUGUI>().font;
                    text.fontSize = 28;
                    text.alignment = TextAlignmentOptions.Center;
                    text.color = new Color(1, 1, 1, 1);
                    
                    RectTransform titleRect = titleTemplate.GetComponent<RectTransform>();
                    titleRect.anchorMin = new Vector2(0, 0);
                    titleRect.anchorMax = new Vector2(1, 1);
                    titleRect.offsetMin = new Vector2(0, -37.5f);
                    titleRect.offsetMax = new Vector2(0, 37.5f);
                    
                    RectTransform textRect = titleText.GetComponent<RectTransform>();
                    textRect.anchorMin = new Vector2(0, 0);
                    textRect.anchorMax = new Vector2(1, 1);
                    textRect.offsetMin = new Vector2(0, 0);
                    textRect.offsetMax = new Vector2(0, 0);

                    foreach (string s in JsonReader.SavesCategoriesWithButtons.Keys)
                    {
                        GameObject title = Instantiate(titleTemplate, grid.transform);
                        title.transform.localScale = Vector3.one;
                        title.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text = s;
                        LayerPlugin.Log.LogDebug("CREATE TITLES ["+s+"]");
                    }
                    
                    // Destroy is deferred, so the template is still a child of the grid during
                    // SortSaves. Its text is never set, so the empty-title check there skips it.
                    Destroy(titleTemplate);

                    // Headers must exist before sorting, because SortSaves looks them up by their
                    // text.
                    await SortSaves(grid);

                    
                    ScrollRect rect = DefineScrollingArea("Saves", grid.GetComponent<RectTransform>(), slots.transform, new ScrollViewParameters
                    {
                        //ScrollViewSettings
                        scrollSensitivity = 5f, 
                        elasticity = 0.1f,
                        //ScrollingArea Settings
                        preferredElementHeight = 61.2604f,
                        viewportAnchorMax = new Vector2(1f, 1f),
                        viewportAnchorMin = new Vector2(0f, 0f),
                        viewportOffsetMin = new Vector2(0f, 0f),
                        viewportOffsetMax = new Vector2(0f, 0f),
                        contentAnchorMax = new Vector2(1f, 1f),
                        contentAnchorMin = new Vector2(0f, 0f),
                        contentOffsetMin = new Vector2(30f, 0f),
                        contentOffsetMax = new Vector2(-30f, 0f),
                        contentPivot = new Vector2(0.5f, 0.5f),
                        anchorMax = new Vector2(1f, 0.5f),
                        anchorMin = new Vector2(0f, 0.5f),
                        pivot = new Vector2(.5f, .5f),
                        offsetMin = new Vector2(130f, -250f),
                        offsetMax = new Vector2(-130f, 250f),
                        scrollbarOffsetMin = new Vector2(-30f, 0f),
                        scrollbarOffsetMax = new Vector2(0f, 0f),
                    });
                    rect.normalizedPosition = new Vector2(0, 1);
                    
                    // The new scroll view is the last child of the slot panel. Moving it to the
                    // front makes it draw first, behind the panel's other children.
                    slots.transform.GetChild(slots.transform.childCount - 1).SetAsFirstSibling();
                    
                    sw.Stop();
                    LayerPlugin.Log.Log($"Loaded Saves in {sw.ElapsedMilliseconds} ms");
                }
            }
        }
    }

    /// <summary>
    /// Same approach as SortChapters. Slots are recognised by having an Image, while titles have
    /// only a RectTransform and a text child. Titles are decorated with dashes as they are placed;
    /// for example, "Modded" becomes "-- Modded --".
    /// </summary>
    private async Task SortSaves(GameObject parent)
    {
        Dictionary<string, Transform> titles = new Dictionary<string, Transform>();
        List<Transform> buttons = new List<Transform>();
        for (int i = 0; i < parent.transform.childCount; i++)
        {
            Transform t = parent.transform.GetChild(i);
            if (t.GetComponent<Image>() != null)
            {
                buttons.Add(t);
                continue;
            }
            
            string s = t.GetChild(0).GetComponent<TextMeshProUGUI>().text;
            LayerPlugin.Log.LogDebug("SORTING TITLE "+s);
            if (string.IsNullOrEmpty(s))
                continue;
            titles[s] = t;
        }

        // With no slots found, the grid is left exactly as it was.
        if (buttons.Count == 0)
            return;
        
        LayerPlugin.Log.LogDebug($"DETACH FROM [{parent.name} ({parent.transform.parent.name})]");
        parent.transform.DetachChildren();

        LayerPlugin.Log.LogDebug($"{JsonReader.SavesCategoriesWithButtons.Keys.Count} ");
        for (var i = 0; i < JsonReader.SavesCategoriesWithButtons.Keys.Count; i++)
        {
            string category = JsonReader.SavesCategoriesWithButtons.Keys.ToArray()[i];
            if (!titles.ContainsKey(category))
                continue;
            
            titles[category].SetParent(parent.transform);
            string s = titles[category].GetChild(0).GetComponent<TextMeshProUGUI>().text;
            titles[category].transform.GetChild(0).GetComponent<TextMeshProUGUI>().text = $"-- {s} --";
            LayerPlugin.Log.LogDebug($"[{category}]");
            
            foreach (SlotRowPanel b in JsonReader.SavesCategoriesWithButtons[category])
            {
                b.transform.SetParent(parent.transform);
            }
        }
    }
    
    /// <summary>
    /// The first time the difficulty screen is found, the one-time rebuild starts. After that, the
    /// scroll position is reset to the top each time the screen opens or closes.
    /// </summary>
    private void TryRedoDifficulties()
    {
        if (!_updatedDifficulties)
        {
            var search = canvas.transform.Find("Difficulty Select (1)");
            if (search == null)
                return;
            
            difficultySelection = search.gameObject;
            if (difficultySelection)
            {
                _updatedDifficulties = true;
                StartCoroutine(RedoDifficulties());
            }
        }
        else
        {
            if (difficultySelection)
            {
                if (_difficultyRect)
                {
                    if (_openedDifficulties != difficultySelection.activeSelf)
                    {
                        _openedDifficulties = difficultySelection.activeSelf;
                        _difficultyRect.normalizedPosition = new Vector2(0, 1);
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Groups the difficulty buttons into category containers inside a new scroll view. Every other
    /// entry in the activation list is then deleted except the title and the assist tip.
    /// </summary>
    private IEnumerator RedoDifficulties()
    {
        Stopwatch sw = Stopwatch.StartNew();
        GameObject Interactables = difficultySelection.transform.Find("Interactables").gameObject;
        var activateScripts = Interactables.GetComponent<ObjectActivateInSequence>();
        // Searches the whole scene, inactive objects included, so every difficulty button is
        // passed to JsonReader.
        DifficultySelectButton[] difficulties = (DifficultySelectButton[])FindObjectsOfType(typeof(DifficultySelectButton), true);

        var loadDifficultiesTask = JsonReader.LoadAllDifficulties(difficulties);
        if (!loadDifficultiesTask.IsCompleted)
        {
            yield return new WaitUntil(() => loadDifficultiesTask.IsCompleted);
        }

        List<GameObject> noCategories = new List<GameObject>();
        GameObject Title = Interactables.transform.Find("Title").gameObject;
        GameObject AssistTip = Interactables.transform.Find("Assist Tip").gameObject;
        noCategories.Add(Title);
        
        // This overload creates a new, empty content object, so no LayoutElement heights are
        // applied. The category containers are added to it afterwards.
        _difficultyRect = DefineScrollingArea("Difficulty", Interactables.transform, new ScrollViewParameters
        {
            scrollSensitivity = 5f, 
            elasticity = 0.1f,

            viewportAnchorMax = new Vector2(1f, 1f),
            viewportAnchorMin = new Vector2(0f, 0f),
            viewportOffsetMin = new Vector2(0f, 0f),
            viewportOffsetMax = new Vector2(0f, 0f),
            contentAnchorMax = new Vector2(1f, 1f),
            contentAnchorMin = new Vector2(0f, 0f),
            contentOffsetMin = new Vector2(24.85f, 0f),
            contentOffsetMax = new Vector2(0f, 0f),
            contentPivot = new Vector2(0.5f, 1f),
            anchorMax = new Vector2(0f, 1f),
            anchorMin = new Vector2(0f, 0f),
            pivot = new Vector2(0f, 0.5f),
            offsetMin = new Vector2(0f, 50f),
            offsetMax = new Vector2(842f, -100f),
            scrollbarOffsetMin = new Vector2(-420f, 0f),
            scrollbarOffsetMax = new Vector2(-400f, 0f),
            spacing = 50f
        });
        // The template object builds one container per category from its buttons. It receives the
        // keep list by ref, then is destroyed once all containers exist.
        DifficultyMenuCategoryObject template = new DifficultyMenuCategoryObject(Interactables);
        for (var i = 0; i < JsonReader.DifficultyCategoriesWithButtons.Keys.Count; i++)
        {
            string category = JsonReader.DifficultyCategoriesWithButtons.Keys.ToArray()[i];
            GameObject categoryContainer = template.CreateNew(ref noCategories,
                category, JsonReader.DifficultyCategoriesWithButtons[category]);
            categoryContainer.transform.SetParent(_difficultyRect.content.transform);
            categoryContainer.transform.localScale = new Vector3(1, 1, 1);
            // Raises each container's top edge by 100 units after it is placed under the scroll
            // content.
            categoryContainer.GetComponent<RectTransform>().offsetMax += new Vector2(0, 100);
        }
        
        template.Destroy();
        
        LayerPlugin.Log.Log($"{difficulties.Length} DIFFICULTIES FOUND!");
        noCategories.Add(AssistTip);
        GameObject[] objs = activateScripts.objectsToActivate;
        // Any activation target not in the keep list is destroyed. The activator then holds only
        // the kept objects, so it does not reference destroyed ones.
        for (var i = 0; i < objs.Length; i++)
        {
            GameObject go = objs[i];
            if (!noCategories.Contains(go))
            {
                Destroy(go);
            }
        }
        activateScripts.objectsToActivate = noCategories.ToArray();
        
        // The layout is rebuilt immediately so that the content has its final height before the
        // scroll position is reset to the top.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_difficultyRect.content);
        _difficultyRect.normalizedPosition = new Vector2(0, 1);

        // When the IgnoreUnreleasedLevels setting is on, each difficulty button gets a
        // DifficultySelectScoreButton, which is reused if present, and its cache-loading coroutine
        // is started.
        if (LayerPlugin.Instance.IgnoreUnreleasedLevels.value)
        {
            DifficultySelectButton[] allDifficulties = FindObjectsByType<DifficultySelectButton>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID);
            for (var i = 0; i < allDifficulties.Length; i++)
            {
                DifficultySelectButton diff = allDifficulties[i];
                StartCoroutine(diff.GetOrAddComponent<DifficultySelectScoreButton>().GetCache());
            }
        }
        sw.Stop();
        LayerPlugin.Log.Log($"Loaded Difficulties in {sw.ElapsedMilliseconds} ms");
    }
    
    /// <summary>
    /// Builds a scroll view under parent using its new empty content, then applies the layout
    /// parameters.
    /// </summary>
    public static ScrollRect DefineScrollingArea(string name, Transform parent, ScrollViewParameters parameters)
    {
        var sr = CreateScrollView(name, parent);
        return CreateScrollingArea(sr, parameters);
    }

    /// <summary>
    /// Builds a scroll view and moves an existing RectTransform into it as the content. It keeps
    /// local values rather than world position, and is sized vertically by a ContentSizeFitter. The
    /// empty content object created by CreateScrollView stays in the viewport.
    /// </summary>
    public static ScrollRect DefineScrollingArea(string name, RectTransform content, Transform parent, ScrollViewParameters parameters)
    {
        var sr = CreateScrollView(name, parent);
        sr.content = content;
        sr.content.transform.SetParent(sr.viewport.transform, false);
        ContentSizeFitter csf = sr.content.gameObject.AddComponent<ContentSizeFitter>();
        csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        return CreateScrollingArea(sr, parameters);
    }
    
    /// <summary>
    /// Applies the layout values. A preferredElementHeight of 0 skips the per-child heights, and
    /// heights are given only to children present at this moment. A Vector2.zero scrollbar anchor
    /// or pivot leaves the cloned scrollbar's value unchanged, while the scrollbar offsets are
    /// always set.
    /// </summary>
    private static ScrollRect CreateScrollingArea(ScrollRect scrollRect, ScrollViewParameters parameters)
    {
        if (parameters.preferredElementHeight != 0f)
        {
            for (var i = 0; i < scrollRect.content.childCount; i++)
            {
                GameObject gameObject = scrollRect.content.transform.GetChild(i).gameObject;
                var layoutElement = gameObject.AddComponent<LayoutElement>();
                layoutElement.preferredHeight = parameters.preferredElementHeight;
            }
        }
        
        scrollRect.scrollSensitivity = parameters.scrollSensitivity;
        scrollRect.elasticity = parameters.elasticity;
        
        scrollRect.viewport.anchorMin = parameters.viewportAnchorMin;
        scrollRect.viewport.anchorMax = parameters.viewportAnchorMax;
        scrollRect.viewport.offsetMin = parameters.viewportOffsetMin;
        scrollRect.viewport.offsetMax = parameters.viewportOffsetMax;
        
        scrollRect.content.anchorMin = parameters.contentAnchorMin;
        scrollRect.content.anchorMax = parameters.contentAnchorMax;
        scrollRect.content.offsetMin = parameters.contentOffsetMin;
        scrollRect.content.offsetMax = parameters.contentOffsetMax;
        scrollRect.content.pivot = parameters.contentPivot;

        var rc = scrollRect.GetComponent<RectTransform>();
        rc.anchorMax = parameters.anchorMax;
        rc.anchorMin = parameters.anchorMin;
        rc.pivot = parameters.pivot;
        rc.offsetMin = parameters.offsetMin;
        rc.offsetMax = parameters.offsetMax;

        var rsb = scrollRect.verticalScrollbar.GetComponent<RectTransform>();
        if (parameters.scrollbarAnchorMin != Vector2.zero || parameters.scrollbarAnchorMax != Vector2.zero)
        {
            rsb.anchorMin = parameters.scrollbarAnchorMin;
            rsb.anchorMax = parameters.scrollbarAnchorMax;
        }
        if (parameters.scrollbarPivot != Vector2.zero)
        {
            rsb.pivot = parameters.scrollbarPivot; 
        }

        rsb.offsetMin = parameters.scrollbarOffsetMin;
        rsb.offsetMax = parameters.scrollbarOffsetMax;
        
        VerticalLayoutGroup vlg = scrollRect.content.GetComponent<VerticalLayoutGroup>();
        // A negative spacing keeps the 0 that CreateScrollView sets.
        if (parameters.spacing >= 0)
        {
            vlg.spacing = parameters.spacing;
        }
        
        return scrollRect;
    }
    
    /// <summary>
    /// Creates the hierarchy: scroll view (faint Image and Mask), then viewport (Mask with its
    /// graphic hidden), then content with a VerticalLayoutGroup that controls child heights. The
    /// scrollbar is a copy of the first scene object named "Scrollbar (1)". The result scrolls
    /// vertically only, is clamped at its ends and hides the scrollbar when nothing overflows.
    /// </summary>
    public static ScrollRect CreateScrollView(string name, Transform parent)
    {
        GameObject scrollViewObject = new GameObject(name + " Scroll View", typeof(RectTransform), typeof(Image), typeof(Mask), typeof(ScrollRect));
        scrollViewObject.transform.SetParent(parent, false);
        scrollViewObject.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.05f);
        ScrollRect scrollRect = scrollViewObject.GetComponent<ScrollRect>();
        GameObject viewportObject = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(Mask));
        viewportObject.transform.SetParent(scrollViewObject.transform, false);
        viewportObject.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.05f);
        Mask mask = viewportObject.GetComponent<Mask>();
        mask.showMaskGraphic = false;
        GameObject contentObject = new GameObject("Content", typeof(RectTransform));
        contentObject.transform.SetParent(viewportObject.transform, false);
        VerticalLayoutGroup vlg = contentObject.AddComponent<VerticalLayoutGroup>();
        vlg.childForceExpandHeight = false;
        vlg.childControlHeight = true;
        vlg.spacing = 0f;
        vlg.padding.top = 0;
        vlg.padding.bottom = 0;
        vlg.padding.left = 2;
        vlg.padding.right = 2;
        vlg.childAlignment = TextAnchor.UpperLeft;
        ContentSizeFitter csf = contentObject.AddComponent<ContentSizeFitter>();
        csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        
        // The search includes inactive objects, so the scrollbar is found even when the menu that
        // owns it is hidden.
        Scrollbar s = Object.FindObjectsOfType(typeof(Scrollbar), true).Where(e => e.name == "Scrollbar (1)").FirstOrDefault() as Scrollbar;
        if (!s)
        {
            LayerPlugin.Log.Error("NO SCROLLBAR FOUND");
        }
        GameObject scrollbarObject = Instantiate(s.gameObject);
        scrollbarObject.transform.SetParent(scrollViewObject.transform, false);
        Scrollbar scrollbar = scrollbarObject.GetComponent<Scrollbar>();
        // BottomToTop matches the ScrollRect's vertical axis, where value 1 is the top of the
        // content.
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scrollRect.viewport = viewportObject.GetComponent<RectTransform>();
        scrollRect.content = contentObject.GetComponent<RectTransform>();
        scrollRect.verticalScrollbar = scrollbar;
        scrollRect.vertical = true;
        scrollRect.horizontal = false;
        scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        scrollRect.movementType = ScrollRect.MovementType.Clamped;
        scrollRect.elasticity = 0.0f;
        return scrollRect;
    }
}
