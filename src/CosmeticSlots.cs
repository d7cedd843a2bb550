/*
 * Adds three cosmetic types, Backpacks, Eyes and Headgear, past the end of the game's enum, and
 * keeps the game's per-type colour data long enough to cover them. When REPOLib registers a
 * cosmetic, AssignSlot reads its asset ID and, if it matches one of the mod's prefixes, clones the
 * matching built-in type asset into a new slot, adds it to the menu category and retypes the
 * cosmetic. Slot types are enum values that follow one another, and the type list is indexed by
 * them, so slots can only be added in order: Backpacks, then Eyes, then Headgear. Further prefixes
 * give avatars a parent for the new types, pad colour arrays and saved presets, and supply the
 * slot labels.
 */
namespace Woolbeestiary;

using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

/// <summary>Adds Backpack, Eyes and Headgear category-menu slots when REPOLib is installed.</summary>
[SuppressMessage("Maintainability", "CA1502", Justification = "Harmony target setup.")]
[SuppressMessage("Security", "CA2001")]
[SuppressMessage("Maintainability", "CA1506", Justification = "Harmony patch targets.")]
internal static class CosmeticSlots
{
    /// <summary>
    /// Equals the number of enum values, so the new types start at the first index past the game's
    /// own list. This assumes the enum runs 0 to n-1 with no gaps.
    /// </summary>
    private static readonly int SlotIndex = Enum.GetValues(typeof(SemiFunc.CosmeticType)).Length;
    private static readonly SemiFunc.CosmeticType
        BackpackType = (SemiFunc.CosmeticType)SlotIndex;

    /// <summary>
    /// Each type is one index after the previous one. EnsureSlot can only append at index SlotIndex
    /// + 1 once SlotIndex is filled, and the same holds for + 2.
    /// </summary>
    internal static readonly SemiFunc.CosmeticType
        EyesType = (SemiFunc.CosmeticType)(SlotIndex + 1),
        HeadgearType = (SemiFunc.CosmeticType)(SlotIndex + 2);

    private const string BackpackAssetIdPrefix = "woolbeestiary:backpack-";

    private const string HeadgearAssetIdPrefix = "woolbeestiary:headgear-";

    private const SemiFunc.CosmeticType BodyTop = (SemiFunc.CosmeticType)20;
    private const SemiFunc.CosmeticType Eyewear = (SemiFunc.CosmeticType)18;
    private const SemiFunc.CosmeticType Hat = SemiFunc.CosmeticType.Hat;
    private static ManualLogSource? logger;
    private static CosmeticTypeAsset? backpack, eyes, headgear;
    /// <summary>
    /// Each ref returned by these accessors is the MetaManager's own field, so resizing through it
    /// replaces the manager's array or list.
    /// </summary>
    private static AccessTools.FieldRef<MetaManager, int[]> equippedColors = null!;

    private static AccessTools.FieldRef<MetaManager, int[]> previewColors = null!;

    private static AccessTools.FieldRef<MetaManager, List<List<int>>> colorPresets = null!;
    /// <summary>
    /// Starts at the game's type count. EnsureSlot raises it to the type-list length after each
    /// added slot, and every colour array or preset is padded up to it.
    /// </summary>
    private static int colorCount = SlotIndex;

    internal static void Install(ManualLogSource pluginLogger)
    {
        logger = pluginLogger;
        Harmony? harmony = null;
        try
        {
            // Throwing here leaves harmony null, so the catch only logs and there is nothing to
            // undo.
            if (Plugin.AssetId is null)
                throw new MissingFieldException(nameof(CosmeticAsset), "assetId");
            harmony = new(Info.Guid + ".BackpackSlot");
            equippedColors = AccessTools.FieldRefAccess<MetaManager, int[]>("colorsEquipped");
            previewColors = AccessTools
                .FieldRefAccess<MetaManager, int[]>("colorsEquippedPreview");
            colorPresets = AccessTools
                .FieldRefAccess<MetaManager, List<List<int>>>("colorPresets");
            // Picks the single-argument overload, so the other GetLocalizedString overloads stay
            // unpatched.
            MethodInfo? localizedString = AccessTools.FirstMethod(
                typeof(LocalizedAsset),
                method => method.Name == nameof(LocalizedAsset.GetLocalizedString) &&
                    method.GetParameters().Length == 1);

            // Postfix: it runs after REPOLib has added the asset, so AssignSlot can check that the
            // asset is really in cosmeticAssets before retyping it.
            Patch(
                AccessTools.Method(
                    typeof(REPOLib.Modules.Cosmetics),
                    "RegisterCosmeticWithGame"),
                nameof(AssignSlot), postfix: true);
            Patch(
                AccessTools.Method("REPOLib.Patches.MetaManagerPatch:LoadModded"),
                nameof(ExtendSavedPresets), postfix: true);
            // The remaining patches are prefixes. They add a parent and lengthen colour arrays
            // before the game reads them by type index.
            Patch(
                AccessTools.Method(typeof(PlayerCosmetics), "InstantiateCosmetic"),
                nameof(AddAvatarParent));
            Patch(
                AccessTools.Method(typeof(PlayerCosmetics), "SetupColorsLogic"),
                nameof(PrepareAvatarColors));
            Patch(
                AccessTools.Method(typeof(PlayerCosmetics), "SetupColorsAllLogic"),
                nameof(ExtendAvatarColors));
            Patch(localizedString, nameof(GetSlotLabel));
        }
        catch (Exception error)
        {
            // Any missing target or field throws into this catch, and UnpatchSelf removes the
            // patches applied so far, so the slots are either fully installed or absent.
            harmony?.UnpatchSelf();
            logger.LogWarning(
                "Woolbeestiary cosmetic slots are unavailable with this game or REPOLib build. " +
                error);
        }

        void Patch(MethodInfo? original, string patchName, bool postfix = false)
        {
            if (original is null) throw new MissingMethodException("Could not find the target for " + patchName + ".");
            HarmonyMethod patch = new(typeof(CosmeticSlots), patchName);
            harmony!.Patch(
                original,
                prefix: postfix ? null : patch,
                postfix: postfix ? patch : null);
        }
    }

