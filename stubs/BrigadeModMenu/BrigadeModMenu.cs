/*
 * Stand-in for the BrigadeModMenu settings-menu mod: pages that keep their rows (headers, setting
 * entries bound to their config entry, lists of buttons, notes, order lists, text fields,
 * buttons, choices) so a host can print them and act on them, hidden categories, keybinds that
 * read the input system (and read as up while suspended), and its translator, Lang, which a host
 * may give a translation table. Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine.InputSystem;

namespace BrigadeModMenu
{
    public static class Menu
    {
        private static readonly List<Page> All = new List<Page>();
        public static readonly HashSet<string> HiddenCategories = new HashSet<string>();
        public static IReadOnlyList<Page> Pages => All;

        /// <summary>The page with this id; a second call gives the same page.</summary>
        public static Page AddPage(string id, string name)
        {
            var page = All.FirstOrDefault(p => p.Id == id);
            if (page == null) All.Add(page = new Page(id, name));
            return page;
        }

        public static void HideCategory(string identifier) => HiddenCategories.Add(identifier);

        /// <summary>Rows read their values whenever they are printed, so there is nothing to redraw.</summary>
        public static void Refresh() { }
    }

    public enum RowKind { Header, Entry, List, Note, OrderList, TextField, Button, Choice }

    public sealed class ListEntry
    {
        public readonly string Label;
        public readonly Func<string> Value;
        public readonly MenuButton[] Buttons;
        public ListEntry(string label, Func<string> value, MenuButton[] buttons) { Label = label; Value = value; Buttons = buttons ?? Array.Empty<MenuButton>(); }
    }

    public sealed class MenuButton
    {
        public readonly Func<string> Label;
        public readonly Action OnClick;
        public MenuButton(Func<string> label, Action onClick) { Label = label; OnClick = onClick; }
    }

    public sealed class OrderEntry
    {
        public readonly string Label;
        public readonly bool On;
        public OrderEntry(string label, bool on) { Label = label; On = on; }
    }

    /// <summary>One row of a page, as the player sees it and can use it.</summary>
    public sealed class Row
    {
        public RowKind Kind { get; internal set; }
        internal Func<string> Label;
        internal ConfigEntryBase Setting;
        internal Func<List<ListEntry>> Items;
        internal Func<IList<OrderEntry>> Order;
        internal Action<int, int> OnMove;
        internal Action<int, bool> OnTick;
        internal Func<string> Current;
        internal Action<string> OnText;
        internal Action<int> OnPick;
        internal Action OnClick;
        internal bool Danger;
        internal int MaxLength;

        public string Title => Label?.Invoke() ?? "";
        public ConfigEntryBase Entry => Setting;

        /// <summary>The row's text: its label with its value, buttons or items.</summary>
        public string Text() => Kind switch
        {
            RowKind.Header => "== " + Title + " ==",
            RowKind.Entry => Title + ": " + Setting.GetSerializedValue(),
            RowKind.List => string.Join("\n", Items().Select(e => e.Label + (e.Value != null ? ": " + e.Value() : "")
                + string.Concat(e.Buttons.Select(b => " [" + b.Label() + "]")))),
            RowKind.Note => "(" + Title + ")",
            RowKind.OrderList => string.Join("\n", Order().Select((e, i) => $"{i + 1}. [{(e.On ? "x" : " ")}] {e.Label}")),
            RowKind.TextField => Title + ": [" + Current() + "]",
            RowKind.Choice => Title + ": " + Current(),
            _ => "[" + Title + "]" + (Danger ? " (!)" : ""),
        };

        /// <summary>A button row, or a list row's button (by item and button index).</summary>
        public void Click(int item = 0, int button = 0)
        {
            if (Kind == RowKind.Button) OnClick();
            else if (Kind == RowKind.List) Items()[item].Buttons[button].OnClick?.Invoke();
            else throw new InvalidOperationException(Kind + " rows have no button");
        }

        public void Set(object value) => Setting.BoxedValue = value;
        public void Type(string text) => OnText(text != null && text.Length > MaxLength ? text.Substring(0, MaxLength) : text);
        public void Drag(int from, int to) => OnMove(from, to);
        public void Tick(int index, bool on) => OnTick(index, on);
        public void Pick(int index) => OnPick(index);
    }

    public sealed class Page
    {
        public string Id { get; }
        public string Name { get; }
        public readonly List<Row> Rows = new List<Row>();

        internal Page(string id, string name) { Id = id; Name = name; }

        private Page Add(Row row) { Rows.Add(row); return this; }

        public Page Clear() { Rows.Clear(); return this; }
        public Page Header(Func<string> label) => Add(new Row { Kind = RowKind.Header, Label = label });
        public Page Note(Func<string> text) => Add(new Row { Kind = RowKind.Note, Label = text });
        public Page Entry(ConfigEntryBase entry, Func<string> label)
            => Add(new Row { Kind = RowKind.Entry, Setting = entry, Label = label ?? (() => entry.Definition.Key) });
        public Page List(Func<List<ListEntry>> items) => Add(new Row { Kind = RowKind.List, Items = items });
        public Page OrderList(Func<IList<OrderEntry>> items, Action<int, int> move, Action<int, bool> tick)
            => Add(new Row { Kind = RowKind.OrderList, Order = items, OnMove = move, OnTick = tick });
        public Page TextField(string label, Func<string> get, Action<string> set, int maxLength)
            => Add(new Row { Kind = RowKind.TextField, Label = () => label, Current = get, OnText = set, MaxLength = maxLength });
        public Page Button(Func<string> label, Action onClick, bool danger = false)
            => Add(new Row { Kind = RowKind.Button, Label = label, OnClick = onClick, Danger = danger });
        public Page Button(string label, Action onClick) => Button(() => label, onClick);
        /// <summary>A row picking one of <paramref name="options"/>; the player's pick goes to set as its index.</summary>
        public Page Choice(string label, List<string> options, Func<int> get, Action<int> set, int defaultIndex)
            => Add(new Row { Kind = RowKind.Choice, Label = () => label, Current = () => options[get()], OnPick = set });
    }

    /// <summary>A mod's hotkey: a keyboard path and a gamepad path, either may be empty.</summary>
    public sealed class Keybind
    {
        public string ModId { get; }
        public string Id { get; }
        public Func<string> Label { get; }
        public string Keyboard { get; set; }
        public string Gamepad { get; set; }

        internal Keybind(string modId, string id, Func<string> label, string keyboard, string gamepad)
        { ModId = modId; Id = id; Label = label; Keyboard = keyboard ?? ""; Gamepad = gamepad ?? ""; }

        private IEnumerable<InputControl> Controls()
            => new[] { Keyboard, Gamepad }.Where(p => !string.IsNullOrEmpty(p)).Select(InputSystem.FindControl).Where(c => c != null);

        public bool IsPressed => !Keybinds.Suspended && Controls().Any(c => c.IsPressed());
        public bool WasPressed => !Keybinds.Suspended && Controls().Any(c => c.wasPressedThisFrame);

        /// <summary>"Tab / Y", one of them, or "" when unbound.</summary>
        public string Describe()
            => string.Join(" / ", new[] { Keyboard, Gamepad }.Select(Keybinds.DisplayName).Where(n => n.Length > 0));
    }

    public static class Keybinds
    {
        private static readonly List<Keybind> All = new List<Keybind>();
        public static IReadOnlyList<Keybind> Registered => All;

        /// <summary>While true (a text field or the rebinding screen has the keys), no keybind reads as pressed.</summary>
        public static bool Suspended { get; set; }

        /// <summary>Opens an installed controls editor at a mod id or "game:Map"; null when none is installed.</summary>
        public static Action<string> OpenEditor { get; set; }
        public static bool CanEdit => OpenEditor != null;

        public static Keybind Register(string modId, string modName, string id, Func<string> label, string keyboard, string gamepad)
        {
            Remove(modId, id);
            var bind = new Keybind(modId, id, label, keyboard, gamepad);
            All.Add(bind);
            return bind;
        }

        public static void Remove(string modId, string id) => All.RemoveAll(k => k.ModId == modId && k.Id == id);
        public static Keybind Find(string modId, string id) => All.FirstOrDefault(k => k.ModId == modId && k.Id == id);

        public static string DisplayName(string path)
            => string.IsNullOrEmpty(path) ? "" : InputControlPath.ToHumanReadableString(path);
    }

    /// <summary>The menu mod's translator: the host's table when it gives one, else the English text.</summary>
    public static class Lang
    {
        public static Dictionary<string, string> Table { get; set; } = new Dictionary<string, string>();
        public static int Version => 1;
        public static string T(string english)
            => english != null && Table.TryGetValue(english, out var text) ? text : english;
    }
}
