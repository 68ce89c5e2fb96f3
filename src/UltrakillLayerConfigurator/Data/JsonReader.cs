/*
 * Collects JSON file paths from registration calls, reads them into cached category maps, and
 * sorts live menu buttons into those categories by their visible label text. The Register methods
 * fill FirstPaths and RegisteredPaths. Each LoadAll method reads every path under its tag only
 * while its cache is empty, FirstPaths before RegisteredPaths, and then matches buttons against
 * the category entries. The sorted results live in the public WithButtons maps, and the Clear
 * check methods drop them once a stored button is gone, so the next call sorts again.
 * PopulateCategories fills ChapterDefinitions from layer files in the same order.
 */
using BepInEx;
using Newtonsoft.Json;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UltrakillLayerConfigurator.Data.Layers;
using static UltrakillLayerConfigurator.LayerPlugin;

namespace UltrakillLayerConfigurator.Data;

public static class JsonReader
{
    /// <summary>
    /// Each tag is both the key in FirstPaths and RegisteredPaths and the suffix RegisterPath puts
    /// before .json, so RegisterChapterPath("base") looks for data/base.chapters.json next to the
    /// assembly.
    /// </summary>
    public const string DifficultyTag = "difficulties";
    public const string ChapterTag = "chapters";
    public const string LayerTag = "layers";
    public const string SavesTag = "saveslots";

    /// <summary>
    /// Category name mapped to entry strings, merged from every loaded file for one tag; each map
    /// is filled only while it is empty and is reused as-is by later calls.
    /// </summary>
    private static Dictionary<string, List<string>> SavesCategories = new();
    private static Dictionary<string, List<string>> ChapterCategories = new();
    private static Dictionary<string, List<string>> DifficultyCategories = new();

    /// <summary>
    /// Results of the last sort, keyed by category; buttons that no entry matched go under OTHER
    /// for chapters and EXTRA for saves and difficulties.
    /// </summary>
    public static Dictionary<string, List<SlotRowPanel>> SavesCategoriesWithButtons = new();
    public static Dictionary<string, List<Button>> ChapterCategoriesWithButtons = new();
    public static Dictionary<string, List<DifficultySelectButton>> DifficultyCategoriesWithButtons = new();

    /// <summary>
    /// Chapter definitions from the layer files, keyed by lowercased chapter name; a later file's
    /// chapter replaces an earlier one with the same name.
    /// </summary>
    public static Dictionary<string, ChapterEntry> ChapterDefinitions = new();

    /// <summary>
    /// Button count at the last chapter or save sort; the sort reruns only when the count changes,
    /// and 999 makes the first non-empty list sort unless it has exactly 999 buttons.
    /// </summary>
    public static int ChapterNumber = 999;
    public static int SavesNumber = 999;

