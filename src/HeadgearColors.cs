/*
 * Gives the two headgear items in ItemIds colour channels of their own, placed right after the
 * headgear slot. Install reads private game fields and patches three game methods, and
 * RegisterChannels then adds one type asset per item so those channel indices exist. Cosmetic
 * setup points each item's materials at its channel. The colour button passes the item's channel
 * to the colour page through Harmony's prefix-to-postfix state. A headgear colour click is copied
 * into both channels. Each patch first checks that the channels exist and does nothing otherwise.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Woolbeestiary;

internal static class HeadgearColors
{
    /// <summary>
    /// Order matters: an id's position picks its channel, which is FirstItemIndex plus that
    /// position.
    /// </summary>
    private static readonly string[] ItemIds =
    [
        "woolbeestiary:headgear-antennae",
        "woolbeestiary:headgear-horns",
    ];

    private static AccessTools.FieldRef<MenuManager, MenuPage> currentPage;
    private static AccessTools.FieldRef<MenuManager, MenuPageIndex> currentPageIndex;
    private static AccessTools.FieldRef<MenuButton, bool> menuButtonClicked;
    private static AccessTools.FieldRef<MetaManager, int[]> equippedColors;
    private static bool installed;

    internal static void Install(ManualLogSource logger)
    {
        // One Harmony instance owns every patch here, so UnpatchSelf on failure removes any
        // patches applied before the exception.
        var harmony = new Harmony(Info.Guid + ".HeadgearColors");
        // Any missing field or method throws here. Then installed stays false, so RegisterChannels
        // adds no channels, and the patches already applied are removed.
        try
        {
            currentPage = AccessTools.FieldRefAccess<MenuManager, MenuPage>("currentMenuPage");
            currentPageIndex = AccessTools.FieldRefAccess<MenuManager, MenuPageIndex>("currentMenuPageIndex");
            menuButtonClicked = AccessTools.FieldRefAccess<MenuButton, bool>("clicked");
            equippedColors = AccessTools.FieldRefAccess<MetaManager, int[]>("colorsEquipped");
            harmony.Patch(AccessTools.Method(typeof(Cosmetic), nameof(Cosmetic.Setup)), postfix: Patch(nameof(SetMaterialColorIndex)));
            // The prefix records the item's channel before the button runs, and the postfix reads
            // it afterwards, once the menu page has changed.
            harmony.Patch(AccessTools.Method(typeof(MenuElementCosmeticButton), "ChangeColorButton"),
                prefix: Patch(nameof(SelectItem)), postfix: Patch(nameof(SetPickerColorIndex)));
            harmony.Patch(AccessTools.Method(typeof(MenuButtonColor), "Update"),
                prefix: Patch(nameof(SetGroupColor)));
            installed = true;
        }
        catch (Exception exception)
        {
            harmony.UnpatchSelf();
            logger.LogWarning($"Independent Headgear colors are unavailable with this game build. {exception}");
        }
    }

    private static HarmonyMethod Patch(string name) => new(typeof(HeadgearColors), name);

    internal static void RegisterChannels(MetaManager manager, CosmeticTypeAsset headgear)
    {
        // Without the patches the extra channels would go unused, so none are added.
        if (!installed)
        {
            return;
        }

        for (var index = 0; index < ItemIds.Length; index++)
        {
            // Each clone copies the headgear type asset's settings and then gets its own type
            // number: antennae becomes HeadgearType + 1 and horns HeadgearType + 2.
            var asset = UnityEngine.Object.Instantiate(headgear);
            asset.type = (SemiFunc.CosmeticType)(FirstItemIndex + index);
            asset.name = "Headgear Color - " + ItemIds[index];
            manager.cosmeticTypeAssets.Add(asset);
        }
    }

    internal static int FirstItemIndex => (int)CosmeticSlots.HeadgearType + 1;

    private static int ItemColorIndex(CosmeticAsset asset)
    {
        var manager = MetaManager.instance;
        // Returns -1 for anything that is not headgear, or before RegisterChannels has added the
        // channels, so callers keep the game's own index.
        if (!asset || asset.type != CosmeticSlots.HeadgearType || !manager ||
            manager.cosmeticTypeAssets.Count < FirstItemIndex + ItemIds.Length)
        {
            return -1;
        }

        // An asset whose id is not in ItemIds gets -1; otherwise its position picks the channel.
        var itemIndex = Array.IndexOf(ItemIds, (string)Plugin.AssetId.GetValue(asset));
        return itemIndex < 0 ? -1 : FirstItemIndex + itemIndex;
    }

    private static void SetMaterialColorIndex(Cosmetic __instance, CosmeticAsset ___cosmeticAsset)
    {
        var index = ItemColorIndex(___cosmeticAsset);
        if (index < 0)
        {
            return;
        }

        // Includes inactive children so that every material of the item is redirected.
        foreach (var material in __instance.GetComponentsInChildren<PlayerMaterial>(true))
        {
            material.cosmeticType = (SemiFunc.CosmeticType)index;
        }
    }

    private static void SelectItem(CosmeticAsset ___cosmeticAsset, out int __state)
    {
        var manager = MenuManager.instance;
        // Only a click from the cosmetic creation page counts; -1 tells the postfix to do nothing.
        __state = manager && currentPageIndex(manager) == MenuPageIndex.CosmeticCreation
            ? ItemColorIndex(___cosmeticAsset) : -1;
    }

    private static void SetPickerColorIndex(int __state)
    {
        var manager = MenuManager.instance;
        // Acts only when the button has just opened the colour page. The page then edits the
        // item's own channel instead of the shared headgear channel.
        if (__state >= 0 && manager && currentPageIndex(manager) == MenuPageIndex.Color &&
            currentPage(manager).TryGetComponent(out MenuPageColor pageColor))
        {
            pageColor.colorKey = __state;
        }
    }

    private static void SetGroupColor(MenuPageColor ___menuPageColor, MenuButton ___menuButton,
        bool ___buttonClicked, int ___colorID)
    {
        var manager = MetaManager.instance;
        // Runs only while the colour page edits the headgear channel and the underlying MenuButton
        // reports a click that this colour button has not yet recorded. This copies each click
        // once, before the original Update handles it.
        if (___buttonClicked || !___menuPageColor ||
            ___menuPageColor.colorKey != (int)CosmeticSlots.HeadgearType ||
            !___menuButton || !menuButtonClicked(___menuButton) || !manager)
        {
            return;
        }

        var colors = equippedColors(manager);
        // Skips the fill when the saved colour array is too short to hold the item channels, which
        // would otherwise throw.
        if (colors.Length >= FirstItemIndex + ItemIds.Length)
        {
            Array.Fill(colors, ___colorID, FirstItemIndex, ItemIds.Length);
        }
    }
}
