/*
 * The settings page in the menu mod, the saved menus, translation through the menu mod's Lang,
 * the MelonLoader layer, ModMenuCompat, and the rules of Menus and MenuPage they rest on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Unity.IL2CPP;
using BetterStatsMenu;
using BrigadeModMenu;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Preferences;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Loaded;

/// <summary>
/// Every test here changes static state such as the pages, saved menus, Lang.Table or
/// Keybinds.OpenEditor, and each one puts it back in a finally block. xUnit runs the tests of one
/// collection one after another, so none of them sees another's half-done change.
/// </summary>
[Collection("loaded")]
public class SettingsTests
{
    private readonly Loaded _loaded;
    public SettingsTests(Loaded loaded) => _loaded = loaded;

    /// <summary>
    /// Rows reads the live page each time it is called, so a snapshot taken with ToList can be
    /// compared with the page after a change.
    /// </summary>
    private static List<Row> Rows => BrigadeModMenu.Menu.Pages.First(p => p.Id == "BetterStatsMenu").Rows;
    /// <summary>
    /// LINQ First throws if no row text contains the given text, so a missing row fails the test by
    /// itself.
    /// </summary>
    private static Row Find(string text) => Rows.First(r => r.Text().Contains(text));

    /// <summary>
    /// Changing the DPS setting must update three things: the mod's value, the saved config, and
    /// the Your Stats page.
    /// </summary>
    [Fact]
    public void SettingsPageShowsAndChangesTheSettings()
    {
        Assert.Equal("== Your Stats ==", Rows[0].Text());
        var dps = Find("Show DPS: true");
        dps.Set(false);
        try
        {
            Assert.False(BetterStatsMenuMod.DpsRow.Value);
            // The leading newline ties the match to the start of a config line.
            Assert.Contains("\nDpsRow = false", _loaded.ConfigText);
            Assert.DoesNotContain(Page(Menu(Program.StatsKey), "Your Stats"), l => l.Contains("DPS"));
        }
        finally { dps.Set(true); }

        var hotkey = Find("Hotkey (hold) [Left Shift / LB]");
        // The install hint must be the row right after the Tab / Y hotkey row, which is why the
        // test uses IndexOf plus one.
        Assert.Equal("(Install the Rebind Controls mod to change the hotkey.)", Rows[Rows.IndexOf(Find("Hotkey (hold) [Tab / Y]")) + 1].Text());
        string opened = null;
        // OpenEditor is replaced with a lambda that only records the id it gets, so clicking the
        // row opens no editor; it is set back to null afterwards.
        Keybinds.OpenEditor = id => opened = id;
        try
        {
            hotkey.Click();
            Assert.Equal("game:Gameplay", opened);
            Assert.Contains(Rows, r => r.Text() == "(Change the hotkey in Options → Controls.)");
        }
        finally { Keybinds.OpenEditor = null; }
    }

    /// <summary>
    /// Renaming a menu replaces its texts without adding or removing rows. Adding a menu gives it
    /// empty bindings, and removing it brings the page back to its starting texts.
    /// </summary>
    [Fact]
    public void ExtraMenusAreRenamedAddedAndRemovedFromThePage()
    {
        var rows = Rows.ToList();
        var name = Find("Name: [Teammates]");
        name.Type("  ");
        name.Type("Squad|1;2");
        try
        {
            // Compared element by element with the snapshot, so the rename must leave the row list
            // as it was.
            Assert.Equal(rows, Rows);
            Assert.Contains(Rows, r => r.Text() == "== Squad|1;2 ==");
            Assert.Contains(Rows, r => r.Text() == "[Remove Squad|1;2] (!)");
            // In the saved entry, '|' in the name becomes %7C and ';' becomes %3B, so they cannot
            // be mistaken for the separators the entry uses.
            Assert.Contains("ExtraMenus = 2|Squad%7C1%3B2|", _loaded.ConfigText);
        }
        finally { name.Type("Teammates"); }

        Find("[Add Menu]").Click();
        Assert.True(Rows.Count > rows.Count);
        // Ids 1 and 2 are taken, so the new menu is 3 and its binding is registered as Menu3 with
        // empty keyboard and gamepad paths, which the page shows as Not set.
        var added = Keybinds.Find("BetterStatsMenu", "Menu3");
        Assert.Equal(("", ""), (added.Keyboard, added.Gamepad));
        // With an empty gamepad path, only the keyboard name is shown, with no " / ".
        Assert.Equal("Tab", MenuPage.Describe("<Keyboard>/tab", ""));
        Assert.Contains(Rows, r => r.Text() == "== Menu 3 ==");
        Assert.Contains(Rows, r => r.Text() == "Hotkey (hold) [Not set]");

        Find("[Remove Menu 3]").Click();
        Assert.Null(Keybinds.Find("BetterStatsMenu", "Menu3"));
        Assert.Equal(rows.Select(r => r.Text()), Rows.Select(r => r.Text()));
    }

    [Fact]
    public void EveryMenuChangeIsSavedAtOnce()
    {
        // Swapping pages 0 and 1 is written to the config at once. Moving them back in finally is
        // checked too.
        Menus.Move(Menus.Main, 0, 1);
        try { Assert.Contains("MainMenuPages = SpellStats+,YourStats+,", _loaded.ConfigText); }
        finally { Menus.Move(Menus.Main, 1, 0); }
        Assert.Contains("MainMenuPages = YourStats+,SpellStats+,", _loaded.ConfigText);
    }

    [Fact]
    public void TranslatedThroughTheMenuModsLang()
    {
        // Keys are the English templates, so "{0}'s Stats" is looked up first and then filled with
        // Bob. An empty table afterwards brings back the English texts the other tests expect.
        Lang.Table = new Dictionary<string, string> { ["Scrolls"] = "Schriftrollen", ["Remove {0}"] = "{0} entfernen", ["{0}'s Stats"] = "Werte von {0}" };
        try
        {
            Assert.Contains(Menu(Program.StatsKey), p => p.Title == "Schriftrollen");
            Assert.Equal("Werte von Bob", Menu(Program.TeammatesKey)[0].Title);
            Assert.Contains(Rows, r => r.Text() == "[Teammates entfernen] (!)");
        }
        finally { Lang.Table = new Dictionary<string, string>(); }
    }

    [Fact]
    public void MelonLayerBindsPreferencesToTheConfigFile()
    {
        var category = MelonPreferences.CreateCategory("LayerTest", "Layer Test");
        var entry = category.CreateEntry("Tint", 0.5f, "Tint", null, false, false, new ValueRange<float>(0f, 1f));
        var typed = new List<(float, float)>();
        var untyped = new List<(object, object)>();
        entry.OnEntryValueChanged.Subscribe((a, b) => typed.Add((a, b)));
        entry.OnEntryValueChangedUntyped.Subscribe((a, b) => untyped.Add((a, b)));

        // Setting the value it already has raises no event. 5 is clamped to the range's top of 1,
        // and the reset goes back to 0.5, so each list gets exactly two changes.
        entry.Value = 0.5f;
        entry.Value = 5f;
        Assert.Equal(1f, entry.Value);
        entry.ResetToDefault();
        Assert.Equal(new[] { (0.5f, 1f), (1f, 0.5f) }, typed);
        Assert.Equal(new (object, object)[] { (0.5f, 1f), (1f, 0.5f) }, untyped);
        // The Melon category is written as its own section of the plugin's config file.
        Assert.Contains("[LayerTest]", _loaded.ConfigText);

        var path = Path.Combine(_loaded.ConfigFolder, BetterStatsMenu.BepInExPlugin.Plugin.Guid + ".cfg");
        // The test edits the file on disk, then LoadFromFile reads the new 0.25 and raises a
        // change from 0.5.
        File.WriteAllText(path, _loaded.ConfigText.Replace("Tint = 0.5", "Tint = 0.25"));
        category.LoadFromFile();
        Assert.Equal(0.25f, entry.Value);
        Assert.Equal((0.5f, 0.25f), typed[^1]);
        entry.Value = 0.75f;
        category.SaveToFile();
        Assert.Contains("Tint = 0.75", _loaded.ConfigText);

        // Each MelonLogger call maps to the matching BepInEx level. Msg fills its arguments in
        // like string.Format, and Error adds a newline and the exception's text.
        var log = new MelonLogger.Instance(BepInEx.Logging.Logger.CreateLogSource("Layer"));
        log.Msg("{0} of {1}", 1, 2);
        log.Warning("careful");
        log.Error("failed", new InvalidOperationException("why"));
        Assert.Contains(_loaded.Log, l => l.Level == BepInEx.Logging.LogLevel.Info && l.Text == "1 of 2");
        Assert.Contains(_loaded.Log, l => l.Level == BepInEx.Logging.LogLevel.Warning && l.Text == "careful");
        Assert.Contains(_loaded.Log, l => l.Level == BepInEx.Logging.LogLevel.Error && l.Text.StartsWith("failed\nSystem.InvalidOperationException: why"));

        var info = (BepInEx.PluginInfo)MelonBase.FindMelon("better stats menu", null);
        Assert.IsType<BetterStatsMenu.BepInExPlugin.Plugin>(info.Instance);
        // An unknown mod name gives null instead of throwing.
        Assert.Null(MelonBase.FindMelon("Another Mod", null));
    }

    /// <summary>
    /// Harmony calls these as static prefix and postfix methods, so they record into a static list.
    /// The list is never cleared, so the exact-sequence check below assumes only that test adds to
    /// it.
    /// </summary>
    private static readonly List<string> Scenes = new();
    private static void Loaded_(string sceneName) => Scenes.Add("loaded " + sceneName);
    private static void Initialized(string sceneName) => Scenes.Add("initialized " + sceneName);
    private static void Unloaded(string sceneName) => Scenes.Add("unloaded " + sceneName);
    private static void Throw() => throw new InvalidOperationException("scene callback failed");

    [Fact]
    public void SceneCallbacksAreEachGuarded()
    {
        var harmony = new Harmony("tests.scenes");
        try
        {
            // Throw runs as a postfix after the loaded prefix has recorded. The later initialized
            // and unloaded entries show that one failing callback does not stop the others, and
            // the error is logged.
            harmony.Patch(AccessTools.Method(typeof(MelonMod), nameof(MelonMod.OnSceneWasLoaded)),
                prefix: new HarmonyMethod(typeof(SettingsTests), nameof(Loaded_)), postfix: new HarmonyMethod(typeof(SettingsTests), nameof(Throw)));
            harmony.Patch(AccessTools.Method(typeof(MelonMod), nameof(MelonMod.OnSceneWasInitialized)), prefix: new HarmonyMethod(typeof(SettingsTests), nameof(Initialized)));
            harmony.Patch(AccessTools.Method(typeof(MelonMod), nameof(MelonMod.OnSceneWasUnloaded)), prefix: new HarmonyMethod(typeof(SettingsTests), nameof(Unloaded)));
            SceneManager.LoadScene("Shop", 4, LoadSceneMode.Additive);
            SceneManager.UnloadScene("Shop");
        }
        finally { harmony.UnpatchAll("tests.scenes"); }
        Assert.Equal(new[] { "loaded Shop", "initialized Shop", "unloaded Shop" }, Scenes);
        Assert.Contains(_loaded.Log, l => l.Text.Contains("scene callback failed"));
    }

    [Fact]
    public void ModMenuCompatAddsVisibleEntriesAndHidesTheCategory()
    {
        var category = MelonPreferences.CreateCategory("CompatTest", "Compat Test");
        category.CreateEntry("Shown", true, "Shown Setting");
        category.CreateEntry("Secret", 1, "Secret Setting", null, true);
        var page = BrigadeModMenu.Menu.AddPage("compat", "Compat");
        // Null arguments are ignored and the chain goes on. Category adds only the entries that
        // are not hidden, while Entry adds the hidden Secret entry explicitly, giving two rows.
        page.Category(category).Entry(null).Category(null).Entry(category.GetEntry("Secret"));
        Assert.Contains("CompatTest", BrigadeModMenu.Menu.HiddenCategories);
        Assert.Equal(new[] { "Shown Setting: true", "Secret Setting: 1" }, page.Rows.Select(r => r.Text()));
    }

    [Fact]
    public void MenusRules()
    {
        var main = Menus.Main;
        var before = _loaded.ConfigText;
        // A negative index, an index equal to Count, and removing the main menu are all ignored:
        // the config text stays the same and Main stays first.
        Menus.Move(main, -1, 2);
        Menus.Move(main, 0, main.Pages.Count);
        Menus.SetOn(main, main.Pages.Count, false);
        Menus.Remove(main);
        Assert.Equal(before, _loaded.ConfigText);
        Assert.Same(main, Menus.All[0]);

        var added = Menus.Add();
        try { Assert.Equal((3, "Menu 3"), (added.Id, added.Name)); }
        finally { Menus.Remove(added); }

        // KindFor(teammate, part) and Teammate/Part are inverses. Spells2 is teammate 2, part 1;
        // Party is teammate 0, part 3; Scrolls3 is teammate 3, part 2.
        Assert.Equal(PageKind.Spells2, Menus.KindFor(2, 1));
        Assert.Equal(PageKind.Party, Menus.KindFor(0, 3));
        Assert.Equal((3, 2), (Menus.Teammate(PageKind.Scrolls3), Menus.Part(PageKind.Scrolls3)));
        Assert.Equal((0, 3), (Menus.Teammate(PageKind.Party), Menus.Part(PageKind.Party)));
        Assert.Equal("Your Stats", Menus.KindName(PageKind.YourStats));
        Assert.Equal("Party Stats", Menus.KindName(PageKind.Party));
        Assert.Equal("Teammate 2's Spell Stats", Menus.KindName(PageKind.Spells2));

        // Describe joins the keyboard and gamepad names with " / ", leaves out a null or empty
        // side, and returns null when both are empty.
        Assert.Equal("Tab / Y", MenuPage.Describe("<Keyboard>/tab", "<Gamepad>/buttonNorth"));
        Assert.Equal("LB", MenuPage.Describe(null, "<Gamepad>/leftShoulder"));
        Assert.Null(MenuPage.Describe("", ""));
    }
}