    // KEY: SAVES/CHAPTERS/DIFFICULTIES, VALUE: PATH
    public static Dictionary<string, List<string>> FirstPaths = new();
    /// <summary>
    /// Paths from other sources, read after FirstPaths for the same tag by every loader.
    /// </summary>
    public static Dictionary<string, List<string>> RegisteredPaths = new();
    /// <summary>
    /// Drops stale sorted buttons, fills ChapterCategories from disk only if it is empty, logs the
    /// totals and passes the buttons to SortAllChapters. Paths registered after categories have
    /// first loaded are not read while the cache holds any.
    /// </summary>
    public static async Task LoadAllChapters(List<Button> buttons)
    {
        await ClearChapterCheck();
        if (ChapterCategories.Count == 0)
        {
            if (FirstPaths.ContainsKey(ChapterTag))
            {
                foreach (var path in FirstPaths[ChapterTag])
                {
                    ChapterCategories = await Load(path, ChapterCategories);
                }
            }
            if (RegisteredPaths.ContainsKey(ChapterTag))
            {
                foreach (var path in RegisteredPaths[ChapterTag])
                {
                    ChapterCategories = await Load(path, ChapterCategories);
                }
            }
        }
        // Counts entries only for the log; two categories of 3 and 4 entries log 2 CATEGORIES and
        // 7 CHAPTERS.
        int totalChapters = 0;
        foreach (var category in ChapterCategories)
        {
            totalChapters += category.Value.Count;
        }
        Log.LogDebug($"{ChapterCategories.Keys.Count} CATEGORIES and {totalChapters} CHAPTERS FOUND IN JSONS!");
        await SortAllChapters(buttons);
    }
    /// <summary>
    /// Works on a copy, so the caller's list is left unchanged; buttons are removed from the copy
    /// as they are placed, and whatever remains at the end goes to OTHER.
    /// </summary>
    public static async Task SortAllChapters(List<Button> buttons)
    {
        List<Button> chapters = new List<Button>(buttons);
        Log.LogDebug($"SORTING {chapters.Count} BUTTONS");
        // An equal count or an empty list keeps the previous ChapterCategoriesWithButtons;
        // ClearChapterCheck resets ChapterNumber to force a new sort.
        if (ChapterNumber != chapters.Count && chapters.Count != 0)
        {
            ChapterNumber = chapters.Count;
            ChapterCategoriesWithButtons.Clear();
            Log.LogDebug($"SORTING {buttons.Count} BUTTONS into {ChapterCategories.Keys.Count} CHAPTERS");
            foreach (var category in ChapterCategories.Keys)
            {
                foreach (var entry in ChapterCategories[category])
                {
                    // A fresh copy of the still-unplaced buttons for each entry, so one entry can
                    // claim at most one exact match and one substring match.
                    List<Button> chaptersToSort = new List<Button>(chapters);
                    foreach (var button in chaptersToSort)
                    {
                        // The label is the TextMeshPro text of the first child, lowercased; the
                        // entry is lowercased too, so the match ignores case.
                        string? name = button.transform.GetChild(0).GetComponent<TMPro.TextMeshProUGUI>().text.ToLower();
                        if (name == entry.ToLower())
                        {
                            chapters.Remove(button);
                            chaptersToSort.Remove(button);
                            Log.LogDebug($"Placing Button {name} into {category}");
                            ChapterCategoriesWithButtons.Add(category, button);
                            break;
                        }
                    }
                    // Substring pass over what the exact pass left: entry "act i" with labels "act
                    // i" and "act ii" places "act i" above and then "act ii" here, both under the
                    // same category.
                    foreach (var button in chaptersToSort)
                    {
                        string? name = button.transform.GetChild(0).GetComponent<TMPro.TextMeshProUGUI>().text.ToLower();
                        if (name.Contains(entry.ToLower()))
                        {
                            chapters.Remove(button);
                            Log.LogDebug($"Placing Button {name} into {category}");
                            ChapterCategoriesWithButtons.Add(category, button);
                            break;
                        }
                    }
                }
            }
            // Unmatched buttons keep their original order under OTHER, because Remove preserves
            // the order of those left.
            if (chapters.Count > 0)
            {
                foreach (var button in chapters)
                {
                    ChapterCategoriesWithButtons.Add("OTHER", button);
                }
            }
            Log.LogDebug("SORTED ALL CHAPTERS");
        }
    }
    /// <summary>
    /// Same flow as LoadAllChapters, over the save-slot tag and SavesCategories, ending in
    /// SortAllSaves.
    /// </summary>
    public static async Task LoadAllSaves(List<SlotRowPanel> buttons)
    {
        await ClearChapterCheck();
        if (SavesCategories.Count == 0)
        {
            if (FirstPaths.ContainsKey(SavesTag))
            {
                foreach (var path in FirstPaths[SavesTag])
                {
                    SavesCategories = await Load(path, SavesCategories);
                }
            }
            if (RegisteredPaths.ContainsKey(SavesTag))
            {
                foreach (var path in RegisteredPaths[SavesTag])
                {
                    SavesCategories = await Load(path, SavesCategories);
                }
            }
        }
        int totalSaves = 0;
        foreach (var category in SavesCategories)
        {
            totalSaves += category.Value.Count;
        }
        Log.LogDebug($"{SavesCategories.Keys.Count} CATEGORIES and {totalSaves} SAVES FOUND IN JSONS!");
        await SortAllSaves(buttons);
    }
    /// <summary>
    /// Like SortAllChapters, but it reads each label from the child named "Slot Text", files
    /// leftovers under EXTRA and uses SavesNumber for the rerun guard.
    /// </summary>
    public static async Task SortAllSaves(List<SlotRowPanel> buttons)
    {
        Log.LogDebug("SORTING SAVES");
        List<SlotRowPanel> saves = new List<SlotRowPanel>(buttons);
        Log.LogDebug($"SORTING {saves.Count} BUTTONS");
        if (SavesNumber != saves.Count && saves.Count != 0)
        {
            SavesNumber = saves.Count;
            SavesCategoriesWithButtons.Clear();
            Log.LogDebug($"SORTING {buttons.Count} BUTTONS into {SavesCategories.Keys.Count} SAVES");
            foreach (var category in SavesCategories.Keys)
            {
                foreach (var entry in SavesCategories[category])
                {
                    List<SlotRowPanel> savesToSort = new List<SlotRowPanel>(buttons);
                    foreach (var button in buttons)
                    {
                        string? name = button.transform.Find("Slot Text").GetComponent<TMPro.TextMeshProUGUI>().text.ToLower();
                        if (name == entry.ToLower())
                        {
                            saves.Remove(button);
                            savesToSort.Remove(button);
                            Log.LogDebug($"Placing Button {name} into {category}");
                            SavesCategoriesWithButtons.Add(category, button);
                            break;
                        }
                    }
                    foreach (var button in savesToSort)
                    {
                        string? name = button.transform.Find("Slot Text").GetComponent<TMPro.TextMeshProUGUI>().text.ToLower();
                        if (name.Contains(entry.ToLower()))
                        {
                            saves.Remove(button);
                            Log.LogDebug($"Placing Button {name} into {category}");
                            SavesCategoriesWithButtons.Add(category, button);
                            break;
                        }
                    }
                }
            }
            if (saves.Count > 0)
            {
                foreach (var button in saves)
                {
                    SavesCategoriesWithButtons.Add("EXTRA", button);
                }
            }
            Log.LogDebug("SORTED ALL SAVES");
        }
    }
    /// <summary>
    /// Fills ChapterDefinitions once, while it is empty; registered files are read last, so their
    /// chapters override same-named ones from FirstPaths.
    /// </summary>
    public static async Task PopulateCategories()
    {
        if (ChapterDefinitions.Count == 0)
        {
            if (FirstPaths.ContainsKey(LayerTag))
            {
                foreach (var path in FirstPaths[LayerTag])
                {
                    ChapterDefinitions = await LoadLayers(path, ChapterDefinitions);
                }
            }
            if (RegisteredPaths.ContainsKey(LayerTag))
            {
                foreach (var path in RegisteredPaths[LayerTag])
                {
                    ChapterDefinitions = await LoadLayers(path, ChapterDefinitions);
                }
            }
        }
    }
    /// <summary>
    /// Clears all sorted difficulty buttons as soon as any stored one compares equal to null, which
    /// for Unity objects includes destroyed ones, so LoadAllDifficulties sorts again. Returning
    /// right after Clear stops the foreach from continuing over a modified dictionary, which would
    /// throw.
    /// </summary>
    public static async Task ClearDifficultyCheck()
    {
        foreach (var category in DifficultyCategoriesWithButtons.Keys)
        {
            for (int i = 0; i < DifficultyCategoriesWithButtons[category].Count; i++)
            {
                if (DifficultyCategoriesWithButtons[category][i] == null)
                {
                    DifficultyCategoriesWithButtons.Clear();
                    return;
                }
            }
        }
    }
    /// <summary>
    /// Same check for chapter buttons; it also resets ChapterNumber to 999 so the count guard in
    /// SortAllChapters lets the next call sort.
    /// </summary>
    public static async Task ClearChapterCheck()
    {
        foreach (var category in ChapterCategoriesWithButtons.Keys)
        {
            for (int i = 0; i < ChapterCategoriesWithButtons[category].Count; i++)
            {
                if (ChapterCategoriesWithButtons[category][i] == null)
                {
                    ChapterNumber = 999;
                    ChapterCategoriesWithButtons.Clear();
                    return;
                }
            }
        }
    }
    /// <summary>
    /// Here the only rerun guard is whether DifficultyCategoriesWithButtons is empty, and the match
    /// loops have no break, so every button that equals or contains an entry is placed for that
    /// entry.
    /// </summary>
    public static async Task LoadAllDifficulties(DifficultySelectButton[] allDifficulties)
    {

        // Working copy from which placed buttons are removed; what is left at the end becomes
        // EXTRA.
        List<DifficultySelectButton> difficulties = new List<DifficultySelectButton>(allDifficulties);
        await ClearDifficultyCheck();
        if (DifficultyCategories.Count == 0)
        {
            if (FirstPaths.ContainsKey(DifficultyTag))
            {
                foreach (var path in FirstPaths[DifficultyTag])
                {
                    DifficultyCategories = await Load(path, DifficultyCategories);
                }
            }
            if (RegisteredPaths.ContainsKey(DifficultyTag))
            {
                foreach (var path in RegisteredPaths[DifficultyTag])
                {
                    DifficultyCategories = await Load(path, DifficultyCategories);
                }
            }
        }
        if (DifficultyCategoriesWithButtons.Count == 0)
        {
            foreach (var category in DifficultyCategories.Keys)
            {
                foreach (var entry in DifficultyCategories[category])
                {
                    List<DifficultySelectButton> difficultiesToSort = new List<DifficultySelectButton>(allDifficulties);
                    foreach (var button in allDifficulties)
                    {
                        string? name = button.transform.GetChild(0).GetComponent<TMPro.TextMeshProUGUI>().text.ToLower();
                        if (name == entry.ToLower())
                        {
                            difficulties.Remove(button);
                            difficultiesToSort.Remove(button);
                            DifficultyCategoriesWithButtons.Add(category, button);
                        }
                    }
                    foreach (var button in difficultiesToSort)
                    {
                        string? name = button.transform.GetChild(0).GetComponent<TMPro.TextMeshProUGUI>().text.ToLower();
                        if (name.Contains(entry.ToLower()))
                        {
                            difficulties.Remove(button);
                            DifficultyCategoriesWithButtons.Add(category, button);
                        }
                    }
                }
            }
            if (difficulties.Count > 0)
            {
                foreach (var button in difficulties)
                {
                    DifficultyCategoriesWithButtons.Add("EXTRA", button);
                }
            }
        }
    }
    /// <summary>
    /// Merges one file's categories into the given map and returns that same map. An existing
    /// category gets the new entries appended, duplicates included, while a new one stores the
    /// deserialized list itself. A missing file is logged and the map returned unchanged. The body
    /// has no await, so the task is already complete when returned.
    /// </summary>
    public static async Task<Dictionary<string, List<string>>> Load(string path, Dictionary<string, List<string>> categories)
    {
        if (!File.Exists(path))
        {
            Log.Error($"JSON file not found: {path}");
            return categories;
        }

        string json = File.ReadAllText(path);

        // Content that is the JSON literal null gives null here and leaves the map unchanged;
        // malformed JSON throws from JsonConvert instead.
        EntryDatabase? db = JsonConvert.DeserializeObject<EntryDatabase>(json);

        if (db != null)
        {
            foreach (var category in db.categories)
            {
                if (categories.ContainsKey(category.name))
                {
                    categories[category.name].AddRange(category.entries);
                }
                else
                {
                    categories.Add(category.name, category.entries);
                }
                // The bracketed number is the category total after the merge: 3 new entries into a
                // category already holding 2 log [5].
                Log.LogDebug($"Writing {category.entries.Count} ENTRIES into {category.name} [{categories[category.name].Count}]");
            }
        }
        return categories;
    }
    /// <summary>
    /// Assigning through the indexer lets a same-named chapter from a later file replace the
    /// earlier one instead of throwing, as Add would.
    /// </summary>
    public static async Task<Dictionary<string, ChapterEntry>> LoadLayers(string path, Dictionary<string, ChapterEntry> chapters)
    {
        if (!File.Exists(path))
        {
            Log.Error($"JSON file not found: {path}");
            return chapters;
        }

        string json = File.ReadAllText(path);

        ChapterDatabase? db = JsonConvert.DeserializeObject<ChapterDatabase>(json);

        if (db != null)
        {
            foreach (var chapter in db.Chapters)
            {
                chapters[chapter.Name.ToLower()] = chapter;
            }
        }
        return chapters;
    }
    public static void RegisterDifficultyPath(string path)
    {
        RegisterPath(DifficultyTag, path);
    }
    public static void RegisterChapterPath(string path)
    {
        RegisterPath(ChapterTag, path);
    }
    public static void RegisterLayerPath(string path)
    {
        RegisterPath(LayerTag, path);
    }
    /// <summary>
    /// Looks for data/&lt;path&gt;.&lt;key&gt;.json in the folder of the running assembly and,
    /// after a warning, falls back to &lt;path&gt;.&lt;key&gt;.json in that folder. The fallback is
    /// stored without checking that it exists, and a missing file is reported only later by Load.
    /// </summary>
    public static void RegisterPath(string key, string path)
    {
        string? folderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string newPath = Path.Combine(folderPath, "data/" + path + "." + key + ".json");
        if (!File.Exists(newPath))
        {
            Log.Warn($"JSON file not found: {newPath}");
            newPath = Path.Combine(folderPath, path + "." + key + ".json");
        }
        // The full resolved path, folder included, decides the list: any path containing
        // LayerConfigurator goes to FirstPaths, which the loaders read first.
        if (newPath.Contains("LayerConfigurator"))
        {
            FirstPaths ??= new();
            FirstPaths.Add(key, newPath);
        }
        else
        {
            RegisteredPaths ??= new();
            RegisteredPaths.Add(key, newPath);
        }
    }
    /// <summary>
    /// Takes an already complete path and infers the tag from the file-name suffix it contains,
    /// checked in the order shown so the first match wins; a path matching none of the four
    /// suffixes is ignored without logging.
    /// </summary>
    public static void RegisterFullPath(string mod, string path)
    {
        string key;
        if (path.Contains("difficulties.json"))
        {
            key = DifficultyTag;
        }
        else if (path.Contains("chapters.json"))
        {
            key = ChapterTag;
        }
        else if (path.Contains("layers.json"))
        {
            key = LayerTag;
        }
        else if (path.Contains("saveslots.json"))
        {
            key = SavesTag;
        }
        else return;
        bool first = false;
        // Files from the mod equal to ModPath are read first; all others go to RegisteredPaths and
        // are logged with the mod name.
        if (mod == ModPath)
        {
            FirstPaths ??= new();
            FirstPaths.Add(key, path);
            first = true;
        }
        else
        {
            RegisteredPaths ??= new();
            RegisteredPaths.Add(key, path);
        }
        string fileName = Path.GetFileName(path);
        if (first)
        {
            Log.Log($"Loaded [{fileName}]");
        }
        else
        {
            Log.Log($"Loaded [{fileName}] ({mod})");
        }
    }
}

