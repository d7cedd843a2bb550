/*
 * Checks how the plugin moves woolbeestiary cosmetics into slots of their own. Each test starts a
 * new game, registers cosmetics by id and type, and reads back the resulting types, menu order,
 * labels, colour arrays or log. The new types take indices 21 to 25 after the 21 base ones, and
 * none is added once another type already holds index 21.
 */
using UnityEngine;
using Xunit;
using static Host;
using static SemiFunc.CosmeticType;

public sealed class SlotTests
{
    /// <summary>
    /// Returns the type listed right after template in the menu category that contains it. It fails
    /// if no category holds template or if template is last in its list.
    /// </summary>
    private static SemiFunc.CosmeticType After(MetaManager manager, SemiFunc.CosmeticType template)
    {
        List<SemiFunc.CosmeticType> menu = manager.CosmeticCategoryAssets.Find(category => category.typeList.Contains(template))!.typeList;
        return menu[menu.IndexOf(template) + 1];
    }

    [Fact]
    public void BackpacksFollowBodyTop()
    {
        MetaManager manager = NewGame();
        CosmeticAsset top = Register("woolbeestiary:backpack-wingbag", BodyTop);
        CosmeticAsset mask = Register("woolbeestiary:backpack-mask", FaceMask);
        CosmeticAsset odd = Register("woolbeestiary:backpack-odd", Hat);
        // Backpack ids registered as Body Top or Face Mask move to Backpacks, while one registered
        // as Hat keeps its type and only logs a hint.
        Assert.Equal((Backpacks, Backpacks, Hat), (top.type, mask.type, odd.type));
        Assert.Equal(Backpacks, After(manager, BodyTop));
        Assert.Single(manager.CosmeticCategoryAssets.SelectMany(category => category.typeList), type => type == Backpacks);
        Assert.Contains("Set woolbeestiary:backpack-odd to Body Top in Unity", TakeLog());
    }

    [Fact]
    public void EyesFollowEyewearWithDrawnIcons()
    {
        MetaManager manager = NewGame();
        Sprite authored = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0, 0, 1, 1), Vector2.one);
        CosmeticAsset round = Register("woolbeestiary:eyes-round-pupils", Eyewear);
        CosmeticAsset slit = Register("woolbeestiary:eyes-slit-pupils", Eyewear, asset => asset.icon = authored);
        CosmeticAsset other = Register("woolbeestiary:eyes-other", Eyewear);
        CosmeticAsset wrong = Register("woolbeestiary:eyes-woolbee-pupils", Hat);
        // Even with no backpack registered, Backpacks still takes index 21 and Eyes takes 22,
        // matching the Host constants.
        Assert.Equal([Backpacks, Eyes], manager.cosmeticTypeAssets.Skip(21).Select(type => type.type));
        Assert.Equal((Eyes, Eyes, Hat), (round.type, other.type, wrong.type));
        Assert.Equal(Eyes, After(manager, Eyewear));
        // The Eyes slot gets a default icon, round-pupils gets a drawn icon, slit-pupils keeps the
        // icon it was authored with, and eyes-other gets none.
        Assert.True(manager.cosmeticTypeAssets[(int)Eyes].defaultIcon);
        Assert.True(round.icon);
        Assert.Same(authored, slit.icon);
        Assert.False(other.icon);
        Assert.Contains("Set woolbeestiary:eyes-woolbee-pupils to Eyewear in Unity", TakeLog());
    }

    [Fact]
    public void HeadgearFollowsHatWithTwoColourChannels()
    {
        MetaManager manager = NewGame();
        CosmeticAsset[] headgear = Register(Hat, "woolbeestiary:headgear-fluff", "woolbeestiary:head-antennae", "woolbeestiary:head-horns");
        Assert.All(headgear, asset => Assert.Equal(Headgear, asset.type));
        // Headgear at 23 is followed by two further types at 24 and 25, giving 26 types, which is
        // the length the colour arrays take.
        Assert.Equal([Backpacks, Eyes, Headgear, Headgear + 1, Headgear + 2], manager.cosmeticTypeAssets.Skip(21).Select(type => type.type));
        Assert.True(manager.cosmeticTypeAssets[(int)Headgear].canEquipMultiple);
        Assert.Equal(Headgear, After(manager, Hat));
    }

    [Fact]
    public void MenuLabelsNameTheNewSlots()
    {
        MetaManager manager = NewGame();
        Register("woolbeestiary:headgear-horns", Hat);
        Assert.Equal(
            ["Body Top", "Backpacks", "Eyes", "Headgear"],
            manager.cosmeticTypeAssets.Skip(20).Take(4).Select(type => type.localizedName.GetLocalizedString()));
    }

    [Fact]
    public void SavedColoursArePaddedToTheNewTypes()
    {
        MetaManager manager = NewGame();
        Register("woolbeestiary:headgear-horns", Hat);
        Assert.Equal((26, 26), (manager.colorsEquipped.Length, manager.colorsEquippedPreview.Length));

        int[] old = [.. new int[23], 4];
        manager.Load(new MetaSave { colorsEquipped = old, colorPresets = [[.. Enumerable.Repeat(1, 21)], [.. old]] });
        // The old save has 24 entries with 4 at Headgear (23). Indices 21 and 22 are padded with
        // 0, and 24 and 25 copy the 4 from index 23. The first preset is 21 entries long, so all
        // five new entries are padded with 0.
        Assert.Equal([0, 0, 4, 4, 4], manager.colorsEquipped[21..]);
        Assert.Equal([0, 0, 4, 4, 4], manager.colorsEquippedPreview[21..]);
        Assert.Equal([0, 0, 0, 0, 0], manager.colorPresets[0][21..]);
        Assert.Equal([0, 0, 4, 4, 4], manager.colorPresets[1][21..]);
    }

    [Fact]
    public void NoSlotWhenAnotherTypeWasAppendedFirst()
    {
        MetaManager manager = NewGame();
        // Appending an extra type first makes the count 22 before any registration, so none of the
        // three slots is added and the count stays at 22. The backpack registered as Face Mask
        // falls back to Body Top.
        manager.cosmeticTypeAssets.Add(ScriptableObject.CreateInstance<CosmeticTypeAsset>());
        CosmeticAsset backpack = Register("woolbeestiary:backpack-wingbag", FaceMask);
        CosmeticAsset eyes = Register("woolbeestiary:eyes-round-pupils", Eyewear);
        CosmeticAsset headgear = Register("woolbeestiary:headgear-horns", Hat);
        Assert.Equal((BodyTop, Eyewear, Hat), (backpack.type, eyes.type, headgear.type));
        Assert.Equal(22, manager.cosmeticTypeAssets.Count);
        string log = TakeLog();
        Assert.Contains("Could not add a backpack slot for woolbeestiary:backpack-wingbag. The cosmetic will use Body Top.", log);
        Assert.Contains("Could not add the Eyes slot for woolbeestiary:eyes-round-pupils. The cosmetic will use Eyewear.", log);
        Assert.Contains("Could not add the Headgear slot for woolbeestiary:headgear-horns. The cosmetic will use Hat.", log);
    }
}
