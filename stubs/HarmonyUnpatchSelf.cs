/*
 * Stand-in for the one member of the mod loader's own Harmony build that the served Lib.Harmony
 * lacks: UnpatchSelf hands on to UnpatchAll with the instance's own ID.
 */
namespace HarmonyLib;

public static class HarmonyUnpatchSelf
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
