/*
 * Shows the local player's remaining slide time near the crosshair, read from two private
 * FirstPersonController fields. A Harmony postfix collects controllers into Players. Clock picks
 * the owned controller, reads its timer each frame and passes the values to Painter through static
 * fields, enabling Painter only while time remains. Painter draws the time in OnGUI as a bar or a
 * number, scaled to the screen height.
 */
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace GalroBex
{
    /// <summary>Seconds of slide left, as its own slowly-draining bar or as a number, beside the crosshair.</summary>
    internal static class SlideClock
    {
        /// <summary>
        /// Direct accessors to private fields: LeftOf is read as the time left, and FullOf as the
        /// full length the bar is measured against.
        /// </summary>
        private static readonly AccessTools.FieldRef<FirstPersonController, float> LeftOf =
            AccessTools.FieldRefAccess<FirstPersonController, float>("slideResetTimer");

        private static readonly AccessTools.FieldRef<FirstPersonController, float> FullOf =
            AccessTools.FieldRefAccess<FirstPersonController, float>("slideResetTime");

        private static readonly List<FirstPersonController> Players = new List<FirstPersonController>();

        internal static void Install()
        {
            GalroBexPlugin.SlideTimer.SettingChanged += (s, e) => Apply();
            GalroBexPlugin.MinimalHudColor.Changed += Apply;
            GalroBexPlugin.Harmony.Patch(GalroBexPlugin.Target(typeof(FirstPersonController), "Awake___UserLogic"),
                postfix: GalroBexPlugin.Patch(typeof(SlideClock), nameof(PlayerPostfix)));
            Host.Recreated += Apply;
            Apply();
        }

        private static void PlayerPostfix(FirstPersonController __instance)
        {
            // Destroyed controllers compare equal to null in Unity and are dropped first, so the
            // list doesn't keep dead entries.
            Players.RemoveAll(p => p == null);
            if (__instance != null) { Players.Add(__instance); }
        }

        /// <summary>
        /// Runs at install and whenever the style, the HUD colour or Host changes. Clock decides
        /// each frame whether Painter shows, so Painter starts disabled. useGUILayout false skips
        /// Unity's layout pass, which Painter doesn't need because it draws with fixed Rects only.
        /// </summary>
        private static void Apply()
        {
            Clock clock = Host.Add<Clock>();
            Painter painter = Host.Add<Painter>();
            painter.useGUILayout = false;
            clock.enabled = GalroBexPlugin.SlideTimer.Value != GalroBexPlugin.SlideTimerStyle.Off;
            painter.enabled = false;
            clock.Restyle();
        }

        internal sealed class Clock : MonoBehaviour
        {
            private FirstPersonController _me;
            private float _look;
            private float _left;
            private float _full = 1.5f;
            private Color _fill = Color.green;

            internal void Restyle()
            {
                _fill = GalroBexPlugin.MinimalHudColor.IsDefault ? Color.green : GalroBexPlugin.MinimalHudColor.Color;
            }

            private void OnDisable()
            {
                _left = 0;
                Show(false);
            }

            private void Show(bool on)
            {
                Painter painter = Host.Add<Painter>();
                if (painter.enabled != on) { painter.enabled = on; }
            }

            private void Update()
            {
                if (_me == null || !_me.IsOwner)
                {
                    _me = null;
                    _left = 0;
                    Show(false);
                    // While no owned controller is found, the search runs at most twice a second.
                    if (Time.unscaledTime < _look) { return; }
                    _look = Time.unscaledTime + 0.5f;
                    foreach (FirstPersonController p in Players)
                    {
                        if (p != null && p.IsOwner) { _me = p; break; }
                    }
                    if (_me == null) { return; }
                }

                _left = _me.isActiveAndEnabled ? LeftOf(_me) : 0;
                // Floored at 0.01, so the bar's left / full never divides by zero.
                _full = Mathf.Max(0.01f, FullOf(_me));
                // Painter shows only while time is left, so the display vanishes the moment the
                // timer reaches zero.
                Show(_left > 0);
                Painter.Left = _left;
                Painter.Full = _full;
                Painter.Fill = _fill;
            }
        }

        internal sealed class Painter : MonoBehaviour
        {
            private const float W = 200;
            private const float H = 20;
            /// <summary>
            /// Labels from 0.0s to 3.0s, made once with the invariant culture. OnGUI then allocates
            /// no strings and always shows a dot as the decimal separator.
            /// </summary>
            private static readonly string[] Tenths = Enumerable.Range(0, 31)
                .Select(i => (i / 10f).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s").ToArray();
            private static readonly Color Back = new Color(0, 0, 0, 0.6f);
            internal static float Left;
            internal static float Full = 1.5f;
            internal static Color Fill = Color.green;
            private GUIStyle _centred;

            private void OnGUI()
            {
                float left = Left, full = Full;
                // OnGUI also runs for layout and input events. Drawing happens only in Repaint.
                if (left <= 0 || Event.current.type != EventType.Repaint) { return; }

                // Sizes scale with screen height from a 1080-pixel base. At 2160, the box is 400
                // by 40 and the number sits 112 pixels below centre.
                float k = Screen.height / 1080f;
                float w = W * k, h = H * k;
                float x = (Screen.width - w) / 2;
                float y = Screen.height / 2f + 56 * k;

                // Rounds up to tenths, with 0.001 of slack for float error. 0.43 s shows 0.5s,
                // exactly 0.5 s still shows 0.5s, and anything past 3 s shows 3.0s.
                string text = Tenths[Mathf.Clamp(Mathf.CeilToInt(left * 10 - 0.001f), 0, Tenths.Length - 1)];

                if (_centred == null)
                {
                    _centred = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow };
                }
                // Text never shrinks below 13 points on screens under 1080 pixels high.
                _centred.fontSize = Mathf.RoundToInt(13 * Mathf.Max(1, k));

                Color was = GUI.color;
                if (GalroBexPlugin.SlideTimer.Value == GalroBexPlugin.SlideTimerStyle.Bar)
                {
                    float by = y + 112 * k;
                    GUI.color = Back;
                    GUI.Box(new Rect(x, by, w, h), GUIContent.none);
                    GUI.color = Fill;
                    // 0.75 s left of 1.5 s fills half the width.
                    float filled = w * Mathf.Clamp01(left / full);
                    if (filled >= 0.5f)
                    {
                        // The fill is a full-width box clipped by a group of the filled width, so
                        // its ends keep the box's look instead of being squeezed. Slivers under
                        // half a pixel aren't drawn.
                        GUI.BeginGroup(new Rect(x, by, filled, h));
                        GUI.Box(new Rect(0, 0, w, h), GUIContent.none);
                        GUI.EndGroup();
                    }
                    GUI.color = Color.white;
                    GUI.Label(new Rect(x, by - h, w, h), text);
                }
                else
                {
                    // The number stays white unless a HUD colour is set.
                    GUI.color = GalroBexPlugin.MinimalHudColor.IsDefault ? Color.white : Fill;
                    GUI.Label(new Rect(x, y, w, h), text, _centred);
                }
                GUI.color = was;
            }
        }
    }
}
