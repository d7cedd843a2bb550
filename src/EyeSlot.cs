/*
 * Backs the Eyes cosmetic slot on the avatar. After the game sets up cosmetics or colours, Refresh
 * looks for an equipped Eyes cosmetic and puts its mesh on both of the avatar's pupils, along with
 * a tint taken from the Eyes colour entry. Each avatar's original pupil meshes and material
 * properties are captured the first time and kept in a weak table. When the Eyes cosmetic is
 * removed, they are put back and the entry is dropped. CosmeticSlots calls SetIcon as it registers
 * an Eyes cosmetic, and checks Installed before routing any asset here.
 */
namespace Woolbeestiary;

using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

/// <summary>Eyes slot plus optional eye-mesh swaps and iris tinting.</summary>
[SuppressMessage("Security", "CA2001")]
[SuppressMessage("Maintainability", "CA1506", Justification = "Harmony patch targets.")]
internal static class EyeSlot
{
    internal const string AssetIdPrefix = "woolbeestiary:eyes-";
    internal const string RoundPupilsId = "woolbeestiary:eyes-round-pupils";
    internal const string SlitPupilsId = "woolbeestiary:eyes-slit-pupils";
    internal const string HorizontalPupilsId = "woolbeestiary:eyes-horizontal-pupils";
    internal const string WoolbeePupilsId = "woolbeestiary:eyes-woolbee-pupils";

    /// <summary>
    /// A weak table, so the stored pupils don't keep a destroyed avatar's PlayerCosmetics alive.
    /// </summary>
    private static readonly ConditionalWeakTable<PlayerCosmetics, Pupils> ActivePupils = new();

    private static readonly int Albedo = Shader.PropertyToID("_AlbedoColor");

    private static AccessTools.FieldRef<CosmeticAsset, Sprite> icon = null!;

    private static AccessTools.FieldRef<Cosmetic, CosmeticAsset> cosmeticAsset = null!;

    /// <summary>
    /// Set only after all three postfixes are applied. CosmeticSlots sends eye assets to the Eyes
    /// slot only when this is true.
    /// </summary>
    internal static bool Installed { get; private set; }

    internal static void Install(ManualLogSource logger)
    {
        Harmony harmony = new(Info.Guid + ".EyeSlot");
        try
        {
            icon = AccessTools.FieldRefAccess<CosmeticAsset, Sprite>("icon");
            cosmeticAsset = AccessTools.FieldRefAccess<Cosmetic, CosmeticAsset>("cosmeticAsset");
            HarmonyMethod refresh = new(typeof(EyeSlot), nameof(Refresh));
            foreach (string name in new[]
                     {
                         "SetupCosmeticsLogic",
                         "SetupColorsLogic",
                         "SetupColorsAllLogic"
                     })
            {
                // A missing method throws, the catch removes any postfix already applied, and
                // Installed stays false.
                MethodInfo original = AccessTools
                                          .Method(typeof(PlayerCosmetics), name)
                                      ?? throw new MissingMethodException(nameof(PlayerCosmetics), name);
                harmony.Patch(original, postfix: refresh);
            }

            Installed = true;
        }
        catch (Exception error)
        {
            harmony.UnpatchSelf();
            logger.LogWarning(
                "Woolbeestiary's Eyes slot is unavailable with this game build. " + error);
        }
    }

    /// <summary>
    /// Gives the Eyes slot a generated default icon once. It also draws an icon for the four known
    /// pupil cosmetics, but only when the asset has none, so an authored icon is kept.
    /// </summary>
    internal static void SetIcon(CosmeticAsset asset, string id, CosmeticTypeAsset slot)
    {
        if (!slot.defaultIcon)
            slot.defaultIcon = MakeIcon(new Color32(32, 32, 38, 255));
        if (id is RoundPupilsId or SlitPupilsId or HorizontalPupilsId or WoolbeePupilsId &&
            !icon(asset))
        {
            // The weights shrink or stretch the pupil in MakeIcon: a smaller x weight widens it,
            // so (0.5, 6) gives a horizontal bar and (6, 0.5) a vertical slit.
            Vector2 shape = id == HorizontalPupilsId ? new(0.5f, 6)
                : id == SlitPupilsId ? new(6, 0.5f)
                : Vector2.one;
            icon(asset) = MakeIcon(new Color32(94, 207, 191, 255), shape);
        }
    }

