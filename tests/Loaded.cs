/*
 * The mod keeps static state, so this process loads it once: the fixture sets a config folder,
 * loads the menu mod, starts the example's mission and party, loads the plugin, reads the spell
 * pages before the pause menu exists (the fallback names), then loads the pause menu. The tests
 * that share it sit in the "loaded" collection, run one at a time and put back what they change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using BetterStatsMenu.BepInExPlugin;
using HarmonyLib;
using MelonLoader;
using TMPro;
using UnityEngine;
using Xunit;

public sealed class Loaded
{
    public readonly List<(LogLevel Level, string Text)> Log = new();
    public readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "bsm-tests-" + Guid.NewGuid().ToString("N"));
    public readonly List<(string Title, List<string> Lines)> FallbackPages;
    public static int LateInits;

    public Loaded()
    {
        Paths.ConfigPath = ConfigFolder;
        BepInEx.Logging.Logger.Written += (level, source, text) => { lock (Log) Log.Add((level, text)); };
        new Harmony("tests").Patch(AccessTools.Method(typeof(MelonMod), nameof(MelonMod.OnLateInitializeMelon)),
            postfix: new HarmonyMethod(typeof(Loaded), nameof(CountLateInit)));
        Program.LoadMenuMod();
        Game.LoadMission();
        Program.BuildParty();
        new Plugin().Load();
        Engine.Run(3f);
        FallbackPages = Menu(Program.StatsKey);
        Game.LoadPauseMenu();
        Engine.Run(6f);
    }

    private static void CountLateInit() => LateInits++;

    public string ConfigText => File.ReadAllText(Path.Combine(ConfigFolder, Plugin.Guid + ".cfg"));
    public int Count(string text) { lock (Log) return Log.Count(l => l.Text.Contains(text)); }

    /// <summary>Holds a key, reads every page of the menu it opens, releases it.</summary>
    public static List<(string Title, List<string> Lines)> Menu(string key)
    {
        Program.Hold(key);
        var pages = Program.ReadMenu();
        Program.Release(key);
        return pages;
    }

    public static List<string> Page(List<(string Title, List<string> Lines)> pages, string title)
        => pages.First(p => p.Title == title).Lines;

    public static GameplayPlayerIdentity Player(string name)
        => UnityEngine.Object.FindObjectsOfType<GameplayPlayerIdentity>().First(p => p.DisplayName == name);

    /// <summary>The row of a stat on a stats panel, yours by default.</summary>
    public static PlayerStatEntry Entry(StatType type, Component panel = null)
        => (panel ?? Game.Shower.playerStatsPanel).GetComponentsInChildren<PlayerStatEntry>(true).First(e => e.GetStat() == type);

    public static TMP_Text TitleText => Game.Shower.navigator.panelTitleLocalizer.GetComponent<TMP_Text>();

    /// <summary>Sets a setting for the length of a test step and puts it back after.</summary>
    public static void With<T>(MelonPreferences_Entry<T> entry, T value, Action step)
    {
        var old = entry.Value;
        entry.Value = value;
        try { step(); }
        finally { entry.Value = old; }
    }
}

[CollectionDefinition("loaded")]
public class LoadedCollection : ICollectionFixture<Loaded> { }
