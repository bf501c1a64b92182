/*
 * Loading and the mod's own pages, through the plugin as the loader starts it: the settings in
 * the config file, the guarded frame, soft caps, the DPS row, spell stats over extra pages,
 * scroll pages, titles and portraits, and the rules they rest on.
 */
using System.Linq;
using System.Reflection;
using BetterStatsMenu;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using Xunit;
using static Loaded;

/// <summary>
/// Runs in the shared fixture. The values checked here, such as Power 38 and Stamina 25, hold only
/// because every other test puts back what it changes.
/// </summary>
[Collection("loaded")]
public class PagesTests
{
    private readonly Loaded _loaded;
    public PagesTests(Loaded loaded) => _loaded = loaded;

    /// <summary>
    /// Calls an internal static method of BetterStatsMenu.Pages by name and returns its boxed
    /// result. If the name is wrong, GetMethod returns null and the call throws.
    /// </summary>
    private static object CallPages(string method, params object[] args)
        => typeof(BetterStatsMenuMod).Assembly.GetType("BetterStatsMenu.Pages")
            .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

    [Fact]
    public void LoadWritesEverySettingLogsReadyAndRegistersThePage()
    {
        var config = _loaded.ConfigText;
        // Each key must follow a newline and precede " = ", so it counts only where it starts its
        // own line in the file.
        foreach (var key in new[] { "SoftCaps", "RedTint", "DpsRow", "SpellStatLines", "UpgradeBonuses", "StatIcons", "SpellAugments",
                     "ScrollsPage", "PartyPage", "Portraits", "OrderYourStats", "OrderSpellStats", "OrderScrolls", "OrderParty",
                     "MigratedFromStatSoftCaps", "MainMenuPages", "ExtraMenus" })
            Assert.Contains("\n" + key + " = ", config);
        // Exactly one "ready" line and one late-init call: the fixture loaded the plugin once, and
        // the patch counting OnLateInitializeMelon saw one call.
        Assert.Equal(1, _loaded.Count("ready"));
        Assert.Contains(BrigadeModMenu.Menu.Pages, p => p.Id == "BetterStatsMenu" && p.Name == "Better Stats Menu");
        Assert.Equal(1, LateInits);
    }

    [Fact]
    public void AFailingFramePausesTwoSecondsAndLogsOnce()
    {
        Program.Hold(Program.StatsKey);
        Program.Tap(Program.NextKey);
        Assert.Equal("Spell Stats 1/2", TitleText.text);
        var navigator = Game.Shower.navigator;
        var good = navigator.panelTitleLocalizer;
        // A LocalizeStringEvent destroyed right after it is made is put where the title localizer
        // goes, so the mod's work on each frame fails.
        var broken = new GameObject("Broken").AddComponent<LocalizeStringEvent>();
        Object.DestroyImmediate(broken);
        // The count taken beforehand lets the test demand exactly one more error line over five
        // seconds of failing frames.
        int before = _loaded.Count("stats pages: ");
        try
        {
            navigator.panelTitleLocalizer = broken;
            Engine.Run(5f);
            Assert.Equal(before + 1, _loaded.Count("stats pages: "));

            navigator.panelTitleLocalizer = good;
            // With the good localizer back, a title set to X survives the next frame. About two
            // seconds later the mod writes the title again, which is the pause after a failure.
            TitleText.text = "X";
            Engine.Frame();
            Assert.Equal("X", TitleText.text);
            Engine.Run(2f);
            Assert.Equal("Spell Stats 1/2", TitleText.text);
        }
        finally
        {
            navigator.panelTitleLocalizer = good;
            Program.Release(Program.StatsKey);
        }
    }

    [Fact]
    public void SoftCapsShowTheCapAndTintCappedRows()
    {
        var you = Menu(Program.StatsKey);
        var stats = Page(you, "Your Stats");
        // At or under its cap, a capped stat shows the cap in faded alpha, for example Power
        // 38/75. Damage 15% has no cap and gets no suffix.
        Assert.Contains("<icon_stat_power> Power 38<alpha=#99>/75", stats);
        Assert.Contains("<icon_stat_endurance> Endurance 40%<alpha=#99>/80%", stats);
        Assert.Contains("<icon_stat_damage> Damage 15%", stats);

        // Your Stamina is at its cap of 25, so its text is white lerped 60% toward (1, 0.42,
        // 0.38). At 20 it must be white again once the menu reopens.
        var stamina = Entry(StatType.Stamina).valueText;
        Assert.Equal(Color.Lerp(Color.white, new Color(1f, 0.42f, 0.38f), 0.6f), stamina.color);

        var player = Player("Merlin");
        player.Stats.Set(StatType.Stamina, 20);
        try
        {
            Menu(Program.StatsKey);
            Assert.Equal(Color.white, stamina.color);
        }
        finally { player.Stats.Set(StatType.Stamina, 25); }

        With(BetterStatsMenuMod.SoftCaps, false, () =>
            Assert.Contains("<icon_stat_power> Power 38", Page(Menu(Program.StatsKey), "Your Stats")));
    }

