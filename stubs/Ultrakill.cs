// Stand-in for ULTRAKILL's own classes that the plug-in uses (the game is not on these machines). Ranks come
// from the host's save file at the current difficulty (PrefsManager "difficulty"). Methods that the plug-in
// patches are real methods kept from inlining.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The save file: one line a level, "<difficulty> <level number> <rank D/C/B/A/S/P> [challenge]".
public static class SaveData
{
    public const int P = 5;
    static readonly Dictionary<(int, int), (int rank, bool challenge)> ranks = new();

    public static void Load(string path)
    {
        foreach (string line in File.ReadAllLines(path))
        {
            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3 || line.StartsWith("#")) continue;
            ranks[(int.Parse(parts[0]), int.Parse(parts[1]))] = ("DCBASP".IndexOf(parts[2]), parts.Length > 3);
        }
    }

    public static int Rank(int level) => ranks.TryGetValue((Difficulty, level), out var r) ? r.rank : -1;
    public static bool Challenge(int level) => ranks.TryGetValue((Difficulty, level), out var r) && r.challenge;
    public static int LevelsDone(bool prime) => ranks.Keys.Select(k => k.Item2).Distinct().Count(l => (l >= 100 && l < 666) == prime);
    public static string RankName(int rank) => rank < 0 ? "" : "DCBASP"[rank].ToString();
    static int Difficulty => MonoSingleton<PrefsManager>.Instance.GetInt("difficulty", 2);
}

public static class ComponentExtensions
{
    public static T GetOrAddComponent<T>(this Component component) where T : Component
    {
        T found = component.GetComponent<T>();
        return found != null ? found : component.gameObject.AddComponent<T>();
    }
}

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    static T instance;
    public static T Instance => instance ? instance : instance = new GameObject(typeof(T).Name).AddComponent<T>();
}

public class PrefsManager : MonoSingleton<PrefsManager>
{
    /// <summary>
    /// Values live only in this dictionary for the run; the game's PrefsManager also keeps its
    /// preferences on disk between sessions.
    /// </summary>
    readonly Dictionary<string, int> ints = new();
    public int GetInt(string key, int fallback = 0) => ints.TryGetValue(key, out int v) ? v : fallback;
    public void SetInt(string key, int value) => ints[key] = value;
}

public static class SceneHelper
{
    public static bool IsSceneRankless { get; set; }
}

public static class SteamController
{
    /// <summary>
    /// The friend is ignored and the target gets a blank 1×1 texture, where the game loads that
    /// Steam user's avatar into it.
    /// </summary>
    public static void FetchAvatar(RawImage target, Friend friend) => target.texture = new Texture2D(1, 1);
}

public static class GetMissionName
{
    internal static readonly Dictionary<int, string> names = new();

    /// <summary>
    /// Names come only from what the host puts in names, and an unknown number gives "LEVEL n"; the
    /// game's GetMissionName holds the names of its own levels.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetMission(int missionNum) => names.TryGetValue(missionNum, out string n) ? n : "LEVEL " + missionNum;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetMissionNameOnly(int missionNum)
    {
        string full = GetMission(missionNum);
        return full.Contains(": ") ? full.Substring(full.IndexOf(": ") + 2) : full;
    }
}

public class OptionsManager : MonoBehaviour
{
    /// <summary>
    /// Only prints the scene name; the game's OptionsManager loads the scene.
    /// </summary>
    public void ChangeLevelAbrupt(string scene) => Console.WriteLine($"[Game] Loading scene: {scene}");
}

public class GearCheckEnabler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }
}

public class HudOpenEffect : MonoBehaviour
{
    public float originalSpeed = 1, speed = 1;
}

public class SlotRowPanel : MonoBehaviour { }

public class LevelSelectAct : MonoBehaviour { }

public class LevelSelectLeaderboard : MonoBehaviour
{
    public string layerLevelNumber;
}

public class SecretMissionPanel : MonoBehaviour
{
    public int missionNumber;
}

// Activates its objects one a frame, in order, each time it is enabled.
public class ObjectActivateInSequence : MonoBehaviour
{
    public GameObject[] objectsToActivate = new GameObject[0];

    void OnEnable()
    {
        foreach (GameObject go in objectsToActivate)
            if (go) go.SetActive(false);
        StartCoroutine(Activate());
    }

    System.Collections.IEnumerator Activate()
    {
        foreach (GameObject go in objectsToActivate)
        {
            yield return null;
            if (go) go.SetActive(true);
        }
    }
}

