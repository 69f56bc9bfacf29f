// Stand-in for the Unity Input System's actions (InputAction, maps, assets, bindings, rebinding) and its Key enum
// (the package is not available here). Enabled actions fire their callbacks at the start of each frame, from the
// controls their effective bindings name.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }
    internal enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    /// <summary>The Input System's key names and numbers.</summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected,
    }

    public struct InputBinding
    {
        public InputBinding(string path) : this() { this.path = path; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => overridePath ?? path;
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
    }

    public sealed class InputAction : IDisposable
    {
        private static readonly List<InputAction> Live = new List<InputAction>();
        internal readonly List<InputBinding> Bindings = new List<InputBinding>();
        private bool[] _was = new bool[0];
        private CallbackArray<Action<CallbackContext>> m_OnStarted = new CallbackArray<Action<CallbackContext>>();
        private CallbackArray<Action<CallbackContext>> m_OnPerformed = new CallbackArray<Action<CallbackContext>>();
        private CallbackArray<Action<CallbackContext>> m_OnCanceled = new CallbackArray<Action<CallbackContext>>();

        /// <summary>
        /// type is not used, so every action acts alike: started and performed when a bound control
        /// becomes actuated, canceled when it returns to rest. In the Input System, a Value action
        /// also performs on each change of value and checks the initial state on enable, and a
        /// PassThrough action performs on every change.
        /// </summary>
        public InputAction(string name = null, InputActionType type = default, string binding = null)
        {
            this.name = name;
            if (!string.IsNullOrEmpty(binding)) Bindings.Add(new InputBinding(binding));
        }

        public string name { get; }
        public InputActionMap actionMap { get; internal set; }
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(Bindings.ToArray());
        private bool enabled;
        private InputActionPhase phase;

        public event Action<CallbackContext> started { add => m_OnStarted.Add(value); remove => m_OnStarted.Remove(value); }
        public event Action<CallbackContext> performed { add => m_OnPerformed.Add(value); remove => m_OnPerformed.Remove(value); }
        public event Action<CallbackContext> canceled { add => m_OnCanceled.Add(value); remove => m_OnCanceled.Remove(value); }

        public void Enable()
        {
            if (enabled) return;
            enabled = true; phase = InputActionPhase.Waiting;
            // a control already held when the action is enabled does not perform it
            _was = Bindings.ConvertAll(b => !b.isComposite && InputDevice.Resolve(b.effectivePath)?.Actuated == true).ToArray();
            Live.Add(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            enabled = false; phase = InputActionPhase.Disabled;
            Live.Remove(this);
        }

        public void Dispose() { Disable(); m_OnStarted.Clear(); m_OnPerformed.Clear(); m_OnCanceled.Clear(); }

        /// <summary>Start of a frame: each enabled action whose bound control went from rest to actuated is started and
        /// performed; one that came back to rest is canceled.</summary>
        internal static void Update()
        {
            foreach (var a in Live.ToArray())
            {
                if (!a.enabled) continue;
                if (a._was.Length != a.Bindings.Count) Array.Resize(ref a._was, a.Bindings.Count);
                for (int i = 0; i < a.Bindings.Count && a.enabled; i++)
                {
                    var b = a.Bindings[i];
                    // The composite entry itself is skipped, and each of its parts is checked as a
                    // separate control, so any one part becoming actuated triggers the action. The
                    // Input System instead combines the parts into one value, such as a 2D vector
                    // from four keys.
                    if (b.isComposite) continue;
                    var c = InputDevice.Resolve(b.effectivePath);
                    bool now = c != null && c.Actuated;
                    if (now == a._was[i]) continue;
                    a._was[i] = now;
                    if (now) { a.Raise(InputActionPhase.Started, a.m_OnStarted, c); a.Raise(InputActionPhase.Performed, a.m_OnPerformed, c); }
                    else a.Raise(InputActionPhase.Canceled, a.m_OnCanceled, c);
                }
                if (a.phase == InputActionPhase.Canceled) a.phase = InputActionPhase.Waiting;
            }
        }

        private void Raise(InputActionPhase p, CallbackArray<Action<CallbackContext>> list, InputControl c)
        {
            phase = p;
            var ctx = new CallbackContext(c, p);
            foreach (var d in list.ToArray())
            {
                try { d(ctx); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public struct CallbackContext
        {
            private readonly InputActionPhase _phase;
            internal CallbackContext(InputControl control, InputActionPhase phase) { this.control = control; _phase = phase; }
            public InputControl control { get; }
            public bool performed => _phase == InputActionPhase.Performed;
        }
    }

    public sealed class InputActionMap : IEnumerable<InputAction>
    {
        internal readonly List<InputAction> Actions = new List<InputAction>();
        public InputActionMap(string name = null) { this.name = name; }
        public string name { get; }
        internal InputActionAsset asset { get; set; }
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // Matches the name only, ignoring case. The Input System also accepts the action's ID
            // here, which finds nothing in this stub.
            var a = Actions.Find(x => string.Equals(x.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (a == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in map '" + name + "'");
            return a;
        }
        /// <summary>"asset name:map name", or the map's name alone outside an asset, as the Input System writes it.</summary>
        public override string ToString() { return asset != null ? asset.name + ":" + name : name; }
        public IEnumerator<InputAction> GetEnumerator() { return Actions.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        internal readonly List<InputActionMap> Maps = new List<InputActionMap>();
        public void Enable() { foreach (var a in this) a.Enable(); }
        public void Disable() { foreach (var a in this) a.Disable(); }
        public IEnumerator<InputAction> GetEnumerator() { foreach (var m in Maps) foreach (var a in m.Actions) yield return a; }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public static class InputActionSetupExtensions
    {
        public static void AddActionMap(this InputActionAsset asset, InputActionMap map) { map.asset = asset; asset.Maps.Add(map); }
        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = default, string binding = null)
        {
            var a = new InputAction(name, type, binding) { actionMap = map };
            map.Actions.Add(a);
            return a;
        }
    }

    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            var b = action.Bindings[bindingIndex]; b.overridePath = path; action.Bindings[bindingIndex] = b;
        }
        public static void RemoveBindingOverride(this InputAction action, int bindingIndex) { action.ApplyBindingOverride(bindingIndex, null); }
    }
}
