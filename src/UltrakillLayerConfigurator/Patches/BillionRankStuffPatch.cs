using HarmonyLib;
using System.Reflection;
using UltrakillLayerConfigurator.Data.Layers;

namespace UltrakillLayerConfigurator.Patches;

[HarmonyPatch]
public class BillionRankStuffPatch
{
    // no target (another BillionNemesis version): the patch is skipped
    static bool Prepare() => TargetMethod() != null;

    /// <summary>
    /// Resolved by name, so this assembly needs no reference to BillionNemesis.
    /// </summary>
    static MethodBase TargetMethod()
    {
        var type = AccessTools.TypeByName("BillionNemesis.RankStuff");
        if (type == null) return null; // fail-safe so Harmony won't crash

        return AccessTools.Method(type, "UpdateRanksAndColors");
    }

    // Disable original colors
    static bool Prefix()
    {
        // Harmony then skips UpdateRanksAndColors on every call.
        return false;
    }
}
