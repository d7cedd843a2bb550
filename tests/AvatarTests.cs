/*
 * Checks how the plugin changes the avatar: new cosmetic types (Backpacks, Eyes, Headgear) get a
 * parent entry that shares the Transform of a game type, colour arrays sent at a shorter length
 * are padded, eye cosmetics take over the pupils' mesh and tint, headgear items each read their
 * own colour slot, and icon setup without an avatar leaves the equip path working. Each test
 * starts a fresh game with NewGame and registers its cosmetics in order, so the first registered
 * cosmetic is index 0 in the unlock and wear lists.
 */
using UnityEngine;
using Xunit;
using static Host;
using static SemiFunc.CosmeticType;

public sealed class AvatarTests
{
    private static Color? Tint(MeshFilter pupil)
    {
        MaterialPropertyBlock properties = new();
        pupil.GetComponent<MeshRenderer>()!.GetPropertyBlock(properties);
        // Null means no tint is set on the renderer at all.
        return properties.isEmpty ? null : properties.GetColor(Shader.PropertyToID("_AlbedoColor"));
    }

    [Fact]
    public void NewTypesGetOneParentCopiedFromTheirTemplate()
    {
        NewGame();
        CosmeticAsset[] worn =
        [
            Register("woolbeestiary:backpack-wingbag", BodyTop),
            Register("woolbeestiary:eyes-round-pupils", Eyewear),
            Register("woolbeestiary:headgear-horns", Hat),
        ];
        PlayerCosmetics avatar = Wear(worn);
        avatar.SetupCosmeticsLogic([0, 1, 2]);
        // Each new type has exactly one parent entry, and it shares the Transform of its
        // template's entry; for example, Backpacks hangs under BodyTop's parent.
        foreach ((SemiFunc.CosmeticType type, SemiFunc.CosmeticType template) in new[] { (Backpacks, BodyTop), (Eyes, Eyewear), (Headgear, Hat) })
            Assert.Same(
                avatar.cosmeticParents.Find(parent => parent.cosmeticType == template)!.parent,
                Assert.Single(avatar.cosmeticParents, parent => parent.cosmeticType == type).parent);
        Assert.Equal(3, avatar.cosmeticEquipped.Count);

        PlayerCosmetics bare = new GameObject("Avatar").AddComponent<PlayerCosmetics>();
        // With BodyTop's entry removed before anything is worn, no Backpacks entry is created and
        // the backpack at index 0 is not worn.
        bare.cosmeticParents.RemoveAll(parent => parent.cosmeticType == BodyTop);
        bare.SetupCosmeticsLogic([0]);
        Assert.DoesNotContain(bare.cosmeticParents, parent => parent.cosmeticType == Backpacks);
        Assert.Empty(bare.cosmeticEquipped);
    }

    [Fact]
    public void ColoursSentAtTheOldLengthArePadded()
    {
        MetaManager manager = NewGame();
        PlayerCosmetics avatar = Wear(Register("woolbeestiary:headgear-horns", Hat));
        avatar.SetupColorsAllLogic();
        // The avatar's colour array is expected to hold 26 entries even before any colours are
        // sent.
        Assert.Equal(26, avatar.colorsEquipped.Length);

        // This sends 24 entries ending in 3. The entries from 23 on come out as [3, 3, 3], so the
        // last value sent fills the padding, and the worn hat takes colour 3.
        avatar.SetupColorsLogic([.. new int[23], 3]);
        Assert.Equal([3, 3, 3], avatar.colorsEquipped[23..]);
        Assert.Equal(manager.colors[3].color, avatar.cosmeticEquipped[0].GetComponent<PlayerMaterial>()!.color);
    }

    [Fact]
    public void EyesPutTheirMeshAndTintOnThePupilsUntilTakenOff()
    {
        MetaManager manager = NewGame();
        Color fallback = new(0, 0, 1);
        CosmeticAsset eyes = Register("woolbeestiary:eyes-round-pupils", Eyewear, asset => asset.defaultColor = new SemiColor { color = fallback });
        PlayerCosmetics avatar = new GameObject("Avatar").AddComponent<PlayerCosmetics>();
        PlayerEyes playerEyes = avatar.playerAvatarVisuals.playerEyes;
        MeshFilter[] pupils = [playerEyes.pupilLeft.GetComponentsInChildren<MeshFilter>()[0], playerEyes.pupilRight.GetComponentsInChildren<MeshFilter>()[0]];
        Mesh?[] originals = [.. pupils.Select(pupil => pupil.sharedMesh)];
        avatar.SetupCosmeticsLogic([0]);
        // Sent at 23 entries, which is shorter than the avatar's array.
        int[] colors = new int[23];

        colors[(int)Eyes] = 2;
        avatar.SetupColorsLogic(colors);
        // Both pupils show the eye cosmetic's mesh and colour 2 from the manager's list.
        Assert.All(pupils, pupil => Assert.Equal((eyes.mesh, manager.colors[2].color), (pupil.sharedMesh, Tint(pupil))));
        // 99 lies outside the manager's six colours, so the pupils fall back to the asset's
        // defaultColor.
        colors[(int)Eyes] = 99;
        avatar.SetupColorsAllLogic();
        Assert.All(pupils, pupil => Assert.Equal(fallback, Tint(pupil)));
        // A cosmetic that is not tintable clears the pupil tint entirely rather than leaving the
        // last colour.
        eyes.tintable = false;
        avatar.SetupColorsAllLogic();
        Assert.All(pupils, pupil => Assert.Null(Tint(pupil)));

        eyes.tintable = true;
        avatar.SetupColorsAllLogic();
        // Taking the eyes off restores the original pupil meshes and removes the tint.
        avatar.SetupCosmeticsLogic([]);
        Assert.Equal(originals, pupils.Select(pupil => pupil.sharedMesh));
        Assert.All(pupils, pupil => Assert.Null(Tint(pupil)));
    }

    [Fact]
    public void HeadgearItemsTakeTheirOwnChannelColours()
    {
        MetaManager manager = NewGame();
        PlayerCosmetics avatar = Wear(Register(Hat, "woolbeestiary:headgear-antennae", "woolbeestiary:headgear-horns", "woolbeestiary:headgear-fluff"));
        // Slots 23, 24 and 25 carry colours 1, 2 and 3, and antennae, horns and fluff come out as
        // 2, 3 and 1, so each item reads its own slot rather than Hat's.
        avatar.SetupColorsLogic([.. new int[23], 1, 2, 3]);
        Assert.Equal(
            new[] { 2, 3, 1 }.Select(index => manager.colors[index].color),
            avatar.cosmeticEquipped.Select(cosmetic => cosmetic.GetComponent<PlayerMaterial>()!.color));
    }

    [Fact]
    public void IconsWithoutAnAvatarSkipTheEquipLogic()
    {
        NewGame();
        CosmeticAsset hat = Register("woolbeestiary:fluarf", Hat);
        // Icon setup has no avatar and must complete without one.
        new GameObject("Icon").AddComponent<Cosmetic>().Setup(hat, null, icon: true);

        PlayerCosmetics avatar = new GameObject("Avatar").AddComponent<PlayerCosmetics>();
        GameObject hair = new("Hair");
        // A hair mesh is listed as covered by Hat, so wearing the hat after the icon setup must
        // still show the hat and hide the hair.
        avatar.cosmeticParents[(int)Hat].baseMeshes.Add(hair);
        avatar.SetupCosmeticsLogic([0]);
        Assert.True(avatar.cosmeticEquipped[0].gameObject.activeSelf);
        Assert.False(hair.activeSelf);
    }
}
