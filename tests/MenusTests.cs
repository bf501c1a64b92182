/*
 * The menus, with keys pressed through the input stand-in: page order, the extra menus and their
 * hotkeys, page memory, page buttons, teammate pages, the party page, and the rules they rest on.
 */
using System.Linq;
using System.Reflection;
using BetterStatsMenu;
using UnityEngine;
using UnityEngine.InputSystem.LowLevel;
using Xunit;
using static Loaded;

/// <summary>
/// Shares the one Loaded fixture, and tests run one at a time. Each test must put back any order,
/// setting or player it changes, which is what the finally blocks do.
/// </summary>
[Collection("loaded")]
public class MenusTests
{
    private readonly Loaded _loaded;
    public MenusTests(Loaded loaded) => _loaded = loaded;

    /// <summary>
    /// The titles the teammates menu must show, in this order: three pages per teammate, Bob before
    /// Alice.
    /// </summary>
    private static readonly string[] TeammatePages =
        { "Bob's Stats", "Bob's Spell Stats", "Bob's Scrolls", "Alice's Stats", "Alice's Spell Stats", "Alice's Scrolls" };

    /// <summary>
    /// Returns the index-th order list row on the mod's page in the menu mod. Index 0 is the row
    /// this file uses as the main menu's page order.
    /// </summary>
    private static BrigadeModMenu.Row OrderRow(int index)
        => BrigadeModMenu.Menu.Pages.First(p => p.Id == "BetterStatsMenu").Rows.Where(r => r.Kind == BrigadeModMenu.RowKind.OrderList).ElementAt(index);

    [Fact]
    public void StatsKeyOpensTheMainMenuInItsOrder()
    {
        // Starting from Your Stats, Spell Stats, Scrolls, Party, dragging item 2 to 0 puts Scrolls
        // first. Ticking off item 3 then switches off Party, which is why the expected titles end
        // at Spell Stats 2/2.
        var order = OrderRow(0);
        order.Drag(2, 0);
        order.Tick(3, false);
        try
        {
            Assert.StartsWith("1. [x] Scrolls", order.Text());
            Menu(Program.StatsKey);
            var titles = Menu(Program.StatsKey).Select(p => p.Title).ToList();
            Assert.Equal(new[] { "Scrolls", "Your Stats", "Spell Stats 1/2", "Spell Stats 2/2" }, titles);
        }
        finally
        {
            // Undoes the tick before the drag, so index 3 still names the page that was switched
            // off.
            order.Tick(3, true);
            order.Drag(0, 2);
        }
        // After one second of engine time, the menu must open on Your Stats again, showing the
        // order was put back.
        Engine.Run(1f);
        Assert.Equal("Your Stats", Menu(Program.StatsKey)[0].Title);
    }

    [Fact]
    public void TabOpensTheTeammatesMenuAloneWhileHeld()
    {
        // While Tab is held, the teammates menu stays on Bob's first page. Pressing and releasing
        // the stats key meanwhile must neither switch menus nor close the overlay.
        Program.Hold(Program.TeammatesKey);
        try
        {
            Assert.Equal("Bob's Stats", TitleText.text);
            Program.Hold(Program.StatsKey);
            Program.Release(Program.StatsKey);
            Assert.True(Game.Shower.IsShown);
            Assert.Equal("Bob's Stats", TitleText.text);
            Assert.Equal(TeammatePages, Program.ReadMenu().Select(p => p.Title));
        }
        finally { Program.Release(Program.TeammatesKey); }
        Assert.False(Game.Shower.IsShown);
    }

    [Fact]
    public void PausedMenusStayShutUnlessTheStoreIsOpen()
    {
        // A time scale of 0 is how this test pauses the game. The teammates menu must then stay
        // shut and log why, until the store's shop panel is marked active.
        Time.timeScale = 0f;
        var store = StoreManager.Instance;
        try
        {
            Assert.Empty(Menu(Program.TeammatesKey));
            Assert.True(_loaded.Count("Teammates key pressed, but the game is paused") > 0);
            store.IsShopPanelActive = true;
            Assert.Equal(TeammatePages, Menu(Program.TeammatesKey).Select(p => p.Title));
        }
        finally
        {
            Time.timeScale = 1f;
            store.IsShopPanelActive = false;
        }
    }