    /// <summary>
    /// Sorts by asset ID. IDs with the eyes prefix go to Eyes, but only if EyeSlot installed first.
    /// The two named head IDs and the headgear prefix go to Headgear. The backpack prefix goes to
    /// Backpacks. Any other ID, or a missing manager or unregistered asset, is left alone.
    /// </summary>
    private static void AssignSlot([SuppressMessage("Style", "IDE1006")] CosmeticAsset __0)
    {
        CosmeticAsset asset = __0;
        string? id = (string?)Plugin.AssetId!.GetValue(asset);
        MetaManager? manager = MetaManager.instance;
        if (id is null || !manager || !manager.cosmeticAssets.Contains(asset)) return;
        if (EyeSlot.Installed && id.StartsWith(
                EyeSlot.AssetIdPrefix, StringComparison.Ordinal))
        {
            AssignEyesSlot(manager, asset, id);
            return;
        }
        if (id is "woolbeestiary:head-antennae" or "woolbeestiary:head-horns" ||
            id.StartsWith(HeadgearAssetIdPrefix, StringComparison.Ordinal))
        {
            AssignHeadgearSlot(manager, asset, id);
            return;
        }
        if (!id.StartsWith(BackpackAssetIdPrefix, StringComparison.Ordinal) ||
            asset.type == BackpackType) return;
        // A backpack authored as FaceMask becomes Body Top first. If the slot then can't be
        // created, it stays Body Top rather than reverting to FaceMask.
        if (asset.type == SemiFunc.CosmeticType.FaceMask)
            asset.type = BodyTop;
        if (asset.type != BodyTop)
        {
            logger!.LogWarning(
                "Set " + id + " to Body Top in Unity to use the backpack slot.");
            return;
        }
        if (EnsureSlot(manager, BodyTop, BackpackType, "Backpacks", ref backpack))
        {
            asset.type = BackpackType;
            logger!.LogInfo("Registered " + id + " in Backpacks.");
        }
        else
        {
            logger!.LogWarning(
                "Could not add a backpack slot for " + id +
                ". The cosmetic will use Body Top.");
        }
    }

    /// <summary>
    /// The asset must be authored as Eyewear, because the Eyes slot is cloned from the Eyewear type
    /// and takes its parent on the avatar. A type already equal to EyesType means this asset was
    /// handled before.
    /// </summary>
    private static void AssignEyesSlot(MetaManager manager, CosmeticAsset asset, string id)
    {
        if (asset.type == EyesType) return;
        if (asset.type != Eyewear)
        {
            logger!.LogWarning(
                "Set " + id + " to Eyewear in Unity to use the Eyes slot.");
            return;
        }
        if (EnsureEyesSlot(manager))
        {
            asset.type = EyesType;
            EyeSlot.SetIcon(asset, id, eyes!);
            logger!.LogInfo("Registered " + id + " in Eyes.");
        }
        else
        {
            logger!.LogWarning(
                "Could not add the Eyes slot for " + id +
                ". The cosmetic will use Eyewear.");
        }
    }