/// <summary>
/// Plain value bundle of spacing, scroll feel and anchor, offset and pivot vectors for a viewport,
/// its content, the root and a scrollbar.
/// </summary>
public struct ScrollViewParameters
{
    public float spacing;
    public float elasticity;
    public float scrollSensitivity;

    public Vector2 viewportAnchorMin;
    public Vector2 viewportAnchorMax;
    public Vector2 viewportOffsetMin;
    public Vector2 viewportOffsetMax;

    public Vector2 contentAnchorMin;
    public Vector2 contentAnchorMax;
    public Vector2 contentOffsetMin;
    public Vector2 contentOffsetMax;
    public Vector2 contentPivot;

    public float preferredElementHeight;

    public Vector2 anchorMin;
    public Vector2 anchorMax;
    public Vector2 offsetMin;
    public Vector2 offsetMax;
    public Vector2 pivot;

    public Vector2 scrollbarOffsetMin;
    public Vector2 scrollbarOffsetMax;
    public Vector2 scrollbarAnchorMin;
    public Vector2 scrollbarAnchorMax;
    public Vector2 scrollbarPivot;

    /// <summary>
    /// Parameterless struct constructor that supplies the defaults; it runs only for new
    /// ScrollViewParameters(), while default(ScrollViewParameters) and fresh array elements get
    /// all-zero fields.
    /// </summary>
    public ScrollViewParameters()
    {
        spacing = -1f;
        elasticity = 0.1f;
        scrollSensitivity = 5f;
        viewportAnchorMin = new Vector2(0f, 0f);
        viewportAnchorMax = new Vector2(1f, 1f);
        viewportOffsetMin = new Vector2(0f, 0f);
        viewportOffsetMax = new Vector2(0f, 0f);
        contentAnchorMin = new Vector2(0f, 0f);
        contentAnchorMax = new Vector2(1f, 1f);
        contentOffsetMin = new Vector2(0f, 0f);
        contentOffsetMax = new Vector2(0f, 0f);
        contentPivot = new Vector2(0.5f, 0.5f);
        preferredElementHeight = 0f;
        anchorMin = new Vector2(0f, 0f);
        anchorMax = new Vector2(1f, 1f);
        offsetMin = new Vector2(0f, 0f);
        offsetMax = new Vector2(0f, 0f);
        pivot = new Vector2(0.5f, 0.5f);
        scrollbarOffsetMin = new Vector2(0f, 0f);
        scrollbarOffsetMax = new Vector2(20f, 0f);
        scrollbarAnchorMin = new Vector2(0f, 0f);
        scrollbarAnchorMax = new Vector2(0f, 0f);
        scrollbarPivot = new Vector2(0f, 0f);
    }
}
