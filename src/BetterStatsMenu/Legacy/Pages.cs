/*
 * Extends the game's stats overlay with a total DPS row, extra spell pages, relic ("Scrolls")
 * pages and a party page, all built by cloning the game's own panels and rows. Tick is the
 * per-frame entry point: FindOverlay locates and caches the overlay and its panels, UpdateTitle
 * runs on every call, and the timed refresh builds one spell-stat dictionary and hands it to the
 * DPS row and page updaters. Cloned rows lose their PlayerStatEntry and LocalizeStringEvent
 * components, so those components no longer drive the copies' text. The copies are found again by
 * their BSM_ names or kept in static lists, so later refreshes reuse them. All cached pages and
 * rows are dropped whenever the overlay is found anew, and SyncNavigator keeps the navigator's
 * panel list in the configured order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Brigade.Artifacts;
using Brigade.Collections;
using Brigade.NetCode;
using Brigade.PlayerStats;
using Brigade.Spells;
using Brigade.Spells.Variants;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BetterStatsMenu.Legacy
{
    internal static partial class Pages
    {
        private const float PageHeight = 1270f;
        private const float BlockGap = 40f;
        /// <summary>
        /// LineStep is the vertical distance between generated stat lines, LineFont their font size
        /// and IconSize the side of each line's square icon.
        /// </summary>
        private const float LineStep = 40f;
        private const float LineFont = 36f;
        /// <summary>
        /// Interval in seconds between content refreshes while the overlay is open.
        /// </summary>
        private const float RefreshEvery = 0.5f;
        private const float IconSize = 36f;

        /// <summary>
        /// Game objects found by FindOverlay; the rest of the class relies on all four being set
        /// once FindOverlay has returned true.
        /// </summary>
        private static StatPanelShower _shower;
        private static StatPanelsNavigator _navigator;
        private static StatPanel_Spells _spellsPanel;
        private static StatPanel_Player _playerPanel;
        /// <summary>
        /// Extra spell pages that follow the game's own spell panel; UpdateTitle numbers them from
        /// 2 onward.
        /// </summary>
        private static readonly List<StatPanel> SpellPages = new List<StatPanel>();
        private static readonly List<StatPanel> RelicPages = new List<StatPanel>();
        /// <summary>
        /// Inactive parking object from Holder(), under which new relic rows and children of
        /// removed pages wait without being drawn.
        /// </summary>
        private static Transform _holder;
        /// <summary>
        /// The cloned DPS row on the player panel, created lazily by UpdateTotalDps.
        /// </summary>
        private static RectTransform _totalDpsRow;
        /// <summary>
        /// Deadlines on Time.unscaledTime, which keeps advancing when Time.timeScale is zero:
        /// _nextRefresh gates refreshes and navigator syncs, and _nextSearch gates overlay
        /// searches.
        /// </summary>
        private static float _nextRefresh;
        private static float _nextSearch;
        /// <summary>
        /// _titleOverridden records that UpdateTitle disabled the game's title localizer, so it
        /// knows to restore it later; _titleStyle is the first stat-line title style seen, kept as
        /// the base for restyling.
        /// </summary>
        private static bool _titleOverridden;
        private static FontStyles? _titleStyle;

        /// <summary>
        /// Party layout: data rows sit RowStep apart under a HeaderHeight-tall header, whose name
        /// cells are NameHeight tall and whose portraits are PortraitSize square. LabelWidth is the
        /// stat-name width, and MaxColumn caps a party column's width and also serves as a minimum
        /// width and starting height for relic descriptions.
        /// </summary>
        private const float RowStep = 72f;
        private const float PortraitSize = 72f;
        private const float NameHeight = 90f;
        private const float HeaderHeight = 170f;
        private const float RelicGap = 24f;
        private const float LabelWidth = 330f;
        private const float MaxColumn = 200f;

        /// <summary>
        /// Clones a player-stat row into a party page row. Index 0 becomes the header holding
        /// player names and portraits, and higher indexes become data rows stacked below it. The
        /// row's Value_Text is replaced by one copy per player, laid out right to left, and the
        /// original is hidden.
        /// </summary>
        private static RectTransform MakePartyRow(Transform page, Transform template, int players, int index)
        {
            GameObject row = Object.Instantiate(template.gameObject, page, false);
            row.name = index == 0 ? "BSM_PartyHeader" : $"BSM_PartyRow_{index}";
            // Stripping the game's entry and localizer components means those components no longer
            // drive the copy's texts.
            foreach (var entry in row.GetComponents<PlayerStatEntry>())
                Object.DestroyImmediate(entry);
            foreach (var localizer in row.GetComponentsInChildren<LocalizeStringEvent>(true))
                Object.DestroyImmediate(localizer);
            var rect = row.GetComponent<RectTransform>();
            // A top-left anchor and pivot make anchoredPosition a plain offset from the page's
            // top-left corner.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // The header sits at 0, data row 1 at -170 and row 2 at -242, with each further row 72
            // lower.
            rect.anchoredPosition = new Vector2(0f, index == 0 ? 0f : -(HeaderHeight + (index - 1) * RowStep));
            if (index == 0) rect.sizeDelta = new Vector2(rect.sizeDelta.x, HeaderHeight);
            var name = FindText(row.transform, "Stat_Text");
            if (name != null)
            {
                // Collapsing the anchors to a point makes sizeDelta the label's absolute width,
                // fixed at LabelWidth, with overflow cut by an ellipsis.
                name.rectTransform.anchorMax = name.rectTransform.anchorMin;
                name.rectTransform.sizeDelta = new Vector2(LabelWidth, name.rectTransform.sizeDelta.y);
                name.overflowMode = TextOverflowModes.Ellipsis;
                name.textWrappingMode = TextWrappingModes.NoWrap;
                if (index == 0) name.text = "";
            }
            // The header row has no stat icon.
            if (index == 0)
                row.transform.Find("Image")?.gameObject.SetActive(false);
            // Columns share 610 units and are capped at MaxColumn: 2 players get 200 each, and 4
            // players get 152.5 each.
            float width = Mathf.Min(MaxColumn, 610f / players);
            var value = FindText(row.transform, "Value_Text");
            if (value != null)
            {
                for (int i = 0; i < players; i++)
                {
                    // Each column is a copy of Value_Text, so it starts with that text's font and
                    // colour.
                    var col = Object.Instantiate(value.gameObject, row.transform, false).GetComponent<TMP_Text>();
                    col.name = $"BSM_Col_{i}";
                    var cr = col.rectTransform;
                    // Making each cell 8 units narrower than its column leaves a gap between
                    // neighbours.
                    cr.sizeDelta = new Vector2(width - 8f, cr.sizeDelta.y);
                    // The last column sits at x 0 and each earlier one is a column width further
                    // left; with 4 players at 152.5, column 0 is at -457.5.
                    cr.anchoredPosition = new Vector2(-(players - 1 - i) * width, cr.anchoredPosition.y);
                    col.overflowMode = TextOverflowModes.Ellipsis;
                    col.textWrappingMode = TextWrappingModes.NoWrap;
                    // Auto-sizing lets long values shrink to 60% of the template size before the
                    // ellipsis applies.
                    col.enableAutoSizing = true;
                    col.fontSizeMax = value.fontSize;
                    col.fontSizeMin = value.fontSize * 0.6f;
                    col.alignment = TextAlignmentOptions.Center;
                    if (index == 0)
                    {
                        // Header cells hold player names, so they keep their original casing, may
                        // wrap, use a smaller font range and align to the bottom.
                        col.fontStyle &= ~FontStyles.UpperCase;
                        col.textWrappingMode = TextWrappingModes.Normal;
                        col.alignment = TextAlignmentOptions.Bottom;
                        col.fontSizeMax = value.fontSize * 0.8f;
                        col.fontSizeMin = value.fontSize * 0.45f;
                        // Anchored to the row's bottom-right, the names line the header's bottom
                        // edge and use the same column offsets as the data cells.
                        cr.anchorMax = cr.anchorMin = new Vector2(1f, 0f);
                        cr.pivot = new Vector2(1f, 0f);
                        cr.sizeDelta = new Vector2(width - 8f, NameHeight);
                        cr.anchoredPosition = new Vector2(-(players - 1 - i) * width, 0f);
                        var portrait = new GameObject($"BSM_Portrait_{i}").AddComponent<RectTransform>();
                        portrait.SetParent(row.transform, false);
                        portrait.anchorMax = portrait.anchorMin = new Vector2(1f, 1f);
                        portrait.pivot = new Vector2(0.5f, 1f);
                        portrait.sizeDelta = new Vector2(PortraitSize, PortraitSize);
                        // Centres the portrait over its column by taking the column's right-edge
                        // offset minus half its visible width, 4 units below the header's top.
                        portrait.anchoredPosition = new Vector2(-(players - 1 - i) * width - (width - 8f) / 2f, -4f);
                        var img = portrait.gameObject.AddComponent<Image>();
                        img.preserveAspect = true;
                        img.raycastTarget = false;
                        // The image starts disabled, so no blank image shows until a sprite is
                        // assigned.
                        img.enabled = false;
                    }
                }
                // The template cell is hidden because the per-player copies replace it.
                value.gameObject.SetActive(false);
            }
            // The row is activated explicitly, since the template row need not be active.
            row.SetActive(true);
            return rect;
        }
        /// <summary>
        /// Returns every player identity that has stats, with the local owner first and the rest by
        /// ascending OwnerClientId; for example, local client 2 with peers 0 and 1 gives 2, 0, 1.
        /// </summary>
        private static List<GameplayPlayerIdentity> PartyPlayers()
        {
            var list = new List<GameplayPlayerIdentity>();
            foreach (var p in Object.FindObjectsOfType<GameplayPlayerIdentity>())
                if (p != null && p.Stats != null) list.Add(p);
            list.Sort((a, b) => a.IsOwner != b.IsOwner ? (a.IsOwner ? -1 : 1) : a.OwnerClientId.CompareTo(b.OwnerClientId));
            return list;
        }

        /// <summary>
        /// -1 is the value FindOverlay resets this to whenever it finds the overlay again, along
        /// with clearing the party pages and rows.
        /// </summary>
        private static int _partyColumns = -1;
        private static readonly List<StatPanel> PartyPages = new List<StatPanel>();
        private static readonly List<RectTransform> PartyRows = new List<RectTransform>();

        /// <summary>
        /// Per-frame entry point. It does nothing until FindOverlay succeeds, then works on one of
        /// two timers depending on whether the overlay is visible.
        /// </summary>
        internal static void Tick()
        {
            if (!FindOverlay()) return;

            // The overlay counts as open only when its canvas group is more than barely visible; a
            // missing canvas group counts as closed.
            bool overlayOpen = _shower.canvasGroup != null && _shower.canvasGroup.alpha > 0.01f;
            // This runs on every call, outside the timers, so the page title follows the navigator
            // without waiting for a refresh.
            UpdateTitle();

            if (!overlayOpen)
            {
                // Keep the navigator's list correct while closed.
                if (Time.unscaledTime >= _nextRefresh)
                {
                    // While the overlay is closed, only the navigator's panel order is kept in
                    // sync, once a second.
                    _nextRefresh = Time.unscaledTime + 1f;
                    SyncNavigator();
                }
                return;
            }

            // While it is open, content is rebuilt at most every RefreshEvery seconds; both
            // branches share one timer.
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + RefreshEvery;

            var stats = _shower.playerStats;
            if (stats == null) return;
            // One spell-stat snapshot per refresh is shared by the DPS row and the spell pages.
            var spells = SpellStatsBySpell(stats);

            UpdateTotalDps(spells);
            UpdateSpellPages(spells, stats);
            UpdateRelicPages();
            UpdatePartyPage();
        }

        /// <summary>
        /// Returns true at once while the shower's native object is alive and the navigator and
        /// both panels are cached. Otherwise it searches again, at most every two seconds, and
        /// discards every cached page, row and layout value, since those belonged to the previous
        /// overlay.
        /// </summary>
        private static bool FindOverlay()
        {
            if (_shower != null && !((Il2CppObjectBase)_shower).WasCollected && _navigator != null && _spellsPanel != null && _playerPanel != null)
                return true;

            // The shower is cleared first, so a search skipped by the timer, or one that finds
            // nothing, keeps the fast path failing on later calls.
            _shower = null;
            if (Time.unscaledTime < _nextSearch) return false;
            _nextSearch = Time.unscaledTime + 2f;

            // The first shower found is used and any others are ignored.
            foreach (var s in Object.FindObjectsOfType<StatPanelShower>())
            {
                _shower = s;
                break;
            }
            if (_shower == null) return false;
            _navigator = _shower.navigator;
            _spellsPanel = _shower.spellStatsPanel;
            _playerPanel = _shower.playerStatsPanel;
            // A scene change may have destroyed everything we cached.
            SpellPages.Clear();
            RelicPages.Clear();
            RelicRows.Clear();
            _holder = null;
            PartyPages.Clear();
            PartyRows.Clear();
            _partyColumns = -1;
            _totalDpsRow = null;
            // If the shower lacks its navigator or panels, false is returned; the next call then
            // fails the fast path and searches again after the delay.
            return _navigator != null && _spellsPanel != null && _playerPanel != null;
        }

        /// <summary>
        /// Indexes the player's cached spell stats by SpellType. Null entries are skipped, a later
        /// entry for the same spell replaces an earlier one, and a null list yields an empty
        /// dictionary.
        /// </summary>
        private static Dictionary<SpellType, CachedSpellStat> SpellStatsBySpell(IPlayerStats stats)
        {
            var result = new Dictionary<SpellType, CachedSpellStat>();
            var list = stats.CreateCachedSpellStats();
            if (list == null) return result;
            // The Il2Cpp list is cast to IReadOnlyCollection to read its element count.
            int count = list.Cast<Il2CppSystem.Collections.Generic.IReadOnlyCollection<CachedSpellStat>>().Count;
            for (int i = 0; i < count; i++)
            {
                var spell = list[i];
                if (spell != null) result[spell.Spell] = spell;
            }
            return result;
        }

        // ---- Total DPS -------------------------------------------------------

        private static void UpdateTotalDps(Dictionary<SpellType, CachedSpellStat> spells)
        {
            // The DPS row is built on first use from the player panel's last active stat row; when
            // no such row exists, nothing is built and the next refresh tries again.
            if (_totalDpsRow == null)
            {
                var last = LastActiveRow(_playerPanel.transform);
                if (last == null) return;

                var go = Object.Instantiate(last.gameObject, _playerPanel.transform, false);
                go.name = "BSM_TotalDps";
                foreach (var entry in go.GetComponents<PlayerStatEntry>())
                    Object.DestroyImmediate(entry);
                foreach (var localizer in go.GetComponentsInChildren<LocalizeStringEvent>(true))
                    Object.DestroyImmediate(localizer);
                // Making it the first child puts the DPS row before the game's own rows.
                go.transform.SetAsFirstSibling();
                _totalDpsRow = go.GetComponent<RectTransform>();

                var title = FindText(go.transform, "Stat_Text");
                if (title != null) title.text = "DPS";

                // The icon slot is reused with the damage icon.
                var image = go.transform.Find("Image")?.GetComponent<Image>();
                // Reuses the game's damage stat icon when both the slot and the icon exist;
                // otherwise the copied icon stays.
                var icon = FindDamageIcon();
                if (image != null && icon != null) image.sprite = icon;
            }

            // Visibility follows the DpsRow setting on every refresh, so toggling it takes effect
            // without rebuilding the row.
            bool wanted = BetterStatsMenuMod.DpsRow.Value;
            if (_totalDpsRow.gameObject.activeSelf != wanted)
                _totalDpsRow.gameObject.SetActive(wanted);
            if (!wanted) return;

            // Sums every spell's Dps; for example, 1234.6 and 100 give 1334.6, shown as 1,335 with
            // invariant grouping.
            float dps = 0f;
            foreach (var spell in spells.Values)
                dps += spell.Dps;

            var value = FindText(_totalDpsRow, "Value_Text");
            if (value != null)
                value.text = dps.ToString("#,0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the last child that is active and has a PlayerStatEntry, or null; inactive rows
        /// and other children are skipped.
        /// </summary>
        private static Transform LastActiveRow(Transform panel)
        {
            Transform last = null;
            for (int i = 0; i < panel.childCount; i++)
            {
                var child = panel.GetChild(i);
                if (!child.gameObject.activeSelf) continue;
                if (child.GetComponent<PlayerStatEntry>() == null) continue;
                last = child;
            }
            return last;
        }

        /// <summary>
        /// Finds the first entry, inactive ones included, whose stat is Damage and returns its icon
        /// sprite, or null when there is none.
        /// </summary>
        private static Sprite FindDamageIcon()
        {
            foreach (var entry in _playerPanel.GetComponentsInChildren<PlayerStatEntry>(true))
            {
                if (entry != null && entry.GetStat() == StatType.Damage)
                    return entry.statIcon?.sprite;
            }
            return null;
        }

        // ---- Spell pages -----------------------------------------------------

        // Fallback labels, in reading order.
        private static readonly (StatType type, string label)[] SpellStatNames =
        {
            (StatType.Damage, "Damage"),
            (StatType.CastSpeed, "Cast Speed"),
            (StatType.SpellSize, "Spell Size"),
            (StatType.Range, "Range"),
            (StatType.ProjectileSpeed, "Projectile Speed"),
            (StatType.Duration, "Duration"),
            (StatType.TickRate, "Tick Rate"),
            (StatType.ProjectileCount, "Projectiles"),
            (StatType.CriticalChance, "Critical Chance"),
            (StatType.CriticalDamage, "Critical Damage"),
        };

        // Returns the number of lines used, the gap included.
        private static int FillStatLines(SpellStatsEntry entry,SpellType spellType, CachedSpellStat spell, IPlayerStats stats)
        {
            // The entry's Time row is both the template for generated lines and their position
            // reference; without it no lines are drawn and 0 is returned.
            var base_ = entry.transform.Find("Time")?.GetComponent<RectTransform>(); // Time row
            if (base_ == null) return 0;

            SpellAttributes attributes = null;
            // Any failure looking up the spell's attributes leaves them null, which makes Bonus
            // return empty text.
            try { _spellsPanel.spellStats?.TryGetValue(spellType, out attributes); } catch { }

            var lines = new List<(Sprite icon, string label, string value)>();

            // Stat lines come from the catalog when it has rows and from SpellStatNames otherwise;
            // either way they appear only when the SpellLines setting is on.
            var catalog = Catalog();
            if (BetterStatsMenuMod.SpellLines.Value)
            {
                if (catalog.Count > 0)
                {
                    // The game's own rows, in the game's order, with the game's icons.
                    foreach (var row in catalog)
                    {
                        // Catalog rows whose stat the spell lacks are skipped; each remaining row
                        // formats the value and supplies the icon and title.
                        var stat = FindStat(spell, row.Type);
                        if (stat == null) continue;
                        lines.Add((row.Icon, row.Title, row.Format(stat.Value) + Bonus(attributes, spellType, row.Type)));
                    }
                }
                else
                {
                    foreach (var (type, label) in SpellStatNames)
                    {
                        var stat = FindStat(spell, type);
                        if (stat == null) continue;
                        // A spell without projectiles gets no projectile row.
                        if (type == StatType.ProjectileCount && stat.Value <= 0f) continue;
                        // Fallback lines have no icon, so their icon image stays disabled.
                        lines.Add((null, label, FormatValue(type, stat.Value) + Bonus(attributes, spellType, type)));
                    }
                }
            }

            // Index where augment lines begin; every line before it is a stat line.
            int statCount = lines.Count;
            if (BetterStatsMenuMod.SpellAugments.Value)
            {
                var icon = AugmentIcon();
                // Adds one line per augment with at least one stack; the value reads 3x for three
                // stacks and stays blank for one.
                foreach (var (name, count) in Augments(spellType, spell))
                    lines.Add((icon, name, count > 1 ? $"{count}x" : ""));
            }

            // One blank line between the stats and the augments.
            int gap = statCount > 0 && lines.Count > statCount ? 1 : 0;

            int overflow = 0;
            // The loop also covers lines created on earlier refreshes so that surplus ones are
            // hidden; with 8 existing lines and 5 needed, BSM_Stat_5 to BSM_Stat_7 become
            // inactive.
            int total = Math.Max(lines.Count, CountLines(entry));
            for (int i = 0; i < total; i++)
            {
                // Lines are found by name, so each refresh reuses the objects made earlier.
                var row = entry.transform.Find($"BSM_Stat_{i}")?.GetComponent<RectTransform>();
                if (i >= lines.Count)
                {
                    if (row != null) row.gameObject.SetActive(false);
                    continue;
                }
                if (row == null) row = MakeLine(entry.transform, base_, i);
                row.gameObject.SetActive(true);
                // The first line sits two steps below the Time row and each further line one step
                // lower, with augments shifted by the gap. With 3 stats and a gap, stat 2 is 160
                // below Time and augment 3 is (2+3+1)×40 = 240 below, leaving one blank line.
                row.anchoredPosition = new Vector2(base_.anchoredPosition.x, base_.anchoredPosition.y - (2 + i + (i < statCount ? 0 : gap)) * LineStep);
                var title = FindText(row, "Title");
                var value = FindText(row, "Value_Text");
                bool isAugment = i >= statCount;
                if (title != null)
                {
                    title.text = lines[i].label;
                    // The base style is captured once, from the first title seen, so restyled
                    // augment titles never become the base.
                    if (!_titleStyle.HasValue) _titleStyle = title.fontStyle;
                    // Augment names drop the forced-case flags and keep their own casing, while
                    // stat titles get the base style back.
                    title.fontStyle = isAugment ? _titleStyle.Value & ~(FontStyles.LowerCase | FontStyles.UpperCase | FontStyles.SmallCaps) : _titleStyle.Value;
                }
                if (value != null) value.text = lines[i].value;
                var iconImage = ((Transform)row).Find("BSM_Icon")?.GetComponent<Image>();
                if (iconImage != null)
                {
                    iconImage.sprite = lines[i].icon;
                    // Augment icons always show; stat icons follow the setting.
                    iconImage.enabled = lines[i].icon != null && (isAugment || BetterStatsMenuMod.StatIcons.Value);
                }
            }
            // The gap is counted as a used line.
            return lines.Count + gap;
        }

        // Borrowed from a SpellVariantEntry that lives in a scene, once one shows a real
        // sprite; retried every few seconds until then.
        private static Sprite _augmentIcon;
        private static float _nextAugmentIconTry;
        private static List<CatalogRow> _catalog;
        private static float _nextCatalogTry;

        /// <summary>
        /// Returns the cached sprite while its native object lives. Otherwise it scans at most
        /// every five seconds and returns null between scans, which leaves augment icons hidden.
        /// </summary>
        private static Sprite AugmentIcon()
        {
            if (_augmentIcon != null && !_augmentIcon.WasCollected) return _augmentIcon;
            if (Time.unscaledTime < _nextAugmentIconTry) return null;
            _nextAugmentIconTry = Time.unscaledTime + 5f;

            // FindObjectsOfTypeAll also returns assets and prefabs; the valid-scene test keeps
            // only entries placed in a loaded scene.
            foreach (var entry in Resources.FindObjectsOfTypeAll<SpellVariantEntry>())
            {
                if (entry == null || !entry.gameObject.scene.IsValid()) continue;
                Image best = null;
                // Prefers the first image whose sprite or object name mentions icon, augment or
                // variant; otherwise it keeps the first image that has any sprite.
                foreach (var image in entry.GetComponentsInChildren<Image>(true))
                {
                    if (image.sprite == null) continue;
                    string n = (image.sprite.name + " " + image.name).ToLowerInvariant();
                    bool preferred = n.Contains("icon") || n.Contains("augment") || n.Contains("variant");
                    if (best == null || preferred) best = image;
                    if (preferred) break;
                }
                if (best == null) continue;
                // The first entry that yields any sprite wins, and that sprite stays cached until
                // it is collected.
                _augmentIcon = best.sprite;
                BetterStatsMenuMod.Log.Msg($"augment icon from the pause menu: {best.sprite.name} ({best.name})");
                return _augmentIcon;
            }
            return null;
        }

        /// <summary>
        /// Lists the spell's augments as localized names with stack counts. Entries with zero or
        /// fewer stacks are dropped, and any exception returns whatever was collected up to that
        /// point.
        /// </summary>
        private static List<(string name, int count)> Augments(SpellType spellType, CachedSpellStat spell)
        {
            var result = new List<(string name, int count)>();
            try
            {
                var stacks = spell?.StacksPerVariant;
                if (stacks == null) return result;

                var pairs = new List<(SpellVariant variant, int count)>();
                // A real Il2Cpp dictionary is enumerated directly; otherwise each SpellVariant
                // enum value is probed with TryGetValue, which only finds variants named in the
                // enum.
                var dictionary = stacks.TryCast<Il2CppSystem.Collections.Generic.Dictionary<SpellVariant, int>>();
                if (dictionary != null)
                {
                    var it = dictionary.GetEnumerator();
                    while (it.MoveNext())
                    {
                        var pair = it.Current;
                        pairs.Add((pair.Key, pair.Value));
                    }
                }
                else
                {
                    foreach (SpellVariant variant in Enum.GetValues(typeof(SpellVariant)))
                        if (stacks.TryGetValue(variant, out int count)) pairs.Add((variant, count));
                }

                foreach (var (variant, count) in pairs)
                {
                    if (count <= 0) continue;
                    string name = null;
                    try
                    {
                        // The store item's localized title names the augment; a missing item, an
                        // empty title or a lookup failure falls back to the enum name.
                        var data = StoreItemDataRepository.Get(spellType, variant);
                        if (data != null) name = Localize(data.TitleEntry);
                    }
                    catch { }
                    result.Add((string.IsNullOrEmpty(name) ? variant.ToString() : name, count));
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Returns a dimmed suffix with the spell's non-starting modifier sum for a stat. It
        /// returns empty text when attributes are missing, the UpgradeBonuses setting is off, the
        /// sum is near zero or a call throws.
        /// </summary>
        private static string Bonus(SpellAttributes attributes, SpellType spell, StatType type)
        {
            if (attributes == null || !BetterStatsMenuMod.UpgradeBonuses.Value) return "";
            try
            {
                float sum = attributes.GetSumOfNonStartingModifiers(type);
                if (Mathf.Abs(sum) < 0.0001f) return "";
                // Only positive sums get an explicit sign; negative ones carry their own minus.
                string sign = sum > 0f ? "+" : "";
                // Flat stats show the sum as a number, e.g. 2.5 as +2.5; other stats show it as a
                // percentage, e.g. 15 as +15%.
                string text = attributes.GetStatCalculationType(spell, type) == StatCalculationType.Flat
                    ? $"{sign}{sum:0.##}"
                    : $"{sign}{sum:0.#}%";
                // TextMeshPro's alpha tag dims the suffix without changing its colour.
                return " <alpha=#99>(" + text + ")";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Counts BSM_Stat_ lines from 0 upward and stops at the first missing index; FillStatLines
        /// creates lines in index order, so this is the number made so far.
        /// </summary>
        private static int CountLines(SpellStatsEntry entry)
        {
            int count = 0;
            while (entry.transform.Find($"BSM_Stat_{count}") != null) count++;
            return count;
        }

        /// <summary>
        /// Clones the Time row into a named stat line. Localizers are removed, every text is set to
        /// LineFont and value texts lose forced casing. The Title is widened to 420 and moved 46
        /// right to make room for a new IconSize icon at the left edge, centred vertically.
        /// </summary>
        private static RectTransform MakeLine(Transform entry, RectTransform template, int index)
        {
            GameObject line = Object.Instantiate(template.gameObject, entry, false);
            line.name = $"BSM_Stat_{index}";
            foreach (var localizer in line.GetComponentsInChildren<LocalizeStringEvent>(true))
                Object.DestroyImmediate(localizer);
            foreach (var text in line.GetComponentsInChildren<TMP_Text>(true))
            {
                text.fontSize = LineFont;
                if (text.name == "Value_Text")
                    text.fontStyle &= ~(FontStyles.UpperCase | FontStyles.SmallCaps);
                if (text.name == "Title")
                {
                    text.rectTransform.sizeDelta = new Vector2(420f, text.rectTransform.sizeDelta.y);
                    text.rectTransform.anchoredPosition += new Vector2(46f, 0f);
                }
            }
            var icon = new GameObject("BSM_Icon").AddComponent<RectTransform>();
            icon.SetParent(line.transform, false);
            icon.anchorMax = icon.anchorMin = new Vector2(0f, 0.5f);
            icon.pivot = new Vector2(0f, 0.5f);
            icon.sizeDelta = new Vector2(IconSize, IconSize);
            icon.anchoredPosition = Vector2.zero;
            var image = icon.gameObject.AddComponent<Image>();
            image.preserveAspect = true;
            image.raycastTarget = false;
            // The icon stays disabled until FillStatLines gives it a sprite.
            image.enabled = false;
            return line.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Returns the first stat of the given type by linear search, or null when the spell, its
        /// list or a match is missing.
        /// </summary>
        private static CachedStat FindStat(CachedSpellStat spell, StatType type)
        {
            var stats = spell?.Stats;
            if (stats == null) return null;
            int count = stats.Cast<Il2CppSystem.Collections.Generic.IReadOnlyCollection<CachedStat>>().Count;
            for (int i = 0; i < count; i++)
                if (stats[i] != null && stats[i].StatType == type) return stats[i];
            return null;
        }

        /// <summary>
        /// Fallback formatting: Damage is grouped (12345.6 becomes 12,346), projectile count is
        /// rounded, Duration and TickRate are shown in seconds (2.5 becomes 2.5s), and other stats
        /// get up to two decimals.
        /// </summary>
        private static string FormatValue(StatType type, float v)
        {
            switch (type)
            {
                case StatType.Damage:
                    return v.ToString("#,0", CultureInfo.InvariantCulture);
                case StatType.ProjectileCount:
                    return Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture);
                case StatType.CriticalChance:
                    // Values up to 1.5 are read as fractions and scaled, so 0.25 becomes 25%,
                    // while 30 stays 30%.
                    return $"{v * (v <= 1.5f ? 100f : 1f):0}%";
                case StatType.CriticalDamage:
                    // Critical damage follows the same rule with a threshold of 10: both 1.5 and
                    // 150 show as 150%.
                    return $"{v * (v <= 10f ? 100f : 1f):0}%";
                case StatType.Duration:
                case StatType.TickRate:
                    return $"{v:0.##}s";
                default:
                    return v.ToString("0.##", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Dimmed bonus text in which the sum is a fraction shown as a percent (0.15 becomes +15%),
        /// except projectile count, which is a rounded whole number (2 becomes +2); near-zero sums
        /// give empty text.
        /// </summary>
        private static string FormatBonus(StatType type, float sum)
        {
            if (Mathf.Abs(sum) < 0.0001f) return "";
            string sign = sum > 0f ? "+" : "";
            string text = type != StatType.ProjectileCount
                ? $"{sign}{sum * 100f:0}%"
                : $"{sign}{Mathf.RoundToInt(sum)}";
            return " <alpha=#99>(" + text + ")";
        }

        /// <summary>
        /// String table name used for every lookup in this class.
        /// </summary>
        private const string Table = "Localization_Strings";

        // The raw table entry, before any smart formatting.
        private static string RawEntry(string key)
        {
            // Returns null when the table or the key is missing or the lookup throws.
            try { return LocalizationSettings.StringDatabase.GetTable(Table)?.GetEntry(key)?.Value; }
            catch { return null; }
        }

        // {k.Parameter0} placeholders in the relic description, filled from the relic's own
        // parameters.
        private static readonly Regex Placeholder = new Regex(@"\{(?:[A-Za-z_]+\.)*(?:Parameter)?(\d)(?::[^}]*)?\}", RegexOptions.Compiled);

        /// <summary>
        /// Builds a relic description from the raw entry, so its placeholders are still present,
        /// falling back to the localized string. Each placeholder such as {k.Parameter0}, {1} or
        /// {Parameter2:0.#} is replaced by ParameterFormatter's text for that index, or left as
        /// written when the formatter returns null or throws.
        /// </summary>
        private static string Describe(CachedArtifactStat relic)
        {
            string text = RawEntry(relic.ArtifactDescription) ?? Localize(relic.ArtifactDescription);
            // If anything in the substitution throws, the text keeps its unsubstituted value.
            try
            {
                var parameters = relic.ArtifactParameters;
                var sb = new System.Text.StringBuilder();
                int at = 0;
                foreach (Match m in Placeholder.Matches(text))
                {
                    sb.Append(text, at, m.Index - at);
                    // The captured group is a single digit, so indexes run from 0 to 9.
                    int index = m.Groups[1].Value[0] - '0';
                    string value;
                    try { value = ParameterFormatter.Format(parameters, index) ?? m.Value; }
                    catch { value = m.Value; }
                    sb.Append(value);
                    at = m.Index + m.Length;
                }
                // Appends the text after the last placeholder; with no matches, this copies the
                // whole string unchanged.
                sb.Append(text, at, text.Length - at);
                text = sb.ToString();
            }
            catch { }

            // A stack count above zero is appended dimmed, e.g. 3 stacks as (now: 3).
            if (relic.Stacks > 0.001f)
                text += $" <alpha=#99>(now: {relic.Stacks:0.#})";
            return text;
        }

        /// <summary>
        /// Returns the localized string for a key; a null or empty key gives empty text, and a null
        /// result or an exception gives the key itself.
        /// </summary>
        private static string Localize(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            try { return LocalizationSettings.StringDatabase.GetLocalizedString(Table, key) ?? key; }
            catch { return key; }
        }

        // ---- Relics ----------------------------------------------------------

        // Relic rows are kept and reused; rows past the current count are hidden, not destroyed.
        private static readonly List<RectTransform> RelicRows = new List<RectTransform>();

        /// <summary>
        /// Returns relic row index, creating it on first use or after its native object was
        /// collected, then fills in its name, icon and description. The returned height is the
        /// card's own height plus the measured description height, e.g. 100 plus 64 gives 164.
        /// </summary>
        private static (RectTransform row, float height) RelicRow(int index, Transform template, Sprite icon, string name, string description)
        {
            while (RelicRows.Count <= index) RelicRows.Add(null);
            // The list was padded with nulls up to index just above, so this read is always in
            // range.
            var row = RelicRows[index];
            if (row == null || row.WasCollected)
            {
                // New rows start inactive under the inactive holder.
                var go = Object.Instantiate(template.gameObject, Holder(), false);
                go.name = $"BSM_Relic_{index}";
                foreach (var entry in go.GetComponents<PlayerStatEntry>())
                    Object.DestroyImmediate(entry);
                foreach (var localizer in go.GetComponentsInChildren<LocalizeStringEvent>(true))
                    Object.DestroyImmediate(localizer);
                go.SetActive(false);
                row = go.GetComponent<RectTransform>();

                var value = FindText(row, "Value_Text");
                if (value != null) value.gameObject.SetActive(false); // relics have no number

                // Description below the name, in a muted colour.
                var stat = FindText(row, "Stat_Text");
                if (stat != null)
                {
                    var desc = Object.Instantiate(stat.gameObject, row, false).GetComponent<TMP_Text>();
                    desc.name = "BSM_Description";
                    // The description copies the name text at 78% of its size, in normal style and
                    // light grey, wrapping from the top-left.
                    desc.fontSize = stat.fontSize * 0.78f;
                    desc.fontStyle = FontStyles.Normal;
                    desc.color = new Color(0.8f, 0.8f, 0.8f, 1f);
                    desc.textWrappingMode = TextWrappingModes.Normal;
                    desc.alignment = TextAlignmentOptions.TopLeft;
                    var drect = desc.rectTransform;
                    drect.anchorMin = new Vector2(0f, 1f);
                    drect.anchorMax = new Vector2(1f, 1f);
                    drect.pivot = new Vector2(0f, 1f);
                    // Under the name's own text, wrapped to the card's width; its height is
                    // measured once it has text.
                    drect.anchoredPosition = new Vector2(stat.rectTransform.anchoredPosition.x, -row.sizeDelta.y);
                    // With anchors stretched across the top, this negative width delta makes the
                    // text span from the name's x to 10 units short of the card's right edge;
                    // MaxColumn is only a starting height.
                    drect.sizeDelta = new Vector2(-stat.rectTransform.anchoredPosition.x - 10f, MaxColumn);
                }
                RelicRows[index] = row;
            }
            row.gameObject.SetActive(true);

            var title = FindText(row, "Stat_Text");
            if (title != null) title.text = name;
            var image = ((Transform)row).Find("Image")?.GetComponent<Image>();
            if (image != null)
            {
                image.sprite = icon;
                image.enabled = icon != null;
                image.preserveAspect = true;
                // Icons are forced to 80 square with their aspect kept, and a null icon hides the
                // image.
                image.rectTransform.sizeDelta = new Vector2(80f, 80f);
            }
            var desc2 = FindText(row, "BSM_Description");
            float descHeight = 0f;
            if (desc2 != null)
            {
                desc2.text = description ?? "";
                // Measured at the card's own width, so the card sizes to the text's height.
                float width = Mathf.Max(MaxColumn, row.rect.width - desc2.rectTransform.anchoredPosition.x - 10f);
                descHeight = desc2.GetPreferredValues(desc2.text, width, 0f).y;
                // Adds 4 units of slack above the measured height.
                desc2.rectTransform.sizeDelta = new Vector2(desc2.rectTransform.sizeDelta.x, descHeight + 4f);
            }
            return (row, row.sizeDelta.y + descHeight);
        }

        /// <summary>
        /// Hides every reused relic row from index count onward, skipping empty or collected slots.
        /// </summary>
        private static void HideRelicRowsFrom(int count)
        {
            for (int i = count; i < RelicRows.Count; i++)
                if (RelicRows[i] != null && !RelicRows[i].WasCollected)
                    RelicRows[i].gameObject.SetActive(false);
        }

        // Only the local player's own relics are shown.
        private static List<CachedArtifactStat> LocalRelics()
        {
            // Uses the first owned identity found; with no owned identity the list is empty.
            var list = new List<CachedArtifactStat>();
            foreach (var player in Object.FindObjectsOfType<GameplayPlayerIdentity>())
            {
                if (player == null || !player.IsOwner) continue;
                var relics = player.Artifacts?.CreateCachedArtifactStats();
                if (relics != null)
                    for (int i = 0; i < relics.Count; i++)
                        if (relics[i] != null) list.Add(relics[i]);
                break;
            }
            return list;
        }

        // ---- Page management -------------------------------------------------

        private static void EnsurePageCount(List<StatPanel> pages, int count, StatPanelType type, string name)
        {
            // Adds pages until count exist by cloning the player panel, then removes surplus pages
            // from the end.
            while (pages.Count < count)
            {
                var source = _playerPanel.gameObject;
                // The source is deactivated around Instantiate so the clone is created inactive;
                // the source is then restored.
                bool wasActive = source.activeSelf;
                if (wasActive) source.SetActive(false);
                var clone = Object.Instantiate(source, source.transform.parent, false);
                if (wasActive) source.SetActive(true);
                // Numbering starts at 2 because page 1 is the game's own panel, so the first extra
                // page is name_2.
                clone.name = $"{name}_{pages.Count + 2}";
                // The clone starts empty, with its children and layout groups removed, so content
                // placed later keeps the positions this class gives it.
                for (int i = clone.transform.childCount - 1; i >= 0; i--)
                    Object.DestroyImmediate(clone.transform.GetChild(i).gameObject);
                foreach (var layout in clone.GetComponents<HorizontalOrVerticalLayoutGroup>())
                    Object.DestroyImmediate(layout);
                var rect = clone.GetComponent<RectTransform>();
                // The page is placed where the spell panel is and ordered just after it among its
                // siblings.
                rect.anchoredPosition = _spellsPanel.GetComponent<RectTransform>().anchoredPosition;
                rect.SetSiblingIndex(_spellsPanel.GetComponent<RectTransform>().GetSiblingIndex() + 1);
                var panel = clone.GetComponent<StatPanel>();
                panel.statPanelType = type;
                pages.Add(panel);
            }

            while (pages.Count > count)
            {
                var page = pages[pages.Count - 1];
                pages.RemoveAt(pages.Count - 1);
                if (page != null && !page.WasCollected)
                {
                    // Children are moved out before destruction, spell entries back to the game's
                    // spell panel and everything else to the holder, so they outlive the page.
                    for (int i = page.transform.childCount - 1; i >= 0; i--)
                    {
                        var child = page.transform.GetChild(i);
                        if (child.GetComponent<SpellStatsEntry>() != null)
                            child.SetParent(_spellsPanel.transform, false);
                        else
                            child.SetParent(Holder(), false);
                    }
                    // If the navigator is showing this page, it switches to the spell panel first.
                    if (_navigator.currentPanel != null && _navigator.currentPanel.Pointer == page.Pointer)
                        _navigator.ShowPanel(_spellsPanel);
                    // Destroy takes effect at the end of the frame.
                    Object.Destroy(page.gameObject);
                }
            }
        }

        /// <summary>
        /// Returns an inactive object beside the panels, created under the player panel's parent on
        /// first use or after collection; anything under it is not drawn.
        /// </summary>
        private static Transform Holder()
        {
            if (_holder != null && !_holder.WasCollected) return _holder;
            var go = new GameObject("BSM_Holder");
            go.SetActive(false);
            go.AddComponent<RectTransform>().SetParent(_playerPanel.transform.parent, false);
            _holder = go.transform;
            return _holder;
        }

        /// <summary>
        /// Reorders the navigator's panel list by the order settings. The player panel forms a
        /// group with tie key 0, and the spell panel plus the extra spell pages form one with key
        /// 1. Any other game panel gets order 100+i, so such panels trail in their original order.
        /// Relic pages (key 2) and party pages (key 3) are added when present.
        /// </summary>
        private static void SyncNavigator()
        {
            var list = _navigator.statPanels;
            var tail = new List<(int order, int fixedKey, List<StatPanel> pages)>();
            for (int i = 0; i < list.Count; i++)
            {
                var panel = list[i];
                // Generated pages are skipped here and come back inside their groups; null entries
                // are dropped.
                if (panel == null || IsOurs(panel)) continue;
                if (panel.Pointer == _playerPanel.Pointer)
                    tail.Add((BetterStatsMenuMod.OrderYourStats.Value, 0, new List<StatPanel> { panel }));
                else if (panel.Pointer == _spellsPanel.Pointer)
                {
                    var group = new List<StatPanel> { panel };
                    group.AddRange(SpellPages);
                    tail.Add((BetterStatsMenuMod.OrderSpells.Value, 1, group));
                }
                else
                    tail.Add((100 + i, 10 + i, new List<StatPanel> { panel }));
            }
            if (RelicPages.Count > 0)
                tail.Add((BetterStatsMenuMod.OrderScrolls.Value, 2, new List<StatPanel>(RelicPages)));
            if (PartyPages.Count > 0)
                tail.Add((BetterStatsMenuMod.OrderParty.Value, 3, new List<StatPanel>(PartyPages)));

            // Groups sort by setting, then by tie key; with OrderYourStats and OrderScrolls both 1
            // and OrderSpells 0, spells come first, then the player panel, then scrolls.
            tail.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : a.fixedKey.CompareTo(b.fixedKey));

            var ordered = new List<StatPanel>();
            foreach (var group in tail) ordered.AddRange(group.pages);
            // Native pointers are compared, and the list is only rewritten when the order actually
            // differs.
            bool same = ordered.Count == list.Count;
            for (int i = 0; same && i < ordered.Count; i++)
                same = list[i] != null && list[i].Pointer == ordered[i].Pointer;
            if (same) return;
            list.Clear();
            foreach (var p in ordered) list.Add(p);
        }

        /// <summary>
        /// True when p is one of the generated spell, relic or party pages, matched by native
        /// pointer.
        /// </summary>
        private static bool IsOurs(StatPanel p)
        {
            foreach (var s in SpellPages)
                if (s != null && s.Pointer == p.Pointer) return true;
            foreach (var r in RelicPages)
                if (r != null && r.Pointer == p.Pointer) return true;
            foreach (var r in PartyPages)
                if (r != null && r.Pointer == p.Pointer) return true;
            return false;
        }

        // ---- Title -------------------------------------------------------

        private static void UpdateTitle()
        {
            // Sets the title for generated pages and restores the game's title otherwise. Checks
            // run in this order: a relic page shows Scrolls i/n, or just Scrolls when there is one
            // page; the first party page shows Party Stats; a spell page shows Spell Stats i/n
            // when extra pages exist.
            var localizer = _navigator.panelTitleLocalizer;
            var text = localizer?.GetComponent<TMP_Text>();
            if (text == null) return;
            var current = _navigator.currentPanel;

            int relicIndex = -1;
            for (int i = 0; current != null && i < RelicPages.Count; i++)
                if (RelicPages[i] != null && RelicPages[i].Pointer == current.Pointer) relicIndex = i;
            int ours = -1;
            // ours is 0 for the game's spell panel and i+1 for extra page i; for example, the
            // first extra page with two extras gives Spell Stats 2/3.
            if (current != null && current.Pointer == _spellsPanel.Pointer) ours = 0;
            for (int i = 0; current != null && i < SpellPages.Count; i++)
                if (SpellPages[i] != null && SpellPages[i].Pointer == current.Pointer) ours = i + 1;

            int spellTotal = SpellPages.Count + 1;
            // The override is asserted on every tick while one of our pages is shown.
            if (relicIndex >= 0)
            {
                // The localizer is disabled so it does not overwrite the custom title.
                localizer.enabled = false;
                text.text = RelicPages.Count > 1 ? $"Scrolls {relicIndex + 1}/{RelicPages.Count}" : "Scrolls";
                _titleOverridden = true;
            }
            else if (current != null && PartyPages.Count > 0 && PartyPages[0] != null
                && PartyPages[0].Pointer == current.Pointer)
            {
                localizer.enabled = false;
                text.text = "Party Stats";
                _titleOverridden = true;
            }
            else if (ours >= 0 && spellTotal > 1)
            {
                localizer.enabled = false;
                text.text = $"Spell Stats {ours + 1}/{spellTotal}";
                _titleOverridden = true;
            }
            else if (_titleOverridden)
            {
                // Leaving a generated page re-enables the localizer and refreshes it once, which
                // restores the game's title.
                _titleOverridden = false;
                localizer.enabled = true;
                localizer.RefreshString();
            }
        }

        // ---- Helpers --------------------------------------------------------

        private static TMP_Text FindText(Transform root, string name)
        {
            // Returns the first TMP_Text, including the root itself and inactive children, whose
            // object name matches, or null if none does.
            foreach (var t in root.GetComponentsInChildren<TMP_Text>(true))
                if (t.name == name) return t;
            return null;
        }

        /// <summary>
        /// A stat row taken from the game, holding its type, icon, title and the game entry used to
        /// format values as the game does.
        /// </summary>
        private sealed class CatalogRow
        {
            public StatType Type;
            public Sprite Icon;
            public string Title;
            public BaseSpellStatEntry Entry;

            /// <summary>
            /// Formats by writing the value into the game entry and reading back its text, which
            /// also changes that entry's display. It falls back to FormatValue when the entry is
            /// missing, collected or has no text, or when the call throws.
            /// </summary>
            public string Format(float value)
            {
                try
                {
                    if (Entry != null && !Entry.WasCollected && Entry.statValue != null)
                    {
                        Entry.SetStatValue(value);
                        return Entry.statValue.text;
                    }
                }
                catch { }
                return FormatValue(Type, value);
            }
        }
    }
}
