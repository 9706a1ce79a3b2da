// Stand-in for Unity's Input System package (UnityEngine.InputSystem, .DualShock, .Utilities):
// devices and their controls, actions bound to controls with binding groups, an action asset,
// PlayerInput and layout inheritance. No hardware is read: a host performs an action by calling
// Perform, which counts for the current frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<T> : IReadOnlyList<T>
    {
        private readonly T[] items;
        public ReadOnlyArray(T[] items) { this.items = items ?? Array.Empty<T>(); }
        public T this[int index] => items[index];
        public int Count => items?.Length ?? 0;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(items ?? Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        public InputControl(InputDevice device, string name, string layout)
        {
            this.device = device ?? (InputDevice)this; this.name = name; this.layout = layout;
        }
        public InputDevice device { get; }
        public string name { get; }
        public string layout { get; }
    }

    public class InputDevice : InputControl
    {
        public InputDevice(string layout) : base(null, layout, layout) { }
        /// <summary>The control at a path such as "buttonSouth"; made on first use.</summary>
        public InputControl this[string path] => controls.TryGetValue(path, out var c) ? c : controls[path] = new InputControl(this, path, "Button");
        private readonly Dictionary<string, InputControl> controls = new Dictionary<string, InputControl>();
    }

    public class Gamepad : InputDevice { public Gamepad(string layout = "Gamepad") : base(layout) { } }

    public struct InputBinding
    {
        public string path { get; set; }
        public string groups { get; set; }
        public string effectivePath => path;
    }

    public class InputAction
    {
        private readonly List<(InputBinding binding, InputControl control)> bound = new List<(InputBinding, InputControl)>();
        private int performedFrame = -1;
        public InputAction(string name) { this.name = name; }
        public string name { get; }
        public bool enabled { get; private set; }
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        /// <summary>Binds a path such as "&lt;Keyboard&gt;/q", in the given groups, to the control it resolves to.</summary>
        public void AddBinding(string path, string groups, InputControl control) => bound.Add((new InputBinding { path = path, groups = groups }, control));
        public ReadOnlyArray<InputControl> controls => new ReadOnlyArray<InputControl>(bound.Select(b => b.control).Distinct().ToArray());
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(bound.Select(b => b.binding).ToArray());
        public int GetBindingIndexForControl(InputControl control) => bound.FindIndex(b => b.control == control);
        /// <summary>The last part of the binding's path, upper-cased when it is a single key.</summary>
        public string GetBindingDisplayString(int bindingIndex)
        {
            var path = bound[bindingIndex].binding.path;
            var part = path.Substring(path.LastIndexOf('/') + 1);
            // Unity asks the control layouts for a display name; this only reshapes the path's
            // last part, so "<Keyboard>/q" gives "Q" and "<Gamepad>/buttonSouth" gives
            // "ButtonSouth".
            return part.Length == 1 ? part.ToUpperInvariant() : char.ToUpperInvariant(part[0]) + part.Substring(1);
        }
        public void Perform() { if (enabled) performedFrame = Time.frameCount; }
        public bool WasPerformedThisFrame() => enabled && performedFrame == Time.frameCount;
    }

    public class InputActionAsset : ScriptableObject
    {
        private readonly Dictionary<string, InputAction> actions = new Dictionary<string, InputAction>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Adds an action under its map, found later as "Map/Action".</summary>
        public void AddAction(string map, InputAction action) => actions[map + "/" + action.name] = action;
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // Only the full "Map/Action" key matches here, ignoring case; the Input System's
            // FindAction also takes a bare action name or an id.
            if (actions.TryGetValue(actionNameOrId, out var action)) return action;
            if (throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}'");
            return null;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
        public string currentControlScheme { get; set; }
        public ReadOnlyArray<InputDevice> devices { get; set; }
    }

    public static class InputSystem
    {
        private static readonly Dictionary<string, string> bases = new Dictionary<string, string>
        {
            ["DualShockGamepad"] = "Gamepad",
            ["DualShock4GamepadHID"] = "DualShockGamepad",
            ["XInputController"] = "Gamepad",
            ["XInputControllerWindows"] = "XInputController",
        };
        public static bool IsFirstLayoutBasedOnSecond(string firstLayoutName, string secondLayoutName)
        {
            // Only the four layouts in the table have bases here; any other layout matches only
            // itself, where the Input System walks every registered layout's base chain.
            for (var layout = firstLayoutName; layout != null; layout = bases.TryGetValue(layout, out var b) ? b : null)
                if (string.Equals(layout, secondLayoutName, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}

namespace UnityEngine.InputSystem.DualShock
{
    public class DualShockGamepad : Gamepad { public DualShockGamepad() : base("DualShock4GamepadHID") { } }
}
