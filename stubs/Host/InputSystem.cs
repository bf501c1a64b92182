/*
 * Stand-in for Unity's Input System: keyboard and gamepad controls found by path
 * ("<Keyboard>/tab", "<Gamepad>/buttonNorth"), their pressed state and "pressed this frame",
 * display names, actions with bindings and controls, and the callbacks hung on an action. The
 * host presses and releases controls by path through InputState; the engine's frame updates the
 * state and raises the callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Controls are made on first lookup and cached by device and name. Each frame
    /// InputSystem.Update first turns every control's held flag into a one-frame press edge. Each
    /// enabled action then counts as held while any of its bound controls is, raising started and
    /// performed on the press edge and canceled on release.
    /// </summary>
    public class InputControl : Il2CppObjectBase
    {
        internal bool Down, WasDown, PressedThisFrame;
        public string path { get; }
        public string name { get; }
        public string displayName { get; }
        public string device { get; }

        internal InputControl(string device, string name, string displayName)
        { this.device = device; this.name = name; this.displayName = displayName; path = $"/{device}/{name}"; }

        public bool IsPressed() => Down;
        public bool wasPressedThisFrame => PressedThisFrame;
    }

    public static class InputSystem
    {
        private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
        {
            ["leftShift"] = "Left Shift", ["rightShift"] = "Right Shift", ["tab"] = "Tab", ["space"] = "Space",
            ["escape"] = "Esc", ["enter"] = "Enter", ["leftCtrl"] = "Left Ctrl",
            ["buttonNorth"] = "Y", ["buttonSouth"] = "A", ["buttonWest"] = "X", ["buttonEast"] = "B",
            ["leftShoulder"] = "LB", ["rightShoulder"] = "RB", ["leftTrigger"] = "LT", ["rightTrigger"] = "RT",
            ["start"] = "Start", ["select"] = "Back",
        };
        private static readonly Dictionary<string, InputControl> Controls = new(StringComparer.OrdinalIgnoreCase);
        internal static readonly List<InputAction> Actions = new();

        /// <summary>"&lt;Keyboard&gt;/tab" or "/Keyboard/tab" to ("Keyboard", "tab"); null for another device.</summary>
        internal static (string device, string name)? Split(string path)
        {
            var m = System.Text.RegularExpressions.Regex.Match(path ?? "", @"^(?:<(\w+)>|/(\w+))/(\w+)$");
            if (!m.Success) return null;
            var device = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            return device.Equals("Keyboard", StringComparison.OrdinalIgnoreCase) || device.Equals("Gamepad", StringComparison.OrdinalIgnoreCase)
                ? (char.ToUpperInvariant(device[0]) + device.Substring(1).ToLowerInvariant(), m.Groups[3].Value) : null;
        }

        /// <summary>The control at this path, or null when no device has it.</summary>
        public static InputControl FindControl(string path)
        {
            var split = Split(path);
            if (split == null) return null;
            var (device, name) = split.Value;
            var key = device + "/" + name;
            // Any word after <Keyboard>/ or <Gamepad>/ gets a control here, made on first lookup,
            // so such a path never gives null. Unity returns only controls that exist on an added
            // device, and it also accepts other devices and wildcards.
            if (!Controls.TryGetValue(key, out var control))
            {
                string display = Names.TryGetValue(name, out var n) ? n
                    : name.Length == 1 ? name.ToUpperInvariant() : char.ToUpperInvariant(name[0]) + name.Substring(1);
                Controls[key] = control = new InputControl(device, name, display);
            }
            return control;
        }

        /// <summary>Run by the engine each frame: controls, then actions and their callbacks.</summary>
        internal static void Update()
        {
            foreach (var c in Controls.Values)
            {
                c.PressedThisFrame = c.Down && !c.WasDown;
                c.WasDown = c.Down;
            }
            foreach (var action in Actions.ToArray()) action.UpdateState();
        }
    }

    public static class InputControlPath
    {
        public static bool Matches(string expected, InputControl control)
            => control != null && InputSystem.FindControl(expected) == control;

        public static string ToHumanReadableString(string path) => InputSystem.FindControl(path)?.displayName ?? "";
    }

    public struct InputBinding
    {
        public string path;
        public string overridePath;
        public bool isComposite, isPartOfComposite;
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    }

    public sealed class InputAction : Il2CppObjectBase
    {
        public struct CallbackContext
        {
            public InputAction action { get; internal set; }
        }

        private readonly List<InputBinding> _bindings = new();
        private bool _down, _pressedThisFrame, _releasedThisFrame;
        public string name { get; }
        public bool enabled { get; private set; }
        public event Action<CallbackContext> started, performed, canceled;

        public InputAction(string name, params string[] paths)
        {
            this.name = name;
            foreach (var p in paths) _bindings.Add(new InputBinding { path = p });
        }

        public IReadOnlyList<InputBinding> bindings => _bindings;
        public IReadOnlyList<InputControl> controls =>
            _bindings.Select(b => InputSystem.FindControl(b.effectivePath)).Where(c => c != null).Distinct().ToList();

        public void Enable() { if (!enabled) { enabled = true; InputSystem.Actions.Add(this); } }
        public bool WasPressedThisFrame() => enabled && _pressedThisFrame;

        internal void UpdateState()
        {
            bool down = controls.Any(c => c.IsPressed());
            _pressedThisFrame = down && !_down;
            _releasedThisFrame = !down && _down;
            _down = down;
            if (_pressedThisFrame) { Raise(started); Raise(performed); }
            if (_releasedThisFrame) Raise(canceled);
        }

        /// <summary>A failing callback is logged and the others still run, as the input system does.</summary>
        private void Raise(Action<CallbackContext> callbacks)
        {
            if (callbacks == null) return;
            foreach (Action<CallbackContext> callback in callbacks.GetInvocationList())
            {
                try { callback(new CallbackContext { action = this }); }
                catch (Exception e) { Debug.LogError(e); }
            }
        }
    }

    /// <summary>The game's actions, named "Map/Action".</summary>
    public sealed class InputActionAsset : ScriptableObject
    {
        private readonly Dictionary<string, InputAction> _actions = new(StringComparer.OrdinalIgnoreCase);

        public InputAction AddAction(string mapAndName, params string[] paths)
            => _actions[mapAndName] = new InputAction(mapAndName.Substring(mapAndName.IndexOf('/') + 1), paths);

        /// <summary>
        /// Only the full "Map/Action" key is looked up here, ignoring case. Unity's FindAction also
        /// accepts a bare action name or an action id.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
            => _actions.TryGetValue(actionNameOrId, out var a) ? a
                : throwIfNotFound ? throw new ArgumentException("No action " + actionNameOrId) : null;

        public void Enable() { foreach (var a in _actions.Values) a.Enable(); }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>Where the host changes a control's state; the next frame sees the change.</summary>
    public static class InputState
    {
        public static void Press(string path) => Set(path, true);
        public static void Release(string path) => Set(path, false);

        private static void Set(string path, bool down)
        {
            var control = InputSystem.FindControl(path) ?? throw new ArgumentException("No control at " + path);
            control.Down = down;
        }
    }
}