    [Fact]
    public void CapThresholdAndPercentSuffix()
    {
        var entry = Entry(StatType.Power);
        var icon = entry.statIcon.sprite;
        try
        {
            // Sets the text straight on the entry. 74.9995 must count as reaching the cap of 75
            // while 74.9 must not, a "%" suffix is repeated after the cap, and text that is not a
            // number is shown unchanged.
            entry.Set(StatType.Power, "74.9995", icon);
            Assert.NotEqual(Color.white, entry.valueText.color);
            entry.Set(StatType.Power, "74.9", icon);
            Assert.Equal(Color.white, entry.valueText.color);
            entry.Set(StatType.Power, "75%", icon);
            Assert.Equal("75%<alpha=#99>/75%", entry.valueText.text);
            entry.Set(StatType.Power, "n/a", icon);
            Assert.Equal("n/a", entry.valueText.text);
        }
        finally { entry.Set(StatType.Power, "38", icon); }
    }

    [Fact]
    public void DpsRowSumsTheSpellsFirstOnYourStats()
    {
        // Sums every spell's Dps and formats it with group separators, no decimals and the
        // invariant culture. For example, 1234.6 becomes "1,235".
        var expected = Player("Merlin").Stats.Spells.Sum(s => s.Dps).ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
        Assert.Equal("<icon_stat_damage> DPS " + expected, Page(Menu(Program.StatsKey), "Your Stats")[0]);
        With(BetterStatsMenuMod.DpsRow, false, () =>
            Assert.DoesNotContain(Page(Menu(Program.StatsKey), "Your Stats"), l => l.Contains("DPS")));
    }

    [Fact]
    public void SpellStatsSpreadOverExtraPages()
    {
        var pages = Menu(Program.StatsKey);
        // With two spells, Fireball's lines are on page 1/2 and the other spell's lines on page
        // 2/2.
        var fireball = Page(pages, "Spell Stats 1/2");
        Assert.Contains("Damage 138 <alpha=#99>(+15%) <icon_spell_stat_damage>", fireball);
        Assert.Contains("Range 10.5m <alpha=#99>(+2.5) <icon_spell_stat_range>", fireball);
        Assert.Contains("Split Shot 2x <icon_augment>", fireball);
        Assert.Contains("Piercing 3x <icon_augment>", Page(pages, "Spell Stats 2/2"));

        // With no pause menu: the fallback names, no icons, fractions as percents, no empty projectiles.
        var fallback = Page(_loaded.FallbackPages, "Spell Stats 1/2");
        // The fixture read these pages before the pause menu loaded, so they show the names used
        // without the game's localization.
        Assert.Contains("Damage 138 <alpha=#99>(+15%)", fallback);
        Assert.Contains("Critical Chance 25%", fallback);
        Assert.DoesNotContain(Page(_loaded.FallbackPages, "Spell Stats 2/2"), l => l.StartsWith("Projectiles"));

        With(BetterStatsMenuMod.StatIcons, false, () => With(BetterStatsMenuMod.UpgradeBonuses, false, () =>
        {
            var lines = Page(Menu(Program.StatsKey), "Spell Stats 1/2");
            Assert.Contains("Damage 138", lines);
            Assert.Contains("Split Shot 2x <icon_augment>", lines);
        }));

        // With both spell lines and augments off, one "Spell Stats" page remains and the navigator
        // holds one panel fewer.
        int panels = Game.Shower.navigator.statPanels.Count;
        With(BetterStatsMenuMod.SpellLines, false, () => With(BetterStatsMenuMod.SpellAugments, false, () =>
        {
            var titles = Menu(Program.StatsKey).Select(p => p.Title).ToList();
            Assert.Contains("Spell Stats", titles);
            Assert.DoesNotContain("Spell Stats 2/2", titles);
            Assert.Equal(panels - 1, Game.Shower.navigator.statPanels.Count);
        }));

        // With two more spells the extra page that goes holds two entries; when it comes back they
        // are still in the game's order.
        var spells = Player("Merlin").Stats.Spells;
        spells.Add(new SpellAttributes(SpellType.ChainLightning).With(StatType.Damage, 60).With(StatType.CastSpeed, 2));
        spells.Add(new SpellAttributes(SpellType.ArcaneOrb).With(StatType.Damage, 200).With(StatType.CastSpeed, 0.4f));
        string[] names = { "Fireball", "Frost Nova", "Chain Lightning", "Arcane Orb" };
        // Keeps only the lines that are spell names, in page order, so the check sees the order
        // the spells are listed in.
        string[] Order() => Menu(Program.StatsKey).Where(p => p.Title.StartsWith("Spell Stats")).SelectMany(p => p.Lines).Where(names.Contains).ToArray();
        try
        {
            Assert.Equal(names, Order());
            With(BetterStatsMenuMod.SpellAugments, false, () =>
            {
                With(BetterStatsMenuMod.SpellLines, false, () => Assert.Equal(names, Order()));
                Assert.Equal(names, Order());
            });
        }
        finally { spells.RemoveRange(2, 2); }
    }

