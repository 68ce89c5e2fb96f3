// Stand-in for BepInEx's start-up and for ULTRAKILL's main menu: loads the plug-ins, builds the main menu with the
// object names the game has, runs frames, does what a player does and prints what the player would see.
// Usage: Stubs <save file> <plugins folder>... [--ignore-unreleased] [--difficulty N]... [--late-chapter NAME] [--register NAME] [--back-to-menu]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using PluginConfig.API;
using PluginConfig.API.Fields;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Runs the plug-ins headless against a built copy of the main menu. Main loads the save file, runs
/// the chainloader on each plugins folder and can register extra data paths by reflection. It then
/// builds the menu and steps frames between simulated clicks through the config menu, difficulty
/// select, each difficulty given, every interactable chapter button and the save slots, printing
/// the visible tree with Print and Describe after each. BuildMainMenu, ChapterButton and
/// LevelSelect share the static canvas, chapterSelect, chapters and levelSelects fields, which
/// --back-to-menu rebuilds after destroying each root but BepInEx_Manager.
/// </summary>
public static class Host
{
    static readonly Sprite buttonSprite = new() { name = "Button" }, buttonP = new() { name = "Button P" };
    static readonly Sprite rankSprite = new() { name = "Rank Box" }, rankP = new() { name = "Rank Box P" };
    static readonly List<GameObject> levelSelects = new();
    static GameObject canvas, chapterSelect, chapters;

    public static void Main(string[] args)
    {
        Engine.Init();
        SaveData.Load(args[0]);
        foreach (string folder in args.Skip(1).TakeWhile(a => !a.StartsWith("--")))
            Chainloader.Start(folder);
        // another mod registering its data/<name>.<tag>.json files, as it would in its Awake
        if (args.Contains("--register"))
        {
            Type reader = Chainloader.PluginInfos["net.modder.ultrakill.LayerConfigurator"].Instance.GetType().Assembly.GetType("UltrakillLayerConfigurator.Data.JsonReader");
            foreach (string method in new[] { "RegisterDifficultyPath", "RegisterChapterPath", "RegisterLayerPath" })
                reader.GetMethod(method).Invoke(null, new object[] { Option(args, "--register") });
            reader.GetMethod("RegisterPath").Invoke(null, new object[] { "saveslots", Option(args, "--register") });
        }
        Frames(2);

        BuildMainMenu();
        SceneHelper.IsSceneRankless = true;
        canvas.SetActive(true);
        Frames(20);

        Section("Config menu");
        foreach (PluginConfigurator config in PluginConfigurator.all)
        {
            Console.WriteLine($"{config.displayName} (icon {config.image?.name ?? "none"})");
            if (args.Contains("--ignore-unreleased"))
                config.rootPanel.fields.OfType<BoolField>().First().value = true;
            foreach (ConfigField field in config.rootPanel.fields)
                Console.WriteLine(field is BoolField b ? $"  [{(b.value ? "x" : " ")}] {b.displayName}" : $"  <{field.displayName}>");
            config.rootPanel.fields.OfType<ConfigPanel>().FirstOrDefault(p => p.displayName.Contains("CONFIG"))?.OpenPanel();
        }

        Section("Difficulty select");
        GameObject difficultySelect = canvas.transform.Find("Difficulty Select (1)").gameObject;
        difficultySelect.SetActive(true);
        Frames(30);
        Print(difficultySelect, 0);

        if (args.Contains("--late-chapter"))
            ChapterButton(Option(args, "--late-chapter"), Option(args, "--late-chapter"), chapters, null);
        // the player scrolls down, picks each difficulty given in turn, and goes back between them
        int[] difficulties = args.Select((a, i) => a == "--difficulty" ? int.Parse(args[i + 1]) : -1).Where(d => d >= 0).DefaultIfEmpty(2).ToArray();
        for (int i = 0; i < difficulties.Length; i++)
        {
            if (i > 0)
            {
                chapterSelect.SetActive(false);
                difficultySelect.SetActive(true);
                Frames(30);
                Section("Difficulty select");
                Print(difficultySelect, 0);
            }
            if (difficultySelect.GetComponentInChildren<ScrollRect>() is ScrollRect scroll)
                scroll.normalizedPosition = Vector2.zero;
            difficultySelect.GetComponentsInChildren<DifficultySelectButton>().First(d => d.difficulty == difficulties[i]).GetComponent<Button>().onClick.Invoke();
            Frames(30);
            Section($"Chapter select (difficulty {difficulties[i]})");
            Print(chapterSelect, 0);
        }

        foreach (Button chapter in chapters.GetComponentsInChildren<Button>())
        {
            if (!chapter.interactable) continue;
            chapter.onClick.Invoke();
            Frames(20);
            Section($"Chapter {Label(chapter.gameObject)}");
            if (BillionNemesis.NemesisThorn.Instance != null)
                Console.WriteLine($"(nemesis mode {(BillionNemesis.NemesisThorn.Instance.IsEnabled ? "on" : "off")})");
            GameObject opened = canvas.transform.Cast<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.activeSelf && g.GetComponent<LevelSelectAct>());
            if (!opened) continue;
            Print(opened, 0);
            if (!levelSelects.Contains(opened))
                opened.GetComponentInChildren<LevelSelectPanel>().GetComponent<Button>().onClick.Invoke();
            opened.SetActive(false);
            chapterSelect.SetActive(true);
            Frames(20);
        }

