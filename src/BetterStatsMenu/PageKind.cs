/*
 * Names the pages with explicit values from zero to twelve, so each name keeps a fixed integer.
 */
namespace BetterStatsMenu;

internal enum PageKind
{
    YourStats = 0,
    SpellStats = 1,
    Scrolls = 2,
    Party = 3,
    Stats1 = 4,
    Spells1 = 5,
    Scrolls1 = 6,
    Stats2 = 7,
    Spells2 = 8,
    Scrolls2 = 9,
    Stats3 = 10,
    Spells3 = 11,
    Scrolls3 = 12,
}
