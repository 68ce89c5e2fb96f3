using HarmonyLib;
using UltrakillLayerConfigurator.Scripts;

// In this namespace, and not in .Patches, so that typeof(GetMissionName) in LayerPlugin names this patch
// and not the game's class of the same name in the global namespace
namespace UltrakillLayerConfigurator;
[HarmonyPatch(typeof(global::GetMissionName))]
public class GetMissionName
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
        return !CustomMainMenuManager.NameCache.TryGetValue(__0, out __result);
    }
}