    private static void AssignHeadgearSlot(
        MetaManager manager, CosmeticAsset asset, string id)
    {
        if (asset.type == HeadgearType) return;
        if (asset.type != Hat)
        {
            logger!.LogWarning(
                "Set " + id + " to Hat in Unity to use the Headgear slot.");
            return;
        }
        // Headgear sits at SlotIndex + 2, so Backpacks and Eyes must exist first, or the type list
        // is too short to append at the headgear index.
        if (EnsureEyesSlot(manager) &&
            EnsureSlot(manager, Hat, HeadgearType, "Headgear", ref headgear))
        {
            asset.type = HeadgearType;
            logger!.LogInfo("Registered " + id + " in Headgear.");
        }
        else
        {
            logger!.LogWarning(
                "Could not add the Headgear slot for " + id +
                ". The cosmetic will use Hat.");
        }
    }

    /// <summary>
    /// The &amp;&amp; order matters: Eyes is attempted only after Backpacks holds SlotIndex.
    /// </summary>
    private static bool EnsureEyesSlot(MetaManager manager) =>
        EnsureSlot(manager, BodyTop, BackpackType, "Backpacks", ref backpack) &&
            EnsureSlot(manager, Eyewear, EyesType, "Eyes", ref eyes);

    /// <summary>
    /// Adds a slot only when the type list ends exactly at the slot's index and the enum doesn't
    /// already define that value. Later calls skip creation and just check that the list still
    /// holds the same slot at that index. If anything else appended first, it returns false and the
    /// cosmetic keeps its template type.
    /// </summary>
    private static bool EnsureSlot(
        MetaManager manager,
        SemiFunc.CosmeticType templateType,
        SemiFunc.CosmeticType type,
        string label,
        [SuppressMessage("Style", "IDE0060")]
        ref CosmeticTypeAsset? addedSlot)
    {
        List<CosmeticTypeAsset> types = manager.cosmeticTypeAssets;
        int index = (int)type;
        if (types.Count == index && !Enum.IsDefined(typeof(SemiFunc.CosmeticType), type))
        {
            // The type list is indexed by enum value, so the template is read by casting its type.
            // The check below also requires that asset to carry that type.
            CosmeticTypeAsset template = types[(int)templateType];
            CosmeticCategoryAsset? category = manager.CosmeticCategoryAssets
                .Find(entry => entry && entry.typeList.Contains(templateType));
            if (category && template && template.type == templateType)
            {
                // The clone copies the template's settings. Type, names and a fresh LocalizedAsset
                // are then overwritten. GetSlotLabel recognises that LocalizedAsset by reference
                // and returns typeName for it.
                addedSlot = UnityEngine.Object.Instantiate(template);
                addedSlot.type = type;
                addedSlot.name = "Cosmetic Type - " +
                    (type == BackpackType ? "Backpack" : label);
                addedSlot.typeName = label;
                addedSlot.localizedName = ScriptableObject
                    .CreateInstance<LocalizedAsset>();
                if (type == HeadgearType) addedSlot.canEquipMultiple = true;
                types.Add(addedSlot);
                if (type == HeadgearType)
                    HeadgearColors.RegisterChannels(manager, addedSlot);
                // Inserts right after the template type in the menu. The Contains check keeps a
                // repeat call from adding a second entry.
                int menuIndex = category.typeList.IndexOf(templateType);
                if (!category.typeList.Contains(type))
                    category.typeList.Insert(menuIndex + 1, type);
                colorCount = types.Count;
                ExtendManagerColors(manager);
            }
        }
        // Unity's bool test rejects a null or destroyed slot. The index test covers a list that
        // ends before this type.
        return addedSlot && types.Count > index &&
            types[index] == addedSlot;
    }

    /// <summary>
    /// Before a cosmetic of a new type is instantiated, gives the avatar a parent entry for that
    /// type. It copies the template type's entry, so the cosmetic attaches, springs and resets like
    /// a Body Top, Eyewear or Hat. It adds one entry per avatar and type, and none if the avatar
    /// has no template entry.
    /// </summary>
    private static void AddAvatarParent(
        PlayerCosmetics __instance, [SuppressMessage("Style", "IDE1006")] CosmeticAsset __0)
    {
        if (!__0) return;
        SemiFunc.CosmeticType type = __0.type, templateType;
        if (type == BackpackType) templateType = BodyTop;
        else if (type == EyesType) templateType = Eyewear;
        else if (type == HeadgearType) templateType = Hat;
        else return;
        List<PlayerCosmetics.CosmeticParent> parents = __instance.cosmeticParents;
        if (parents.Exists(parent => parent.cosmeticType == type)) return;
        PlayerCosmetics.CosmeticParent? template = parents
            .Find(parent => parent.cosmeticType == templateType);
        if (template is not null)
        {
            parents.Add(new PlayerCosmetics.CosmeticParent
            {
                cosmeticType = type,
                parent = template.parent,
                springImpulse = template.springImpulse,
                resetTransform = template.resetTransform,
                baseMeshParents = template.baseMeshParents,
                baseMeshes = template.baseMeshes
            });
        }
    }

