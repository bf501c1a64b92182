/*
 * Adds extra pages to the game's stats overlay and keeps them filled, driven once per frame by
 * Tick. FindOverlay must first locate the overlay's shower, navigator, player panel and spells
 * panel, because nearly every other method dereferences them; finding a new overlay resets every
 * cache tied to the old one. The local player is slot 0 of Sets and reuses the game's own panels,
 * while teammates in slots 1 to 3 get cloned copies. New rows are made by cloning existing game
 * rows and stripping their PlayerStatEntry and LocalizeStringEvent components, so the game does
 * not rewrite their text. Failures are caught per area and reported once through LogOnce.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace BetterStatsMenu;

internal static partial class Pages
{
    const float PageHeight = 1270;
    const float BlockGap = 40;
    /// <summary>
    /// Vertical distance between the spell stat lines that FillStatLines places under an entry's
    /// "Time" row.
    /// </summary>
    const float LineStep = 40;
    /// <summary>
    /// Font size that MakeLine forces onto every text in a new stat line.
    /// </summary>
    const float LineFont = 36;
    /// <summary>
    /// Time between timed refreshes while the overlay shows; a menu a hotkey opens is refreshed at
    /// once and waits this long for the next.
    /// </summary>
    const float RefreshEvery = 0.5f;
    const float IconSize = 36f;

    /// <summary>
    /// The overlay objects found by FindOverlay, which succeeds only when all four are present.
    /// </summary>
    static StatPanelShower _shower;
    static StatPanelsNavigator _navigator;
    static StatPanel_Spells _spellsPanel;
    static StatPanel_Player _playerPanel;
    /// <summary>
    /// Slot 0 is the local player and slots 1 to 3 are teammates in the order Teammates returns
    /// them; Set creates entries lazily and FindOverlay clears them.
    /// </summary>
    static readonly PlayerSet[] Sets = new PlayerSet[4];
    /// <summary>
    /// Unscaled-time deadline shared by Tick's timed refresh and Hotkeys, so opening a menu also
    /// postpones the next refresh.
    /// </summary>
    static float _nextRefresh;
    static float _nextSearch;
    /// <summary>
    /// True while UpdateTitle has disabled the title localizer and written its own text, so the
    /// game's title is restored exactly once afterwards.
    /// </summary>
    static bool _titleOverridden;
    /// <summary>
    /// Menu whose pages Refresh builds; the Active property falls back to Menus.Main when it is
    /// null or no longer listed.
    /// </summary>
    static StatsMenu _active;
    /// <summary>
    /// Extra menu opened by its hotkey; it stays open only while that key is held.
    /// </summary>
    static StatsMenu _extraOpen;
    static StatsMenu _showing;
    /// <summary>
    /// Whether an extra-menu key was already down on the previous frame, so Diagnose looks only at
    /// the first frame of each press.
    /// </summary>
    static bool _keyWasDown;
    static nint _panelBefore;
    static nint _backFrom;
    static nint _undoTo;
    /// <summary>
    /// First title style seen, kept so augment titles can have case flags removed without the
    /// removal compounding across refreshes.
    /// </summary>
    static FontStyles? _titleStyle;
    /// <summary>
    /// Cached augment icon; AugmentIcon searches again at most every 5 seconds while it is missing.
    /// </summary>
    static Sprite _augmentIcon;
    static float _nextAugmentIconTry;
    static List<CatalogRow> _catalog;
    static float _nextCatalogTry;

    /// <summary>
    /// Party page layout: RowStep is the row pitch, HeaderHeight the header row, NameHeight the
    /// name cells, LabelWidth the stat label width, and MaxColumn the widest value column.
    /// </summary>
    const float RowStep = 72f;
    const float PortraitSize = 72f;
    const float NameHeight = 90f;
    const float HeaderHeight = 170f;
    const float LabelWidth = 330f;
    const float MaxColumn = 200f;

    /// <summary>
    /// Cleared with the other caches whenever a new overlay is found, since the stored panel
    /// pointers belong to the old overlay.
    /// </summary>
    static readonly Dictionary<int, nint> LastPage = [];
    static readonly List<StatPanel> PartyPages = [];
    static readonly List<RectTransform> PartyRows = [];
    /// <summary>
    /// FindOverlay resets this to -1 together with the party pages and rows.
    /// </summary>
    static int _partyColumns = -1;
    /// <summary>
    /// Normal value color captured from the template in MakePartyRow when a non-header row is
    /// built.
    /// </summary>
    static Color _partyValueColor = Color.white;

    static StatsMenu Active => _active == null || !Menus.All.Contains(_active) ? Menus.Main : _active;

    internal static bool ExtraOpen => _extraOpen != null;

    /// <summary>
    /// Runs every frame. Diagnose runs before the early return so a hotkey press with no overlay is
    /// still explained in the log. Hotkeys runs before Shown is read so a menu opened this frame
    /// counts as showing. While hidden, the active menu is reset to Main at most once a second;
    /// while shown, the active menu is refreshed every half second.
    /// </summary>
    internal static void Tick()
    {
        bool found = FindOverlay();
        Diagnose(found);
        if (found is false) return;

        Hotkeys();

        var showing = Shown();

        // TrackPages and Navigation each get their own try block, so a failure in one still lets
        // the title and refresh steps run.
        try { TrackPages(showing); }
        catch (System.Exception e) { LogOnce("menu pages", e); }

        UpdateTitle();
        try { Navigation(showing); }
        catch (System.Exception e) { LogOnce("page buttons", e); }

        // While the overlay is hidden, the shared deadline is pushed one second ahead each time it
        // passes, so the menu reset and navigator sync happen at most once a second.
        if (showing is false)
        {
            if (Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + 1;
                _active = Menus.Main;
                SyncNavigator();
            }
            return;
        }
        if (Time.unscaledTime < _nextRefresh) return;
        _nextRefresh = Time.unscaledTime + RefreshEvery;

        Refresh(Active);
    }

    /// <summary>
    /// Rebuilds the pages of one menu. The local player's total DPS row, spell pages and scroll
    /// pages are updated first, using the game's own panels. Each teammate slot is filled only when
    /// the menu shows at least one of that slot's three page kinds (parts 0, 1 and 2 of
    /// Menus.KindFor). SyncNavigator runs last so the navigator's panel list matches what was just
    /// built. Returns at once when the shower has no player stats.
    /// </summary>
    static void Refresh(StatsMenu menu)
    {
        var stats = _shower.playerStats;
        if (stats is null) return;

        var mine = Set(0);
        // Refreshed on every pass; it is null when no identity is owned locally.
        mine.Id = LocalIdentity();
        var spells = SpellStatsBySpell(stats);

        UpdateTotalDps(mine, spells);
        UpdateSpellPages(mine, spells, stats);
        UpdateRelicPages(mine, menu.Has(PageKind.Scrolls));

        var team = Teammates();
        for (int i = 1; i <= 3; i++)
        {
            // Teammate i is team[i - 1], so with only two teammates slot 3 gets no identity and is
            // skipped. Its old identity is dropped, so a teammate who moved up a slot when another
            // left is not shown twice.
            bool wanted = menu.Has(Menus.KindFor(i, 0)) || menu.Has(Menus.KindFor(i, 1)) || menu.Has(Menus.KindFor(i, 2));
            var id = i <= team.Count ? team[i - 1] : null;
            if (id == null && Sets[i] != null) Sets[i].Id = null;
            if (!wanted || id == null || id.Stats is null) continue;

            var set = Set(i);
            // The panels are cloned on first use; if cloning leaves them unusable the slot is
            // skipped and retried on the next refresh.
            if (BuildTeammate(set) is false) continue;

            set.Id = id;
            var s = id.Stats;
            var sp = SpellStatsBySpell(s);

            // The cloned panels are filled through their own Set methods with the teammate's data,
            // each in its own try block so a failing stats panel does not stop the spells panel.
            try { set.Stats.Set(s.GetPlayerStats()); }
            catch (System.Exception e) { LogOnce("teammate stats", e); }
            UpdateTotalDps(set, sp);
            try { set.Spells.Set(s.GetEquippedSpellStats()); }
            catch (System.Exception e) { LogOnce("teammate spells", e); }
            UpdateSpellPages(set, sp, s);
            UpdateRelicPages(set, menu.Has(Menus.KindFor(i, 2)));
        }

        UpdatePartyPage(menu.Has(PageKind.Party));
        SyncNavigator();
    }

    /// <summary>
    /// The key is the area plus the exception type name, so a second failure of the same type in
    /// the same area is not logged again, even with a different message.
    /// </summary>
    static void LogOnce(string what, System.Exception e)
    {
        if (Logged.Add(what + e.GetType().Name))
            BetterStatsMenuMod.Log.Warning(what + ": " + e.Message);
    }

    /// <summary>
    /// Slot 0 is re-pointed at the current game panels on every call, so it follows a new overlay
    /// after FindOverlay clears Sets.
    /// </summary>
    static PlayerSet Set(int slot)
    {
        Sets[slot] ??= new PlayerSet { Slot = slot };
        if (slot == 0)
        {
            Sets[0].Stats = _playerPanel;
            Sets[0].Spells = _spellsPanel;
        }
        return Sets[slot];
    }

    /// <summary>
    /// Returns the first identity that IsOwner, or null when none is loaded.
    /// </summary>
    static GameplayPlayerIdentity LocalIdentity()
    {
        foreach (var id in Object.FindObjectsOfType<GameplayPlayerIdentity>())
            if (id != null && id.IsOwner) return id;
        return null;
    }

    /// <summary>
    /// PartyPlayers puts the owner first and the rest in OwnerClientId order, so removing the owner
    /// leaves the teammates in client-id order.
    /// </summary>
    static List<GameplayPlayerIdentity> Teammates()
    {
        var players = PartyPlayers();
        players.RemoveAll(p => p.IsOwner);
        return players;
    }

    /// <summary>
    /// Has two modes. While an extra menu is open, it stays open only as long as it still exists,
    /// the mod menu is available and its key is held; otherwise the overlay is hidden and Main
    /// becomes active. While nothing is open and the overlay is hidden, the first extra menu whose
    /// key was pressed is opened. Every failed step rolls back to Main and syncs the navigator.
    /// </summary>
    static void Hotkeys()
    {
        if (_extraOpen != null)
        {
            if (Menus.All.Contains(_extraOpen) && BetterStatsMenuMod.HasMenu && MenuPage.Held(_extraOpen)) return;

            _extraOpen = null;
            try
            {
                _shower.userWantsToSeeStats = false;
                _shower.HideStats();
            }
            catch (System.Exception e) { LogOnce("closing", e); }
            _active = Menus.Main;
            SyncNavigator();
            return;
        }
        if (Shown() || !BetterStatsMenuMod.HasMenu) return;

        foreach (var menu in Menus.Extra)
        {
            if (!MenuPage.Pressed(menu)) continue;
            // Returns rather than continuing, so a pause blocks every extra menu on this frame.
            if (Paused()) return;

            _active = menu;
            _extraOpen = menu;
            // Refresh runs before the overlay is shown, so HasPages sees the pages built for this
            // menu; a menu with no pages is never shown.
            Refresh(menu);
            if (!HasPages(menu))
            {
                _extraOpen = null;
                _active = Menus.Main;
                SyncNavigator();
                return;
            }
            try
            {
                _shower.userWantsToSeeStats = true;
                _shower.ShowStats();
            }
            catch (System.Exception e)
            {
                LogOnce("opening", e);
                _extraOpen = null;
                _active = Menus.Main;
                SyncNavigator();
                return;
            }
            _showing = menu;
            RestorePage(menu);
            // The menu was just refreshed, so the next timed refresh waits a full interval.
            _nextRefresh = Time.unscaledTime + RefreshEvery;
            return;
        }
    }

    /// <summary>
    /// A time scale below 0.01 counts as paused, except while an upgrade or store screen is open.
    /// </summary>
    static bool Paused() => Time.timeScale < 0.01f && !UpgradeScreenOpen();

    /// <summary>
    /// True when the store manager reports its shop active or exiting, or when any StorePanel is
    /// active and enabled. On error it logs once and returns false.
    /// </summary>
    static bool UpgradeScreenOpen()
    {
        try
        {
            var store = NetworkSingleton<StoreManager>.Instance;
            if (store != null && (store.IsShopPanelActive || store.IsExitingStore)) return true;
            foreach (var panel in Object.FindObjectsByType<StorePanel>(FindObjectsSortMode.None))
                if (panel != null && panel.isActiveAndEnabled) return true;
        }
        catch (System.Exception e) { LogOnce("upgrade screen", e); }
        return false;
    }

    /// <summary>
    /// Visible means the canvas group is active in the hierarchy and its alpha is above 0.01, so a
    /// group faded to zero counts as hidden.
    /// </summary>
    static bool Shown()
    {
        var group = _shower.canvasGroup;
        return group != null && group.gameObject.activeInHierarchy && group.alpha > 0.01f;
    }

    /// <summary>
    /// Logs why an extra-menu key press did nothing. Only the first frame of a raw key-down is
    /// checked. The reasons are tried in order: no overlay, already open, game menu showing,
    /// paused, then the mod menu not reporting the press. When an extra menu is already open, or
    /// none of these apply, nothing is logged.
    /// </summary>
    static void Diagnose(bool found)
    {
        if (!BetterStatsMenuMod.HasMenu) return;

        StatsMenu pressed = null;
        foreach (var menu in Menus.Extra)
        {
            if (MenuPage.RawDown(menu)) { pressed = menu; break; }
        }
        bool down = pressed != null;
        // When no key is down, or the same press continues, only the state is recorded.
        if (!down || _keyWasDown)
        {
            _keyWasDown = down;
            return;
        }
        _keyWasDown = true;

        string why = !found ? "the stats overlay isn't loaded here (it's only in missions and the lobby)"
            : _extraOpen != null ? null
            : Shown() ? "the game's stats menu is already showing"
            : Paused() ? "the game is paused"
            : !MenuPage.Pressed(pressed) ? "Mod Menu reports the hotkey as not pressed (hotkeys paused: " + MenuPage.Suspended().ToString() + ")"
            : null;
        if (why != null) BetterStatsMenuMod.Log.Msg(pressed.Name + " key pressed, but " + why);
    }

    /// <summary>
    /// True when at least one page kind switched on in the menu has a live panel; an empty page
    /// list gives false.
    /// </summary>
    static bool HasPages(StatsMenu m)
    {
        foreach (var (kind, on) in m.Pages)
            if (on && PanelsFor(kind).Exists(p => p != null && !p.WasCollected)) return true;
        return false;
    }

    /// <summary>
    /// Rewrites the navigator's list for the active menu: for each ticked page in the menu's order,
    /// its panels; then the game's own panels other than its stats and spells panels, and not
    /// ours, in their own order. An unchanged list is left alone. A page that leaves the list is
    /// hidden, and if it was the one showing, the list's first page is shown.
    /// </summary>
    static void SyncNavigator()
    {
        var list = _navigator.statPanels;
        var ordered = new List<StatPanel>();
        foreach (var (kind, on) in Active.Pages)
        {
            if (!on) continue;
            foreach (var panel in PanelsFor(kind))
                if (panel != null && !ordered.Exists(p => p.Pointer == panel.Pointer)) ordered.Add(panel);
        }
        for (int i = 0; i < list.Count; i++)
        {
            var panel = list[i];
            if (panel == null || panel.Pointer == _playerPanel.Pointer || panel.Pointer == _spellsPanel.Pointer || IsOurs(panel)) continue;
            ordered.Add(panel);
        }

        bool same = ordered.Count == list.Count;
        for (int i = 0; same && i < ordered.Count; i++)
            same = list[i] != null && list[i].Pointer == ordered[i].Pointer;
        if (same) return;

        nint current = CurrentPointer();
        for (int i = 0; i < list.Count; i++)
        {
            var panel = list[i];
            if (panel != null && !ordered.Exists(p => p.Pointer == panel.Pointer)) panel.gameObject.SetActive(false);
        }
        list.Clear();
        foreach (var panel in ordered) list.Add(panel);
        if (current != 0 && ordered.Count > 0 && !ordered.Exists(p => p.Pointer == current)) _navigator.ShowPanel(ordered[0]);
    }

    /// <summary>
    /// While the overlay shows, remembers the page showing for the menu showing: the extra menu
    /// Hotkeys opened, or else the active menu, which the game's own stats key opened.
    /// </summary>
    static void TrackPages(bool showing)
    {
        if (!showing)
        {
            _showing = null;
            return;
        }
        _showing ??= Active;
        nint current = CurrentPointer();
        if (current != 0) LastPage[_showing.Id] = current;
    }

    /// <summary>
    /// Shows the page this menu was last on, if that page is still in the navigator's list.
    /// </summary>
    static void RestorePage(StatsMenu menu)
    {
        if (LastPage.TryGetValue(menu.Id, out var last)) ShowPointer(last);
    }

    /// <summary>
    /// While the overlay shows, keeps the previous-page prompt beside the game's next prompt and
    /// steps back one page when the previous-page action was pressed this frame, unless the press
    /// is the key holding the menu open.
    /// </summary>
    static void Navigation(bool showing)
    {
        if (!showing) return;
        FindActions();
        UpdatePrompts();
        if (_prevPage is not null && _prevPage.WasPressedThisFrame() && !ActionIsMenuKey(_prevPage)) Step(-1);
    }

    /// <summary>
    /// The cloned previous-page prompt and the input actions found by FindActions.
    /// </summary>
    static GameObject _prevPrompt;
    static InputAction _prevPage, _nextPage, _statsKey;
    static float _nextActionSearch;

    /// <summary>
    /// Keeps a previous-page prompt next to the game's next-page prompt. Both show only when the
    /// navigator has more than one panel. Each is hidden while one of its action's pressed controls
    /// is also the menu key, so a shared binding does not show a prompt for a key that is busy
    /// opening the menu. The previous prompt is rebuilt whenever it is missing or destroyed.
    /// </summary>
    static void UpdatePrompts()
    {
        var shown = _navigator.nextPrompt;
        if (shown == null) return;

        if (_prevPrompt == null || _prevPrompt.WasCollected) _prevPrompt = MakePreviousPrompt(shown);

        int panels = _navigator.statPanels?.Count ?? 0;
        // The next prompt's own action is preferred, falling back to the UI/NextStatCategory
        // action.
        bool wantNext = panels > 1 && !ActionIsMenuKey(shown.action ?? _nextPage);
        bool wantPrev = panels > 1 && !ActionIsMenuKey(_prevPage);
        if (shown.gameObject.activeSelf != wantNext) shown.gameObject.SetActive(wantNext);
        if (_prevPrompt != null && _prevPrompt.activeSelf != wantPrev) _prevPrompt.SetActive(wantPrev);

        if (_prevPrompt != null && wantPrev) PlacePrevious(shown);
    }

    // The game's own prompt, copied and given its own button.
    static GameObject MakePreviousPrompt(ButtonPrompt next)
    {
        try
        {
            // The copy is made under an inactive holder, so its components do not start up before
            // the ButtonPrompt components are removed.
            var holder = new GameObject("BSM_PromptHolder");
            holder.SetActive(false);
            var copy = Object.Instantiate(next.gameObject, holder.transform, false);
            copy.name = "BSM_PreviousPrompt";
            // DestroyImmediate removes them before the copy is ever activated.
            foreach (var p in copy.GetComponentsInChildren<ButtonPrompt>(true)) Object.DestroyImmediate(p);
            foreach (var u in copy.GetComponentsInChildren<ButtonPromptUpdater>(true))
                u.actionType = ButtonPromptActionType.l1;
            foreach (var b in copy.GetComponentsInChildren<Button>(true))
            {
                // A fresh event drops every listener copied from the original, so a click steps
                // back only and does not also trigger the next-page handler.
                b.onClick = new Button.ButtonClickedEvent();
                b.onClick.AddListener((System.Action)(() => Step(-1)));
            }
            copy.transform.SetParent(next.transform.parent, false);
            // Taking the next prompt's sibling index moves that prompt one place later, so the
            // copy comes first in layout order.
            copy.transform.SetSiblingIndex(next.transform.GetSiblingIndex());
            Object.Destroy(holder);
            copy.SetActive(true);

            try
            {
                // Falls back to device type 0 when no UINavigator exists; a failed icon refresh is
                // ignored so the prompt is still returned.
                var device = SingletonPersistent<UINavigator>.Instance != null
                    ? (InputDeviceType)SingletonPersistent<UINavigator>.Instance.CurrentInputDeviceType : 0;
                foreach (var u in copy.GetComponentsInChildren<ButtonPromptUpdater>(true)) u.UpdateIcon(device);
            }
            catch { }
            return copy;
        }
        catch (System.Exception e) { LogOnce("previous page button", e); return null; }
    }

    // Aligned with the next prompt, skipped where a layout group is already on it.
    static void PlacePrevious(ButtonPrompt next)
    {
        var parent = next.transform.parent;
        if (parent != null && parent.GetComponent<HorizontalOrVerticalLayoutGroup>() != null) return;

        var n = next.GetComponent<RectTransform>();
        var rt = _prevPrompt.GetComponent<RectTransform>();
        if (n == null || rt == null) return;
        rt.anchorMin = n.anchorMin; rt.anchorMax = n.anchorMax;
        rt.pivot = n.pivot;
        // Shifted left by the next prompt's scaled width plus 12 units of spacing; for example, a
        // width of 100 at scale 1 puts the copy 112 units to the left.
        rt.anchoredPosition = n.anchoredPosition
            - new Vector2(n.rect.width * n.transform.localScale.x + 12f, 0f);
    }

    /// <summary>
    /// True only when some control bound to the action is pressed right now and is the menu key; a
    /// null action gives false.
    /// </summary>
    static bool ActionIsMenuKey(InputAction action)
    {
        if (action == null) return false;
        var controls = action.controls;
        for (int i = 0; i < controls.Count; i++)
            if (controls[i] != null && controls[i].IsPressed() && IsMenuKey(controls[i])) return true;
        return false;
    }

    /// <summary>
    /// Does nothing while the cached previous-page action is alive and enabled; otherwise it scans
    /// at most every 2 seconds. Each asset holding UI/PreviousStatCategory replaces the cached
    /// actions, and the scan stops at the first asset where that action is enabled. For example,
    /// with a disabled copy followed by an enabled one, the enabled one is kept; if none is
    /// enabled, the last one found stays.
    /// </summary>
    static void FindActions()
    {
        if (_prevPage is not null && !_prevPage.WasCollected && _prevPage.enabled) return;
        if (Time.unscaledTime < _nextActionSearch) return;
        _nextActionSearch = Time.unscaledTime + 2f;

        foreach (var asset in Resources.FindObjectsOfTypeAll<InputActionAsset>())
        {
            var prev = asset is not null ? asset.FindAction("UI/PreviousStatCategory", false) : null;
            if (prev is null) continue;
            _prevPage = prev;
            _nextPage = asset.FindAction("UI/NextStatCategory", false);
            _statsKey = asset.FindAction("Gameplay/ShowStats", false);
            if (prev.enabled) return;
        }
    }

    /// <summary>
    /// While an extra menu is open, the menu key is that menu's hotkey. Otherwise it is any control
    /// bound to Gameplay/ShowStats, matched by native pointer because each wrapper object is
    /// distinct.
    /// </summary>
    static bool IsMenuKey(InputControl control)
    {
        if (control is null) return false;
        if (_extraOpen != null) return BetterStatsMenuMod.HasMenu && MenuPage.IsKey(_extraOpen, control);
        if (_statsKey is null) return false;

        var controls = _statsKey.controls;
        for (int i = 0; i < controls.Count; i++)
            if (controls[i] is not null && controls[i].Pointer == control.Pointer) return true;
        return false;
    }

    /// <summary>
    /// Returns null when no ShowStats action was found. Otherwise it passes the first non-composite
    /// keyboard or mouse binding and the first gamepad binding to MenuPage.Describe, using
    /// effectivePath so rebinds count; a missing side is passed as an empty string. FindActions
    /// runs first so this works even before the overlay exists.
    /// </summary>
    internal static string StatsKeyText()
    {
        FindActions();
        if (_statsKey is null) return null;

        string keyboard = "";
        string gamepad = "";
        var bindings = _statsKey.bindings;
        for (int i = 0; i < bindings.Count; i++)
        {
            var binding = bindings[i];
            if (binding.isComposite || binding.isPartOfComposite) continue;
            string path = binding.effectivePath;
            if (string.IsNullOrEmpty(path)) continue;
            if (keyboard.Length == 0 && (path.StartsWith("<Keyboard>") || path.StartsWith("<Mouse>")))
            {
                keyboard = path;
                continue;
            }
            if (gamepad.Length == 0 && path.StartsWith("<Gamepad>")) gamepad = path;
        }
        return MenuPage.Describe(keyboard, gamepad);
    }

    /// <summary>
    /// Returns the native pointer of the navigator's current panel, or zero when there is no
    /// navigator or no current panel.
    /// </summary>
    static nint CurrentPointer()
    {
        var current = _navigator?.currentPanel;
        return current != null ? current.Pointer : System.IntPtr.Zero;
    }

    /// <summary>
    /// Shows the navigator panel with this pointer; does nothing when none matches.
    /// </summary>
    static void ShowPointer(nint ptr)
    {
        var panels = _navigator.statPanels;
        for (int i = 0; i < panels.Count; i++)
        {
            if (panels[i] != null && panels[i].Pointer == ptr)
            {
                _navigator.ShowPanel(panels[i]);
                return;
            }
        }
    }

    /// <summary>
    /// Moves dir panels through the navigator's list with wrap-around, skipping null entries. For
    /// example, with 4 panels at index 0 and dir -1, ((0 - 1) % 4 + 4) % 4 gives index 3. An
    /// unknown current panel counts as index 0, and fewer than two panels do nothing.
    /// </summary>
    static void Step(int dir)
    {
        var panels = _navigator.statPanels;
        int count = panels.Count;
        if (count < 2) return;

        nint current = CurrentPointer();
        int at = 0;
        for (int i = 0; i < count; i++)
        {
            if (panels[i] != null && panels[i].Pointer == current) { at = i; break; }
        }
        for (int k = 1; k < count; k++)
        {
            var panel = panels[((at + dir * k) % count + count) % count];
            if (panel != null)
            {
                _navigator.ShowPanel(panel);
                return;
            }
        }
    }

    /// <summary>
    /// The fast path holds while all four cached objects are alive. Otherwise the shower is dropped
    /// at once, so Tick stops until a search finds one; searches run at most every 2 seconds and
    /// take the first shower found. A new shower clears every set, page, row, prompt and menu
    /// state, because all of them point into the old overlay. A shower lacking a navigator or panel
    /// returns false and is searched for again.
    /// </summary>
    static bool FindOverlay()
    {
        if (_shower != null && !_shower.WasCollected && _navigator != null && _spellsPanel != null && _playerPanel != null)
            return true;

        _shower = null;
        if (Time.unscaledTime < _nextSearch) return false;
        _nextSearch = Time.unscaledTime + 2f;

        foreach (var shower in Object.FindObjectsOfType<StatPanelShower>())
        {
            _shower = shower;
            break;
        }
        if (_shower == null) return false;

        _navigator = _shower.navigator;
        _spellsPanel = _shower.spellStatsPanel;
        _playerPanel = _shower.playerStatsPanel;
        for (int i = 0; i < Sets.Length; i++) Sets[i] = null;
        _holder = null;
        _portrait = null;
        _prevPrompt = null;
        PartyPages.Clear();
        PartyRows.Clear();
        _partyColumns = -1;
        _extraOpen = null;
        _showing = null;
        LastPage.Clear();
        _active = Menus.Main;
        return _navigator != null && _spellsPanel != null && _playerPanel != null;
    }

    /// <summary>
    /// Reads the unformatted table value, with its placeholders intact, from the
    /// Localization_Strings table for the selected locale (the null locale argument). Returns null
    /// when the table or key is missing or on any error.
    /// </summary>
    static string RawEntry(string key)
    {
        try
        {
            var table = UnityEngine.Localization.Settings.LocalizationSettings.StringDatabase
                .GetTable((UnityEngine.Localization.Tables.TableReference)Table, (UnityEngine.Localization.Locale)null);
            return table?.GetEntry(key)?.Value;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the formatted localized string, an empty string for an empty key, and the key itself
    /// when the lookup returns null or throws.
    /// </summary>
    static string Localize(string key)
    {
        if (string.IsNullOrEmpty(key)) return "";
        try
        {
            return UnityEngine.Localization.Settings.LocalizationSettings.StringDatabase
                .GetLocalizedString((UnityEngine.Localization.Tables.TableReference)Table,
                    (UnityEngine.Localization.Tables.TableEntryReference)key,
                    (UnityEngine.Localization.Locale)null,
                    UnityEngine.Localization.Settings.FallbackBehavior.UseProjectSettings,
                    (Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Object>)null) ?? key;
        }
        catch { return key; }
    }

    // {0}, {0:0.#%} ... the game's own wording, with the relic's numbers filled in,
    // and the value as it gets for you now.
    static readonly System.Text.RegularExpressions.Regex Placeholder =
        new(@"\{(?:[A-Za-z_]+\.)*(?:Parameter)?(\d)(?::[^}]*)?\}", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Prefers the raw entry so the Placeholder pattern still finds {0}-style slots; a Localize
    /// fallback may already be formatted. Each match takes its single captured digit as the
    /// parameter index, so "{Parameter2:0.#}" reads parameter 2, and it is replaced by
    /// ParameterFormatter's text. A null result or a throw keeps the placeholder as written. If the
    /// whole pass throws, the unreplaced text is used.
    /// </summary>
    static string Describe(CachedArtifactStat relic)
    {
        var raw = RawEntry(relic.ArtifactDescription);
        var text = raw ?? Localize(relic.ArtifactDescription);
        try
        {
            var values = relic.ArtifactParameters;
            var result = new System.Text.StringBuilder();
            int at = 0;
            foreach (System.Text.RegularExpressions.Match m in Placeholder.Matches(text))
            {
                result.Append(text, at, m.Index - at);
                int index = m.Groups[1].Value[0] - '0';
                string filled;
                try { filled = ParameterFormatter.Format(values, index) ?? m.Value; }
                catch { filled = m.Value; }
                result.Append(filled);
                at = m.Index + m.Length;
            }
            result.Append(text, at, text.Length - at);
            text = result.ToString();
        }
        catch { }

        // Stack values above 0.001 are appended dimmed, so 3.5 stacks add " (now: 3.5)".
        if (relic.Stacks > 0.001f) text += $" <alpha=#99>(now: {relic.Stacks:0.#})";
        return text;
    }

    static Transform _holder;
    static Image _portrait;
    /// <summary>
    /// Push keeps the title's saved margin in _titleMargin and records in _pushed whether it is
    /// currently moved.
    /// </summary>
    static TMP_Text _marginText;
    static Vector4 _titleMargin;
    static bool _pushed;

    /// <summary>
    /// Returns an inactive GameObject under the player panel's parent; anything parented there
    /// stays hidden whatever its own active state. It is recreated when destroyed.
    /// </summary>
    static Transform Holder()
    {
        if (_holder != null && _holder.WasCollected is false) return _holder;
        var go = new GameObject("BSM_Holder");
        go.SetActive(false);
        go.AddComponent<RectTransform>().SetParent(_playerPanel.transform.parent, false);
        return _holder = go.transform;
    }

    /// <summary>
    /// Moves the title's left margin by `by` from the saved margin, unless the title is
    /// right-aligned. For example, a saved x of 10 pushed by 80 becomes 90. When nothing is pushed
    /// and by is zero or less, the margin is left untouched; after a push, a zero value restores
    /// the saved margin.
    /// </summary>
    static void Push(TMP_Text title, float by)
    {
        if (_pushed is false && by <= 0) return;

        var margin = _titleMargin;
        if (title.horizontalAlignment != HorizontalAlignmentOptions.Right) margin.x += by;
        if (title.margin != margin) title.margin = margin;
        _pushed = by > 0;
    }

    /// <summary>
    /// With Show Portraits on and a page of a player's set showing, shows that player's portrait
    /// (made once, PortraitSize square, framed where the game has the stroke sprite) at the title's
    /// left and pushes the title's margin to make room. On other pages, or with the setting off,
    /// the portrait hides and the margin goes back. A new title text has its margin saved first.
    /// </summary>
    static void UpdatePortrait(TMP_Text title, PlayerSet shownSet)
    {
        if (_marginText == null || _marginText.Pointer != title.Pointer)
        {
            _marginText = title;
            _titleMargin = title.margin;
            _pushed = false;
        }

        var id = shownSet?.Id;
        var sprite = BetterStatsMenuMod.Portraits.Value && id != null ? id.WizardPortrait : null;
        if (sprite == null)
        {
            if (_portrait != null && _portrait.gameObject.activeSelf) _portrait.gameObject.SetActive(false);
            Push(title, 0f);
            return;
        }

        if (_portrait == null)
        {
            _portrait = new GameObject("BSM_Portrait").AddComponent<Image>();
            var rt = _portrait.rectTransform;
            rt.SetParent(title.transform, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = new Vector2(PortraitSize, PortraitSize);
            rt.anchoredPosition = new Vector2(_titleMargin.x, 0f);
            _portrait.preserveAspect = true;
            _portrait.raycastTarget = false;
            Frame(rt, "ui_stroke", 8f);
        }
        _portrait.sprite = sprite;
        if (!_portrait.gameObject.activeSelf) _portrait.gameObject.SetActive(true);
        Push(title, PortraitSize + 16f);
    }

    /// <summary>
    /// Fallback rows used by FillStatLines when the catalog is empty; the names pass through Tr.T.
    /// </summary>
    static readonly (StatType type, string name)[] SpellStatNames =
    [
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
    ];

    /// <summary>
    /// Keys already reported by LogOnce; nothing in this class clears it.
    /// </summary>
    static readonly HashSet<string> Logged = [];

    /// <summary>
    /// Maps each spell to its cached stats; a later entry for the same spell replaces an earlier
    /// one, and a null list gives an empty map. Count is read through an IReadOnlyCollection cast.
    /// </summary>
    static Dictionary<SpellType, CachedSpellStat> SpellStatsBySpell(IPlayerStats stats)
    {
        var list = stats.CreateCachedSpellStats();
        var spells = new Dictionary<SpellType, CachedSpellStat>();
        if (list is null) return spells;

        for (int i = 0, n = list.Cast<Il2CppSystem.Collections.Generic.IReadOnlyCollection<CachedSpellStat>>().Count; i < n; i++)
        {
            var spell = list[i];
            if (spell is not null) spells[spell.Spell] = spell;
        }
        return spells;
    }

    // Spell entries moved onto extra pages go back to the spells panel before it is copied.
    static bool BuildTeammate(PlayerSet set)
    {
        if (set.Built) return true;

        // Every SpellStatsEntry is moved from slot 0's extra spell pages back into the spells
        // panel, so the clone has the full set of entries.
        foreach (var page in Set(0).SpellPages)
        {
            for (int i = page.transform.childCount - 1; i >= 0; i--)
            {
                var child = page.transform.GetChild(i);
                if (child.GetComponent<SpellStatsEntry>() != null)
                    child.SetParent(_spellsPanel.transform, false);
            }
        }

        set.Stats = Clone(_playerPanel.gameObject, $"BSM_T{set.Slot}_Stats").GetComponent<StatPanel_Player>();
        set.Spells = Clone(_spellsPanel.gameObject, $"BSM_T{set.Slot}_Spells").GetComponent<StatPanel_Spells>();
        // Looked up inside the clone, since a DPS row already on the local stats panel is copied
        // along with it.
        set.TotalDps = set.Stats.transform.Find("BSM_TotalDps")?.GetComponent<RectTransform>();
        // The copied value texts may carry your rows' cap tint; they start from your rows' base
        // colours, which the soft caps take as theirs.
        var source = _playerPanel.GetComponentsInChildren<PlayerStatEntry>(true);
        var copies = set.Stats.GetComponentsInChildren<PlayerStatEntry>(true);
        for (int i = 0; i < source.Length && i < copies.Length; i++)
            if (source[i].valueText != null && copies[i].valueText != null)
                copies[i].valueText.color = SoftCapsFeature.NormalColor(source[i].valueText);
        return set.Built;
    }

    /// <summary>
    /// Places the copy right after the source among its siblings and restores the source's active
    /// state.
    /// </summary>
    static GameObject Clone(GameObject source, string name)
    {
        // The source is copied while inactive, so the copy doesn't run Awake() at once.
        bool wasActive = source.activeSelf;
        if (wasActive) source.SetActive(false);

        var copy = Object.Instantiate(source, source.transform.parent, false);

        if (wasActive) source.SetActive(true);

        copy.name = name;
        copy.transform.SetSiblingIndex(source.transform.GetSiblingIndex() + 1);
        return copy;
    }

    /// <summary>
    /// The DPS row is made once per set by cloning the panel's last active stat row. The clone's
    /// entry and localizers are stripped so the game does not rewrite it, then it is moved to the
    /// top, labeled "DPS" and given the damage icon. With no active stat row, nothing happens this
    /// pass. Visibility follows the DpsRow setting. The value is the sum of every spell's Dps, so
    /// 12345.6 shows as "12,346".
    /// </summary>
    static void UpdateTotalDps(PlayerSet set, Dictionary<SpellType, CachedSpellStat> spells)
    {
        var panel = set.Stats;
        if (set.TotalDps == null || set.TotalDps.WasCollected)
        {
            var last = LastActiveRow(panel.transform);
            if (last == null) return;

            var go = Object.Instantiate(last.gameObject, panel.transform, false);
            go.name = "BSM_TotalDps";
            foreach (var e in go.GetComponents<PlayerStatEntry>()) Object.DestroyImmediate(e);
            foreach (var e in go.GetComponentsInChildren<LocalizeStringEvent>(true)) Object.DestroyImmediate(e);
            go.transform.SetAsFirstSibling();
            set.TotalDps = go.GetComponent<RectTransform>();

            var label = FindText(go.transform, "Stat_Text");
            if (label != null) label.text = "DPS";
            var image = go.transform.Find("Image")?.GetComponent<Image>();
            var icon = FindDamageIcon();
            if (image != null && icon != null) image.sprite = icon;
        }

        bool show = BetterStatsMenuMod.DpsRow.Value;
        if (set.TotalDps.gameObject.activeSelf != show) set.TotalDps.gameObject.SetActive(show);
        if (!show) return;

        float total = 0f;
        foreach (var spell in spells.Values) total += spell.Dps;
        var value = FindText(set.TotalDps, "Value_Text");
        if (value != null) value.text = total.ToString("#,0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Fills the stat lines of every spell entry of the set, on its spells panel and its extra
    /// pages, and grows each entry down to the bottom of its last line slot (one line step below
    /// its Time row when it has none, as the game lays it out). The entries are laid top to bottom
    /// in the order of the game's spells, with BlockGap between them; one that would pass
    /// PageHeight starts the next page. The extra pages are made or removed to match, and each
    /// entry is moved onto its page, last among its children, and placed.
    /// </summary>
    static void UpdateSpellPages(PlayerSet set, Dictionary<SpellType, CachedSpellStat> spells, IPlayerStats stats)
    {
        var entries = new List<SpellStatsEntry>();
        var panels = new List<StatPanel> { set.Spells };
        panels.AddRange(set.SpellPages);
        foreach (var panel in panels)
        {
            if (panel == null) continue;
            for (int i = 0; i < panel.transform.childCount; i++)
            {
                var entry = panel.transform.GetChild(i).GetComponent<SpellStatsEntry>();
                if (entry != null && entry.gameObject.activeSelf) entries.Add(entry);
            }
        }
        // Laid out in the game's spell order, not child order: a removed page's entries come back
        // to the spells panel last first.
        var order = new List<SpellType>(spells.Keys);
        entries = entries.OrderBy(e => order.IndexOf(e.spellType)).ToList();

        var placed = new List<(SpellStatsEntry entry, int page, float top)>();
        var at = (page: 0, next: 0f);
        foreach (var entry in entries)
        {
            spells.TryGetValue(entry.spellType, out var spell);
            int slots = FillStatLines(entry, entry.spellType, spell, set.Spells);
            var rt = entry.GetComponent<RectTransform>();
            var time = entry.transform.Find("Time")?.GetComponent<RectTransform>();
            if (time != null) rt.sizeDelta = new Vector2(rt.sizeDelta.x, -time.anchoredPosition.y + (slots + 2) * LineStep);

            var (page, top) = Place(ref at, rt.sizeDelta.y, BlockGap);
            placed.Add((entry, page, top));
        }

        EnsurePageCount(set.SpellPages, at.page, StatPanelType.SpellStats, $"BSM_T{set.Slot}_Spells", set.Spells);
        foreach (var (entry, onPage, y) in placed)
        {
            var panel = onPage == 0 ? set.Spells : set.SpellPages[onPage - 1];
            if (entry.transform.parent != panel.transform) entry.transform.SetParent(panel.transform, false);
            // Last in the panel, so its children stand in the order they are laid out.
            entry.transform.SetSiblingIndex(panel.transform.childCount - 1);
            var rt = entry.GetComponent<RectTransform>();
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, -y);
        }
    }

    /// <summary>
    /// Where the next block of this height goes: below the last one with gap between them, or at
    /// the top of the next page when it would pass PageHeight (a block alone on a page stays).
    /// </summary>
    static (int page, float top) Place(ref (int page, float next) at, float height, float gap)
    {
        if (at.next > 0f && at.next + height > PageHeight) at = (at.page + 1, 0f);
        var place = (at.page, at.next);
        at.next += height + gap;
        return place;
    }

    /// <summary>
    /// The pause menu's spell stat rows, one per stat type in the game's order, with their icons
    /// and titles; cached once found. Rows outside a loaded scene (assets) don't count. While none
    /// is found the list is empty, and the search runs again at most every 5 seconds.
    /// </summary>
    static List<CatalogRow> Catalog()
    {
        if (_catalog is { Count: > 0 }) return _catalog;
        _catalog ??= [];
        if (Time.unscaledTime < _nextCatalogTry) return _catalog;
        _nextCatalogTry = Time.unscaledTime + 5f;

        foreach (var entry in Resources.FindObjectsOfTypeAll<BaseSpellStatEntry>())
        {
            if (entry == null || !entry.gameObject.scene.IsValid() || _catalog.Exists(r => r.Type == entry.statType)) continue;
            var title = entry.statTitle;
            _catalog.Add(new CatalogRow
            {
                Type = entry.statType,
                Icon = entry.statIcon != null ? entry.statIcon.sprite : null,
                Title = title != null && !string.IsNullOrEmpty(title.text) ? title.text : entry.statType.ToString(),
                TitleText = title != null ? title.GetComponent<LocalizeStringEvent>() : null,
                Entry = entry,
            });
        }
        if (_catalog.Count > 0) BetterStatsMenuMod.Log.Msg($"spell stat rows from the pause menu: {_catalog.Count}");
        return _catalog;
    }

    /// <summary>
    /// Returns the last active child carrying a PlayerStatEntry, or null when none exists.
    /// </summary>
    static Transform LastActiveRow(Transform panel)
    {
        Transform last = null;
        for (int i = 0; i < panel.childCount; i++)
        {
            var child = panel.GetChild(i);
            if (child.gameObject.activeSelf && child.GetComponent<PlayerStatEntry>() != null) last = child;
        }
        return last;
    }

    /// <summary>
    /// Searches the local player panel, including inactive entries, and returns the icon of the
    /// first Damage entry, or null.
    /// </summary>
    static Sprite FindDamageIcon()
    {
        foreach (var entry in _playerPanel.GetComponentsInChildren<PlayerStatEntry>(true))
            if (entry != null && entry.GetStat() == StatType.Damage)
                return entry.statIcon?.sprite;
        return null;
    }

    /// <summary>
    /// Writes stat and augment lines under a spell entry and returns how many line slots they use.
    /// Stat lines come from the catalog (with icons) or from SpellStatNames (no icons, zero
    /// projectile counts skipped), each followed by its upgrade bonus. Augment lines follow with an
    /// "Nx" count when stacks exceed 1. Returns 0 when the entry has no "Time" row to copy.
    /// </summary>
    static int FillStatLines(SpellStatsEntry entry, SpellType spellType, CachedSpellStat spell, StatPanel_Spells home)
    {
        var template = entry.transform.Find("Time")?.GetComponent<RectTransform>();
        if (template == null) return 0;

        SpellAttributes attributes = null;
        // Attributes stay null when the home panel has none for this spell, and Bonus then returns
        // an empty string.
        try { home.spellStats?.TryGetValue(spellType, out attributes); }
        catch { }

        var lines = new List<(Sprite icon, string title, string value)>();
        var catalog = Catalog();
        if (BetterStatsMenuMod.SpellLines.Value)
        {
            if (catalog.Count > 0)
            {
                foreach (var row in catalog)
                {
                    var stat = FindStat(spell, row.Type);
                    if (stat is not null)
                        lines.Add((row.Icon, row.Name(), row.Format(stat.Value) + Bonus(attributes, spellType, row.Type)));
                }
            }
            else
            {
                foreach (var (type, name) in SpellStatNames)
                {
                    var stat = FindStat(spell, type);
                    if (stat is null) continue;
                    if (type == StatType.ProjectileCount && stat.Value <= 0f) continue;
                    lines.Add((null, Tr.T(name), FormatValue(type, stat.Value) + Bonus(attributes, spellType, type)));
                }
            }
        }
        int statCount = lines.Count;

        if (BetterStatsMenuMod.SpellAugments.Value)
        {
            var icon = AugmentIcon();
            foreach (var (name, stacks) in Augments(spellType, spell))
                lines.Add((icon, name, stacks > 1 ? $"{stacks}x" : ""));
        }
        // A one-line gap separates stats from augments only when both are present.
        int gap = statCount > 0 && lines.Count > statCount ? 1 : 0;

        // Loops up to the larger of needed and existing lines, so lines left over from an earlier,
        // longer list are hidden.
        for (int i = 0; i < System.Math.Max(lines.Count, CountLines(entry)); i++)
        {
            var line = entry.transform.Find($"BSM_Stat_{i}")?.GetComponent<RectTransform>();
            if (i >= lines.Count)
            {
                if (line != null) line.gameObject.SetActive(false);
                continue;
            }
            if (line == null) line = MakeLine(entry.transform, template, i);
            line.gameObject.SetActive(true);
            // Lines start two steps below the template and augments drop one more step for the
            // gap. With 3 stats and 2 augments, the first augment (i = 3) sits (3 + 2 + 1) × 40 =
            // 240 below the template, and the method returns 6.
            line.anchoredPosition = new Vector2(template.anchoredPosition.x,
                template.anchoredPosition.y - (i + 2 + (i >= statCount ? gap : 0)) * LineStep);

            var title = FindText(line, "Title");
            var value = FindText(line, "Value_Text");
            bool augment = i >= statCount;
            if (title != null)
            {
                title.text = lines[i].title;
                _titleStyle ??= title.fontStyle;
                // Augment titles drop the case-changing flags so their names keep their own
                // casing; stat titles keep the captured style.
                title.fontStyle = augment
                    ? _titleStyle.Value & ~(FontStyles.LowerCase | FontStyles.UpperCase | FontStyles.SmallCaps)
                    : _titleStyle.Value;
            }
            if (value != null) value.text = lines[i].value;

            var image = line.Find("BSM_Icon")?.GetComponent<Image>();
            if (image != null)
            {
                image.sprite = lines[i].icon;
                // Stat icons need the StatIcons setting, while augment icons show whenever a
                // sprite exists.
                image.enabled = lines[i].icon != null && (augment || BetterStatsMenuMod.StatIcons.Value);
            }
        }
        return lines.Count + gap;
    }

    /// <summary>
    /// Looks at SpellVariantEntry objects in loaded scenes (an invalid scene marks a non-scene
    /// asset). In each, it takes the first image whose sprite or object name contains "icon",
    /// "augment" or "variant", otherwise the first image with a sprite. The first entry yielding an
    /// image sets the cache.
    /// </summary>
    static Sprite AugmentIcon()
    {
        if (_augmentIcon != null && !_augmentIcon.WasCollected) return _augmentIcon;
        if (Time.unscaledTime < _nextAugmentIconTry) return null;
        _nextAugmentIconTry = Time.unscaledTime + 5f;

        foreach (var entry in Resources.FindObjectsOfTypeAll<SpellVariantEntry>())
        {
            if (entry == null || !entry.gameObject.scene.IsValid()) continue;

            Image best = null;
            foreach (var image in entry.GetComponentsInChildren<Image>(true))
            {
                if (image.sprite == null) continue;
                var words = (image.sprite.name + " " + image.name).ToLowerInvariant();
                bool named = words.Contains("icon") || words.Contains("augment") || words.Contains("variant");
                if (best == null || named) best = image;
                if (named) break;
            }
            if (best == null) continue;

            _augmentIcon = best.sprite;
            BetterStatsMenuMod.Log.Msg($"augment icon from the pause menu: {best.sprite.name} ({best.name})");
            return _augmentIcon;
        }
        return null;
    }

    /// <summary>
    /// Reads the spell's stacks per variant: as an Il2Cpp Dictionary it is enumerated directly,
    /// otherwise every SpellVariant value is probed with TryGetValue. Counts of zero or less are
    /// skipped. Each name is the store item's localized title, or the enum name when that is
    /// missing. Any error returns what was gathered so far.
    /// </summary>
    static List<(string name, int stacks)> Augments(SpellType spellType, CachedSpellStat spell)
    {
        var result = new List<(string name, int stacks)>();
        try
        {
            var stacks = spell?.StacksPerVariant;
            if (stacks is null) return result;

            var found = new List<(SpellVariant variant, int count)>();
            var dictionary = stacks.TryCast<Il2CppSystem.Collections.Generic.Dictionary<SpellVariant, int>>();
            if (dictionary is not null)
            {
                foreach (var pair in dictionary) found.Add((pair.Key, pair.Value));
            }
            else
            {
                foreach (SpellVariant variant in System.Enum.GetValues(typeof(SpellVariant)))
                    if (stacks.TryGetValue(variant, out int count)) found.Add((variant, count));
            }

            foreach (var (variant, count) in found)
            {
                if (count <= 0) continue;
                string name = null;
                try
                {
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
    /// Returns an empty string when attributes are missing, the UpgradeBonuses setting is off, or
    /// the non-starting modifiers sum to about zero. AddFlat stats show up to two decimals and the
    /// rest show as a percent with one decimal; for example, a sum of 15 gives " (+15%)" in dim
    /// alpha. Negative sums keep their own minus sign.
    /// </summary>
    static string Bonus(SpellAttributes attributes, SpellType spell, StatType type)
    {
        if (attributes is null || !BetterStatsMenuMod.UpgradeBonuses.Value) return "";
        try
        {
            float sum = attributes.GetSumOfNonStartingModifiers(type);
            if (Mathf.Abs(sum) < 0.0001f) return "";
            string sign = sum > 0f ? "+" : "";
            string value = attributes.GetStatCalculationType(spell, type) == StatCalculationType.AddFlat
                ? $"{sign}{sum:0.##}"
                : $"{sign}{sum:0.#}%";
            return " <alpha=#99>(" + value + ")";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Counts BSM_Stat_ lines from 0 and stops at the first missing index, which holds because
    /// FillStatLines creates them in order.
    /// </summary>
    static int CountLines(SpellStatsEntry entry)
    {
        int count = 0;
        while (entry.transform.Find($"BSM_Stat_{count}") != null) count++;
        return count;
    }

    /// <summary>
    /// Localization table read by RawEntry and Localize.
    /// </summary>
    const string Table = "Localization_Strings";
    const float RelicGap = 24f;

    /// <summary>
    /// Clones the template line under the entry. Values lose upper-case and small-caps styling. The
    /// title is widened to 420 and moved 46 units right, making room for a 36×36 icon placed at the
    /// left edge and centered vertically. The icon stays disabled until FillStatLines gives it a
    /// sprite.
    /// </summary>
    static RectTransform MakeLine(Transform entry, RectTransform template, int index)
    {
        var go = Object.Instantiate(template.gameObject, entry, false);
        go.name = $"BSM_Stat_{index}";

        // The clone carries the template's binding, which would overwrite it every tick.
        foreach (var e in go.GetComponentsInChildren<LocalizeStringEvent>(true)) Object.DestroyImmediate(e);

        foreach (var text in go.GetComponentsInChildren<TMP_Text>(true))
        {
            text.fontSize = LineFont;
            if (text.name == "Value_Text") text.fontStyle &= ~(FontStyles.UpperCase | FontStyles.SmallCaps);
            if (text.name == "Title")
            {
                text.rectTransform.sizeDelta = new Vector2(420f, text.rectTransform.sizeDelta.y);
                text.rectTransform.anchoredPosition += new Vector2(46f, 0f);
            }
        }
        var rt = new GameObject("BSM_Icon").AddComponent<RectTransform>();
        rt.SetParent(go.transform, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
        rt.pivot = new Vector2(0f, 0.5f);
        rt.sizeDelta = new Vector2(IconSize, IconSize);
        rt.anchoredPosition = Vector2.zero;
        var image = rt.gameObject.AddComponent<Image>();
        image.preserveAspect = true;
        image.raycastTarget = false;
        image.enabled = false;
        return go.GetComponent<RectTransform>();
    }

    /// <summary>
    /// Returns the first cached stat of this type, or null when the spell or its stat list is null
    /// or has none.
    /// </summary>
    static CachedStat FindStat(CachedSpellStat spell, StatType type)
    {
        var stats = spell?.Stats;
        if (stats is null) return null;

        for (int i = 0, n = stats.Cast<Il2CppSystem.Collections.Generic.IReadOnlyCollection<CachedStat>>().Count; i < n; i++)
            if (stats[i] is not null && stats[i].StatType == type)
                return stats[i];
        return null;
    }

    /// <summary>
    /// Damage gets thousands separators and projectiles a whole number. Critical chance at or below
    /// 1.5 counts as a fraction, so 0.25 gives "25%" while 30 gives "30%". Critical damage at or
    /// below 10 is scaled the same way, so 1.5 gives "150%". Duration and tick rate get a seconds
    /// suffix.
    /// </summary>
    static string FormatValue(StatType type, float v)
    {
        switch (type)
        {
            case StatType.Damage:
                return v.ToString("#,0", CultureInfo.InvariantCulture);
            case StatType.ProjectileCount:
                return Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture);
            case StatType.CriticalChance:
                return $"{v * (v <= 1.5f ? 100f : 1f):0}%";
            case StatType.CriticalDamage:
                return $"{v * (v <= 10f ? 100f : 1f):0}%";
            case StatType.Duration:
            case StatType.TickRate:
                return $"{v:0.##}s";
            default:
                return v.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Projectile bonuses show as whole numbers, like "+2"; the rest are fractions shown as
    /// percents, so 0.15 gives "+15%". Near-zero sums give an empty string.
    /// </summary>
    static string FormatBonus(StatType type, float sum)
    {
        if (Mathf.Abs(sum) < 0.0001f) return "";
        string value = type == StatType.ProjectileCount
            ? $"{(sum > 0 ? "+" : "")}{Mathf.RoundToInt(sum)}"
            : $"{(sum > 0 ? "+" : "")}{sum * 100f:0}%";
        return $" <alpha=#99>({value})";
    }

    /// <summary>
    /// Returns the relic row at this index, creating it once from the template inside the hidden
    /// Holder. A new row loses its entry, localizers and value text and gains a smaller, wrapping
    /// description text placed just below the row's own height. Each call sets the name, an 80×80
    /// icon and the description, sizes the description to its measured height, and returns the row
    /// with its total height.
    /// </summary>
    static (RectTransform row, float height) RelicRow(PlayerSet set, int index, Transform template, Sprite icon, string name, string description)
    {
        // The list is padded with nulls so any index can be filled.
        var rows = set.RelicRows;
        while (rows.Count <= index) rows.Add(null);

        var row = rows[index];
        if (row == null || row.WasCollected)
        {
            var go = Object.Instantiate(template.gameObject, Holder(), false);
            go.name = $"BSM_Relic_{index}";
            foreach (var e in go.GetComponents<PlayerStatEntry>()) Object.DestroyImmediate(e);
            foreach (var e in go.GetComponentsInChildren<LocalizeStringEvent>(true)) Object.DestroyImmediate(e);
            go.SetActive(false);
            row = go.GetComponent<RectTransform>();

            var value = FindText(row, "Value_Text");
            if (value != null) value.gameObject.SetActive(false);

            var label = FindText(row, "Stat_Text");
            if (label != null)
            {
                var text = Object.Instantiate(label.gameObject, row, false).GetComponent<TMP_Text>();
                text.name = "BSM_Description";
                text.fontSize = label.fontSize * 0.78f;
                text.fontStyle = FontStyles.Normal;
                text.color = new Color(0.8f, 0.8f, 0.8f, 1f);
                text.textWrappingMode = TextWrappingModes.Normal;
                text.alignment = TextAlignmentOptions.TopLeft;
                var rt = text.rectTransform;
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(label.rectTransform.anchoredPosition.x, -row.sizeDelta.y);
                // With stretched anchors, a negative width makes the description span the row
                // minus its x offset and 10 units; MaxColumn is only the starting height until the
                // text is measured.
                rt.sizeDelta = new Vector2(-label.rectTransform.anchoredPosition.x - 10f, MaxColumn);
            }
            rows[index] = row;
        }

        row.gameObject.SetActive(true);
        var title = FindText(row, "Stat_Text");
        if (title != null) title.text = name;

        var image = row.Find("Image")?.GetComponent<Image>();
        if (image != null)
        {
            image.sprite = icon;
            image.enabled = icon != null;
            image.preserveAspect = true;
            image.rectTransform.sizeDelta = new Vector2(80f, 80f);
        }

        var descriptionText = FindText(row, "BSM_Description");
        float height = 0f;
        if (descriptionText != null)
        {
            descriptionText.text = description ?? "";
            // Measured at no less than MaxColumn width, so a row not yet laid out still gives a
            // sensible height.
            float width = Mathf.Max(MaxColumn, row.rect.width - descriptionText.rectTransform.anchoredPosition.x - 10f);
            height = descriptionText.GetPreferredValues(descriptionText.text, width, 0f).y;
            descriptionText.rectTransform.sizeDelta = new Vector2(descriptionText.rectTransform.sizeDelta.x, height + 4f);
        }
        return (row, row.sizeDelta.y + height);
    }

    /// <summary>
    /// Deactivates rows from index count onward but keeps them for reuse.
    /// </summary>
    static void HideRelicRowsFrom(PlayerSet set, int count)
    {
        for (int i = count; i < set.RelicRows.Count; i++)
            if (set.RelicRows[i] != null && !set.RelicRows[i].WasCollected)
                set.RelicRows[i].gameObject.SetActive(false);
    }

    /// <summary>
    /// Returns the identity's non-null relic stats, or an empty list for a null identity or no
    /// artifacts.
    /// </summary>
    static List<CachedArtifactStat> RelicsOf(GameplayPlayerIdentity identity)
    {
        var relics = new List<CachedArtifactStat>();
        if (identity == null) return relics;

        var list = identity.Artifacts?.CreateCachedArtifactStats();
        for (int i = 0; list is not null && i < list.Count; i++)
            if (list[i] is not null) relics.Add(list[i]);
        return relics;
    }

    /// <summary>
    /// Lists the scrolls of the set's player, each a row made from one of the set's stat rows, with
    /// its icon, localized name and filled-in description, stacked with RelicGap onto as many
    /// pages as PageHeight allows. Rows past the count hide. Not wanted, or no scrolls (or no stat
    /// row to copy), leaves no scroll page.
    /// </summary>
    static void UpdateRelicPages(PlayerSet set, bool wanted)
    {
        var template = LastActiveRow(set.Stats.transform);
        var relics = wanted && template != null ? RelicsOf(set.Id) : [];

        var placed = new List<(RectTransform row, int page, float top)>();
        var at = (page: 0, next: 0f);
        for (int i = 0; i < relics.Count; i++)
        {
            var relic = relics[i];
            var (row, height) = RelicRow(set, i, template, relic.ArtifactIcon, Localize(relic.ArtifactName), Describe(relic));
            var (page, top) = Place(ref at, height, RelicGap);
            placed.Add((row, page, top));
        }
        HideRelicRowsFrom(set, relics.Count);

        EnsurePageCount(set.RelicPages, relics.Count == 0 ? 0 : at.page + 1, StatPanelType.PlayerStats, $"BSM_T{set.Slot}_Scrolls", null);
        foreach (var (row, onPage, y) in placed)
        {
            var panel = set.RelicPages[onPage];
            if (row.parent != panel.transform) row.SetParent(panel.transform, false);
            row.anchorMin = row.anchorMax = new Vector2(0f, 1f);
            row.pivot = new Vector2(0f, 1f);
            row.anchoredPosition = new Vector2(0f, -y);
        }
    }

    /// <summary>
    /// Grows the page list by cloning the player panel while it is inactive, removing every child
    /// and layout group to leave an empty page placed at the spells panel's position, and tagging
    /// it with the page type. Each new page goes right after the spells panel, ahead of earlier
    /// extra pages. Names count from 2, since the base panel is page 1. Shrinking removes from the
    /// end.
    /// </summary>
    static void EnsurePageCount(List<StatPanel> pages, int count, StatPanelType type, string name, StatPanel_Spells home)
    {
        while (pages.Count < count)
        {
            var source = _playerPanel.gameObject;
            bool wasActive = source.activeSelf;
            if (wasActive) source.SetActive(false);
            var copy = Object.Instantiate(source, source.transform.parent, false);
            if (wasActive) source.SetActive(true);
            copy.name = $"{name}_{pages.Count + 2}";

            for (int i = copy.transform.childCount - 1; i >= 0; i--)
                Object.DestroyImmediate(copy.transform.GetChild(i).gameObject);
            foreach (var group in copy.GetComponents<HorizontalOrVerticalLayoutGroup>())
                Object.DestroyImmediate(group);

            var rt = copy.GetComponent<RectTransform>();
            var spellsRt = _spellsPanel.GetComponent<RectTransform>();
            rt.anchoredPosition = spellsRt.anchoredPosition;
            rt.SetSiblingIndex(spellsRt.GetSiblingIndex() + 1);

            var panel = copy.GetComponent<StatPanel>();
            panel.statPanelType = type;
            pages.Add(panel);
        }
        while (pages.Count > count)
        {
            var page = pages[pages.Count - 1];
            pages.RemoveAt(pages.Count - 1);
            if (page == null || page.WasCollected) continue;

            for (int i = page.transform.childCount - 1; i >= 0; i--)
            {
                var child = page.transform.GetChild(i);
                // Before a page is destroyed, spell entries go back to the home panel and
                // everything else to Holder, so reused rows survive.
                if (child.GetComponent<SpellStatsEntry>() != null && home != null)
                    child.SetParent(home.transform, false);
                else
                    child.SetParent(Holder(), false);
            }
            // If the navigator is on the page being removed, it first moves to the player panel.
            if (_navigator.currentPanel != null && _navigator.currentPanel.Pointer == page.Pointer)
                _navigator.ShowPanel(_playerPanel);
            // It leaves the navigator's list at once, since it is only destroyed at the end of the
            // frame and would otherwise pass for one of the game's own panels until then.
            var listed = _navigator.statPanels;
            for (int i = listed.Count - 1; i >= 0; i--)
                if (listed[i] != null && listed[i].Pointer == page.Pointer) listed.RemoveAt(i);
            Object.Destroy(page.gameObject);
        }
    }

    /// <summary>
    /// Party pages map straight to PartyPages. Other kinds map to a slot through Menus.Teammate and
    /// to a part through Menus.Part: 0 is the stats panel, 1 the spells panel plus its extra pages,
    /// 2 the relic pages. Unbuilt sets and teammates whose identity is gone give an empty list. A
    /// new list is returned each time.
    /// </summary>
    static List<StatPanel> PanelsFor(PageKind kind)
    {
        var panels = new List<StatPanel>();
        if (kind == PageKind.Party)
        {
            panels.AddRange(PartyPages);
            return panels;
        }

        int slot = Menus.Teammate(kind);
        var set = slot == 0 ? Set(0) : Sets[slot];
        if (set is null || !set.Built) return panels;
        if (slot > 0 && (set.Id == null || set.Id.WasCollected)) return panels;

        switch (Menus.Part(kind))
        {
            case 0:
                panels.Add(set.Stats);
                break;
            case 1:
                panels.Add(set.Spells);
                panels.AddRange(set.SpellPages);
                break;
            case 2:
                panels.AddRange(set.RelicPages);
                break;
        }
        return panels;
    }

    /// <summary>
    /// True for panels this class created, compared by pointer. For slot 0 only its extra spell and
    /// relic pages count, since its stats and spells panels belong to the game.
    /// </summary>
    static bool IsOurs(StatPanel p)
    {
        foreach (var set in Sets)
        {
            if (set is null) continue;
            if (set.Slot > 0)
            {
                if ((set.Stats != null && set.Stats.Pointer == p.Pointer) || (set.Spells != null && set.Spells.Pointer == p.Pointer))
                    return true;
            }
            foreach (var page in set.SpellPages)
                if (page != null && page.Pointer == p.Pointer) return true;
            foreach (var page in set.RelicPages)
                if (page != null && page.Pointer == p.Pointer) return true;
        }
        foreach (var page in PartyPages)
            if (page != null && page.Pointer == p.Pointer) return true;
        return false;
    }

    /// <summary>
    /// The party page gets "Party Stats". Otherwise the first built set owning the current panel
    /// decides: spell pages are numbered when extra pages exist, relic pages when there is more
    /// than one, and teammate pages carry the name. While a text is chosen, the localizer is
    /// disabled so it cannot overwrite it; once none is chosen, the game's title is restored and
    /// refreshed once. The portrait is updated on every call.
    /// </summary>
    static void UpdateTitle()
    {
        var localizer = _navigator.panelTitleLocalizer;
        var title = localizer?.GetComponent<TMP_Text>();
        if (title == null) return;

        var current = _navigator.currentPanel;
        string text = null;
        PlayerSet shownSet = null;

        if (current != null && PartyPages.Exists(p => p != null && p.Pointer == current.Pointer))
        {
            text = Tr.T("Party Stats");
        }
        else if (current != null)
        {
            foreach (var set in Sets)
            {
                if (set is null || !set.Built) continue;

                string name = set.Slot == 0 ? null : Name(set.Id);
                int spellPages = set.SpellPages.Count + 1;
                // Gives 0 for the main spells panel and k + 1 for extra page k. A miss also gives
                // 0 (FindIndex -1 plus 1), so the following test checks the main panel again. For
                // example, two extra pages with the second showing give "Spell Stats 3/3".
                int spellPage = current.Pointer == set.Spells.Pointer
                    ? 0
                    : set.SpellPages.FindIndex(p => p != null && p.Pointer == current.Pointer) + 1;
                if (current.Pointer == set.Spells.Pointer || spellPage > 0)
                {
                    shownSet = set;
                    string spellTitle = name == null ? Tr.T("Spell Stats") : Tr.F("{0}'s Spell Stats", name);
                    if (spellPages > 1) text = $"{spellTitle} {spellPage + 1}/{spellPages}";
                    else if (name != null) text = spellTitle;
                    break;
                }

                int relicPage = set.RelicPages.FindIndex(p => p != null && p.Pointer == current.Pointer);
                if (relicPage >= 0)
                {
                    shownSet = set;
                    string relicTitle = name == null ? Tr.T("Scrolls") : Tr.F("{0}'s Scrolls", name);
                    text = set.RelicPages.Count > 1 ? $"{relicTitle} {relicPage + 1}/{set.RelicPages.Count}" : relicTitle;
                    break;
                }

                // For the local player, text stays null so the game's own stats title is kept.
                if (current.Pointer == set.Stats.Pointer)
                {
                    shownSet = set;
                    if (name != null) text = Tr.F("{0}'s Stats", name);
                    break;
                }
            }
        }

        if (text != null)
        {
            localizer.enabled = false;
            if (title.text != text) title.text = text;
            _titleOverridden = true;
        }
        else if (_titleOverridden)
        {
            _titleOverridden = false;
            localizer.enabled = true;
            localizer.RefreshString();
        }
        UpdatePortrait(title, shownSet);
    }

    /// <summary>
    /// Falls back to the translated "Teammate" when the name is null or the lookup throws.
    /// </summary>
    static string Name(GameplayPlayerIdentity id)
    {
        try
        {
            return (id is not null ? id.GetDisplayName() : null) ?? Tr.T("Teammate");
        }
        catch { return Tr.T("Teammate"); }
    }

    /// <summary>
    /// Adds a sliced stroke image stretched over the picture and larger by grow on each axis, plus
    /// a glow child one unit smaller when a sprite named stroke plus "_glow" exists. Does nothing
    /// without the stroke sprite.
    /// </summary>
    static void Frame(RectTransform picture, string stroke, float grow)
    {
        var sprite = FindSprite(stroke);
        if (sprite == null) return;

        var image = new GameObject("Stroke_Image").AddComponent<Image>();
        image.rectTransform.SetParent(picture, false);
        image.rectTransform.anchorMin = Vector2.zero;
        image.rectTransform.anchorMax = Vector2.one;
        image.rectTransform.sizeDelta = new Vector2(grow, grow);
        image.sprite = sprite;
        image.type = Image.Type.Sliced;
        image.raycastTarget = false;

        var glowSprite = FindSprite(stroke + "_glow");
        if (glowSprite == null) return;

        var glow = new GameObject("Glow_Image").AddComponent<Image>();
        glow.rectTransform.SetParent(picture, false);
        glow.rectTransform.anchorMin = Vector2.zero;
        glow.rectTransform.anchorMax = Vector2.one;
        glow.rectTransform.sizeDelta = new Vector2(grow - 1f, grow - 1f);
        glow.sprite = glowSprite;
        glow.type = Image.Type.Sliced;
        glow.raycastTarget = false;
    }

    /// <summary>
    /// Scans every loaded sprite for an exact name match and returns the first one; errors give
    /// null.
    /// </summary>
    static Sprite FindSprite(string name)
    {
        try
        {
            foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
                if (sprite != null && sprite.name == name) return sprite;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Returns the first text with this name in a depth-first search that includes inactive
    /// children, or null.
    /// </summary>
    static TMP_Text FindText(Transform root, string name)
    {
        foreach (var text in root.GetComponentsInChildren<TMP_Text>(true))
            if (text.name == name) return text;
        return null;
    }

    /// <summary>
    /// Keeps identities that have stats, owner first and the rest by ascending OwnerClientId; for
    /// example, an owner with client id 2 and others with 0 and 5 give [2, 0, 5].
    /// </summary>
    static List<GameplayPlayerIdentity> PartyPlayers()
    {
        var players = new List<GameplayPlayerIdentity>();
        foreach (var id in Object.FindObjectsOfType<GameplayPlayerIdentity>())
            if (id != null && id.Stats is not null) players.Add(id);

        players.Sort((a, b) =>
        {
            if (a.IsOwner != b.IsOwner) return a.IsOwner ? -1 : 1;
            return a.OwnerClientId.CompareTo(b.OwnerClientId);
        });
        return players;
    }

    /// <summary>
    /// With Party wanted and at least two players, keeps one page: a header row with each player's
    /// name (and portrait, with Show Portraits on), then a row for each stat row of your stats
    /// panel, a column a player holding that player's text for the stat, coloured as its soft cap
    /// says. The rows are rebuilt when the number of players changes, and refreshed otherwise.
    /// Not wanted, or alone, the page goes.
    /// </summary>
    static void UpdatePartyPage(bool wanted)
    {
        var players = wanted ? PartyPlayers() : [];
        var statRows = new List<PlayerStatEntry>();
        for (int i = 0; i < _playerPanel.transform.childCount; i++)
        {
            var child = _playerPanel.transform.GetChild(i);
            var entry = child.GetComponent<PlayerStatEntry>();
            if (entry != null && child.gameObject.activeSelf) statRows.Add(entry);
        }

        bool rebuild = players.Count != _partyColumns || PartyRows.Count != statRows.Count + 1
            || PartyRows.Exists(r => r == null);
        if (rebuild)
        {
            foreach (var row in PartyRows)
                if (row != null) Object.Destroy(row.gameObject);
            PartyRows.Clear();
            _partyColumns = -1;
        }
        if (players.Count < 2 || statRows.Count == 0)
        {
            EnsurePageCount(PartyPages, 0, StatPanelType.PlayerStats, "BSM_Party", null);
            return;
        }

        EnsurePageCount(PartyPages, 1, StatPanelType.PlayerStats, "BSM_Party", null);
        var page = PartyPages[0].transform;
        if (rebuild)
        {
            PartyRows.Add(MakePartyRow(page, statRows[0].transform, players.Count, 0));
            for (int i = 0; i < statRows.Count; i++)
                PartyRows.Add(MakePartyRow(page, statRows[i].transform, players.Count, i + 1));
            _partyColumns = players.Count;
        }

        var texts = players.ConvertAll(p => p.Stats.GetPlayerStats());
        for (int p = 0; p < players.Count; p++)
        {
            var name = FindText(PartyRows[0], $"BSM_Col_{p}");
            if (name != null) name.text = Name(players[p]);
            var portrait = PartyRows[0].Find($"BSM_Portrait_{p}")?.GetComponent<Image>();
            if (portrait == null) continue;
            portrait.sprite = players[p].WizardPortrait;
            portrait.enabled = BetterStatsMenuMod.Portraits.Value && portrait.sprite != null;
        }
        for (int i = 0; i < statRows.Count; i++)
        {
            var row = PartyRows[i + 1];
            var stat = statRows[i].GetStat();
            var label = FindText(row, "Stat_Text");
            var source = FindText(statRows[i].transform, "Stat_Text");
            if (label != null && source != null) label.text = source.text;
            for (int p = 0; p < players.Count; p++)
            {
                var cell = FindText(row, $"BSM_Col_{p}");
                if (cell == null) continue;
                cell.text = texts[p] != null && texts[p].TryGetValue(stat, out var text) ? text : "-";
                cell.color = SoftCapsFeature.ColorFor(stat, cell.text, _partyValueColor);
            }
        }
    }

    /// <summary>
    /// Index 0 builds the header and higher indexes build stat rows, all pinned to the page's
    /// top-left. Row 3 sits at -(170 + 2 × 72) = -314. The label gets a fixed width with ellipsis.
    /// The template's value text is cloned into one column per player and then hidden; header cells
    /// sit at the bottom for names, with a disabled portrait above each.
    /// </summary>
    static RectTransform MakePartyRow(Transform page, Transform template, int players, int index)
    {
        var go = Object.Instantiate(template.gameObject, page, false);
        go.name = index == 0 ? "BSM_PartyHeader" : $"BSM_PartyRow_{index}";
        foreach (var e in go.GetComponents<PlayerStatEntry>()) Object.DestroyImmediate(e);
        foreach (var e in go.GetComponentsInChildren<LocalizeStringEvent>(true)) Object.DestroyImmediate(e);

        var row = go.GetComponent<RectTransform>();
        row.anchorMin = row.anchorMax = new Vector2(0f, 1f);
        row.pivot = new Vector2(0f, 1f);
        row.anchoredPosition = new Vector2(0f, index == 0 ? 0f : -(HeaderHeight + (index - 1) * RowStep));
        if (index == 0) row.sizeDelta = new Vector2(row.sizeDelta.x, HeaderHeight);

        var label = FindText(go.transform, "Stat_Text");
        if (label != null)
        {
            label.rectTransform.anchorMax = label.rectTransform.anchorMin;
            label.rectTransform.sizeDelta = new Vector2(LabelWidth, label.rectTransform.sizeDelta.y);
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            if (index == 0) label.text = "";
        }
        if (index == 0) go.transform.Find("Image")?.gameObject.SetActive(false);

        // The column is 610 split between players, capped at MaxColumn: 4 players give 152.5 and 2
        // give 200.
        float column = Mathf.Min(MaxColumn, 610f / players);
        var value = FindText(go.transform, "Value_Text");
        if (value != null)
        {
            var original = FindText(template, "Value_Text");
            if (index > 0 && original != null) _partyValueColor = SoftCapsFeature.NormalColor(original);

            for (int i = 0; i < players; i++)
            {
                var cell = Object.Instantiate(value.gameObject, go.transform, false).GetComponent<TMP_Text>();
                cell.name = $"BSM_Col_{i}";
                var rt = cell.rectTransform;
                rt.sizeDelta = new Vector2(column - 8f, rt.sizeDelta.y);
                // Columns count back from the right edge, so the last player takes the original
                // value position and player i sits (players - 1 - i) columns to its left.
                rt.anchoredPosition = new Vector2(-(players - 1 - i) * column, rt.anchoredPosition.y);
                cell.overflowMode = TextOverflowModes.Ellipsis;
                cell.textWrappingMode = TextWrappingModes.NoWrap;
                cell.enableAutoSizing = true;
                cell.fontSizeMax = value.fontSize;
                cell.fontSizeMin = value.fontSize * 0.6f;
                cell.alignment = TextAlignmentOptions.Center;
                if (index != 0) continue;

                cell.fontStyle &= ~FontStyles.UpperCase;
                cell.textWrappingMode = TextWrappingModes.Normal;
                cell.alignment = TextAlignmentOptions.Bottom;
                cell.fontSizeMax = value.fontSize * 0.8f;
                cell.fontSizeMin = value.fontSize * 0.45f;
                rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
                rt.pivot = new Vector2(1f, 0f);
                rt.sizeDelta = new Vector2(column - 8f, NameHeight);
                rt.anchoredPosition = new Vector2(-(players - 1 - i) * column, 0f);

                var portrait = new GameObject($"BSM_Portrait_{i}").AddComponent<RectTransform>();
                portrait.SetParent(go.transform, false);
                portrait.anchorMin = portrait.anchorMax = new Vector2(1f, 1f);
                portrait.pivot = new Vector2(0.5f, 1f);
                portrait.sizeDelta = new Vector2(PortraitSize, PortraitSize);
                // Centers the portrait over its cell: the cell is right-pivoted and column - 8
                // wide, so the portrait moves a further half of that to the left.
                portrait.anchoredPosition = new Vector2(-(players - 1 - i) * column - (column - 8f) / 2f, -4f);
                var image = portrait.gameObject.AddComponent<Image>();
                image.preserveAspect = true;
                image.raycastTarget = false;
                image.enabled = false;
            }
            value.gameObject.SetActive(false);
        }
        go.SetActive(true);
        return row;
    }

    /// <summary>
    /// Everything built for one player slot. Built is true only while both panels are alive, and
    /// the page and row lists persist across refreshes for reuse.
    /// </summary>
    sealed class PlayerSet
    {
        public int Slot;
        public GameplayPlayerIdentity Id;
        public StatPanel_Player Stats;
        public StatPanel_Spells Spells;
        public RectTransform TotalDps;

        public bool Built => Stats != null && !Stats.WasCollected && Spells != null && !Spells.WasCollected;

        public readonly List<StatPanel> SpellPages = [];
        public readonly List<StatPanel> RelicPages = [];
        public readonly List<RectTransform> RelicRows = [];
    }

    /// <summary>
    /// One stat row from the catalog. Name prefers the live localized text of TitleText and falls
    /// back to Tr.T of Title. Format writes the value into the game's own stat entry and reads its
    /// text back, so numbers match the game's formatting, which also changes what that entry shows.
    /// It falls back to FormatValue when the entry is gone or throws.
    /// </summary>
    sealed class CatalogRow
    {
        public StatType Type;
        public Sprite Icon;
        public string Title;
        public LocalizeStringEvent TitleText;
        public BaseSpellStatEntry Entry;

        public string Name()
        {
            try
            {
                var reference = TitleText != null && !TitleText.WasCollected ? TitleText.StringReference : null;
                var text = reference?.GetLocalizedString();
                if (!string.IsNullOrEmpty(text)) return text;
            }
            catch { }
            return Tr.T(Title);
        }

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
