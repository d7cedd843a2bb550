/*
 * Checks that colour editing reaches the item channels of the Headgear slot. One test runs a
 * cosmetic button's colour action from two menu pages and reads the key the colour page opens
 * with. The other clicks a colour button on that page, runs a frame, and reads the equipped
 * colours the manager stores.
 */
using UnityEngine;
using Xunit;
using static Host;
using static SemiFunc.CosmeticType;

public sealed class MenuTests
{
    [Fact]
    public void ColourButtonsOpenTheItemChannels()
    {
        NewGame();
        MenuManager menu = new GameObject("Menu").AddComponent<MenuManager>();
        CosmeticAsset[] headgear = Register(Hat, "woolbeestiary:headgear-antennae", "woolbeestiary:headgear-horns", "woolbeestiary:headgear-fluff");
        int Open(CosmeticAsset asset, MenuPageIndex from)
        {
            menu.PageOpen(from);
            MenuElementCosmeticButton button = new GameObject("Button").AddComponent<MenuElementCosmeticButton>();
            button.cosmeticAsset = asset;
            button.ChangeColorButton();
            return menu.currentMenuPage!.GetComponent<MenuPageColor>()!.colorKey;
        }
        // Each headgear id opens its own key: antennae opens 24 (Headgear + 1), horns opens 25
        // (Headgear + 2), and fluff opens the shared Headgear key 23. Opened from the colour page
        // itself, antennae opens 23.
        Assert.Equal([24, 25, (int)Headgear], headgear.Select(asset => Open(asset, MenuPageIndex.CosmeticCreation)));
        Assert.Equal((int)Headgear, Open(headgear[0], MenuPageIndex.Color));
    }

    [Fact]
    public void HeadgearColourClicksReachBothItemChannels()
    {
        MetaManager manager = NewGame();
        Register("woolbeestiary:headgear-horns", Hat);
        MenuPageColor page = new GameObject("Menu").AddComponent<MenuManager>().PageOpen(MenuPageIndex.Color).GetComponent<MenuPageColor>()!;
        MenuButtonColor color = new GameObject("Colour").AddComponent<MenuButtonColor>();
        color.menuPageColor = page;
        color.menuButton = color.gameObject.AddComponent<MenuButton>();

        page.colorKey = (int)Headgear;
        color.colorID = 4;
        color.menuButton.Click();
        PlayerLoop.RunFrame();
        // One click on the Headgear key sets index 23 and both channels after it, 24 and 25.
        Assert.Equal([4, 4, 4], manager.colorsEquipped[23..]);

        PlayerLoop.RunFrame();
        page.colorKey = (int)Hat;
        color.colorID = 5;
        color.menuButton.Click();
        PlayerLoop.RunFrame();
        Assert.Equal((5, 4, 4, 4), (manager.colorsEquipped[0], manager.colorsEquipped[23], manager.colorsEquipped[24], manager.colorsEquipped[25]));
    }
}