    [Fact]
    public void AMenuWithNoPageDoesNotOpen()
    {
        // A newly added extra menu has no pages, so holding its hotkey, bound here to F1, must
        // read no pages.
        var menu = Menus.Add();
        // The menu's keybind is found under the BetterStatsMenu page by the id "Menu" plus the
        // menu's id.
        var key = BrigadeModMenu.Keybinds.Find("BetterStatsMenu", "Menu" + menu.Id);
        try
        {
            key.Keyboard = "<Keyboard>/f1";
            Assert.Empty(Menu("<Keyboard>/f1"));
        }
        finally { Menus.Remove(menu); }
    }

    [Fact]
    public void AnExtraMenuReopensOnItsLastPageTheMainMenuOnItsTop()
    {
        // Two taps of Next from Bob's Stats reach Bob's Scrolls. Holding Tab again reopens there,
        // so an extra menu keeps its last page across openings.
        Program.Hold(Program.TeammatesKey);
        Program.Tap(Program.NextKey);
        Program.Tap(Program.NextKey);
        Assert.Equal("Bob's Scrolls", TitleText.text);
        Program.Release(Program.TeammatesKey);
        Program.Hold(Program.TeammatesKey);
        Assert.Equal("Bob's Scrolls", TitleText.text);
        Program.Release(Program.TeammatesKey);

        // The main menu, stepped once and reopened, starts on its first page again.
        Program.Hold(Program.StatsKey);
        Program.Tap(Program.NextKey);
        Program.Release(Program.StatsKey);
        Program.Hold(Program.StatsKey);
        Assert.Equal("Your Stats", TitleText.text);
        Program.Release(Program.StatsKey);
    }

    /// <summary>
    /// Resources.FindObjectsOfTypeAll also returns inactive objects, so the prompt can be found
    /// while it is hidden.
    /// </summary>
    private static GameObject PreviousPrompt()
        => Resources.FindObjectsOfTypeAll<GameObject>().First(g => g.name == "BSM_PreviousPrompt");

    [Fact]
    public void PreviousKeyAndPromptStepBackAndWrapAround()
    {
        Program.Hold(Program.StatsKey);
        try
        {
            Assert.True(Game.Shower.navigator.nextPrompt.gameObject.activeSelf);
            Assert.True(PreviousPrompt().activeSelf);
            // Previous from Your Stats wraps to the last page, Party Stats. Pressing the prompt's
            // button steps back once more, to Scrolls, after a frame.
            Program.Tap(Program.PreviousKey);
            Assert.Equal("Party Stats", TitleText.text);
            PreviousPrompt().GetComponent<UnityEngine.UI.Button>().Press();
            Engine.Frame();
            Assert.Equal("Scrolls", TitleText.text);
        }
        finally { Program.Release(Program.StatsKey); }

        // The gamepad's LB both opens the game's stats and is "previous": no prompt, no step.
        Program.Hold("<Gamepad>/leftShoulder");
        try
        {
            Assert.Equal("Your Stats", TitleText.text);
            Assert.False(PreviousPrompt().activeSelf);
        }
        finally { Program.Release("<Gamepad>/leftShoulder"); }

        // Switching off every page but the first leaves a one-page main menu, which must show
        // neither prompt.
        var main = Menus.Main;
        var saved = main.Pages.ToList();
        for (int i = 1; i < main.Pages.Count; i++) Menus.SetOn(main, i, false);
        try
        {
            Program.Hold(Program.StatsKey);
            Assert.False(Game.Shower.navigator.nextPrompt.gameObject.activeSelf);
            Assert.False(PreviousPrompt().activeSelf);
        }
        finally
        {
            Program.Release(Program.StatsKey);
            for (int i = 0; i < saved.Count; i++) Menus.SetOn(main, i, saved[i].On);
        }
    }

    [Fact]
    public void StepWrapsAroundAndSkipsMissingPages()
    {
        // Reaches the internal static Pages.Step by reflection. It is called with 1 to step
        // forward and -1 to step back.
        var step = typeof(Menus).Assembly.GetType("BetterStatsMenu.Pages").GetMethod("Step", BindingFlags.NonPublic | BindingFlags.Static);
        var navigator = Game.Shower.navigator;
        Program.Hold(Program.StatsKey);
        // A null panel at index 1 must be skipped: forward from panel 0 lands on 2, back lands on
        // 0, and one more step back wraps to the last panel.
        navigator.statPanels.Insert(1, null);
        try
        {
            step.Invoke(null, new object[] { 1 });
            Assert.Equal(navigator.statPanels[2], navigator.currentPanel);
            step.Invoke(null, new object[] { -1 });
            Assert.Equal(navigator.statPanels[0], navigator.currentPanel);
            step.Invoke(null, new object[] { -1 });
            Assert.Equal(navigator.statPanels[navigator.statPanels.Count - 1], navigator.currentPanel);
        }
        finally
        {
            // Removes the inserted null so the navigator's list is as it was.
            navigator.statPanels.RemoveAt(1);
            Program.Release(Program.StatsKey);
        }
    }

