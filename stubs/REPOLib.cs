/*
 * Stand-in for REPOLib: it registers cosmetics with the game, reports when all bundles are
 * loaded, and loads the modded part of a save after the game's own load.
 */
using System.Runtime.CompilerServices;

namespace REPOLib
{
    public static class BundleLoader
    {
        public static event Action? OnAllBundlesLoaded;

        /// <summary>Reports the end of loading, once the host has registered the bundles' content.</summary>
        public static void FinishLoading() => OnAllBundlesLoaded?.Invoke();
    }
}

namespace REPOLib.Modules
{
    public static class Cosmetics
    {
        /// <summary>Every cosmetic the game knows, in the order its unlocks are stored by.</summary>
        public static IReadOnlyList<CosmeticAsset> AllCosmetics =>
            MetaManager.instance ? MetaManager.instance.cosmeticAssets : [];

        public static void RegisterCosmetic(CosmeticAsset asset) => RegisterCosmeticWithGame(asset);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterCosmeticWithGame(CosmeticAsset asset)
        {
            if (!MetaManager.instance.cosmeticAssets.Contains(asset)) MetaManager.instance.cosmeticAssets.Add(asset);
        }
    }
}

namespace REPOLib.Patches
{
    internal static class MetaManagerPatch
    {
        /// <summary>The modded part's colours and presets replace the manager's, at whatever length they were saved.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void LoadModded(MetaManager manager, MetaSave save)
        {
            if (save.colorsEquipped is { } colors)
            {
                manager.colorsEquipped = [.. colors];
                manager.colorsEquippedPreview = [.. colors];
            }
            if (save.colorPresets is { } presets) manager.colorPresets = presets.ConvertAll(preset => new List<int>(preset));
        }
    }
}
