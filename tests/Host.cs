/*
 * Does the host's part for the tests: the loader adds the plugin once per run (its Harmony patches
 * are process-wide, so tests run one at a time), each test starts a new game manager, and REPOLib
 * registers cosmetics as it does for a bundle.
 */
using REPOLib.Modules;
using UnityEngine;
using Woolbeestiary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Host
{
    internal const SemiFunc.CosmeticType Backpacks = (SemiFunc.CosmeticType)21;
    internal const SemiFunc.CosmeticType Eyes = (SemiFunc.CosmeticType)22;
    internal const SemiFunc.CosmeticType Headgear = (SemiFunc.CosmeticType)23;
    private static readonly StringWriter Output = new();

    static Host()
    {
        Console.SetOut(Output);
        new GameObject("BepInEx").AddComponent<Plugin>();
        AwakeLog = TakeLog();
    }

    internal static string AwakeLog { get; }

    /// <summary>What was logged since the last call.</summary>
    internal static string TakeLog()
    {
        string log = Output.ToString();
        Output.GetStringBuilder().Clear();
        return log;
    }

    internal static MetaManager NewGame()
    {
        TakeLog();
        return new GameObject("MetaManager").AddComponent<MetaManager>();
    }

    internal static CosmeticAsset Register(string id, SemiFunc.CosmeticType type, Action<CosmeticAsset>? author = null)
    {
        CosmeticAsset asset = ScriptableObject.CreateInstance<CosmeticAsset>();
        asset.assetId = asset.assetName = id;
        asset.type = type;
        asset.tintable = true;
        asset.mesh = new Mesh { name = id };
        author?.Invoke(asset);
        Cosmetics.RegisterCosmetic(asset);
        return asset;
    }

    internal static CosmeticAsset[] Register(SemiFunc.CosmeticType type, params string[] ids) =>
        [.. ids.Select(id => Register(id, type))];

    /// <summary>A new avatar wearing these cosmetics.</summary>
    internal static PlayerCosmetics Wear(params CosmeticAsset[] cosmetics)
    {
        PlayerCosmetics avatar = new GameObject("Avatar").AddComponent<PlayerCosmetics>();
        avatar.SetupCosmeticsLogic([.. cosmetics.Select(asset => MetaManager.instance.cosmeticAssets.IndexOf(asset))]);
        return avatar;
    }
}
