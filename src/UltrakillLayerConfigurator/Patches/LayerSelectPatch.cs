/*
 * Harmony runs CheckScorePostfix after each LayerSelect.CheckScore call and recolours that layer's
 * Image. Layers found in CustomMainMenuManager's base colour cache get their LayerPRankColorCache
 * colour when allPerfects equals levelAmount, and their base colour otherwise. All other layers
 * are left untouched.
 */
using HarmonyLib;
using UltrakillLayerConfigurator.Scripts;
using UnityEngine.UI;

namespace UltrakillLayerConfigurator.Patches;
[HarmonyPatch(typeof(LayerSelect))]
public class LayerSelectPatch
{
    [HarmonyPostfix]
    [HarmonyPatch("CheckScore")]
    public static void CheckScorePostfix(LayerSelect __instance)
    {
        // Only the layers made from layers.json get their own colours
        if (!CustomMainMenuManager.LayerBaseColorCache.ContainsKey(__instance))
        {
            return;
        }
        if (__instance.allPerfects == __instance.levelAmount)
        {
            __instance.GetComponent<Image>().color = CustomMainMenuManager.LayerPRankColorCache[__instance];
        }
        else
        {
            __instance.GetComponent<Image>().color = CustomMainMenuManager.LayerBaseColorCache[__instance];
        }
    }
}
