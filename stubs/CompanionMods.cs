// Stand-ins for the mods Menu Cleaner talks to (BillionNemesis with ThornClient, StrayMode, UltraStats,
// Ultraskins, Title Screen Quick Access): only the members and menu objects the plug-in reaches. Each comes
// alive only when the chainloader finds its folder in the plugins folder.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using TMPro;
using UnityEngine;

namespace ThornClient.Core
{
    public class Configurable
    {
        /// <summary>
        /// Never assigned here, so IsEnabled is always false in this stub, whatever the real mod's
        /// settings would give.
        /// </summary>
        private bool _isEnabled;
        public bool IsEnabled => _isEnabled;
    }
}

namespace BillionNemesis
{
    public class NemesisThorn : ThornClient.Core.Configurable
    {
        public static NemesisThorn Instance;
    }

    public static class ChangedInfo
    {
        public static List<string> ChangedLayers = new();
    }

    public static class RankStuff
    {
        // recolours every chapter's rank in nemesis pink
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void UpdateRanksAndColors()
        {
            foreach (ChapterSelectButton chapter in Object.FindObjectsOfType<ChapterSelectButton>())
                chapter.rankText.color = new Color(1f, 0f, 0.686f);
        }
    }

    // Its changed layers are listed, one a line, in changed_layers.txt in its folder.
    [BepInPlugin("billy.billionnemesis", "BillionNemesis", "1.0.0")]
    public class BillionNemesisPlugin : BaseUnityPlugin
    {
        bool titled;

        void Awake()
        {
            NemesisThorn.Instance = new NemesisThorn();
            string list = Path.Combine(Path.GetDirectoryName(BepInEx.Bootstrap.Chainloader.PluginInfos["billy.billionnemesis"].Location), "changed_layers.txt");
            if (File.Exists(list)) ChangedInfo.ChangedLayers.AddRange(File.ReadAllLines(list));
        }

        void Update()
        {
            GameObject title = GameObject.Find("/Canvas")?.transform.Find("Chapter Select/Title (2)")?.gameObject;
            if (!titled && title)
            {
                title.GetComponent<TextMeshProUGUI>().text += "\n<color=#ff00af>(NEMESIS)</color>";
                titled = true;
            }
            if (GameObject.Find("/Canvas/Chapter Select")) RankStuff.UpdateRanksAndColors();
        }
    }
}

namespace CompanionMods
{
    /// <summary>
    /// Empty plug-ins: in this stub they only give the chainloader their GUIDs, and none of the
    /// real mod's own behaviour runs.
    /// </summary>
    [BepInPlugin("atom.ultrastats", "UltraStats", "1.0.0")]
    public class UltraStatsPlugin : BaseUnityPlugin { }

    [BepInPlugin("com.github.end-4.titleScreenQuickAccess", "Title Screen Quick Access", "1.0.0")]
    public class TitleScreenQuickAccessPlugin : BaseUnityPlugin { }

    // Both put their button on the main menu once it is there, as a copy of their prefab.
    [BepInPlugin("plonk.straymode", "StrayMode", "1.0.0")]
    public class StrayModePlugin : BaseUnityPlugin
    {
        bool placed;

        void Update()
        {
            GameObject canvas = GameObject.Find("/Canvas");
            if (placed || !canvas) return;
            placed = true;
            var links = new GameObject("Straymode Site Links(Clone)");
            links.transform.SetParent(canvas.transform);
            var button = new GameObject("STRAYMODE Collapsed");
            button.transform.SetParent(links.transform);
            ((RectTransform)button.transform).offsetMin = new Vector2(-200, -40);
            ((RectTransform)button.transform).offsetMax = new Vector2(0, 0);
        }
    }

    [BepInPlugin("ultrakill.UltraSkins.bobthecorn", "Ultraskins", "1.0.0")]
    public class UltraskinsPlugin : BaseUnityPlugin
    {
        bool placed;

        void Update()
        {
            GameObject canvas = GameObject.Find("/Canvas");
            if (placed || !canvas) return;
            placed = true;
            var button = new GameObject("ultraskinsmenubutton(Clone)");
            button.transform.SetParent(canvas.transform);
            button.transform.localScale = new Vector3(2, 2, 1);
            new GameObject("Image", typeof(UnityEngine.UI.Image)).transform.SetParent(button.transform);
        }
    }
}