public class DifficultySelectButton : MonoBehaviour
{
    public int difficulty;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => GetComponent<Button>().onClick.AddListener(() => MonoSingleton<PrefsManager>.Instance.SetInt("difficulty", difficulty));
}

// A chapter button is shown only when enough levels are done, else greyed out under nameWhenDisabled or hidden.
public class MenuActSelect : MonoBehaviour
{
    public string nameWhenDisabled;
    public int requiredLevels;
    public bool hideWhenOff, primeLevels, forceOff;
    [NonSerialized] string nameOn;

    void OnEnable()
    {
        TextMeshProUGUI label = transform.GetChild(0).GetComponent<TextMeshProUGUI>();
        nameOn ??= label.text;
        bool on = !forceOff && SaveData.LevelsDone(primeLevels) >= requiredLevels;
        GetComponent<Button>().interactable = on;
        label.text = on || string.IsNullOrEmpty(nameWhenDisabled) ? nameOn : nameWhenDisabled;
        if (!on && hideWhenOff) gameObject.SetActive(false);
    }
}

public class LevelSelectPanel : MonoBehaviour
{
    public int levelNumber, levelNumberInLayer;
    public Image challengeIcon;
    public GameObject leaderboardPanel;

    internal int Level => levelNumber is 100 or 666 ? levelNumber + levelNumberInLayer - 1 : levelNumber;

    void OnEnable()
    {
        transform.Find("Name").GetComponent<TextMeshProUGUI>().text = GetMissionName.GetMission(Level);
        transform.Find("Stats/Rank").GetComponent<TextMeshProUGUI>().text = SaveData.RankName(SaveData.Rank(Level));
        if (challengeIcon) challengeIcon.color = SaveData.Challenge(Level) ? new Color(1f, 0.686f, 0f) : Color.white;
    }
}

public class LayerSelect : MonoBehaviour
{
    public int layerNumber, levelAmount;
    public bool noSecretMission;
    public SecretMissionPanel secretMissionPanel;
    [NonSerialized] public int trueScore, allPerfects;
    [NonSerialized] public bool complete, gold;

    void OnEnable()
    {
        secretMissionPanel.gameObject.SetActive(!noSecretMission);
        CheckScore();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckScore()
    {
        LevelSelectPanel[] levels = GetComponentsInChildren<LevelSelectPanel>(true);
        trueScore = 0;
        allPerfects = 0;
        complete = true;
        gold = true;
        foreach (LevelSelectPanel level in levels)
        {
            int rank = SaveData.Rank(level.Level);
            if (rank < 0) complete = false;
            else trueScore += rank;
            if (rank == SaveData.P) allPerfects++;
            if (rank != SaveData.P || !SaveData.Challenge(level.Level)) gold = false;
        }
        if (levels.Length > 0) trueScore /= levels.Length;
        GetComponent<Image>().color = allPerfects == levelAmount ? new Color(1f, 0.686f, 0f) : new Color(0f, 0f, 0f, 0.35f);
    }
}

public class ChapterSelectButton : MonoBehaviour
{
    public LayerSelect[] layersInChapter = new LayerSelect[0];
    public TextMeshProUGUI rankText;
    public int totalScore, golds, allPerfects;
    public bool notComplete;
    [SerializeField] Sprite originalSprite, originalRankSprite, buttonOnP, rankOnP;
    [SerializeField] Image buttonBg, rankButton;

    internal void Setup(Sprite pButton, Sprite pRank)
    {
        buttonBg = GetComponent<Image>();
        rankButton = rankText.transform.parent.GetComponent<Image>();
        originalSprite = buttonBg.sprite;
        originalRankSprite = rankButton.sprite;
        buttonOnP = pButton;
        rankOnP = pRank;
    }

    void OnEnable() => CheckScore();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckScore()
    {
        totalScore = 0;
        golds = 0;
        allPerfects = 0;
        notComplete = false;
        foreach (LayerSelect layer in layersInChapter)
        {
            layer.CheckScore();
            totalScore += layer.trueScore;
            if (!layer.complete) notComplete = true;
            if (layer.allPerfects == layer.levelAmount) allPerfects++;
            if (layer.gold) golds++;
        }
        if (layersInChapter.Length == 0) return;
        totalScore /= layersInChapter.Length;
        rankText.text = notComplete ? "" : SaveData.RankName(allPerfects == layersInChapter.Length ? SaveData.P : totalScore);
        if (allPerfects == layersInChapter.Length) rankButton.sprite = rankOnP;
        if (golds == layersInChapter.Length) buttonBg.sprite = buttonOnP;
    }
}
