/*
 * Keeps the list of stats menus, and each menu's ordered page list with on/off flags. It loads
 * them from two hidden string preferences and writes both back after every change. All[0] is
 * always the main menu: Init builds it from MainMenuPages, or from the old order settings when
 * that string is empty, then parses ExtraMenus, and Remove refuses the main menu. Each editing
 * method changes the list, then calls Save, which writes both strings, saves the file and raises
 * Changed. The last part maps each PageKind to a teammate number and a page part, and back.
 */
using System;
using System.Collections.Generic;
using MelonLoader;

namespace BetterStatsMenu
{
    // One instance per menu: the main one and every menu the player has made for themselves - typically one
    // per teammate. A menu's id also names its hotkey, so ids are never reused.
    internal sealed class StatsMenu
    {
        /// <summary>
        /// MainId (1) for the main menu; extra menus get FirstExtra (2) or more, and Add picks one
        /// above the highest id present.
        /// </summary>
        public int Id;
        public string Name;
        /// <summary>
        /// The list order is the display order, and each kind appears at most once, because parsing
        /// skips repeats and Complete adds only missing kinds.
        /// </summary>
        public readonly List<(PageKind Kind, bool On)> Pages = new List<(PageKind, bool)>();

        public bool IsMain => Id == Menus.MainId;
        /// <summary>
        /// A page counts only when it is both listed and ticked.
        /// </summary>
        public bool Has(PageKind kind) => Pages.Exists(p => p.Kind == kind && p.On);
    }

    // All the menus, and where each one's pages stand. The main menu's pages and the extra menus are stored
    // as strings in the mod's own config.
    internal static class Menus
    {
        internal static readonly List<StatsMenu> All = new List<StatsMenu>();
        internal static StatsMenu Main => All[0];
        internal static IEnumerable<StatsMenu> Extra { get { for (int i = 1; i < All.Count; i++) yield return All[i]; } }

        internal static event Action Changed;

        private static MelonPreferences_Entry<string> _main, _extra;

        internal const int MainId = 1, FirstExtra = 2;
        // The extra menu shipped by default: one menu with teammates 1-3's pages. It can be renamed, changed or
        // removed like any other.
        internal const string DefaultExtra =
            "2|Teammates|Stats1+,Spells1+,Scrolls1+,Stats2+,Spells2+,Scrolls2+,Stats3+,Spells3+,Scrolls3+";

        internal static void Init(MelonPreferences_Category category)
        {
            // Empty by default, so a config that predates this entry goes through Migrate.
            _main = category.CreateEntry("MainMenuPages", "", null, null, true);
            _extra = category.CreateEntry("ExtraMenus", DefaultExtra, null, null, true);

            var main = new StatsMenu { Id = MainId, Name = "Stats Menu" };
            if (string.IsNullOrEmpty(_main.Value)) Migrate(main);
            else ParsePages(main, _main.Value);
            All.Add(main);

            // Menus are separated by ';', and each is stored as id|escaped name|pages. A piece
            // with fewer than three fields, a non-numeric id or an id below 2 is dropped. An empty
            // string therefore yields no extra menus, and the default yields one menu with id 2
            // named Teammates.
            foreach (var piece in (_extra.Value ?? "").Split(';'))
            {
                var parts = piece.Split('|');
                if (parts.Length < 3 || !int.TryParse(parts[0], out int id) || id < FirstExtra) continue;
                var menu = new StatsMenu { Id = id, Name = Unescape(parts[1]) };
                ParsePages(menu, parts[2]);
                All.Add(menu);
            }
            // Writes straight back, so dropped pieces vanish and pages appended by Complete are
            // stored. This Changed fires before the settings page has subscribed.
            Save();
        }

        // The old per-page order settings, so an upgrade keeps the player's layout.
        private static void Migrate(StatsMenu main)
        {
            var kinds = new List<(int Order, PageKind Kind, bool On)>
            {
                (BetterStatsMenuMod.OrderYourStats.Value, PageKind.YourStats, true),
                (BetterStatsMenuMod.OrderSpells.Value, PageKind.SpellStats, true),
                (BetterStatsMenuMod.OrderScrolls.Value, PageKind.Scrolls, BetterStatsMenuMod.ScrollsPage.Value),
                (BetterStatsMenuMod.OrderParty.Value, PageKind.Party, BetterStatsMenuMod.PartyPage.Value)
            };
            // Pages are sorted by their stored position, with ties broken by enum order. Example:
            // with the defaults 1 to 4 the order is Your Stats, Spell Stats, Scrolls, Party; if
            // Scrolls is set to 1, it ties with Your Stats and comes after it.
            kinds.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : a.Kind.CompareTo(b.Kind));
            foreach (var k in kinds) main.Pages.Add((k.Kind, k.On));
            // The teammate pages are then appended by Complete, all unticked.
            Complete(main);
        }

        private static void ParsePages(StatsMenu m, string text)
        {
            foreach (var piece in (text ?? "").Split(','))
            {
                // Each piece is a kind name followed by '+' for on or any other character for off;
                // e.g. "Scrolls1+" is a ticked Scrolls1 page. Pieces shorter than two characters,
                // unknown names and repeats of a kind already seen are skipped, so the first
                // occurrence wins.
                if (piece.Length < 2) continue;
                bool on = piece[piece.Length - 1] == '+';
                if (Enum.TryParse(piece.Substring(0, piece.Length - 1), out PageKind k) && !m.Pages.Exists(p => p.Kind == k))
                    m.Pages.Add((k, on));
            }
            Complete(m);
        }

