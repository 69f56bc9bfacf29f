/*
 * Paces frames itself by adding two steps to Unity's PlayerLoop. One step, at the very start,
 * waits until the next frame is due. The other, at the end of PostLateUpdate, keeps the game's own
 * targetFrameRate at -1. Apply works out the interval, prepares a timer and adds or removes the
 * steps whenever a setting changes. Waiting uses a high-resolution waitable timer on Windows when
 * one can be made, otherwise 1 ms sleeps, and every wait ends with a short spin to the exact tick;
 * the main menu is left to the game.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;
using UnityEngine.SceneManagement;

namespace Monolith {
    static partial class FrameCap {
        static readonly long _f = Stopwatch.Frequency;
        static IntPtr _timer = IntPtr.Zero;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr CreateWaitableTimerExW(IntPtr attributes, string name, uint flags, uint access);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetWaitableTimerEx(IntPtr timer, ref long due, int period, IntPtr routine, IntPtr arg, IntPtr reason, uint delay);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint WaitForSingleObject(IntPtr handle, uint ms);
        [DllImport("winmm.dll")]
        static extern uint timeBeginPeriod(uint ms);
        [DllImport("winmm.dll")]
        static extern uint timeEndPeriod(uint ms);

        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<int> Fps;

        /// <summary>
        /// _in records whether the steps are in the PlayerLoop. _next is the timestamp when the
        /// next frame is due, where 0 means start over. _margin is how close to that time sleeping
        /// stops and spinning begins.
        /// </summary>
        static bool _in, _menu, _ready, _hiRes, _period1;
        static long _next, _period, _margin, _peak;
        static readonly PlayerLoopSystem.UpdateFunction StartFn = Start, EndFn = End;
        // The marker types of the two PlayerLoop steps.
        struct StartStep { }
        struct EndStep { }

        internal static void Bind(ConfigFile c) {
            On = c.Bind("Frame Cap", "Enabled", false,
                "A frame cap of its own with evenly spaced frames, in place of the game's cap.");
            Fps = c.Bind("Frame Cap", "FPS", 250, "Frames per second for the frame cap (30 to 5000).");
            On.SettingChanged += (s, e) => Apply();
            Fps.SettingChanged += (s, e) => Apply();
            // Any scene switch resets _next, so the first frame after a load does not try to make
            // up the loading time.
            SceneManager.activeSceneChanged += (a, b) => { _menu = b.name == "MainMenu"; _next = 0; };
            _menu = SceneManager.GetActiveScene().name == "MainMenu";
            Apply();
        }

        static void Apply() {
            // At 10,000,000 Stopwatch ticks a second, 250 FPS gives a period of 40,000 ticks (4
            // ms). Values outside 30 to 5000 are clamped first, so 20 behaves as 30.
            _period = _f / Mathf.Clamp(Fps.Value, 30, 5000);
            _next = 0;
            if (On.Value) Ready();
            else if (_period1) { try { timeEndPeriod(1); } catch { } _period1 = false; }
            if (On.Value != _in) Loop(On.Value);
            // turning off puts the game's rate back right away
            if (!On.Value && Settings.Instance != null)
                Application.targetFrameRate = _menu ? 90 : (Settings.Instance.targetFpsToggle ? Settings.Instance.targetFps : -1);
        }

        // done when the cap first turns on: a high-resolution waitable timer where Windows has
        // one, otherwise a 1 ms timer period
        static void Ready() {
            // On a later turn-on the timer is kept. The 1 ms period, which turning off ended, is
            // requested again only when there is no high-resolution timer.
            if (_ready) { if (!_hiRes && !_period1) Period1(); return; }
            _ready = true;
            _margin = _f * 15 / 10000; // 1.5 ms
            if (Application.platform == RuntimePlatform.WindowsPlayer) {
                try {
                    _timer = CreateWaitableTimerExW(IntPtr.Zero, null, 2, 0x1F0003);
                    if (_timer != IntPtr.Zero) {
                        _hiRes = true;
                        _peak = _f * 4 / 10000; // 0.4 ms to start with; learns from the waits below
                        Margin();
                    }
                } catch { _timer = IntPtr.Zero; }
                if (!_hiRes) Period1();
            }
        }

        static void Period1() {
            if (Application.platform != RuntimePlatform.WindowsPlayer) return;
            try { timeBeginPeriod(1); _period1 = true; } catch { }
        }

        // the room left for spinning: the latest a timer has woken, plus a little, between 0.1 and 2 ms
        static void Margin() {
            long m = _peak + _f * 5 / 100000; // peak + 0.05 ms
            // Example at 10,000,000 ticks a second: the starting peak of 4,000 ticks plus 500
            // gives a margin of 4,500 ticks (0.45 ms). A peak of 30,000 would be capped at 20,000
            // (2 ms).
            _margin = Math.Max(_f / 10000, Math.Min(_f * 2 / 1000, m));
        }

        static void Loop(bool add) {
            var loop = PlayerLoop.GetCurrentPlayerLoop();
            var subs = loop.subSystemList;
            if (subs == null || subs.Length == 0) return;
            for (int i = 0; i < subs.Length; i++) {
                var kids = new List<PlayerLoopSystem>(subs[i].subSystemList ?? new PlayerLoopSystem[0]);
                // Old steps are first removed from every subsystem, so repeated calls never leave
                // duplicates, and a call with false simply takes them out.
                kids.RemoveAll(s => s.type == typeof(StartStep) || s.type == typeof(EndStep));
                if (add && i == 0) kids.Insert(0, new PlayerLoopSystem { type = typeof(StartStep), updateDelegate = StartFn });
                if (add && subs[i].type == typeof(PostLateUpdate))
                    kids.Add(new PlayerLoopSystem { type = typeof(EndStep), updateDelegate = EndFn });
                subs[i].subSystemList = kids.ToArray();
            }
            loop.subSystemList = subs;
            PlayerLoop.SetPlayerLoop(loop);
            _in = add;
        }

        static void End() {
            if (On.Value && !_menu && Application.targetFrameRate != -1) Application.targetFrameRate = -1;
        }

        static void Start() {
            if (_menu || !On.Value) return;
            if (Application.targetFrameRate != -1) Application.targetFrameRate = -1;
            // with VSync on, a cap of ours has nothing to add
            if (QualitySettings.vSyncCount > 0) { _next = 0; return; }
            long now = Stopwatch.GetTimestamp();
            // one interval at a time, each measured from when the last was due, so a late
            // wake is made good; more than one interval behind starts over instead
            if (_next == 0 || now - _next > _period) { _next = now + _period; return; }
            long right = _next;
            _next += _period;
            if (now < right) Wait(right);
        }

        static void Wait(long target) {
            if (_hiRes) {
                // slow to come down
                _peak -= _peak >> 11;
                Margin();
            }
            for (;;) {
                long now = Stopwatch.GetTimestamp();
                long rem = target - now;
                if (rem <= _margin) break;
                if (_hiRes) {
                    long v = target - _margin;
                    // The ticks left before the timer target are turned into 100 ns units and
                    // negated, which Windows reads as a time relative to now. A value that is not
                    // negative means there is nothing left to wait for.
                    long due = -((v - now) * 10000000 / _f);
                    if (due >= 0) break;
                    if (!SetWaitableTimerEx(_timer, ref due, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0)) {
                        // A failure to set the timer switches waiting to 1 ms sleeps with the 1.5
                        // ms margin for good, and the loop retries at once.
                        _hiRes = false;
                        Period1();
                        _margin = _f * 15 / 10000;
                        continue;
                    }
                    WaitForSingleObject(_timer, 0xFFFFFFFF);
                    // lost is how late the timer woke past the moment it was set for; a new worst
                    // value raises both the peak and the margin.
                    long lost = Stopwatch.GetTimestamp() - v;
                    if (lost > _peak) { _peak = lost; Margin(); }
                } else {
                    System.Threading.Thread.Sleep(1);
                }
            }
            while (Stopwatch.GetTimestamp() < target) System.Threading.Thread.SpinWait(4);
        }
    }
}
