/*
 * Installs the mod's cosmetic helpers and, once REPOLib reports that all bundles are loaded, waits
 * for the save data. It then unlocks every cosmetic in AutoUnlockIds that is not yet unlocked. If
 * any of the three private fields read by reflection is missing, auto-unlock is skipped with a
 * warning.
 */
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;

namespace Woolbeestiary;

[BepInPlugin("mivelor.Woolbeestiary", "Woolbeestiary", "0.0.1")]
[BepInDependency("REPOLib", "4.5.0")]
public sealed class Plugin : BaseUnityPlugin
{
    private const BindingFlags GameFields = BindingFlags.Instance | BindingFlags.NonPublic;
    private static readonly string[] AutoUnlockIds =
    [
        "woolbeestiary:headgear-antennae",
        "woolbeestiary:headgear-horns",
        "woolbeestiary:arm-fuzzwarmer-left",
        "woolbeestiary:arm-fuzzwarmer-right",
        "woolbeestiary:leg-legwarmer-left",
        "woolbeestiary:leg-legwarmer-right",
        "woolbeestiary:foot-hoof-left",
        "woolbeestiary:foot-hoof-right",
        "woolbeestiary:fluarf",
        "woolbeestiary:backpack-wingbag",
        "woolbeestiary:eyes-woolbee-pupils",
        "woolbeestiary:eyes-horizontal-pupils",
        "woolbeestiary:eyes-round-pupils",
        "woolbeestiary:eyes-slit-pupils",
    ];
    /// <summary>
    /// HeadgearColors also reads this field. GetField returns null when the field does not exist,
    /// which Awake checks.
    /// </summary>
    internal static readonly FieldInfo AssetId = typeof(CosmeticAsset).GetField(
        "assetId", GameFields);
    private static readonly FieldInfo SaveReady = typeof(MetaManager).GetField(
        "saveReady", GameFields);
    private static readonly FieldInfo CosmeticUnlocks = typeof(MetaManager).GetField(
        "cosmeticUnlocks", GameFields);

    private void Awake()
    {
        EyeSlot.Install(Logger);
        HeadgearColors.Install(Logger);
        CosmeticSlots.Install(Logger);
        CosmeticIconFix.Install(Logger);
        if (AssetId == null || SaveReady == null || CosmeticUnlocks == null)
        {
            Logger.LogWarning("Woolbeestiary auto-unlock is unavailable with this R.E.P.O. build.");
            return;
        }
        // The helpers stay installed even when auto-unlock is unavailable, because they are set up
        // before this check.
        BundleLoader.OnAllBundlesLoaded += OnBundlesLoaded;
    }

    private void OnDestroy()
    {
        BundleLoader.OnAllBundlesLoaded -= OnBundlesLoaded;
    }

    private void OnBundlesLoaded()
    {
        // Unsubscribing first makes the unlock run at most once, even if the event fires again.
        BundleLoader.OnAllBundlesLoaded -= OnBundlesLoaded;
        StartCoroutine(UnlockCosmetics());
    }

    private IEnumerator UnlockCosmetics()
    {
        // Checked every frame until a MetaManager exists and reports its save data ready, because
        // the unlock state is read from that save.
        yield return new WaitUntil(() => MetaManager.instance && (bool)SaveReady.GetValue(MetaManager.instance));
        var manager = MetaManager.instance;
        var cosmetics = Cosmetics.AllCosmetics;
        var pending = new HashSet<string>(AutoUnlockIds, StringComparer.Ordinal);
        // The loop index is the cosmetic's position in AllCosmetics, which is the value the unlock
        // list stores and checks.
        for (var index = 0; index < cosmetics.Count; index++)
        {
            var cosmetic = cosmetics[index];
            if (!cosmetic)
            {
                continue;
            }
            var id = (string)AssetId.GetValue(cosmetic);
            // Removing from the set skips ids the mod does not list, and also any later cosmetic
            // whose id was already handled.
            if (!pending.Remove(id))
            {
                continue;
            }
            if (((List<int>)CosmeticUnlocks.GetValue(manager)).Contains(index))
            {
                Logger.LogInfo($"{cosmetic.assetName} already unlocked ({id}).");
                continue;
            }
            // Logs only when CosmeticUnlock reports success; a false result is silent.
            if (manager.CosmeticUnlock(cosmetic))
            {
                Logger.LogInfo($"Unlocked {cosmetic.assetName} ({id}).");
            }
        }
        // Ids still in the set matched no registered cosmetic.
        foreach (var id in pending)
        {
            Logger.LogWarning($"Could not find {id} in the registered cosmetics.");
        }
    }
}