        SaveSlots();

        Section("Main menu");
        foreach (string name in new[] { "STRAYMODE Collapsed", "ultraskinsmenubutton(Clone)" })
        {
            var rect = (RectTransform)Engine.AllObjects().FirstOrDefault(g => g.name == name)?.transform;
            if (rect != null)
                Console.WriteLine($"{name}: offsetMin {rect.offsetMin} offsetMax {rect.offsetMax} pivot {rect.pivot} scale {rect.localScale}"
                    + (rect.childCount > 0 ? $" image scale {rect.GetChild(0).localScale}" : ""));
        }

        // the player comes back from a level: a new main-menu scene, the plug-ins stay
        if (args.Contains("--back-to-menu"))
        {
            foreach (GameObject root in Engine.roots.ToList())
                if (root.name != "BepInEx_Manager") UnityEngine.Object.Destroy(root);
            Frames(1);
            BuildMainMenu();
            canvas.SetActive(true);
            Frames(20);
            SaveSlots();
        }
    }

    static void SaveSlots()
    {
        Section("Save slots");
        GameObject options = canvas.transform.Find("OptionsMenu").gameObject;
        options.SetActive(true);
        options.transform.Find("Save Slots").gameObject.SetActive(true);
        Frames(60);
        Print(options.transform.Find("Save Slots").gameObject, 0);
    }

    static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Engine.Frame();
            Thread.Sleep(2);
        }
    }

    static string Option(string[] args, string name) => args[Array.IndexOf(args, name) + 1];

    static void Section(string title) => Console.WriteLine($"== {title} ==");

    static void Print(GameObject go, int depth)
    {
        if (!go.activeInHierarchy) return;
        string line = Describe(go);
        if (line != null) Console.WriteLine(new string(' ', depth * 2) + line);
        if (go.GetComponent<Button>() != null) return;
        foreach (Transform child in go.transform)
            Print(child.gameObject, line != null ? depth + 1 : depth);
    }

    static string Label(GameObject go) => go.GetComponentInChildren<TMP_Text>(true)?.text;

    static string Describe(GameObject go)
    {
        var button = go.GetComponent<Button>();
        string locked = button != null && !button.interactable ? " (locked)" : "";
        if (go.GetComponent<DifficultySelectButton>() is DifficultySelectButton d)
        {
            Text rank = go.transform.Find("RankPanel").GetComponentInChildren<Text>();
            Image panel = go.transform.Find("RankPanel").GetComponent<Image>(), bg = go.GetComponent<Image>();
            return $"[{Label(go)}]{locked} rank \"{rank.text}\" panel {panel.sprite?.name} {panel.color} button {bg.sprite?.name} {bg.color} progress \"{go.transform.Find("Progress").GetComponent<TMP_Text>().text}\"";
        }
        if (go.GetComponent<ChapterSelectButton>() is ChapterSelectButton c)
            return $"[{Label(go)}]{locked} rank \"{c.rankText.text}\" {c.rankText.color} sprites {go.GetComponent<Image>().sprite?.name} / {c.rankText.transform.parent.GetComponent<Image>().sprite?.name}";
        if (go.GetComponent<LevelSelectPanel>() is LevelSelectPanel l)
            return $"[{go.transform.Find("Name").GetComponent<TMP_Text>().text}] level {l.levelNumber} icon {go.transform.Find("Image").GetComponent<Image>().sprite?.name}"
                + $" rank \"{go.transform.Find("Stats/Rank").GetComponent<TMP_Text>().text}\" leaderboard {l.leaderboardPanel.GetComponent<LevelSelectLeaderboard>().layerLevelNumber}";
        if (go.GetComponent<SecretMissionPanel>() is SecretMissionPanel s)
            return $"[SECRET MISSION {s.missionNumber}]";
        if (button != null)
            return $"[{Label(go)}]{locked}";
        if (go.GetComponent<ScrollRect>() is ScrollRect scroll)
            return $"(scroll {scroll.normalizedPosition})";
        if (go.GetComponent<LayerSelect>() is LayerSelect layer)
            return $"layer {layer.layerNumber} colour {go.GetComponent<Image>().color}";
        string text = go.GetComponent<TMP_Text>()?.text;
        return string.IsNullOrEmpty(text) ? null : text;
    }

    static GameObject Obj(string name, GameObject parent, params Type[] types)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent.transform);
        foreach (Type type in types) go.AddComponent(type);
        return go;
    }

    static GameObject Text(string name, GameObject parent, string text)
    {
        GameObject go = Obj(name, parent, typeof(TextMeshProUGUI));
        go.GetComponent<TextMeshProUGUI>().text = text;
        return go;
    }

    static void BuildMainMenu()
    {
        canvas = Obj("Canvas", null);
        canvas.SetActive(false);
        Obj("GameController", null, typeof(OptionsManager));
        Obj("EventSystem", null, typeof(UnityEngine.EventSystems.EventSystem));
        Obj("GearCheck", canvas, typeof(GearCheckEnabler));

        GameObject difficultySelect = Obj("Difficulty Select (1)", canvas);
        difficultySelect.SetActive(false);
        GameObject interactables = Obj("Interactables", difficultySelect, typeof(ObjectActivateInSequence));
        Text("Title", interactables, "SELECT DIFFICULTY");
        string[] names = { "HARMLESS", "LENIENT", "STANDARD", "VIOLENT", "BRUTAL", "ULTRAKILL MUST DIE" };
        for (int i = 0; i < names.Length; i++)
        {
            if (i % 2 == 0)
            {
                if (i > 0) Obj($"LineBreak ({i / 2})", interactables, typeof(Image));
                Text(new[] { "Easy", "Normal", "Hard" }[i / 2], interactables, new[] { "EASY", "NORMAL", "HARD" }[i / 2]);
                if (i == 0) Obj("LineBreak (1)", interactables, typeof(Image));
            }
            GameObject button = Obj(names[i], interactables, typeof(Image), typeof(Button), typeof(DifficultySelectButton));
            button.GetComponent<Image>().sprite = buttonSprite;
            button.GetComponent<DifficultySelectButton>().difficulty = i;
            button.GetComponent<Button>().interactable = i < 5;
            Text("Name", button, names[i]);
            GameObject rankPanel = Obj("RankPanel", button, typeof(Image));
            rankPanel.GetComponent<Image>().sprite = rankSprite;
            Obj("Text", rankPanel, typeof(Text));
            Text("Progress", button, "PROGRESS");
            button.GetComponent<Button>().onClick.AddListener(() =>
            {
                difficultySelect.SetActive(false);
                chapterSelect.SetActive(true);
            });
        }
        Obj("LineBreak (3)", interactables, typeof(Image));
        Text("Assist Tip", interactables, "ASSIST OPTIONS ARE IN THE OPTIONS MENU");
        interactables.GetComponent<ObjectActivateInSequence>().objectsToActivate = interactables.transform.Cast<Transform>().Select(t => t.gameObject).ToArray();

        chapterSelect = Obj("Chapter Select", canvas);
        chapterSelect.SetActive(false);
        Text("Title (2)", chapterSelect, "CHAPTER SELECT");
        chapters = Obj("Chapters", chapterSelect, typeof(ObjectActivateInSequence));
        Text("Text", Obj("Primary", chapters), "PRIMARY");
        MenuActSelect act = ChapterButton("Prelude", "PRELUDE", chapters, LevelSelect("Prelude", ("Layer 0 Prelude", 0, new[] { (1, "0-1: INTO THE FIRE"), (2, "0-2: THE MEATGRINDER") })));
        act = ChapterButton("Act I", "ACT I", chapters, LevelSelect("Act I", ("Layer 1 Limbo", 1, new[] { (6, "1-1: HEART OF THE SUNRISE"), (7, "1-2: THE BURNING WORLD") }),
            ("Layer 2 Lust", 2, new[] { (10, "2-1: BRIDGEBURNER") })));
        act.requiredLevels = 2;
        act = ChapterButton("Act II", "ACT II", chapters, LevelSelect("Act II", ("Layer 4 Greed", 4, new[] { (16, "4-1: SLAVES TO POWER") })));
        act.requiredLevels = 3;
        act = ChapterButton("Act III", "ACT III", chapters, null);
        act.requiredLevels = 8;
        act.nameWhenDisabled = "ACT III: LOCKED";
        Text("Text", Obj("Secondary", chapters), "SECONDARY");
        act = ChapterButton("Prime", "PRIME", chapters, LevelSelect("Prime", ("Prime Sanctums", 100, new[] { (100, "P-1: SOUL SURVIVOR"), (100, "P-2: WAIT OF THE WORLD") })));
        act.primeLevels = act.hideWhenOff = true;
        act.requiredLevels = 1;
        act = ChapterButton("Encore", "ENCORE", chapters, LevelSelect("Encore", ("Encore", 666, new[] { (666, "0-E: THIS HEAT, AN EVIL HEAT"), (666, "1-E: ...") })));
        act.hideWhenOff = true;
        act.requiredLevels = 20;
        foreach (string mode in new[] { "THE CYBER GRIND", "SANDBOX" })
            Text("Text", Obj(mode, chapters, typeof(Image), typeof(Button)), mode);
        chapters.GetComponent<ObjectActivateInSequence>().objectsToActivate = chapters.transform.Cast<Transform>().Select(t => t.gameObject).ToArray();

        GameObject options = Obj("OptionsMenu", canvas);
        options.SetActive(false);
        Obj("Scrollbar (1)", options, typeof(Image), typeof(Scrollbar));
        GameObject saves = Obj("Save Slots", options);
        saves.SetActive(false);
        Text("Title", saves, "SAVE SLOTS");
        GameObject grid = Obj("Grid", saves, typeof(GridLayoutGroup));
        for (int i = 1; i <= 5; i++)
            Text("Slot Text", Obj($"Slot Row ({i})", grid, typeof(Image), typeof(SlotRowPanel)), $"SLOT {i}");
    }

    // A chapter button opening its level select; one with no level select stays where it is.
    static MenuActSelect ChapterButton(string name, string label, GameObject parent, GameObject levelSelect)
    {
        GameObject button = Obj(name, parent, typeof(Image), typeof(Button));
        button.GetComponent<Image>().sprite = buttonSprite;
        Text("Text", button, label);
        GameObject rankPanel = Obj("RankPanel", button, typeof(Image));
        rankPanel.GetComponent<Image>().sprite = rankSprite;
        var chapter = button.AddComponent<ChapterSelectButton>();
        chapter.rankText = Text("RankText", rankPanel, "").GetComponent<TextMeshProUGUI>();
        chapter.Setup(buttonP, rankP);
        if (levelSelect != null)
        {
            chapter.layersInChapter = levelSelect.GetComponentsInChildren<LayerSelect>(true);
            button.GetComponent<Button>().onClick.AddListener(() =>
            {
                chapterSelect.SetActive(false);
                levelSelect.SetActive(true);
            });
        }
        return button.AddComponent<MenuActSelect>();
    }

    static GameObject LevelSelect(string act, params (string name, int number, (int level, string name)[] levels)[] layers)
    {
        GameObject levelSelect = Obj($"Level Select ({act})", canvas, typeof(LevelSelectAct));
        levelSelect.SetActive(false);
        levelSelects.Add(levelSelect);
        GameObject content = Obj("Content", Obj("Viewport", Obj("Scroll View", levelSelect, typeof(ScrollRect))));
        levelSelect.GetComponentInChildren<ScrollRect>(true).content = (RectTransform)content.transform;
        foreach (var layer in layers)
        {
            GameObject layerObject = Obj(layer.name, content, typeof(Image));
            Text("Text", Obj("Header", layerObject), layer.name.ToUpper());
            GameObject row = Obj("Level Row", layerObject);
            for (int i = 0; i < layer.levels.Length; i++)
            {
                var (level, name) = layer.levels[i];
                GameObject panel = Obj(name.Split(':')[0], row, typeof(Image), typeof(Button));
                Obj("Image", panel, typeof(Image)).GetComponent<Image>().sprite = new Sprite { name = name.Split(':')[0] + " thumbnail" };
                Text("Name", panel, "");
                Text("Rank", Obj("Stats", panel), "");
                GameObject challenge = Obj("Challenge", panel, typeof(Image));
                GameObject leaderboard = Obj("Leaderboard", panel, typeof(LevelSelectLeaderboard));
                leaderboard.GetComponent<LevelSelectLeaderboard>().layerLevelNumber = name.Split(':')[0];
                var levelPanel = panel.AddComponent<LevelSelectPanel>();
                levelPanel.levelNumber = level;
                levelPanel.levelNumberInLayer = i + 1;
                levelPanel.challengeIcon = challenge.GetComponent<Image>();
                levelPanel.leaderboardPanel = leaderboard;
                GetMissionName.names[levelPanel.Level] = name;
                string scene = "Level " + name.Split(':')[0];
                panel.GetComponent<Button>().onClick.AddListener(() => GameObject.Find("GameController").GetComponent<OptionsManager>().ChangeLevelAbrupt(scene));
            }
            GameObject secret = Obj("Secret Mission", layerObject, typeof(Button), typeof(SecretMissionPanel));
            secret.GetComponent<SecretMissionPanel>().missionNumber = layer.number;
            var layerSelect = layerObject.AddComponent<LayerSelect>();
            layerSelect.layerNumber = layer.number;
            layerSelect.levelAmount = layer.levels.Length;
            layerSelect.secretMissionPanel = secret.GetComponent<SecretMissionPanel>();
            layerSelect.noSecretMission = layer.number >= 100;
        }
        return levelSelect;
    }
}
