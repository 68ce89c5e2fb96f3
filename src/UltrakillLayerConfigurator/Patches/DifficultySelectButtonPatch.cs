/*
 * Hooks DifficultySelectButton.Start with a Harmony postfix whose empty body leaves the button's
 * own startup behaviour unchanged.
 */
using HarmonyLib;
using UltrakillLayerConfigurator.Data;
using UltrakillLayerConfigurator.Data.Layers;
using UnityEngine;
using UnityEngine.UI;

namespace UltrakillLayerConfigurator.Patches;
[HarmonyPatch(typeof(DifficultySelectButton))]
public class DifficultySelectButtonPatch
{
    [HarmonyPostfix]
    [HarmonyPatch("Start")]
    public static void StartPostfix(DifficultySelectButton __instance) { }
}
