/*
 * Builds the mod's ModMenu settings page and keeps one ModMenu keybind per extra menu, so the rest
 * of the mod can ask whether a menu's hotkey is held, pressed or matches a control. Register
 * creates the page, registers the hotkeys and fills the page, then subscribes to Menus.Changed.
 * After that, each change resyncs the hotkeys but rebuilds the page only when the number of menus
 * changes, since names, order and ticks are read through the page's lambdas. Every method that
 * touches ModMenu types is marked NoInlining, so callers that never reach it never load those
 * types.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BrigadeModMenu;
using UnityEngine.InputSystem;

namespace BetterStatsMenu
{
    // The settings page, and each extra menu's own hotkey for opening it. The main menu keeps the game's own
    // stats key; every extra menu gets its own entry in the controls settings, the first one defaulting to Tab / Y.
    //
    // Everything ModMenu-shaped is compiled and jitted only once it's known to be present.
    internal static class MenuPage
    {
        // Indent so the settings group nests under its main checkbox.
        private const string Indent = "      ";
        private const string ModId = "BetterStatsMenu";
        private const string ModName = "Better Stats Menu";
        private static Page _page;
        /// <summary>
        /// Starts at -1, so the first count always differs; Fill sets it to the number of menus it
        /// laid out.
        /// </summary>
        private static int _shownMenus = -1;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            _page = Menu.AddPage(ModId, ModName);
            SyncHotkeys();
            Fill();
            Menus.Changed += OnChanged;
        }

        private static void OnChanged()
        {
            SyncHotkeys();
            // Renames, reorders and ticks leave the count alone and show through the page's
            // lambdas; only adding or removing a menu rebuilds the page.
            if (Menus.All.Count != _shownMenus) Fill();
        }

        private static void Fill()
        {
            _shownMenus = Menus.All.Count;

            // The main menu's hotkey row shows the game's own stats key, or fixed text when
            // Pages.StatsKeyText returns null. Its button opens the game's gameplay bindings
            // rather than this mod's keybinds.
            _page.Clear()
                .Header(() => "Your Stats")
                .Entry(BetterStatsMenuMod.DpsRow, () => "Show DPS")
                .Entry(BetterStatsMenuMod.SoftCaps, () => "Show Soft Caps")
                .Entry(BetterStatsMenuMod.RedTint, () => Indent + "Red Tint at Cap")
                .Header(() => "Spell Stats")
                .Entry(BetterStatsMenuMod.SpellLines, () => "Show Spell Stats")
                .Entry(BetterStatsMenuMod.UpgradeBonuses, () => Indent + "Upgrade Bonuses")
                .Entry(BetterStatsMenuMod.StatIcons, () => Indent + "Stat Icons")
                .Entry(BetterStatsMenuMod.SpellAugments, () => "Show Spell Augments")
                .Header(() => "Every Page")
                .Entry(BetterStatsMenuMod.Portraits, () => "Show Portraits")
                .Header(() => "Stats Menu")
                .List(() => { var l = new List<ListEntry>(); l.Add(new ListEntry("Hotkey (hold)", null,
                    new MenuButton[] { new MenuButton(() => Pages.StatsKeyText() ?? "Left Shift / LB / L1", () => Keybinds.OpenEditor?.Invoke("game:Gameplay")) })); return l; })
                     .Note(() => "Drag the pages into order; the top one opens first. Untick a page to leave it out.")
                .OrderList(() => Entries(Menus.Main), (a, b) => Menus.Move(Menus.Main, a, b), (i, on) => Menus.SetOn(Menus.Main, i, on));

            foreach (var meta in Menus.Extra)
            {
                var menu = meta;
                // Each lambda below captures its own menu, so the rows keep reading that menu's
                // current name and pages.
                _page.Header(() => menu.Name)
                    .TextField("Name", () => menu.Name, s => Menus.Rename(menu, s), 30)
                    .List(() => { var l = new List<ListEntry>(); l.Add(new ListEntry("Hotkey (hold)", null,
                        new MenuButton[] { new MenuButton(() => Describe(menu), () => Keybinds.OpenEditor?.Invoke(ModId)) })); return l; })
                    .Note(() => Keybinds.CanEdit ? "Change the hotkey in Options → Controls." :
                        "Install the Rebind Controls mod to change the hotkey.")
                    .OrderList(() => Entries(menu), (a, b) => Menus.Move(menu, a, b), (i, on) => Menus.SetOn(menu, i, on))
                    .Button(() => Tr.F("Remove {0}", menu.Name), () => Menus.Remove(menu), true);
            }

            _page.Header(() => "More Menus")
                .Note(() => "Each extra menu opens with its own hotkey and shows its own pages, e.g. one per teammate.")
                .Button("Add Menu", () => Menus.Add());
        }

        /// <summary>
        /// Rows are made index for index from m.Pages, so the indices the order list hands back to
        /// Move and SetOn address the same pages.
        /// </summary>
        private static IList<OrderEntry> Entries(StatsMenu m) =>
            m.Pages.ConvertAll(p => new OrderEntry(Menus.KindName(p.Kind), p.On));

        private static string Describe(StatsMenu m)
        {
            // A missing keybind and an empty description both show as "Not set".
            var text = Key(m)?.Describe();
            return string.IsNullOrEmpty(text) ? "Not set" : text;
        }

        // One hotkey per extra menu, keyed by the menu's id.
        private static readonly Dictionary<int, object> Hotkeys = new Dictionary<int, object>();

        /// <summary>
        /// Registers a keybind for each extra menu that lacks one, and unregisters those whose menu
        /// is gone. Only the menu whose id is FirstExtra (2) gets default keys, Tab and the
        /// gamepad's north button; other menus start unbound. Example: if every extra menu is
        /// removed and one is added again, Menus.Add gives it id 2, so it gets Tab again.
        /// </summary>
        private static void SyncHotkeys()
        {
            var used = new HashSet<int>();
            foreach (var menu in Menus.Extra)
            {
                used.Add(menu.Id);
                if (Hotkeys.ContainsKey(menu.Id)) continue;
                bool first = menu.Id == Menus.FirstExtra;
                Hotkeys[menu.Id] = Keybinds.Register(ModId, ModName, "Menu" + menu.Id,
                    () => Tr.F("Open {0}", menu.Name), first ? "<Keyboard>/tab" : "", first ? "<Gamepad>/buttonNorth" : "");
            }
            // The loop runs over a copy of the keys because entries are removed inside it.
            foreach (int id in new List<int>(Hotkeys.Keys))
                if (!used.Contains(id)) { Hotkeys.Remove(id); Keybinds.Remove(ModId, "Menu" + id); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string Describe(string keyboard, string gamepad)
        {
            // Example: if the keyboard name is "Tab" and the gamepad name is empty, the result is
            // "Tab". With both present they are joined with " / ", and with both empty the result
            // is null rather than an empty string.
            string a = Keybinds.DisplayName(keyboard ?? ""), b = Keybinds.DisplayName(gamepad ?? "");
            return a.Length > 0 && b.Length > 0 ? a + " / " + b : a.Length > 0 ? a : (b.Length > 0 ? b : null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsKey(StatsMenu m, InputControl control)
        {
            // A missing keybind or a null control counts as no match, and so does any exception
            // thrown while matching a path.
            var key = Key(m);
            if (key == null || control == null) return false;
            try
            {
                return (!string.IsNullOrEmpty(key.Keyboard) && InputControlPath.Matches(key.Keyboard, control)) ||
                       (!string.IsNullOrEmpty(key.Gamepad) && InputControlPath.Matches(key.Gamepad, control));
            }
            catch { return false; }
        }

        /// <summary>
        /// The dictionary is typed as object so its field names no ModMenu type; the cast gives
        /// null for any value that isn't a Keybind.
        /// </summary>
        private static Keybind Key(StatsMenu m) => Hotkeys.TryGetValue(m.Id, out var k) ? k as Keybind : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool Held(StatsMenu m) => Key(m)?.IsPressed == true;

        // The raw down-state of the menu's keys, read straight from the input system and ignoring ModMenu's
        // Suspended gate.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool RawDown(StatsMenu m)
        {
            var key = Key(m);
            if (key == null) return false;
            // Each path is looked up afresh on every call; a path that finds no control, or that
            // throws, is passed over, so an empty or unknown binding never reads as down.
            foreach (var path in new[] { key.Keyboard, key.Gamepad })
                if (!string.IsNullOrEmpty(path))
                    try { var c = InputSystem.FindControl(path); if (c != null && c.IsPressed()) return true; } catch { }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool Suspended() => Keybinds.Suspended;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool Pressed(StatsMenu m) => Key(m)?.WasPressed == true;
    }
}
