/*
 * Stops the game's Cosmetic equip animation and custom-type logic from running when an icon is
 * being created and no PlayerCosmetics is attached, using one prefix on both methods.
 */
namespace Woolbeestiary;

using System.Diagnostics.CodeAnalysis;
using BepInEx.Logging;
using HarmonyLib;

/// <summary>Applies the base-game icon-preview fix.</summary>
[SuppressMessage("Security", "CA2001")]
[SuppressMessage("Maintainability", "CA1506", Justification = "Harmony patch targets.")]
internal static class CosmeticIconFix
{
    internal static void Install(ManualLogSource logger)
    {
        Harmony harmony = new(Info.Guid + ".CosmeticIconFix");
        try
        {
            HarmonyMethod skipMissingAvatar = new(typeof(CosmeticIconFix), nameof(HasAvatar));
            harmony.Patch(AccessTools.Method(typeof(Cosmetic), "EquipAnimation"), skipMissingAvatar);
            harmony.Patch(
                AccessTools.Method(typeof(Cosmetic), "CustomTypesLogic"),
                skipMissingAvatar);
        }
        catch (Exception error)
        {
            // Removes every patch under this ID, so the game never runs with only one of the two
            // prefixes.
            harmony.UnpatchSelf();
            logger.LogWarning(
                "Woolbeestiary's standalone cosmetic icon fix could not be applied. " + error);
        }
    }

    /// <summary>
    /// Returning false skips the original. Unity's bool conversion is false for a null or destroyed
    /// PlayerCosmetics, so only icon creation without an avatar is skipped.
    /// </summary>
    private static bool HasAvatar(
        bool ___iconCreation, [SuppressMessage("Style", "IDE1006")] PlayerCosmetics ___playerCosmetics) =>
        !___iconCreation || ___playerCosmetics;
}
