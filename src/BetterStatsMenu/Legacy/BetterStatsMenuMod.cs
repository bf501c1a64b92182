/*
 * Sets up the mod when MelonLoader starts it: creates the "BetterStatsMenu" preferences, copies
 * two values from the older "StatSoftCaps" category once, installs the soft caps patches and, if a
 * BrigadeModMenu assembly is loaded, registers the settings page. The static entries stay null
 * until OnInitializeMelon assigns them, and MenuPage reads them from then on. Each frame OnUpdate
 * hands control to Pages.Tick. An exception there is logged and pauses ticking for two seconds of
 * unscaled time.
 */
using System;
using System.Runtime.CompilerServices;
using MelonLoader;
using UnityEngine;

namespace BetterStatsMenu.Legacy;

/// <summary>
/// Extra tabs for the pause menu's stats: your stats (with soft caps), the spells and their stats (with icons and
/// augments), the scrolls, and your party's in multiplayer. Settings under "BetterStatsMenu".
/// </summary>
public class BetterStatsMenuMod : MelonMod
{
    internal static MelonLogger.Instance Log;

    // Settings
    internal static MelonPreferences_Entry<bool> SoftCaps;
    internal static MelonPreferences_Entry<float> RedTint;
    internal static MelonPreferences_Entry<bool> DpsRow;
    internal static MelonPreferences_Entry<bool> SpellLines;
    internal static MelonPreferences_Entry<bool> UpgradeBonuses;
    internal static MelonPreferences_Entry<bool> StatIcons;
    internal static MelonPreferences_Entry<bool> SpellAugments;
    internal static MelonPreferences_Entry<bool> ScrollsPage;
    internal static MelonPreferences_Entry<bool> PartyPage;

    // The order the four pages appear in: 1 = first.
    internal static MelonPreferences_Entry<int> OrderYourStats;
    internal static MelonPreferences_Entry<int> OrderSpells;
    internal static MelonPreferences_Entry<int> OrderScrolls;
    internal static MelonPreferences_Entry<int> OrderParty;

    private float _retryAt;
    private string _lastError;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;

        var category = MelonPreferences.CreateCategory("BetterStatsMenu", "Better Stats Menu");
        SoftCaps = category.CreateEntry("SoftCaps", true,
            display_name: "Show Soft Caps",
            description: "Show soft caps next to wizard stats");
        // The validator keeps the value between 0 and 1, the range the description gives.
        RedTint = category.CreateEntry("RedTint", 0.6f,
            display_name: "Red Tint at Cap",
            description: "How red the value turns at or above the cap (0 = no tint, 1 = fully red)",
            validator: new MelonLoader.Preferences.ValueRange<float>(0f, 1f));
        DpsRow = category.CreateEntry("DpsRow", true,
            display_name: "Show DPS",
            description: "A DPS row (all your spells together) at the top of Your Stats");

        SpellLines = category.CreateEntry("SpellStatLines", true,
            display_name: "Show Spell Stats",
            description: "Every stat of each spell (damage, cast speed, size, ...) under its DPS / Damage / Time");
        UpgradeBonuses = category.CreateEntry("UpgradeBonuses", true,
            display_name: "Upgrade Bonuses",
            description: "After each spell stat, how much your upgrades for that spell added, e.g. (+15%)");
        StatIcons = category.CreateEntry("StatIcons", true,
            display_name: "Stat Icons",
            description: "The pause menu's icons next to each spell stat");
        SpellAugments = category.CreateEntry("SpellAugments", true,
            display_name: "Show Spell Augments",
            description: "Each spell's augments (and how many of each) under its stats, as in the pause menu");
        ScrollsPage = category.CreateEntry("ScrollsPage", true,
            display_name: "Show Scrolls Page",
            description: "A page listing your scrolls with their pictures and descriptions");
        PartyPage = category.CreateEntry("PartyPage", true,
            display_name: "Show Party Page",
            description: "In multiplayer, a page comparing everyone's stats side by side");

        // Hidden from the settings page: the Mod List page has its own way of reordering,
        // which keeps the rest adjusting.
        OrderYourStats = category.CreateEntry("OrderYourStats", 1, display_name: "Your Stats Position", is_hidden: true);
        OrderSpells = category.CreateEntry("OrderSpellStats", 2, display_name: "Spell Stats Position", is_hidden: true);
        OrderScrolls = category.CreateEntry("OrderScrolls", 3, display_name: "Scrolls Position", is_hidden: true);
        OrderParty = category.CreateEntry("OrderParty", 4, display_name: "Party Position", is_hidden: true);

        // This runs after SoftCaps and RedTint are created, because the migration writes into
        // them.
        MigrateOldSettings(category);

        SoftCapsFeature.Install(HarmonyInstance);

        // Only assemblies already loaded at this point are found, so the Mod List page is added
        // only if BrigadeModMenu loaded first. Otherwise nothing is registered and nothing is
        // logged.
        if (Array.Exists(AppDomain.CurrentDomain.GetAssemblies(),
                a => a.GetName().Name == "BrigadeModMenu"))
        {
            try
            {
                RegisterMenu();
            }
            catch (Exception e)
            {
                Log.Warning("Mod List page: " + e.Message);
            }
        }

        Log.Msg("ready");
    }

    /// <summary>
    /// Keeping this out of line means OnInitializeMelon never refers to MenuPage, whose code uses
    /// BrigadeModMenu types. Those types are resolved only when this method runs, after the
    /// assembly check.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RegisterMenu()
    {
        MenuPage.Register();
    }

    /// <summary>
    /// Moves the soft caps options over from Stat Soft Caps' config, once.
    /// </summary>
    private static void MigrateOldSettings(MelonPreferences_Category category)
    {
        try
        {
            // All four entries are created before the flag is checked, so their saved values are
            // loaded on every start. The defaults given here apply only when the file has none.
            var migrated = category.CreateEntry("MigratedFromStatSoftCaps", false, is_hidden: true);
            var oldCategory = MelonPreferences.CreateCategory("StatSoftCaps", "Stat Soft Caps (old)", is_hidden: true);
            var oldSoftCaps = oldCategory.CreateEntry("Enabled", true);
            var oldRedTint = oldCategory.CreateEntry("RedTint", 0.6f);

            // The flag is saved with the category, so the copy happens on one start only.
            if (migrated.Value)
                return;

            // With no old config, the old defaults (true and 0.6) equal the new ones, so a fresh
            // install keeps its defaults.
            SoftCaps.Value = oldSoftCaps.Value;
            RedTint.Value = oldRedTint.Value;
            migrated.Value = true;
            category.SaveToFile(false);

            Log.Msg("moved the Stat Soft Caps settings over");
        }
        catch (Exception e)
        {
            // A failure is only logged, and initialisation goes on with the values the new entries
            // hold.
            Log.Warning("old settings: " + e.Message);
        }
    }

    public override void OnUpdate()
    {
        // _retryAt is 0 until the first error, so ticks run every frame. After an error they stop
        // until two seconds have passed.
        if (Time.unscaledTime < _retryAt)
            return;
        try
        {
            Pages.Tick();
        }
        catch (Exception e)
        {
            // Logged once per kind of error, not every couple of seconds.
            string key = e.GetType().Name + e.StackTrace?.Split('\n')[0];
            if (_lastError != key)
            {
                _lastError = key;
                Log.Error($"stats pages: {e}");
            }
            // Neither field is cleared on success. A tick after the pause resumes per-frame
            // ticking, and the same error returning later stays unlogged.
            _retryAt = Time.unscaledTime + 2f;
        }
    }
}
