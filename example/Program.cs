/*
 * The host's part: sets the config folder (the first argument, when given), loads the
 * BrigadeModMenu stand-in when it is installed beside this program, as the loader loads a plugin,
 * starts a mission with a party of three in the game stand-in, loads the mod with
 * `new Plugin().Load()`, runs frames, and prints what the overlay shows while the game's stats key
 * is held (stepping with the next-page key) and while Tab is held, then the settings page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BetterStatsMenu.BepInExPlugin;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

public static class Program
{
    public const string StatsKey = "<Keyboard>/leftShift", NextKey = "<Keyboard>/e", PreviousKey = "<Keyboard>/q", TeammatesKey = "<Keyboard>/tab";

    public static void Main(string[] args)
    {
        Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
        bool menuMod = LoadMenuMod();
        Game.LoadMission();
        BuildParty();
        Game.LoadPauseMenu();
        new Plugin().Load();
        Engine.Run(3f);

        Console.WriteLine("== holding Left Shift ==");
        Hold(StatsKey);
        PrintMenu();
        Release(StatsKey);

        Console.WriteLine("== holding Tab ==");
        Hold(TeammatesKey);
        PrintMenu();
        Release(TeammatesKey);

        if (menuMod) PrintSettings();
    }

    /// <summary>Loads BrigadeModMenu.dll when it is installed beside this program.</summary>
    public static bool LoadMenuMod()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "BrigadeModMenu.dll");
        if (!File.Exists(path)) return false;
        Assembly.LoadFrom(path);
        return true;
    }

    /// <summary>You and two teammates, each with stats, spells with augments, and scrolls.</summary>
    public static void BuildParty()
    {
        var you = Game.AddPlayer("Merlin", 0, true);
        you.Stats.Set(StatType.Damage, 15).Set(StatType.CastSpeed, 10).Set(StatType.CriticalChance, 5)
            .Set(StatType.Power, 38).Set(StatType.Stamina, 25).Set(StatType.Endurance, 40).Set(StatType.Mana, 120);
        you.Stats.AddSpell(new SpellAttributes(SpellType.Fireball)
            .With(StatType.Damage, 120, 15).With(StatType.CastSpeed, 1.25f, 10).With(StatType.SpellSize, 1f, 20)
            .With(StatType.Range, 8, 2.5f).With(StatType.ProjectileSpeed, 1.2f).With(StatType.ProjectileCount, 2, 1)
            .With(StatType.CriticalChance, 0.25f).With(StatType.CriticalDamage, 1.5f)
            .Augment(SpellVariant.SplitShot, 2).Augment(SpellVariant.Burning, 1));
        you.Stats.AddSpell(new SpellAttributes(SpellType.FrostNova)
            .With(StatType.Damage, 80).With(StatType.CastSpeed, 0.5f, 5).With(StatType.SpellSize, 1.5f)
            .With(StatType.Duration, 3, 1).With(StatType.TickRate, 0.5f).With(StatType.ProjectileCount, 0)
            .With(StatType.CriticalChance, 0.1f).With(StatType.CriticalDamage, 1.5f, 10)
            .Augment(SpellVariant.Piercing, 3));
        you.Artifacts.Add(ArtifactType.ScrollOfFury, 3, 20).Add(ArtifactType.ScrollOfHaste, 1, 4, 12.5f);

        var alice = Game.AddPlayer("Alice", 2, false);
        alice.Stats.Set(StatType.Damage, 30).Set(StatType.Power, 75).Set(StatType.Stamina, 12).Set(StatType.Endurance, 80).Set(StatType.Mana, 200);
        alice.Stats.AddSpell(new SpellAttributes(SpellType.ChainLightning)
            .With(StatType.Damage, 60, 30).With(StatType.CastSpeed, 2).With(StatType.ProjectileCount, 3).Augment(SpellVariant.Ricochet, 2));
        alice.Artifacts.Add(ArtifactType.ScrollOfWarding, 2, 10, 1);

        var bob = Game.AddPlayer("Bob", 1, false);
        bob.Stats.Set(StatType.Damage, 5).Set(StatType.Power, 20).Set(StatType.Stamina, 30).Set(StatType.Endurance, 10).Set(StatType.Mana, 90);
        bob.Stats.AddSpell(new SpellAttributes(SpellType.ArcaneOrb)
            .With(StatType.Damage, 200).With(StatType.CastSpeed, 0.4f).With(StatType.Range, 12, 4).Augment(SpellVariant.Homing, 1));
        bob.Artifacts.Add(ArtifactType.ScrollOfFury, 1, 10);
    }

    /// <summary>
    /// Presses a control and runs frames until the mod has refreshed the pages it opened: up to a
    /// second for its closed-overlay timer, then its half-second refresh.
    /// </summary>
    public static void Hold(string path)
    {
        InputState.Press(path);
        Engine.Run(1.6f);
    }

    public static void Release(string path)
    {
        InputState.Release(path);
        Engine.Run(0.5f);
    }

    /// <summary>A key pressed for one frame.</summary>
    public static void Tap(string path)
    {
        InputState.Press(path);
        Engine.Frame();
        InputState.Release(path);
        Engine.Frame();
    }

    public static string Title() => Game.Shower.navigator.panelTitleLocalizer.GetComponent<TMP_Text>().text;

    /// <summary>Prints every page of the menu showing.</summary>
    public static void PrintMenu()
    {
        if (!Game.Shower.IsShown) Console.WriteLine("(the overlay is closed)");
        foreach (var (title, lines) in ReadMenu())
        {
            Console.WriteLine("-- " + title + " --");
            foreach (var line in lines) Console.WriteLine("   " + line);
        }
    }

    /// <summary>Each page of the menu showing, its title and lines, stepping with the next-page key.</summary>
    public static List<(string Title, List<string> Lines)> ReadMenu()
    {
        var pages = new List<(string, List<string>)>();
        var navigator = Game.Shower.navigator;
        for (int i = 0; Game.Shower.IsShown && i < navigator.statPanels.Count; i++)
        {
            pages.Add((Title(), Lines(navigator.currentPanel.transform).ToList()));
            Tap(NextKey);
        }
        return pages;
    }

    /// <summary>
    /// What a page shows, a line a row: the texts and icons of each active object's leaf children,
    /// then the rows inside it.
    /// </summary>
    public static IEnumerable<string> Lines(Transform at)
    {
        var parts = new List<string>();
        foreach (Transform child in at)
        {
            if (!child.gameObject.activeSelf || child.childCount > 0) continue;
            var text = child.GetComponent<TMP_Text>();
            var image = child.GetComponent<Image>();
            if (text != null && text.enabled && text.text.Length > 0) parts.Add(text.text);
            else if (image != null && image.enabled && image.sprite != null) parts.Add("<" + image.sprite.name + ">");
        }
        if (parts.Count > 0) yield return string.Join(" ", parts);
        foreach (Transform child in at)
            if (child.gameObject.activeSelf && child.childCount > 0)
                foreach (var line in Lines(child)) yield return line;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void PrintSettings()
    {
        var page = BrigadeModMenu.Menu.Pages.First(p => p.Id == "BetterStatsMenu");
        Console.WriteLine("== settings page: " + page.Name + " ==");
        foreach (var row in page.Rows) Console.WriteLine(row.Text());
    }
}
