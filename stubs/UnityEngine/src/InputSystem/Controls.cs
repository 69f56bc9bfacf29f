// Stand-in for the Unity Input System's devices and controls (Keyboard, Mouse, KeyControl, ButtonControl, ...)
// (the package is not available here). Their state is read from the legacy Input state the driver feeds.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] _items;
        public ReadOnlyArray(TValue[] array) { _items = array; }
        public int Count => _items?.Length ?? 0;
        public TValue this[int index] => _items[index];
        public IEnumerator<TValue> GetEnumerator() { return ((IEnumerable<TValue>)(_items ?? new TValue[0])).GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>The callback list behind an action's started/performed/canceled events.</summary>
    internal sealed class CallbackArray<TDelegate> where TDelegate : Delegate
    {
        private readonly List<TDelegate> _list = new List<TDelegate>();
        public int length => _list.Count;
        public TDelegate this[int index] => _list[index];
        public void Add(TDelegate d) { if (d != null) _list.Add(d); }
        public void Remove(TDelegate d) { _list.Remove(d); }
        public void Clear() { _list.Clear(); }
        public TDelegate[] ToArray() { return _list.ToArray(); }
    }
}

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        internal readonly List<InputControl> Children = new List<InputControl>();
        private readonly InputControl _parent;
        internal InputControl(string name, InputControl parent)
        {
            this.name = name; _parent = parent;
            parent?.Children.Add(this);
        }
        public string name { get; }
        public InputDevice device => _parent != null ? _parent.device : this as InputDevice;
        public string path => (_parent != null ? _parent.path : "") + "/" + name;
        /// <summary>Whether the control is away from its resting value (a pressed button, a turned wheel).</summary>
        internal virtual bool Actuated => false;
        public override string ToString() { return path; }

        internal InputControl Find(string[] parts, int at)
        {
            if (at >= parts.Length) return this;
            foreach (var c in Children)
                if (string.Equals(c.name, parts[at], StringComparison.OrdinalIgnoreCase)) return c.Find(parts, at + 1);
            return null;
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal InputControl(string name, InputControl parent) : base(name, parent) { }
        public abstract TValue ReadValue();
    }

    public class InputDevice : InputControl
    {
        internal InputDevice(string name) : base(name, null) { }

        /// <summary>The control a binding path such as "&lt;Keyboard&gt;/space" or "&lt;Mouse&gt;/scroll/up" names, or null.</summary>
        internal static InputControl Resolve(string bindingPath)
        {
            if (string.IsNullOrEmpty(bindingPath)) return null;
            string[] parts = bindingPath.TrimStart('/').Split('/');
            string dev = parts[0].Trim('<', '>');
            InputDevice d = string.Equals(dev, "Keyboard", StringComparison.OrdinalIgnoreCase) ? Keyboard.current
                : string.Equals(dev, "Mouse", StringComparison.OrdinalIgnoreCase) || string.Equals(dev, "Pointer", StringComparison.OrdinalIgnoreCase) ? (InputDevice)Mouse.current : null;
            return parts.Length > 1 ? d?.Find(parts, 1) : null;
        }
    }

    public class Keyboard : InputDevice
    {
        private static Keyboard _current;
        private readonly KeyControl[] _keys;
        /// <summary>
        /// Created on first access and never null in this stub, unlike the Input System, where
        /// Keyboard.current is null while no keyboard is present.
        /// </summary>
        public static Keyboard current => _current ??= new Keyboard();

        private Keyboard() : base("Keyboard")
        {
            var list = new List<KeyControl>();
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None && !list.Exists(c => c.keyCode == k)) list.Add(new KeyControl(k, this));
            _keys = list.ToArray();
            var codes = new List<KeyCode>();
            foreach (var c in _keys) codes.AddRange(c.Codes);
            anyKey = new ButtonControl("anyKey", this, codes.ToArray());
        }

        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(_keys);
        public ButtonControl anyKey { get; }
        public KeyControl enterKey => Array.Find(_keys, c => c.keyCode == Key.Enter);
        public KeyControl numpadEnterKey => Array.Find(_keys, c => c.keyCode == Key.NumpadEnter);
    }

    public class Mouse : InputDevice
    {
        private static Mouse _current;
        /// <summary>
        /// Created on first access and never null in this stub, unlike the Input System, where
        /// Mouse.current is null while no mouse is present.
        /// </summary>
        public static Mouse current => _current ??= new Mouse();

        private Mouse() : base("Mouse")
        {
            scroll = new Vector2Control("scroll", this, () => Input.Scrolled);
            leftButton = new ButtonControl("leftButton", this, new[] { KeyCode.Mouse0 });
            // The right button is reachable only as a child control, by a path such as
            // "<Mouse>/rightButton", because this stub has no rightButton property, unlike the
            // Input System's Mouse.
            new ButtonControl("rightButton", this, new[] { KeyCode.Mouse1 });
            middleButton = new ButtonControl("middleButton", this, new[] { KeyCode.Mouse2 });
            backButton = new ButtonControl("backButton", this, new[] { KeyCode.Mouse3 });
            forwardButton = new ButtonControl("forwardButton", this, new[] { KeyCode.Mouse4 });
        }

        /// <summary>This frame's wheel; +y is away from the user (StandIn.Driver.Scroll).</summary>
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl backButton { get; }
        public ButtonControl forwardButton { get; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        private readonly Func<float> _read;
        internal AxisControl(string name, InputControl parent, Func<float> read) : base(name, parent) { _read = read; }
        public override float ReadValue() { return _read(); }
        internal override bool Actuated => ReadValue() != 0f;
    }

    public class ButtonControl : AxisControl
    {
        internal readonly KeyCode[] Codes;
        internal ButtonControl(string name, InputControl parent, KeyCode[] codes) : base(name, parent, null) { Codes = codes; }
        public override float ReadValue() { return isPressed ? 1f : 0f; }
        public bool isPressed => Any(c => Input.Held.Contains(c));
        public bool wasPressedThisFrame => isPressed && !Before;
        public bool wasReleasedThisFrame => Before && !isPressed;
        internal override bool Actuated => isPressed;
        // held in the previous frame: held now and not pressed this frame, or released this frame
        private bool Before => Any(c => Input.Held.Contains(c) && !Input.Downs.Contains(c) || Input.Ups.Contains(c));
        private bool Any(Predicate<KeyCode> f) { foreach (var c in Codes) if (f(c)) return true; return false; }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key, Keyboard keyboard) : base(NameOf(key), keyboard, CodesOf(key)) { keyCode = key; }
        public Key keyCode { get; }

        // the Input System's control names: the key's name starting lower case, digits as themselves
        private static string NameOf(Key k)
        {
            string s = k.ToString();
            return s.StartsWith("Digit", StringComparison.Ordinal) ? s.Substring(5) : char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        private static KeyCode[] CodesOf(Key k)
        {
            if (k >= Key.Digit1 && k <= Key.Digit9) return new[] { KeyCode.Alpha1 + (k - Key.Digit1) };
            if (k >= Key.Numpad0 && k <= Key.Numpad9) return new[] { KeyCode.Keypad0 + (k - Key.Numpad0) };
            string s = k switch
            {
                Key.Digit0 => "Alpha0", Key.Enter => "Return", Key.Backquote => "BackQuote", Key.LeftCtrl => "LeftControl",
                Key.RightCtrl => "RightControl", Key.LeftMeta => "LeftWindows", Key.RightMeta => "RightWindows", Key.ContextMenu => "Menu",
                Key.PrintScreen => "Print", Key.NumLock => "Numlock", Key.NumpadEnter => "KeypadEnter", Key.NumpadDivide => "KeypadDivide",
                Key.NumpadMultiply => "KeypadMultiply", Key.NumpadPlus => "KeypadPlus", Key.NumpadMinus => "KeypadMinus",
                Key.NumpadPeriod => "KeypadPeriod", Key.NumpadEquals => "KeypadEquals", _ => k.ToString(),
            };
            // A Key with no matching legacy KeyCode gets an empty code list, so its control never
            // reads as pressed in this stub, unlike the Input System, where key state comes from
            // the keyboard itself.
            return Enum.TryParse(s, out KeyCode c) ? new[] { c } : new KeyCode[0];
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        private readonly Func<Vector2> _read;
        internal Vector2Control(string name, InputControl parent, Func<Vector2> read) : base(name, parent)
        {
            _read = read;
            // The only children are up, down, left and right: this stub gives a Vector2Control no
            // x and y controls, unlike the Input System, whose Vector2Control exposes both.
            new AxisControl("up", this, () => Mathf.Max(0f, ReadValue().y));
            new AxisControl("down", this, () => Mathf.Max(0f, -ReadValue().y));
            new AxisControl("left", this, () => Mathf.Max(0f, -ReadValue().x));
            new AxisControl("right", this, () => Mathf.Max(0f, ReadValue().x));
        }
        public override Vector2 ReadValue() { return _read(); }
        internal override bool Actuated => ReadValue() != Vector2.zero;
    }
}
