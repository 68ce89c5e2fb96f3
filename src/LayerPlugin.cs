/*
 * Registers a BepInEx plugin that builds its settings page while the object is constructed,
 * applies Harmony patches in Awake, and in Start records which optional companion plugins are
 * loaded and indexes JSON files. The constructor sets the static Instance and creates the config
 * before Unity calls Awake. Awake creates the Log, which Start then uses. Start walks every loaded
 * plugin's folder and hands each .json path to JsonReader under that plugin's key. The settings
 * page has one toggle and two panels that behave as buttons.
 */
using BepInEx;
using HarmonyLib;
using Steamworks;
using UltrakillLayerConfigurator.Data;
using UltrakillLayerConfigurator.Patches;
using PluginConfig.API;
using PluginConfig.API.Fields;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using UltrakillModLib;
using UnityEngine;
using UnityEngine.UI;

namespace UltrakillLayerConfigurator
{
    [BepInPlugin(ModPath, "Menu Cleaner", "1.2.2")]
    [BepInDependency("billy.billionnemesis", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.github.end-4.thornClient", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("net.modder.ultrakill.GOOPYlib")]
    public class LayerPlugin : BaseUnityPlugin
    {
        // Singleton instance of the LayerPlugin
        public static LayerPlugin Instance { get; private set; }
        /// <summary>
        /// Assigned only in Awake, so it is still null while the constructor and CreateConfig run,
        /// and calling it there would throw a NullReferenceException.
        /// </summary>
        internal static DebugLog Log;

        public LayerPlugin()
        {
            Instance = this;
            // Runs before Awake, so the settings page exists before any patch is applied.
            CreateConfig();
        }
        private PluginConfigurator config;

        public const string ModName = "Modder's Menu Cleaner";
        public const string ModPath = "net.modder.ultrakill.LayerConfigurator";

        public BoolField IgnoreUnreleasedLevels;
        private const string IgnoreUnreleasedLevelsName = "Ignore RANKS from Unreleased Levels";

        private const string ConfigLocationButtonName = "Open CONFIG Folder";
        private const string FeedbackButtonName = "Send FEEDBACK / REPORT BUG (discord)";
        
        /// <summary>
        /// These flags are filled in Start from the chainloader's plugin table and read false until
        /// Start has run.
        /// </summary>
        public static bool IsBillionNemesisInstalled = false;
        public static bool IsUltraStatsInstalled = false;
        public static bool IsStrayModeInstalled = false;
        public static bool IsUltraskinsInstalled = false;
        public static bool IsTitleScreenQuickAccessInstalled = false;

        void Awake()
        {
            // The Harmony id reuses ModPath, the same GUID given to BepInPlugin, and each patch
            // class is applied one by one rather than scanning the whole assembly.
            Harmony harmony = new Harmony(ModPath);
            harmony.CreateClassProcessor(typeof(ChapterSelectButtonPatch)).Patch();
            harmony.CreateClassProcessor(typeof(LayerSelectPatch)).Patch();
            harmony.CreateClassProcessor(typeof(DifficultySelectButtonPatch)).Patch();
            harmony.CreateClassProcessor(typeof(GearCheckEnablerPatch)).Patch();
            harmony.CreateClassProcessor(typeof(GetMissionNamePatch)).Patch();


            // This patch targets the soft-dependency plugin, so it is applied only when that
            // plugin is present in the loaded set.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("billy.billionnemesis"))
            {
                harmony.CreateClassProcessor(typeof(BillionRankStuffPatch)).Patch();
            }


            Log = new(ModName, ConsoleColor.DarkCyan, false);

            Log.Log("The goop is in the bag.");
        }
        void Start()
        {
            // I have to get A LOT of metadata paths for missions

            IsBillionNemesisInstalled = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("billy.billionnemesis");
            if (IsBillionNemesisInstalled)
                Log.Log("BILLION NEMESIS is ACTIVE");

            IsUltraStatsInstalled = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("atom.ultrastats");
            if (IsUltraStatsInstalled)
                Log.Log("ULTRASTATS is ACTIVE");

            IsStrayModeInstalled = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("plonk.straymode");
            if (IsStrayModeInstalled)
                Log.Log("STRAYMODE is ACTIVE");

            IsUltraskinsInstalled = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("ultrakill.UltraSkins.bobthecorn");
            if (IsUltraskinsInstalled)
                Log.Log("ULTRASKINS_GC is ACTIVE");

            IsTitleScreenQuickAccessInstalled = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.github.end-4.titleScreenQuickAccess");
            if (IsTitleScreenQuickAccessInstalled)
                Log.Log("TITLE SCREEN QUICK ACCESS is ACTIVE");



            // For each loaded plugin, the file name is cut from its assembly path to get its
            // folder; for example ".../plugins/Foo/Foo.dll" becomes ".../plugins/Foo/", and
            // ".../plugins/Foo/data/x.json" is then registered under Foo's key.
            foreach (string key in BepInEx.Bootstrap.Chainloader.PluginInfos.Keys)
            {
                PluginInfo _info = BepInEx.Bootstrap.Chainloader.PluginInfos[key];
                string assemblyLocation = _info.Location;
                string FileName = Path.GetFileName(assemblyLocation);
                assemblyLocation = assemblyLocation.Replace(FileName, "");
                // Skipping missing folders keeps Directory.GetFiles from throwing
                // DirectoryNotFoundException.
                if (!Directory.Exists(assemblyLocation))
                {
                    continue;
                }
                Log.LogDebug($"FILE PATH: {assemblyLocation} \n EXISTS");
                var files = Directory.GetFiles(assemblyLocation, "*.json", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    JsonReader.RegisterFullPath(key, file);
                }
            }
        }
        void Update()
        {
        }

        /// <summary>
        /// Loads icon.png from beside this assembly as the config page image; a missing or empty
        /// file leaves the image unset.
        /// </summary>
        void SetIcon()
        {
            // Get the path to the current directory
            string currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Construct the full path to the icon file
            string iconFilePath = Path.Combine(currentDirectory, "icon.png");

            // Check if the file exists before attempting to load it
            if (string.IsNullOrEmpty(iconFilePath) || !File.Exists(iconFilePath)) return;

            // Read the bytes from the file
            byte[] pngBytes = File.ReadAllBytes(iconFilePath);

            if (pngBytes.Length == 0) return;

            // Create a texture from the PNG bytes
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // LoadImage replaces the 2x2 starting size with the PNG's real size, so the sprite
            // rectangle below covers the whole image.
            texture.LoadImage(pngBytes);
            // Create a sprite from the texture

            Sprite iconSprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));

            // Needs config to exist already, which holds because CreateConfig calls this right
            // after PluginConfigurator.Create.
            config.image = iconSprite;
        }

        private void CreateConfig()
        {
            config = PluginConfigurator.Create(ModName, ModPath);
            SetIcon();

            // Stored under the key "ignore_unreleased" with a default of false.
            IgnoreUnreleasedLevels = new BoolField(config.rootPanel, IgnoreUnreleasedLevelsName, "ignore_unreleased", false);

            ConfigPanel configLocationButton = new ConfigPanel(config.rootPanel, ConfigLocationButtonName, "config_location_button", ConfigPanel.PanelFieldType.BigButton);
            // Opening this panel runs the action and then closes the panel straight away, so it
            // acts as a button.
            configLocationButton.onPannelOpenEvent += (e) =>
            {
                string currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Passing a folder path to OpenURL opens that folder in the system's file browser.
                Application.OpenURL(currentDirectory);
                configLocationButton.ClosePanel();
            };

            ConfigPanel feedbackButton = new ConfigPanel(config.rootPanel, FeedbackButtonName, "feedback_button", ConfigPanel.PanelFieldType.BigButton);
            feedbackButton.onPannelOpenEvent += (e) =>
            {
                // Opens the feedback invite link through the operating system shell.
                Process.Start("https://discord.gg/INVITE_CODE");
                feedbackButton.ClosePanel();
            };
        }

        /// <summary>
        /// A temporary GameObject hosts a RawImage for FetchAvatar to fill; its texture is flipped
        /// vertically, turned into a centred sprite, and the holder is destroyed afterwards.
        /// </summary>
        private static Sprite SetUserIcon(Friend friend)
        {
            GameObject tempHolder = new GameObject();
            RawImage image = tempHolder.AddComponent<RawImage>();

            SteamController.FetchAvatar(image, friend);

            Texture2D flipped = FlipTexture((Texture2D)image.texture);
            Sprite result = Sprite.Create(flipped, new Rect(0, 0, flipped.width, flipped.height), Vector2.one * 0.5f);

            GameObject.Destroy(tempHolder);
            return result;
        }

        private static Texture2D FlipTexture(Texture2D original)
        {
            Texture2D flipped = new Texture2D(original.width, original.height);
            for (int i = 0; i < original.width; i++)
            {
                for (int j = 0; j < original.height; j++)
                {
                    // Rows are mirrored while columns stay the same; with a height of 64, row 0
                    // goes to row 63 and row 63 goes to row 0.
                    flipped.SetPixel(i, original.height - j - 1, original.GetPixel(i, j));
                }
            }
            // Apply uploads the SetPixel changes; without it the texture keeps its initial
            // contents.
            flipped.Apply();
            return flipped;
        }
    }
}
