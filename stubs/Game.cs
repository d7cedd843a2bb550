/*
 * Stand-in for the game's own types that the plugin uses: cosmetic assets and types, the meta
 * manager with its save, the avatar that wears cosmetics, and the cosmetics and colour menus.
 * Members the plugin reaches by reflection or Harmony keep the names and field types it expects.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using REPOLib.Patches;
using UnityEngine;

public static class SemiFunc
{
    public enum CosmeticType
    {
        Hat, Hair, Ears, Face, FaceMask, Mouth, Neck, ArmLeft, ArmRight, HandLeft, HandRight,
        LegLeft, LegRight, FootLeft, FootRight, BodyBottom, Back, Tail, Eyewear, Belt, BodyTop,
    }
}

public sealed class SemiColor : ScriptableObject
{
    public Color color;
}

public sealed class LocalizedAsset : ScriptableObject
{
    public string text = "";

    /// <summary>The text in the player's language, formatted with the arguments.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetLocalizedString(params object[] arguments) => string.Format(text, arguments);
}

public sealed class CosmeticAsset : ScriptableObject
{
    internal string assetId = "";
    internal Sprite? icon;
    public string assetName = "";
    public SemiFunc.CosmeticType type;
    public bool tintable;
    public SemiColor? defaultColor;
    /// <summary>What the worn object shows.</summary>
    public Mesh? mesh;
}

public sealed class CosmeticTypeAsset : ScriptableObject
{
    public SemiFunc.CosmeticType type;
    public string typeName = "";
    public LocalizedAsset localizedName = null!;
    public bool canEquipMultiple;
    public Sprite? defaultIcon;
}

public sealed class CosmeticCategoryAsset : ScriptableObject
{
    public List<SemiFunc.CosmeticType> typeList = [];
}

/// <summary>A save as the game keeps it: its unlocks, and the modded part that REPOLib loads.</summary>
public sealed class MetaSave
{
    public List<int> cosmeticUnlocks = [];
    public int[]? colorsEquipped;
    public List<List<int>>? colorPresets;
}

public sealed class MetaManager : MonoBehaviour
{
    private static readonly string[] Categories =
    [
        "Head: Hat Hair Ears Eyewear Face FaceMask Mouth",
        "Body: Neck BodyTop Back BodyBottom Belt Tail",
        "Arms: ArmLeft ArmRight HandLeft HandRight",
        "Legs: LegLeft LegRight FootLeft FootRight",
    ];

    public static MetaManager instance = null!;
    public List<CosmeticAsset> cosmeticAssets = [];
    public List<CosmeticTypeAsset> cosmeticTypeAssets = [];
    public List<CosmeticCategoryAsset> CosmeticCategoryAssets = [];
    public List<SemiColor> colors = [];
    internal bool saveReady;
    /// <summary>Indexes into cosmeticAssets.</summary>
    internal List<int> cosmeticUnlocks = [];
    /// <summary>One colour index per cosmetic type.</summary>
    internal int[] colorsEquipped = [], colorsEquippedPreview = [];
    internal List<List<int>> colorPresets = [];

    private void Awake()
    {
        instance = this;
        foreach (SemiFunc.CosmeticType type in Enum.GetValues<SemiFunc.CosmeticType>())
        {
            CosmeticTypeAsset asset = ScriptableObject.CreateInstance<CosmeticTypeAsset>();
            asset.type = type;
            asset.typeName = Regex.Replace(type.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
            asset.name = "Cosmetic Type - " + asset.typeName;
            asset.localizedName = ScriptableObject.CreateInstance<LocalizedAsset>();
            asset.localizedName.text = asset.typeName;
            cosmeticTypeAssets.Add(asset);
        }
        foreach (string[] line in Categories.Select(line => line.Split(' ')))
        {
            CosmeticCategoryAsset category = ScriptableObject.CreateInstance<CosmeticCategoryAsset>();
            category.name = line[0].TrimEnd(':');
            category.typeList = [.. line.Skip(1).Select(Enum.Parse<SemiFunc.CosmeticType>)];
            CosmeticCategoryAssets.Add(category);
        }
        foreach (Color color in new Color[] { new(1, 1, 1), new(0.1f, 0.1f, 0.1f), new(0.9f, 0.2f, 0.2f), new(0.2f, 0.7f, 0.3f), new(0.2f, 0.4f, 0.9f), new(0.95f, 0.8f, 0.2f) })
            colors.Add(new SemiColor { color = color });
        colorsEquipped = new int[cosmeticTypeAssets.Count];
        colorsEquippedPreview = new int[cosmeticTypeAssets.Count];
    }

    /// <summary>Loads the game's part of a save, then REPOLib's modded part, and marks it ready.</summary>
    public void Load(MetaSave save)
    {
        cosmeticUnlocks = [.. save.cosmeticUnlocks];
        MetaManagerPatch.LoadModded(this, save);
        saveReady = true;
    }

    public bool CosmeticUnlock(CosmeticAsset asset)
    {
        int index = cosmeticAssets.IndexOf(asset);
        if (index < 0 || cosmeticUnlocks.Contains(index)) return false;
        cosmeticUnlocks.Add(index);
        return true;
    }
}

public sealed class PlayerMaterial : MonoBehaviour
{
    public SemiFunc.CosmeticType cosmeticType;
    /// <summary>The colour the avatar last gave this material.</summary>
    public Color color;
}

public sealed class PlayerEyes : MonoBehaviour
{
    public Transform pupilLeft = null!, pupilRight = null!;
}

public sealed class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerEyes playerEyes = null!;
}

/// <summary>An avatar: a parent for each of the game's types, and eyes with two pupils.</summary>
public sealed class PlayerCosmetics : MonoBehaviour
{
    public List<CosmeticParent> cosmeticParents = [];
    public PlayerAvatarVisuals playerAvatarVisuals = null!;
    internal List<Cosmetic> cosmeticEquipped = [];
    internal int[] colorsEquipped = new int[Enum.GetValues<SemiFunc.CosmeticType>().Length];

    private void Awake()
    {
        foreach (SemiFunc.CosmeticType type in Enum.GetValues<SemiFunc.CosmeticType>())
            cosmeticParents.Add(new CosmeticParent { cosmeticType = type, parent = Child(transform, type.ToString()) });
        playerAvatarVisuals = Child(transform, "Visuals").gameObject.AddComponent<PlayerAvatarVisuals>();
        PlayerEyes eyes = Child(playerAvatarVisuals.transform, "Eyes").gameObject.AddComponent<PlayerEyes>();
        eyes.pupilLeft = Pupil(eyes.transform, "l");
        eyes.pupilRight = Pupil(eyes.transform, "r");
        playerAvatarVisuals.playerEyes = eyes;
    }

    private static Transform Child(Transform parent, string name)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent);
        return child;
    }

    private static Transform Pupil(Transform eyes, string side)
    {
        Transform pupil = Child(eyes, "pupil_" + side);
        GameObject mesh = Child(pupil, "mesh_pupil_" + side).gameObject;
        mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "pupil" };
        Material material = new() { name = "eye" };
        material.SetColor(Shader.PropertyToID("_AlbedoColor"), new Color(0, 0, 0));
        mesh.AddComponent<MeshRenderer>().sharedMaterial = material;
        return pupil;
    }

    /// <summary>Takes off what the avatar wears and wears the cosmetics at these indexes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupCosmeticsLogic(List<int> cosmetics)
    {
        cosmeticEquipped.ForEach(cosmetic => Destroy(cosmetic.gameObject));
        cosmeticEquipped.Clear();
        foreach (int index in cosmetics) InstantiateCosmetic(MetaManager.instance.cosmeticAssets[index]);
    }

    /// <summary>A type with no parent entry is not worn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InstantiateCosmetic(CosmeticAsset asset)
    {
        CosmeticParent? entry = cosmeticParents.Find(parent => parent.cosmeticType == asset.type);
        if (entry is null) return;
        GameObject worn = new(asset.assetName);
        worn.SetActive(false);
        worn.transform.SetParent(entry.parent);
        Cosmetic cosmetic = worn.AddComponent<Cosmetic>();
        cosmetic.Setup(asset, this);
        cosmeticEquipped.Add(cosmetic);
    }

    /// <summary>Keeps the colour indexes, one per type, and colours the worn cosmetics.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupColorsLogic(int[] colors)
    {
        colorsEquipped = colors;
        ColorCosmetics();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupColorsAllLogic() => ColorCosmetics();

    /// <summary>An index outside the manager's colour list leaves a material's colour as it was.</summary>
    private void ColorCosmetics()
    {
        List<SemiColor> colors = MetaManager.instance.colors;
        foreach (Cosmetic cosmetic in cosmeticEquipped)
        foreach (PlayerMaterial material in cosmetic.GetComponentsInChildren<PlayerMaterial>(true))
        {
            int index = colorsEquipped[(int)material.cosmeticType];
            if (index >= 0 && index < colors.Count) material.color = colors[index].color;
        }
    }

    public sealed class CosmeticParent
    {
        public SemiFunc.CosmeticType cosmeticType;
        public Transform parent = null!;
        public float springImpulse;
        public bool resetTransform;
        public List<Transform> baseMeshParents = [];
        /// <summary>The avatar's own meshes that a cosmetic of this type covers.</summary>
        public List<GameObject> baseMeshes = [];
    }
}

public sealed class Cosmetic : MonoBehaviour
{
    public SemiFunc.CosmeticType type;
    internal CosmeticAsset cosmeticAsset = null!;
    internal bool iconCreation;
    internal PlayerCosmetics? playerCosmetics;

    /// <summary>
    /// Builds the worn object from its asset: its mesh and one material of its type. An icon is
    /// made with iconCreation set and no avatar.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(CosmeticAsset asset, PlayerCosmetics? avatar, bool icon = false)
    {
        cosmeticAsset = asset;
        type = asset.type;
        playerCosmetics = avatar;
        iconCreation = icon;
        if (asset.mesh) gameObject.AddComponent<MeshFilter>().sharedMesh = asset.mesh;
        gameObject.AddComponent<PlayerMaterial>().cosmeticType = type;
        EquipAnimation();
        CustomTypesLogic();
    }

    /// <summary>Shows the cosmetic when its avatar is shown.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EquipAnimation() => gameObject.SetActive(playerCosmetics!.gameObject.activeInHierarchy);

    /// <summary>Hides the avatar's base meshes that the cosmetic's type covers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CustomTypesLogic()
    {
        foreach (GameObject baseMesh in playerCosmetics!.cosmeticParents
                     .Find(parent => parent.cosmeticType == type)?.baseMeshes ?? [])
            baseMesh.SetActive(false);
    }
}

public enum MenuPageIndex { Main, CosmeticCreation, Color }

public sealed class MenuPage : MonoBehaviour;

public sealed class MenuPageColor : MonoBehaviour
{
    /// <summary>The cosmetic type whose colour the page edits.</summary>
    public int colorKey;
}

public sealed class MenuManager : MonoBehaviour
{
    public static MenuManager instance = null!;
    internal MenuPage? currentMenuPage;
    internal MenuPageIndex currentMenuPageIndex;

    private void Awake() => instance = this;

    /// <summary>Closes the current page and opens this one.</summary>
    public MenuPage PageOpen(MenuPageIndex index)
    {
        if (currentMenuPage) Destroy(currentMenuPage!.gameObject);
        GameObject page = new("Menu Page " + index);
        if (index == MenuPageIndex.Color) page.AddComponent<MenuPageColor>();
        currentMenuPageIndex = index;
        return currentMenuPage = page.AddComponent<MenuPage>();
    }
}

public sealed class MenuButton : MonoBehaviour
{
    internal bool clicked;

    /// <summary>The player's click, which lasts until the end of the frame.</summary>
    public void Click() => clicked = true;

    private void LateUpdate() => clicked = false;
}

public sealed class MenuButtonColor : MonoBehaviour
{
    public MenuPageColor menuPageColor = null!;
    public MenuButton menuButton = null!;
    public int colorID;
    private bool buttonClicked;

    /// <summary>Equips this colour for the page's type once for each new click.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!menuButton.clicked)
        {
            buttonClicked = false;
            return;
        }
        if (buttonClicked) return;
        buttonClicked = true;
        MetaManager.instance.colorsEquipped[menuPageColor.colorKey] = colorID;
    }
}

public sealed class MenuElementCosmeticButton : MonoBehaviour
{
    public CosmeticAsset cosmeticAsset = null!;

    /// <summary>Opens the colour page on the cosmetic's type.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeColorButton() =>
        MenuManager.instance.PageOpen(MenuPageIndex.Color).GetComponent<MenuPageColor>()!.colorKey =
            (int)cosmeticAsset.type;
}