        // A saved page list keeps the order the player left it in; pages added since then are appended, off.
        private static void Complete(StatsMenu m)
        {
            // Kinds are appended in enum order, after the saved ones.
            foreach (var k in Kinds)
                if (!m.Pages.Exists(p => p.Kind == k)) m.Pages.Add((k, false));
        }

        /// <summary>
        /// The inverse of ParsePages: every kind is written with '+' or '-', e.g.
        /// "YourStats+,Scrolls-".
        /// </summary>
        private static string Pages(StatsMenu m) => string.Join(",", m.Pages.ConvertAll(p => p.Kind + (p.On ? "+" : "-")));

        internal static void Save()
        {
            _main.Value = Pages(Main);
            var strings = new List<string>();
            foreach (var m in Extra) strings.Add(m.Id + "|" + Escape(m.Name) + "|" + Pages(m));
            _extra.Value = string.Join(";", strings);
            _main.Category.SaveToFile(false);
            Changed?.Invoke();
        }

        // Names are kept URI-escaped so the separators ('|', ';', ',') can't show up inside one.
        private static string Escape(string s) => Uri.EscapeDataString(s ?? "");
        /// <summary>
        /// If unescaping throws, the stored text is used as it is.
        /// </summary>
        private static string Unescape(string s) { try { return Uri.UnescapeDataString(s ?? ""); } catch { return s ?? ""; } }

        internal static void Move(StatsMenu m, int from, int to)
        {
            // Out-of-range or equal indices change nothing and skip the save. Example: with pages
            // A, B, C, Move(m, 0, 2) removes A and inserts it at index 2, giving B, C, A.
            if (from < 0 || from >= m.Pages.Count || to < 0 || to >= m.Pages.Count || from == to) return;
            var item = m.Pages[from];
            m.Pages.RemoveAt(from);
            m.Pages.Insert(to, item);
            Save();
        }

        internal static void SetOn(StatsMenu m, int index, bool on)
        {
            if (index < 0 || index >= m.Pages.Count) return;
            m.Pages[index] = (m.Pages[index].Kind, on);
            Save();
        }

        internal static void Rename(StatsMenu m, string name)
        {
            name = (name ?? "").Trim();
            // Blank or unchanged names are ignored, so the text field can't leave a menu nameless.
            if (name.Length == 0 || name == m.Name) return;
            m.Name = name;
            Save();
        }

        internal static StatsMenu Add()
        {
            int id = FirstExtra;
            // The id is one more than the highest in use, and at least 2. Example: with menus 1
            // and 2 present the new id is 3, and the name counts menus, giving "Menu 3".
            foreach (var m in All) id = Math.Max(id, m.Id + 1);
            var menu = new StatsMenu { Id = id, Name = "Menu " + (All.Count + 1) };
            // The new menu starts with every kind, all unticked, in enum order.
            Complete(menu);
            All.Add(menu);
            Save();
            return menu;
        }

        internal static void Remove(StatsMenu m)
        {
            // The main menu can't be removed, which keeps All[0] the main menu.
            if (m.IsMain) return;
            All.Remove(m);
            Save();
        }

        // --- the pages themselves -----------------------------------------------------------------------
        // The player's own four pages come first (teammate 0); after them, each teammate has three pages in a
        // row - stats, spell stats, scrolls.
        internal static int Teammate(PageKind k) => k < PageKind.Stats1 ? 0 : ((int)k - (int)PageKind.Stats1) / 3 + 1;

        /// <summary>
        /// The player's four pages map straight to parts 0 to 3, and teammate pages cycle 0, 1, 2
        /// from Stats1. Example: the kind three places after Stats1 has Teammate 3 / 3 + 1 = 2 and
        /// Part 3 % 3 = 0, so it is teammate 2's stats page.
        /// </summary>
        internal static int Part(PageKind k)
        {
            switch (k)
            {
                case PageKind.YourStats: return 0;
                case PageKind.SpellStats: return 1;
                case PageKind.Scrolls: return 2;
                case PageKind.Party: return 3;
                default: return ((int)k - (int)PageKind.Stats1) % 3;
            }
        }

        /// <summary>
        /// The inverse of Teammate and Part. Example: KindFor(2, 1) is Stats1 + 3 + 1, which is
        /// teammate 2's spell stats; for teammate 0 the part is cast straight to a kind.
        /// </summary>
        internal static PageKind KindFor(int teammate, int part) =>
            teammate == 0 ? (PageKind)part : (PageKind)((int)PageKind.Stats1 + (teammate - 1) * 3 + part);

        internal static string KindName(PageKind k)
        {
            int n = Teammate(k);
            // Part 3 only arises for the player's Party page. Apart from YourStats, the player's
            // pages use the plain part name, while a teammate's page puts the translated part into
            // the pattern, e.g. "Teammate 2's Spell Stats".
            string part = Part(k) == 0 ? "Stats" : Part(k) == 1 ? "Spell Stats" : Part(k) == 2 ? "Scrolls" : "Party Stats";
            return n == 0 ? (k == PageKind.YourStats ? "Your Stats" : part) : Tr.F("Teammate {0}'s {1}", n, Tr.T(part));
        }

        // Every page kind, in the enum's order; pages missing from a saved list are appended in this order.
        private static readonly PageKind[] Kinds = (PageKind[])Enum.GetValues(typeof(PageKind));
    }
}
