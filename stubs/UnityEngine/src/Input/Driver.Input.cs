// Stand-in engine driver, input half (the engine is not available here): feeds keys, mouse and text to Input,
// the Input System devices and actions, and IMGUI events, and reads back what IMGUI and UGUI/TMP show.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace StandIn
{
    public static partial class Driver
    {
        private static readonly List<Action> _next = new List<Action>(), _later = new List<Action>();
        private static readonly List<Event> _events = new List<Event>();
        private static List<string> _drawn = new List<string>();

        /// <summary>The key (or mouse button KeyCode.Mouse0..6) goes down in the next frame and up in the one after.</summary>
        public static void Press(KeyCode key) { _next.Add(() => { Down(key); _later.Add(() => Up(key)); }); }
        public static void Hold(KeyCode key) { _next.Add(() => Down(key)); }
        public static void Release(KeyCode key) { _next.Add(() => Up(key)); }
        /// <summary>Characters typed in the next frame: Input.inputString and IMGUI character events, no key state.</summary>
        public static void Type(string text) { _next.Add(() => { foreach (char c in text) Typed(c); }); }
        /// <summary>A click at GUI coordinates (top-left origin): down in the next frame, up in the one after.</summary>
        public static void Click(float x, float y, int button = 0) { MoveMouse(x, y); Press(KeyCode.Mouse0 + button); }
        public static void MoveMouse(float x, float y)
        {
            _next.Add(() =>
            {
                Vector2 to = new Vector2(x, y), delta = to - Input.Pointer;
                Input.Pointer = to;
                for (int b = 0; b < 7; b++)
                    if (Input.GetMouseButton(b)) { Queue(EventType.MouseDrag, KeyCode.None, '\0', b, delta); break; }
            });
        }
        /// <summary>The wheel in the next frame: +dy is away from the user (Mouse.current.scroll y is +dy;
        /// the IMGUI ScrollWheel event's delta.y is -dy, as in Unity).</summary>
        public static void Scroll(float dy)
        {
            _next.Add(() => { Input.Scrolled += new Vector2(0f, dy); Queue(EventType.ScrollWheel, KeyCode.None, '\0', 0, new Vector2(0f, -dy)); });
        }

        /// <summary>What IMGUI drew in the last frame, one line per label/box/texture in draw order
        /// (screen rect, text with rich-text tags removed where the style is rich, colour), then the shown UGUI/TMP texts.</summary>
        public static string ScreenText()
        {
            var sb = new StringBuilder();
            foreach (string line in _drawn) sb.Append(line).Append('\n');
            foreach (var t in UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Text>())
                if (t.isActiveAndEnabled && !string.IsNullOrEmpty(t.text))
                    sb.Append("text  ").Append(t.name).Append(" \"").Append(GUI.Plain(t.text, t.richText)).Append("\"\n");
            return sb.ToString();
        }

        static partial void InputBeforeFrame()
        {
            Input.Downs.Clear(); Input.Ups.Clear(); Input.Typed = ""; Input.Scrolled = Vector2.zero; _events.Clear();
            var now = new List<Action>(_later); now.AddRange(_next);
            _later.Clear(); _next.Clear();
            foreach (var a in now) a();
            InputAction.Update();
        }

        static partial void InputAfterFrame() { Event.current = null; }

        static partial void GuiPhase()
        {
            Canvas.WillRender();
            foreach (var e in _events) Pass(e, null);
            Pass(Made(EventType.Layout, KeyCode.None, '\0', 0, Vector2.zero), null);
            var drawn = new List<string>();
            Pass(Made(EventType.Repaint, KeyCode.None, '\0', 0, Vector2.zero), drawn);
            _drawn = drawn;
            Event.current = null;
        }

        private static void Pass(Event e, List<string> record)
        {
            Event.current = e;
            GUI.Begin(record);
            try { SendToAll("OnGUI"); } finally { GUI.Begin(null); }
        }

        private static void Down(KeyCode k)
        {
            if (!Input.Held.Add(k)) return;
            Input.Downs.Add(k);
            if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6) { Queue(EventType.MouseDown, KeyCode.None, '\0', k - KeyCode.Mouse0, Vector2.zero); return; }
            Queue(EventType.KeyDown, k, '\0', 0, Vector2.zero);
            char c = CharOf(k);
            if (c != '\0') Typed(c);
        }

        private static void Up(KeyCode k)
        {
            if (!Input.Held.Remove(k)) return;
            Input.Ups.Add(k);
            bool mouse = k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6;
            Queue(mouse ? EventType.MouseUp : EventType.KeyUp, mouse ? KeyCode.None : k, '\0', mouse ? k - KeyCode.Mouse0 : 0, Vector2.zero);
        }

        // as IMGUI does: the key's own KeyDown carries no character, a second KeyDown with KeyCode.None carries it
        private static void Typed(char c)
        {
            Input.Typed += c;
            if (c >= ' ' || c == '\n' || c == '\t') Queue(EventType.KeyDown, KeyCode.None, c, 0, Vector2.zero);
        }

        private static char CharOf(KeyCode k)
        {
            int v = (int)k;
            if (v == 8 || v == 9) return (char)v;
            if (v == 13) return '\n';
            if (v >= 32 && v <= 126)
                return Input.Held.Contains(KeyCode.LeftShift) || Input.Held.Contains(KeyCode.RightShift) ? char.ToUpperInvariant((char)v) : (char)v;
            if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) return (char)('0' + (k - KeyCode.Keypad0));
            if (k >= KeyCode.KeypadPeriod && k <= KeyCode.KeypadEquals) return "./*-+\n="[k - KeyCode.KeypadPeriod];
            return '\0';
        }

        private static void Queue(EventType type, KeyCode key, char c, int button, Vector2 delta) { _events.Add(Made(type, key, c, button, delta)); }

        private static Event Made(EventType type, KeyCode key, char c, int button, Vector2 delta)
        {
            var h = Input.Held;
            return new Event
            {
                type = type, keyCode = key, character = c, button = button, delta = delta, mousePosition = Input.Pointer,
                shift = h.Contains(KeyCode.LeftShift) || h.Contains(KeyCode.RightShift),
            };
        }
    }
}