    private static void ExtendAvatarColors(
        [SuppressMessage("Style", "IDE1006")] ref int[] ___colorsEquipped) =>
        ExtendColors(ref ___colorsEquipped);

    /// <summary>
    /// Lengthens the avatar's stored colours and the incoming colour array. New entries in the
    /// incoming array copy the value at the Headgear index, so colours sent at the old length don't
    /// appear as defaults in the added entries.
    /// </summary>
    private static void PrepareAvatarColors(
        [SuppressMessage("Style", "IDE1006")] ref int[] ___colorsEquipped,
        [SuppressMessage("Style", "IDE1006", Justification = "Harmony argument name.")]
        ref int[] __0)
    {
        ExtendAvatarColors(ref ___colorsEquipped);
        if (__0 is not null && __0.Length >= HeadgearColors.FirstItemIndex &&
            __0.Length < colorCount)
        {
            int headgearColor = __0[(int)HeadgearType];
            int old = __0.Length;
            Array.Resize(ref __0, colorCount);
            Array.Fill(__0, headgearColor, old, colorCount - old);
        }
    }

    /// <summary>
    /// Only arrays at least SlotIndex long but shorter than colorCount are resized. Array.Resize
    /// pads with zeros, and with markNewItemColors every entry from max(old length,
    /// HeadgearColors.FirstItemIndex) onward becomes -1 instead, for InheritHeadgearColor to
    /// replace.
    /// </summary>
    private static void ExtendColors(ref int[] colors, bool markNewItemColors = false)
    {
        if (colors is not null && colors.Length >= SlotIndex && colors.Length < colorCount)
        {
            int oldItemColors = Math.Max(colors.Length, HeadgearColors.FirstItemIndex);
            Array.Resize(ref colors, colorCount);
            if (markNewItemColors && oldItemColors < colorCount)
                Array.Fill(
                    colors, -1,
                    oldItemColors, colorCount - oldItemColors);
        }
    }

    private static void ExtendManagerColors(MetaManager manager)
    {
        // Invoke returns a ref to the field, so the resized array is written back into the
        // MetaManager.
        ExtendColors(ref equippedColors.Invoke(manager), markNewItemColors: true);
        ExtendColors(ref previewColors.Invoke(manager), markNewItemColors: true);
    }

    /// <summary>
    /// Runs after REPOLib loads modded save data, which can bring back arrays at the old length. It
    /// does nothing unless the Backpacks slot was created in this session.
    /// </summary>
    private static void ExtendSavedPresets()
    {
        MetaManager? manager = MetaManager.instance;
        if (!manager || !backpack) return;
        ExtendManagerColors(manager);
        InheritHeadgearColor(equippedColors.Invoke(manager));
        InheritHeadgearColor(previewColors.Invoke(manager));
        foreach (List<int>? preset in colorPresets.Invoke(manager))
        {
            if (preset is not null && preset.Count >= SlotIndex)
            {
                // Presets with at least SlotIndex entries are padded. Entries from
                // HeadgearColors.FirstItemIndex onward take the preset's Headgear value, or 0 if
                // the preset is too short to have one. Earlier new entries get 0.
                int headgearColor = preset.Count > (int)HeadgearType ?
                    preset[(int)HeadgearType] : 0;
                while (preset.Count < colorCount)
                    preset.Add(
                        preset.Count >= HeadgearColors.FirstItemIndex
                            ? headgearColor
                            : 0);
            }
        }
    }

    /// <summary>
    /// Replaces each -1 marker left by ExtendColors with the current value at the Headgear index.
    /// The loop stops at the shorter of the array and colorCount.
    /// </summary>
    private static void InheritHeadgearColor(int[] colors)
    {
        if (colors is null) return;
        for (int item = HeadgearColors.FirstItemIndex;
             item < Math.Min(colors.Length, colorCount);
             item++)
            if (colors[item] < 0)
                colors[item] = colors[(int)HeadgearType];
    }

    /// <summary>
    /// Returning false skips the original and keeps the label set here. Only the LocalizedAssets
    /// made in EnsureSlot match, so all other assets fall through with true.
    /// </summary>
    private static bool GetSlotLabel(
        [SuppressMessage(
            "Style", "IDE1006",
            Justification = "Harmony sentinel for static target methods.")]
        LocalizedAsset? __instance, ref string __result)
    {
        if (backpack && __instance == backpack.localizedName)
            __result = backpack.typeName!;
        else if (eyes && __instance == eyes.localizedName)
            __result = eyes.typeName!;
        else if (headgear && __instance == headgear.localizedName)
            __result = headgear.typeName!;
        else return true;
        return false;
    }
}