    /// <summary>
    /// Joins the pages into one "Title: line | line" string per page, so whole menus can be
    /// compared.
    /// </summary>
    private static string Text(System.Collections.Generic.List<(string Title, System.Collections.Generic.List<string> Lines)> pages)
        => string.Join("\n", pages.Select(p => p.Title + ": " + string.Join(" | ", p.Lines)));

    [Fact]
    public void TeammatePagesShowTheirOwnStatsSpellsAndScrolls()
    {
        // Your menu is read first and compared again at the end. Building the teammate pages,
        // which copy your entries, must leave it unchanged.
        var mine = Text(Menu(Program.StatsKey));
        var pages = Menu(Program.TeammatesKey);
        Assert.Equal(TeammatePages, pages.Select(p => p.Title));
        var bob = Page(pages, "Bob's Stats");
        Assert.Equal("<icon_stat_damage> DPS 80", bob[0]);
        Assert.Contains("<icon_stat_stamina> Stamina 30<alpha=#99>/25", bob);
        Assert.Contains("<icon_stat_castspeed> Cast Speed 0%", bob);
        Assert.Contains("Range 16m <alpha=#99>(+4) <icon_spell_stat_range>", Page(pages, "Bob's Spell Stats"));
        Assert.Contains("Homing <icon_augment>", Page(pages, "Bob's Spell Stats"));
        Assert.Equal("<icon_scrolloffury> Scroll of Fury Deal 10% more damage. <alpha=#99>(now: 1)", Page(pages, "Bob's Scrolls")[0]);
        // Alice's Stamina (12) is under its cap, though yours, copied for her page, is at it.
        var alice = Resources.FindObjectsOfTypeAll<StatPanel_Player>().First(p => p.name == "BSM_T2_Stats");
        Assert.Equal(Color.white, Entry(StatType.Stamina, alice).valueText.color);
        Assert.Equal(mine, Text(Menu(Program.StatsKey)));

        // Cid, ahead of Bob, leaves: Bob and Alice move up a slot and are each shown once.
        var cid = Game.AddPlayer("Cid", 0, false);
        // Opening the teammates menu while Cid is present builds his pages. After he is destroyed
        // and a frame passes, Bob and Alice must each appear once.
        try { Menu(Program.TeammatesKey); }
        finally { Object.Destroy(cid.gameObject); Engine.Frame(); }
        Assert.Equal(TeammatePages, Menu(Program.TeammatesKey).Select(p => p.Title));
    }

    [Fact]
    public void PartyPageComparesEveryPlayer()
    {
        Program.Hold(Program.StatsKey);
        try
        {
            while (TitleText.text != "Party Stats") Program.Tap(Program.NextKey);
            // The first line lists the players with their portraits. Each stat row then gives
            // values in that order, for example Power 38 for you, 20 for Bob and 75 for Alice.
            var lines = Program.Lines(Game.Shower.navigator.currentPanel.transform).ToList();
            Assert.Equal("Merlin <portrait_merlin> Bob <portrait_bob> Alice <portrait_alice>", lines[0]);
            Assert.Contains("<icon_stat_power> Power 38 20 75", lines);
            // The test takes row BSM_PartyRow_4 to be Power. Your 38 stays white, while Alice's
            // 75, equal to the cap of 75 shown on Your Stats, is tinted.
            var power = Game.Shower.navigator.currentPanel.transform.Find("BSM_PartyRow_4");
            Assert.Equal(Color.white, power.Find("BSM_Col_0").GetComponent<TMPro.TMP_Text>().color);
            Assert.NotEqual(Color.white, power.Find("BSM_Col_2").GetComponent<TMPro.TMP_Text>().color);

            // With portraits off, after a second the first line holds names only.
            With(BetterStatsMenuMod.Portraits, false, () =>
            {
                Engine.Run(1f);
                Assert.Equal("Merlin Bob Alice", Program.Lines(Game.Shower.navigator.currentPanel.transform).First());
            });
        }
        finally { Program.Release(Program.StatsKey); }

        // A fourth player must be added at the end of the first line, after Alice.
        var zed = Game.AddPlayer("Zed", 9, false);
        try { Assert.StartsWith("Merlin <portrait_merlin> Bob <portrait_bob> Alice <portrait_alice> Zed", Page(Menu(Program.StatsKey), "Party Stats")[0]); }
        finally { Object.Destroy(zed.gameObject); Engine.Frame(); }
    }
}
