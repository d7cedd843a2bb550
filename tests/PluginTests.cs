/*
 * Checks what the plugin does once per run: its start-up installs Harmony patches under four owner
 * ids without logging a warning, and it unlocks its listed cosmetics only after a save has been
 * loaded.
 */
using HarmonyLib;
using REPOLib;
using UnityEngine;
using Xunit;
using static SemiFunc.CosmeticType;

public sealed class PluginTests
{
    [Fact]
    public void AwakeInstallsAllFourParts()
    {
        Assert.DoesNotContain("Warning", Host.AwakeLog);
        // Distinct counts each owner once, however many methods it patches, and the shared owner
        // prefix is cut before comparing.
        Assert.Equal(
            ["BackpackSlot", "CosmeticIconFix", "EyeSlot", "HeadgearColors"],
            Harmony.GetAllPatchedMethods().SelectMany(method => Harmony.GetPatchInfo(method)!.Owners)
                .Distinct().Order().Select(owner => owner.Replace("mivelor.Woolbeestiary.", "")));
    }

    [Fact]
    public void UnlocksListedCosmeticsOnceTheSaveIsReady()
    {
        MetaManager manager = Host.NewGame();
        Host.Register("woolbeestiary:fluarf", Hat);
        Host.Register("woolbeestiary:backpack-wingbag", BodyTop);
        Host.Register("other:hat", Hat);
        BundleLoader.FinishLoading();
        PlayerLoop.RunFrame();
        PlayerLoop.RunFrame();
        Assert.Empty(manager.cosmeticUnlocks);

        // The save already holds index 0 (fluarf, registered first), so only wingbag at index 1 is
        // added, and other:hat at index 2 stays locked.
        manager.Load(new MetaSave { cosmeticUnlocks = [0] });
        PlayerLoop.RunFrame();
        Assert.Equal([0, 1], manager.cosmeticUnlocks);
        string log = Host.TakeLog();
        Assert.Contains("Unlocked woolbeestiary:backpack-wingbag (woolbeestiary:backpack-wingbag).", log);
        Assert.Contains("woolbeestiary:fluarf already unlocked (woolbeestiary:fluarf).", log);
        Assert.Contains("Could not find woolbeestiary:headgear-horns in the registered cosmetics.", log);
    }
}
