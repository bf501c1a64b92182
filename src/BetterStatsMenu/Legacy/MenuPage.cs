/*
 * Builds the Better Stats Menu page in BrigadeModMenu's Mod List from this mod's preference
 * entries. Each Choice shows a page's position as an index into Positions through Get and writes
 * it back through Set. Set swaps positions with the page that held the target, saves the category
 * and refreshes the menu, so every choice shows the new order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BrigadeModMenu;

namespace BetterStatsMenu.Legacy;

internal static class MenuPage
{
    /// <summary>
    /// This is prefixed to the labels of options that depend on the setting listed above them.
    /// </summary>
    private const string Indent = "      ";

    private static readonly List<string> Positions = new() { "1st", "2nd", "3rd", "4th" };

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Register()
    {
        Menu.AddPage("BetterStatsMenu", "Better Stats Menu")
            .Header(() => "Your Stats")
            .Entry(BetterStatsMenuMod.DpsRow, () => "Show DPS")
            .Entry(BetterStatsMenuMod.SoftCaps, () => "Show Soft Caps")
            .Entry(BetterStatsMenuMod.RedTint, () => Indent + "Red Tint at Cap")
            .Header(() => "Spell Stats")
            .Entry(BetterStatsMenuMod.SpellLines, () => "Show Spell Stats")
            .Entry(BetterStatsMenuMod.UpgradeBonuses, () => Indent + "Upgrade Bonuses")
            .Entry(BetterStatsMenuMod.StatIcons, () => Indent + "Stat Icons")
            .Entry(BetterStatsMenuMod.SpellAugments, () => "Show Spell Augments")
            .Header(() => "Scrolls")
            .Entry(BetterStatsMenuMod.ScrollsPage, () => "Show Scrolls Page")
            .Header(() => "Party Stats")
            .Entry(BetterStatsMenuMod.PartyPage, () => "Show Party Stats Page")
            // the order the pages appear in
            .Header(() => "Page Order")
            .Note(() => "The 1st page is the one the stats menu opens on.")
            .Choice(
                "Your Stats",
                Positions,
                () => Get(BetterStatsMenuMod.OrderYourStats),
                (int i) => Set(BetterStatsMenuMod.OrderYourStats, i),
                0
            )
            .Choice(
                "Spell Stats",
                Positions,
                () => Get(BetterStatsMenuMod.OrderSpells),
                (int i) => Set(BetterStatsMenuMod.OrderSpells, i),
                1
            )
            .Choice(
                "Scrolls",
                Positions,
                () => Get(BetterStatsMenuMod.OrderScrolls),
                (int i) => Set(BetterStatsMenuMod.OrderScrolls, i),
                2
            )
            .Choice(
                "Party Stats",
                Positions,
                () => Get(BetterStatsMenuMod.OrderParty),
                (int i) => Set(BetterStatsMenuMod.OrderParty, i),
                3
            );
    }

    /// <summary>
    /// The position as a list position: 0 is the 1st page.
    /// </summary>
    private static int Get(MelonLoader.MelonPreferences_Entry<int> entry)
    {
        // Maps positions 1 to 4 onto indices 0 to 3, and pulls any out-of-range saved value to the
        // nearest end: 0 gives "1st", 7 gives "4th".
        return Math.Clamp(entry.Value - 1, 0, Positions.Count - 1);
    }

    /// <summary>
    /// Puts <paramref name="entry"/> at <paramref name="index"/> in the order, swapping with
    /// whichever page had that position.
    /// </summary>
    private static void Set(MelonLoader.MelonPreferences_Entry<int> entry, int index)
    {
        int position = index + 1;
        int current = entry.Value;
        if (position == current)
            return;
        // For example, Spell Stats at 2 is moved to 1st, so position is 1 and current is 2. Your
        // Stats, holding 1, takes 2, and then Spell Stats takes 1. Every other page at the target
        // position gets the old one, so positions that start as a permutation of 1 to 4 stay one.
        foreach (MelonLoader.MelonPreferences_Entry<int> other in new[]
        {
            BetterStatsMenuMod.OrderYourStats,
            BetterStatsMenuMod.OrderSpells,
            BetterStatsMenuMod.OrderScrolls,
            BetterStatsMenuMod.OrderParty,
        })
        {
            if (!ReferenceEquals(other, entry) && other.Value == position)
                other.Value = current;
        }
        entry.Value = position;
        // Saving and refreshing here makes the other choices redraw with their swapped positions.
        entry.Category.SaveToFile(false);
        Menu.Refresh();
    }
}
