/*
 * Wraps ChapterSelectButton.CheckScore with a Harmony prefix and postfix that keep the button's
 * original background and rank sprites unless the gold and perfect counts cover every layer. The
 * prefix resets both sprites and, when BillionNemesis is installed, sets an enabled flag on its
 * plugin instance according to whether the button's label contains "nemesis". After CheckScore
 * runs, the postfix restores each original sprite whose count falls short of the chapter's layer
 * count.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UltrakillLayerConfigurator.Data;
using UltrakillLayerConfigurator.Data.Layers;
using UnityEngine;
using UnityEngine.UI;

namespace UltrakillLayerConfigurator.Patches;
[HarmonyPatch(typeof(ChapterSelectButton))]
public class ChapterSelectButtonPatch
{
    /// <summary>
    /// Resolved by name once, when the class is first used; a null PluginType skips the nemesis
    /// toggle below.
    /// </summary>
    private static readonly Type PluginType = AccessTools.TypeByName("BillionNemesis.NemesisThorn");
    private static readonly Type ConfigurableType = AccessTools.TypeByName("ThornClient.Core.Configurable");
    /// <summary>
    /// Delegates that read and write private fields of ChapterSelectButton by name, so the patches
    /// swap sprites without a reflection lookup on each call.
    /// </summary>
    private static readonly AccessTools.FieldRef<ChapterSelectButton, Sprite> OriginalSpriteRef = AccessTools.FieldRefAccess<ChapterSelectButton, Sprite>("originalSprite");
    private static readonly AccessTools.FieldRef<ChapterSelectButton, Sprite> OriginalRankSpriteRef = AccessTools.FieldRefAccess<ChapterSelectButton, Sprite>("originalRankSprite");
    private static readonly AccessTools.FieldRef<ChapterSelectButton, Sprite> PRankButtonBgRef = AccessTools.FieldRefAccess<ChapterSelectButton, Sprite>("buttonOnP");
    private static readonly AccessTools.FieldRef<ChapterSelectButton, Sprite> PRankRankButtonRef = AccessTools.FieldRefAccess<ChapterSelectButton, Sprite>("rankOnP");
    private static readonly AccessTools.FieldRef<ChapterSelectButton, Image> ButtonBgRef = AccessTools.FieldRefAccess<ChapterSelectButton, Image>("buttonBg");
    private static readonly AccessTools.FieldRef<ChapterSelectButton, Image> RankButtonRef = AccessTools.FieldRefAccess<ChapterSelectButton, Image>("rankButton");
    [HarmonyPostfix]
    [HarmonyPatch("CheckScore")]
    public static void CheckScorePostfix(ChapterSelectButton __instance)
    {
        // If the chapter has enough golds, the postfix is skipped
        if (__instance.golds != __instance.layersInChapter.Length)
        {
            ButtonBgRef(__instance).sprite = OriginalSpriteRef(__instance);
        }
        // Same rule for the rank sprite: 4 layers with 3 all-perfects put the original rank sprite
        // back.
        if (__instance.allPerfects != __instance.layersInChapter.Length)
        {
            RankButtonRef(__instance).sprite = OriginalRankSpriteRef(__instance);
        }
    }
    [HarmonyPrefix]
    [HarmonyPatch("CheckScore")]
    public static void CheckScorePrefix(ChapterSelectButton __instance)
    {
        // Sprites are reset both before and after the toggle, so CheckScore always starts from the
        // originals.
        ButtonBgRef(__instance).sprite = OriginalSpriteRef(__instance);
        RankButtonRef(__instance).sprite = OriginalRankSpriteRef(__instance);

        if (LayerPlugin.IsBillionNemesisInstalled)
        {
            // For ThornClient/BillionNemesis nemesis chapter
            if (PluginType != null)
            {
                FieldInfo field = AccessTools.Field(PluginType, "Instance");
                object instance = field?.GetValue(null);
                if (instance != null)
                {
                    FieldInfo setEnabled = AccessTools.Field(ConfigurableType, "_isEnabled");
                    bool isNemesisChapter = __instance.transform.GetChild(0).GetComponent<TMPro.TextMeshProUGUI>().text.ToLower().Contains("nemesis");
                    // switchedLast is shared by every button and starts false, so the flag is
                    // written only when the label kind changes: a plain chapter first writes
                    // nothing, a nemesis one then writes true, and the next plain one writes
                    // false.
                    if (switchedLast != isNemesisChapter)
                    {
                        switchedLast = isNemesisChapter;
                        setEnabled?.SetValue(instance, switchedLast);
                    }
                }
            }
        }
        ButtonBgRef(__instance).sprite = OriginalSpriteRef(__instance);
        RankButtonRef(__instance).sprite = OriginalRankSpriteRef(__instance);
    }
    private static bool switchedLast = false;
}