    /// <summary>
    /// Draws two eyes on a 32×32 texture. Each is a radius-6 disc centred at x 8 or 23 and y 15.5,
    /// and pixels outside both keep the default transparent colour. Inside a disc, a pixel is pupil
    /// when x weight × dx² + y weight × dy² ≤ 9. For example, with (0.5, 6) at dx 3 and dy 0.5: 4.5
    /// + 1.5 = 6, so it is pupil. At dy 1.5 the y term alone is 13.5, so it is not.
    /// </summary>
    private static Sprite MakeIcon(Color32 pupilColor, Vector2? shape = null)
    {
        Color32[] pixels = new Color32[32 * 32];
        Color32 baseColor = new(242, 242, 242, 255);
        Vector2 iris = shape ?? Vector2.one;
        for (int y = 0; y < 32; y++)
        for (int x = 0; x < 32; x++)
        {
            float deltaX = x - (x < 16 ? 8 : 23);
            float deltaY = y - 15.5f;
            if (deltaX * deltaX + deltaY * deltaY > 36) continue;
            float distance = iris.x * deltaX * deltaX +
                iris.y * deltaY * deltaY;
            pixels[y * 32 + x] = distance <= 9 ? pupilColor : baseColor;
        }

        Texture2D texture = new(32, 32, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Point };
        texture.SetPixels32(pixels);
        // Apply(false, true) uploads without mipmaps and frees the CPU copy, so the pixels can't
        // be read back afterwards.
        texture.Apply(false, true);
        return Sprite.Create(
            texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
    }

    private static void Refresh(
        [SuppressMessage("Style", "IDE1006")] PlayerCosmetics __instance,
        List<Cosmetic> ___cosmeticEquipped,
        [SuppressMessage("Style", "IDE1006")] int[] ___colorsEquipped)
    {
        // Only the first equipped Eyes cosmetic is used.
        Cosmetic? eyes = ___cosmeticEquipped
            .Find(cosmetic => cosmetic && cosmetic.type == CosmeticSlots.EyesType);
        if (!eyes)
        {
            if (ActivePupils.TryGetValue(__instance, out Pupils restore))
            {
                restore.Restore();
                ActivePupils.Remove(__instance);
            }

            return;
        }

        if (!ActivePupils.TryGetValue(__instance, out Pupils pupils))
        {
            PlayerAvatarVisuals visuals = __instance.playerAvatarVisuals;
            PlayerEyes? originalEyes = visuals ? visuals.playerEyes : null;
            MeshFilter? leftFilter = originalEyes
                ? FindPupil(originalEyes.pupilLeft, "mesh_pupil_l")
                : null;
            MeshFilter? rightFilter = originalEyes
                ? FindPupil(originalEyes.pupilRight, "mesh_pupil_r")
                : null;
            // If either pupil mesh or its renderer can't be found, nothing is stored and nothing
            // changes, so the next refresh tries again.
            if (!leftFilter || !rightFilter ||
                !leftFilter.TryGetComponent(out MeshRenderer leftRenderer) ||
                !rightFilter.TryGetComponent(out MeshRenderer rightRenderer)) return;
            pupils = new Pupils(
                new Pupil(leftFilter, leftRenderer),
                new Pupil(rightFilter, rightRenderer));
            ActivePupils.Add(__instance, pupils);
        }

        // A cosmetic without a MeshFilter gives a null mesh, and the pupils then keep their
        // original mesh while still taking the tint.
        CosmeticAsset asset = cosmeticAsset(eyes);
        MeshFilter? filter = eyes.GetComponent<MeshFilter>();
        Mesh? mesh = filter ? filter.sharedMesh : null;
        Color? tint = asset.tintable ? GetTint(asset, ___colorsEquipped) : null;
        pupils.Apply(mesh, tint);
    }

    /// <summary>
    /// Searches inactive children too, matching the exact object name.
    /// </summary>
    private static MeshFilter? FindPupil(Transform? root, string name) => !root
        ? null
        : Array.Find(
            root!.GetComponentsInChildren<MeshFilter>(true),
            filter => filter.name == name);

    /// <summary>
    /// The avatar's Eyes colour entry is an index into the manager's colour list. A negative or
    /// out-of-range value, or no manager, falls back to the asset's default colour, and then to no
    /// tint.
    /// </summary>
    private static Color? GetTint(CosmeticAsset asset, int[] equipped)
    {
        int index = (int)CosmeticSlots.EyesType;
        MetaManager? manager = MetaManager.instance;
        List<SemiColor>? colors = manager ? manager.colors : null;
        if (equipped.Length > index && colors is not null &&
            equipped[index] >= 0 && equipped[index] < colors.Count)
            return colors[equipped[index]].color;

        return !asset.defaultColor ? null : asset.defaultColor.color;
    }

    [SuppressMessage("Redundancy", "RCS1223", Justification = "Active pair is cleared as a unit.")]
    private sealed class Pupils(Pupil left, Pupil right)
    {
        internal void Apply(Mesh? mesh, Color? tint)
        {
            left.Apply(mesh, tint);
            right.Apply(mesh, tint);
        }

        /// <summary>
        /// A null mesh and tint put back each pupil's original mesh and property block.
        /// </summary>
        internal void Restore() => Apply(null, null);
    }

    /// <summary>
    /// Holds one pupil's renderer along with the mesh and property block it had when first
    /// captured.
    /// </summary>
    private sealed class Pupil
    {
        private readonly MeshFilter filter;
        private readonly MeshRenderer renderer;
        private readonly Mesh originalMesh;
        private readonly MaterialPropertyBlock originalProperties = new();
        private readonly MaterialPropertyBlock properties = new();

        internal Pupil(MeshFilter filter, MeshRenderer renderer)
        {
            this.filter = filter;
            this.renderer = renderer;
            originalMesh = filter.sharedMesh;
            renderer.GetPropertyBlock(originalProperties);
        }

        internal void Apply(Mesh? mesh, Color? tint)
        {
            // Does nothing once the avatar's objects are destroyed.
            if (!filter || !renderer) return;
            filter.sharedMesh = mesh ? mesh : originalMesh;
            if (tint is not null && renderer.sharedMaterial &&
                renderer.sharedMaterial.HasProperty(Albedo))
            {
                // Starts from the renderer's current block, so only the albedo colour changes.
                renderer.GetPropertyBlock(properties);
                properties.SetColor(Albedo, tint.Value);
                renderer.SetPropertyBlock(properties);
            }
            else renderer.SetPropertyBlock(originalProperties.isEmpty ? null : originalProperties);
        }
    }
}
