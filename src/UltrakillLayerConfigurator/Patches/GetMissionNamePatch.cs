/*
 * Harmony prefixes on GetMissionName's two lookups: a level number found in
 * CustomMainMenuManager.NameCache sets the result and returns false, which skips the original,
 * while a miss returns true.
 */
using HarmonyLib;
using UltrakillLayerConfigurator.Scripts;

namespace UltrakillLayerConfigurator.Patches;
[HarmonyPatch(typeof(GetMissionName))]
public class GetMissionNamePatch
{
    // The names that layers.json gives; other levels are left to the game
    [HarmonyPrefix]
    [HarmonyPatch("GetMission")]
    public static bool GetMissionPrefix(int __0, ref string __result)
    {
        return !CustomMainMenuManager.NameCache.TryGetValue(__0, out __result);
    }

    [HarmonyPrefix]
    [HarmonyPatch("GetMissionNameOnly")]
    public static bool GetMissionNameOnlyPrefix(int __0, ref string __result)
    {
        // The cached name is returned whole here too, with nothing cut off before ": ".
        return !CustomMainMenuManager.NameCache.TryGetValue(__0, out __result);
    }
}
