/*
 * The start: does the host's part for the plugin. The game's manager comes up, the loader adds the
 * plugin, REPOLib registers the cosmetics named on the command line and reports its bundles loaded,
 * the game loads its save and a frame runs. It then prints the unlocked cosmetics, the cosmetics
 * menu, and an avatar wearing every unlocked cosmetic.
 */
using REPOLib;
using REPOLib.Modules;
using UnityEngine;
using Woolbeestiary;

// Each ID=TYPE argument adds one cosmetic to register; the type must be a defined CosmeticType, so
// "horns=Hat" and "horns=0" are taken, while "horns=99" parses but fails IsDefined, and "a=b=c"
// splits into three parts, so both go to Usage.
List<(string Id, SemiFunc.CosmeticType Type)> cosmetics = [];
List<string> unlocked = [];
for (int index = 0; index < args.Length; index++)
{
    // --unlocked takes the next argument as an ID; as the last argument it has no '=' and so ends
    // in Usage.
    if (args[index] == "--unlocked" && index + 1 < args.Length)
        unlocked.Add(args[++index]);
    else if (args[index].Split('=') is [{ Length: > 0 } id, var type] &&
             Enum.TryParse(type, out SemiFunc.CosmeticType parsed) && Enum.IsDefined(parsed))
        cosmetics.Add((id, parsed));
    else
        return Usage();
}
if (cosmetics.Count == 0) return Usage();

// The manager must come first: its Awake sets MetaManager.instance, which RegisterCosmetic adds
// to.
MetaManager manager = new GameObject("MetaManager").AddComponent<MetaManager>();
new GameObject("BepInEx").AddComponent<Plugin>();
foreach ((string id, SemiFunc.CosmeticType type) in cosmetics)
{
    CosmeticAsset asset = ScriptableObject.CreateInstance<CosmeticAsset>();
    asset.assetId = asset.assetName = id;
    asset.type = type;
    asset.tintable = true;
    asset.mesh = new Mesh { name = id };
    // Registration order gives each asset its index in manager.cosmeticAssets, and those indexes
    // are what the save stores.
    Cosmetics.RegisterCosmetic(asset);
}
BundleLoader.FinishLoading();
manager.Load(new MetaSave
{
    cosmeticUnlocks = [.. Enumerable.Range(0, manager.cosmeticAssets.Count).Where(index => unlocked.Contains(manager.cosmeticAssets[index].assetId))],
});
PlayerLoop.RunFrame();

Console.WriteLine("Unlocked cosmetics:");
// Read from the manager after the frame, not from the save that was passed in.
foreach (int index in manager.cosmeticUnlocks) Console.WriteLine("  " + manager.cosmeticAssets[index].assetId);

Console.WriteLine("Cosmetics menu:");
foreach (CosmeticCategoryAsset category in manager.CosmeticCategoryAssets)
    Console.WriteLine($"  {category.name}: {string.Join(", ", category.typeList.Select(Label))}");
foreach (CosmeticAsset asset in Cosmetics.AllCosmetics) Console.WriteLine($"  {asset.assetId}: {Label(asset.type)}");

Console.WriteLine("Avatar:");
PlayerCosmetics avatar = new GameObject("Avatar").AddComponent<PlayerCosmetics>();
// Cosmetics are worn first and coloured second, because colouring only reaches the cosmetics
// already worn.
avatar.SetupCosmeticsLogic(manager.cosmeticUnlocks);
avatar.SetupColorsLogic(manager.colorsEquipped);
foreach (Cosmetic cosmetic in avatar.cosmeticEquipped)
{
    IEnumerable<Color> colors = cosmetic.GetComponentsInChildren<PlayerMaterial>(true).Select(material => material.color);
    Console.WriteLine($"  {cosmetic.cosmeticAsset.assetId} on {cosmetic.transform.parent!.name}: {string.Join(", ", colors)}");
}
foreach (Transform pupil in new[] { avatar.playerAvatarVisuals.playerEyes.pupilLeft, avatar.playerAvatarVisuals.playerEyes.pupilRight })
{
    // Each pupil has a single child mesh object, and inactive children are included in the search.
    MeshFilter filter = pupil.GetComponentsInChildren<MeshFilter>(true)[0];
    MaterialPropertyBlock properties = new();
    filter.GetComponent<MeshRenderer>()!.GetPropertyBlock(properties);
    // An empty block means no tint was set on the renderer; the material's own colour is not read.
    string tint = properties.isEmpty ? "none" : properties.GetColor(Shader.PropertyToID("_AlbedoColor")).ToString();
    Console.WriteLine($"  {filter.name}: mesh {filter.sharedMesh!.name}, tint {tint}");
}
return 0;

// Entry n of cosmeticTypeAssets is taken to be type n, the order the manager's Awake creates them
// in.
string Label(SemiFunc.CosmeticType type) => manager.cosmeticTypeAssets[(int)type].localizedName.GetLocalizedString();

static int Usage()
{
    Console.Error.WriteLine("usage: Example ID=TYPE... [--unlocked ID]... (TYPE: a SemiFunc.CosmeticType name)");
    // Exit code 2 marks bad arguments.
    return 2;
}
