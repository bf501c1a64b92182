/*
 * Loads the mod: it creates the preference category and every setting, carries over an older
 * config, and builds the menu list. It then installs the Harmony patches and, when ModMenu is
 * loaded, registers the settings page. The order matters: MigrateOldSettings writes SoftCaps and
 * RedTint, and Menus.Init reads the Order entries and the Scrolls and Party flags, so all of them
 * must be created first. Every frame, OnUpdate drives Pages.Tick, pausing after a failure and
 * logging each distinct error once so a broken page can't flood the log.
 */
using System;
using System.Runtime.CompilerServices;
using BrigadeModMenu;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Preferences;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BetterStatsMenu
{
    public class BetterStatsMenuMod : MelonMod
    {
        /// <summary>
        /// Set first thing in OnInitializeMelon; the static classes elsewhere in the mod log
        /// through it.
        /// </summary>
        internal static MelonLogger.Instance Log;

        internal static MelonPreferences_Entry<bool> SoftCaps, DpsRow, SpellLines, UpgradeBonuses,
            StatIcons, SpellAugments, ScrollsPage, PartyPage, Portraits;
        // The old order settings, kept only to carry an upgrade's layout over (see Menus.Migrate).
        internal static MelonPreferences_Entry<int> OrderYourStats, OrderSpells, OrderScrolls, OrderParty;
        internal static MelonPreferences_Entry<float> RedTint;

        /// <summary>
        /// True only when RegisterMenu returned without throwing.
        /// </summary>
        internal static bool HasMenu;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;

            var category = MelonPreferences.CreateCategory("BetterStatsMenu", "Better Stats Menu");
            SoftCaps = category.CreateEntry("SoftCaps", true, "Show Soft Caps", "Show soft caps next to wizard stats");
            // The trailing arguments leave the entry visible and bound its value to the range 0 to
            // 1.
            RedTint = category.CreateEntry("RedTint", 0.6f, "Red Tint at Cap", "How red the value turns at or above the cap (0 = no tint, 1 = fully red)", false, false, new ValueRange<float>(0f, 1f));
            DpsRow = category.CreateEntry("DpsRow", true, "Show DPS", "A DPS row (all your spells together) at the top of Your Stats");
            SpellLines = category.CreateEntry("SpellStatLines", true, "Show Spell Stats", "Every stat of each spell (damage, cast speed, size, ...) under its DPS / Damage / Time");
            UpgradeBonuses = category.CreateEntry("UpgradeBonuses", true, "Upgrade Bonuses", "After each spell stat, how much your upgrades for that spell added, e.g. (+15%)");
            StatIcons = category.CreateEntry("StatIcons", true, "Stat Icons", "The pause menu's icons next to each spell stat");
            SpellAugments = category.CreateEntry("SpellAugments", true, "Show Spell Augments", "Each spell's augments (and how many of each) under its stats, as in the pause menu");
            // The trailing true hides this entry from the mods screen; Menus.Migrate reads it to
            // decide whether the Scrolls page starts ticked.
            ScrollsPage = category.CreateEntry("ScrollsPage", true, "Show Scrolls Page", "A page listing your scrolls with their pictures and descriptions", true);
            PartyPage = category.CreateEntry("PartyPage", true, "Show Party Page", "In multiplayer, a page comparing everyone's stats side by side", true);
            Portraits = category.CreateEntry("Portraits", true, "Show Portraits", "The player's wizard picture beside each page's title");
            // Where each page stood in the old settings, kept only to carry an upgrade's layout over - hidden now,
            // because the Settings page's drag list is the way to order and tick the pages.
            OrderYourStats = category.CreateEntry("OrderYourStats", 1, "Your Stats Position", null, true);
            OrderSpells = category.CreateEntry("OrderSpellStats", 2, "Spell Stats Position", null, true);
            OrderScrolls = category.CreateEntry("OrderScrolls", 3, "Scrolls Position", null, true);
            OrderParty = category.CreateEntry("OrderParty", 4, "Party Position", null, true);

            // Must follow the creation of SoftCaps and RedTint, since it may overwrite their
            // values.
            MigrateOldSettings(category);
            // When the saved page list is empty, Init builds the main menu from the Order entries
            // and the page flags created above.
            Menus.Init(category);

            // These patches don't depend on ModMenu, so they go in before the menu does - if registering
            // the menu fails, the mod still shows the extra pages.
            SoftCapsFeature.Install(HarmonyInstance);
            OneMenu.Install(HarmonyInstance);

            // ModMenu is an optional dependency; only wire the settings page in when its assembly is loaded.
            // The type lives in its own method wrapped in a try, so a ModMenu change can't take this mod with it.
            if (Array.Exists(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "BrigadeModMenu"))
            {
                // HasMenu is set only after RegisterMenu returns, so a throw leaves it false.
                try { RegisterMenu(); HasMenu = true; }
                catch (Exception e) { Log.Warning("Mod List page: " + e.Message); }
            }

            Log.Msg("ready");
        }

        // Kept in its own non-inlined method so ModMenu's types are only touched when it is installed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterMenu()
        {
            MenuPage.Register();
        }

        // Only run over a config from before the menu settings were folded into this one page: the old mod had
        // its own category ("StatSoftCaps").
        private static void MigrateOldSettings(MelonPreferences_Category category)
        {
            try
            {
                // The flag and the old entries are created before the early return, so both
                // categories are registered on every run while the copy happens only once. On a
                // fresh config the old defaults (true and 0.6) equal the new ones, so the copy
                // changes nothing.
                var migrated = category.CreateEntry("MigratedFromStatSoftCaps", false, null, null, true);
                var old = MelonPreferences.CreateCategory("StatSoftCaps", "Stat Soft Caps (old)", true);
                var oldSoftCaps = old.CreateEntry("Enabled", true);
                var oldRedTint = old.CreateEntry("RedTint", 0.6f);
                if (migrated.Value) return;
                SoftCaps.Value = oldSoftCaps.Value;
                RedTint.Value = oldRedTint.Value;
                migrated.Value = true;
                // Saved at once so the flag is on disk and the copy isn't repeated at the next
                // start.
                category.SaveToFile(false);
                Log.Msg("moved the Stat Soft Caps settings over");
            }
            catch (Exception e)
            {
                Log.Warning("old settings: " + e.Message);
            }
        }

        public override void OnUpdate()
        {
            // After a failure, wait before retrying and log each distinct failure only once.
            if (Time.unscaledTime < _retryAt) return;
            try { Pages.Tick(); }
            catch (Exception e)
            {
                // The key is the exception type plus the first line of its stack trace. A failure
                // that repeats every two seconds therefore logs once, while a failure of a
                // different type or from another frame logs again.
                var key = e.GetType().Name + e.StackTrace?.Split('\n')[0];
                if (_lastError != key)
                {
                    _lastError = key;
                    Log.Error($"stats pages: {e}");
                }
                // Measured in unscaled time, so the two-second wait still runs out while the
                // game's time scale is 0.
                _retryAt = Time.unscaledTime + 2f;
            }
        }

        private float _retryAt;
        private string _lastError;
    }
}