    [Fact]
    public void FormatValueAndBonusRules()
    {
        // Fractions and values already in percent both come out as percents: 0.25 gives 25% and
        // 1.5 gives 150%, while 30 and 150 stay as they are.
        Assert.Equal("25%", CallPages("FormatValue", StatType.CriticalChance, 0.25f));
        Assert.Equal("30%", CallPages("FormatValue", StatType.CriticalChance, 30f));
        Assert.Equal("150%", CallPages("FormatValue", StatType.CriticalDamage, 1.5f));
        Assert.Equal("150%", CallPages("FormatValue", StatType.CriticalDamage, 150f));
        // The Damage bonus of -10 is shown as a percent, the Range bonus of 2.5 as a signed plain
        // number, and a stat with no bonus gives an empty string.
        var spell = new SpellAttributes(SpellType.Fireball).With(StatType.Damage, 100, -10).With(StatType.Range, 5, 2.5f);
        Assert.Equal(" <alpha=#99>(-10%)", CallPages("Bonus", spell, SpellType.Fireball, StatType.Damage));
        Assert.Equal(" <alpha=#99>(+2.5)", CallPages("Bonus", spell, SpellType.Fireball, StatType.Range));
        Assert.Equal("", CallPages("Bonus", spell, SpellType.Fireball, StatType.CastSpeed));
    }

    [Fact]
    public void ScrollPagesListEachScrollWithItsNumbersFilledIn()
    {
        var pages = Menu(Program.StatsKey);
        var scrolls = Page(pages, "Scrolls");
        // Each scroll line has its description with the numbers filled in, then the count held in
        // faded alpha after "now:".
        Assert.Equal("<icon_scrolloffury> Scroll of Fury Deal 20% more damage. <alpha=#99>(now: 3)", scrolls[0]);
        Assert.Equal("<icon_scrollofhaste> Scroll of Haste Cast 12.5% faster for 4 seconds after a kill. <alpha=#99>(now: 1)", scrolls[1]);

        // A missing parameter stays as written; many scrolls spill onto a second page.
        var alice = Page(Menu(Program.TeammatesKey), "Alice's Scrolls");
        Assert.Contains("up to {Parameter2} charges.", alice[0]);

        // Twelve more scrolls for a new player spill his Scrolls page onto a second page, titled
        // 1/2 and 2/2.
        var zed = Game.AddPlayer("Zed", 9, false);
        for (int i = 0; i < 12; i++) zed.Artifacts.Add(ArtifactType.ScrollOfWarding, 1, 10, 1, 3);
        try
        {
            var titles = Menu(Program.TeammatesKey).Select(p => p.Title).ToList();
            Assert.Contains("Zed's Scrolls 1/2", titles);
            Assert.Contains("Zed's Scrolls 2/2", titles);
        }
        finally { Object.Destroy(zed.gameObject); Engine.Frame(); }

        var main = Menus.Main;
        // Switching off the Scrolls page in the main menu removes every page whose title starts
        // with Scrolls.
        int at = main.Pages.FindIndex(p => p.Kind == PageKind.Scrolls);
        Menus.SetOn(main, at, false);
        try { Assert.DoesNotContain(Menu(Program.StatsKey), p => p.Title.StartsWith("Scrolls")); }
        finally { Menus.SetOn(main, at, true); }
    }

    [Fact]
    public void PortraitStandsBesideTheTitleOfAPlayersPage()
    {
        Program.Hold(Program.StatsKey);
        try
        {
            // The portrait is a child of the title text. On Your Stats it shows Merlin's sprite,
            // its glow is 1 unit narrower than its stroke, and the title's left margin is 88 to
            // make room for it.
            var portrait = TitleText.transform.Find("BSM_Portrait");
            Assert.True(portrait.gameObject.activeSelf);
            Assert.Equal("portrait_merlin", portrait.GetComponent<UnityEngine.UI.Image>().sprite.name);
            var stroke = (RectTransform)portrait.Find("Stroke_Image");
            Assert.Equal(stroke.rect.width - 1f, ((RectTransform)portrait.Find("Glow_Image")).rect.width);
            Assert.Equal(88f, TitleText.margin.x);

            while (TitleText.text != "Party Stats") Program.Tap(Program.NextKey);
            // On the Party Stats page the portrait hides and the margin goes back to 0.
            Assert.False(portrait.gameObject.activeSelf);
            Assert.Equal(0f, TitleText.margin.x);

            // Next from Party Stats wraps to Your Stats. With portraits off, after one frame the
            // portrait is hidden there too.
            Program.Tap(Program.NextKey);
            Assert.Equal("Your Stats", TitleText.text);
            With(BetterStatsMenuMod.Portraits, false, () =>
            {
                Engine.Frame();
                Assert.False(portrait.gameObject.activeSelf);
                Assert.Equal(0f, TitleText.margin.x);
            });
        }
        finally { Program.Release(Program.StatsKey); }
    }
}
