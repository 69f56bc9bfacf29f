using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.SceneManagement;

namespace Monolith;

// A frame cap of its own: every frame starts on a fixed wall-clock grid,
// waited out with a high-resolution waitable timer (or 1 ms sleeps) and a
// short spin. The game's own cap is turned off while it runs; the main menu
// and vsync are left to the game.
static partial class FrameCap
{
	internal static ConfigEntry<bool> On;
	internal static ConfigEntry<int> Fps;

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern IntPtr CreateWaitableTimerExW(IntPtr attributes, string name, uint flags, uint access);
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool SetWaitableTimerEx(IntPtr timer, ref long due, int period, IntPtr routine, IntPtr arg, IntPtr reason, uint delay);
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern uint WaitForSingleObject(IntPtr handle, uint ms);
	// Sleeps without the high-resolution timer need the system timer tick
	// raised to 1 ms.
	[DllImport("winmm.dll")]
	static extern uint timeBeginPeriod(uint ms);
	[DllImport("winmm.dll")]
	static extern uint timeEndPeriod(uint ms);

	static long _f = Stopwatch.Frequency;
	static bool _in, _menu, _ready, _hiRes, _period1;
	static IntPtr _timer = IntPtr.Zero;
	static long _next, _period, _margin, _peak;
	/// <summary>
	/// These are kept in static fields so the delegates handed to the player loop stay referenced
	/// while the hooks are in it.
	/// </summary>
	static readonly PlayerLoopSystem.UpdateFunction StartFn = Start;
	static readonly PlayerLoopSystem.UpdateFunction EndFn = End;

	internal static void Bind(ConfigFile c)
	{
		On = c.Bind("Frame Cap", "Enabled", false,
			"A frame cap of its own with evenly spaced frames, in place of the game's cap.");
		Fps = c.Bind("Frame Cap", "FPS", 250, "Frames per second for the frame cap (30 to 5000).");
		On.SettingChanged += (s, e) => Apply();
		Fps.SettingChanged += (s, e) => Apply();
		SceneManager.activeSceneChanged += (a, b) =>
		{
			_menu = b.name == "MainMenu";
			_next = 0;          // a new grid at the first frame of the scene
		};
		_menu = SceneManager.GetActiveScene().name == "MainMenu";
		Apply();
	}

	static void Apply()
	{
		// The period is in Stopwatch ticks. At a frequency of 10,000,000 and 250 FPS it is 40,000
		// ticks, or 4 ms. Values outside 30 to 5000 are clamped.
		_period = _f / Mathf.Clamp(Fps.Value, 30, 5000);
		_next = 0;
		if (On.Value) Ready();      // off: the raised tick is released
		else if (_period1) { try { timeEndPeriod(1); } catch { } _period1 = false; }
		if (On.Value != _in)
			Loop(On.Value);         // the hooks come and go with the switch
	}

	static void Ready()
	{
		if (_ready)
		{
			// When the cap is turned on again with sleeps in use, the 1 ms tick is raised once
			// more.
			if (!_hiRes && !_period1) Period1();
			return;
		}
		_ready = true;
		_margin = _f * 15 / 10000;      // 1.5 ms
		if (Application.platform == RuntimePlatform.WindowsPlayer)
		{
			try
			{
				// CREATE_WAITABLE_TIMER_HIGH_RESOLUTION (0x2), TIMER_ALL_ACCESS
				_timer = CreateWaitableTimerExW(IntPtr.Zero, null, 0x2, 0x1F0003);
				if (_timer != IntPtr.Zero)
				{
					_hiRes = true;
					_peak = _f * 4 / 10000;         // 0.4 ms
					Margin();
				}
			}
			catch { _timer = IntPtr.Zero; }
			if (!_hiRes) Period1();
		}
	}

	static void Period1()
	{
		if (Application.platform != RuntimePlatform.WindowsPlayer) return;
		try { timeBeginPeriod(1); _period1 = true; } catch { }
	}

	// A little above the latest the timer has woken, always between tight and
	// generous bounds
	static void Margin()
	{
		long fit = _peak + _f * 5 / 100000;             // peak + 0.05 ms
		// At a frequency of 10,000,000, a 4,000-tick peak gives 4,500 ticks (0.45 ms), inside
		// 1,000 to 20,000.
		_margin = Math.Max(_f / 10000, Math.Min(_f * 2 / 1000, fit));   // .1 … 2 ms
	}

	static void Loop(bool add)
	{
		var root = PlayerLoop.GetCurrentPlayerLoop();
		var systems = root.subSystemList;
		if (systems == null || systems.Length == 0) return;
		// Both hooks are removed from every phase first, so repeated calls never add them twice.
		// StartStep goes first in the first phase, and EndStep goes last in PostLateUpdate.
		for (int u = 0; u < systems.Length; u++)        // rebuilt: stale hooks are removed
		{
			var subs = new List<PlayerLoopSystem>(systems[u].subSystemList ?? Array.Empty<PlayerLoopSystem>());
			subs.RemoveAll(s => s.type == typeof(StartStep) || s.type == typeof(EndStep));
			if (add && u == 0)
				subs.Insert(0, new PlayerLoopSystem { type = typeof(StartStep), updateDelegate = StartFn });
			if (add && systems[u].type == typeof(UnityEngine.PlayerLoop.PostLateUpdate))
				subs.Add(new PlayerLoopSystem { type = typeof(EndStep), updateDelegate = EndFn });
			systems[u].subSystemList = subs.ToArray();
		}
		root.subSystemList = systems;
		PlayerLoop.SetPlayerLoop(root);
		_in = add;
	}

	static void End()
	{
		// Keeps the game's own cap off while this one runs
		if (On.Value && !_menu && Application.targetFrameRate != -1)
			Application.targetFrameRate = -1;
	}

	static void Start()
	{
		if (_menu || !On.Value) return;
		if (Application.targetFrameRate != -1)
			Application.targetFrameRate = -1;
		if (QualitySettings.vSyncCount > 0) { _next = 0; return; }      // a new grid once vsync is off again
		long now = Stopwatch.GetTimestamp();
		if (_next == 0 || now - _next > _period) { _next = now + _period; return; }     // a new grid at the start or after a late frame
		// The next start moves by exactly one period from the target, not from when the wait
		// ended, so overshoot does not drift the grid.
		long target = _next;
		_next += _period;
		if (now < target) Wait(target);
	}

	static void Wait(long target)
	{
		// Each waited frame, the peak loses 1/2048 of itself.
		if (_hiRes) { _peak -= _peak >> 11; Margin(); }     // the peak decays slowly
		while (true)
		{
			long now = Stopwatch.GetTimestamp();
			// The last stretch within the margin is spun out below.
			if (target - now <= _margin) break;
			if (_hiRes)
			{
				long wake = target - _margin;
				// For example, a wake 20,000 ticks away at a frequency of 10,000,000 gives a due
				// of -20,000, which is 2 ms.
				long due = -((wake - now) * 10_000_000 / _f);       // negative due = relative, 100-ns units
				// Under one 100-ns unit left gives zero, and a non-negative due would mean an
				// absolute time.
				if (due >= 0) break;
				if (!SetWaitableTimerEx(_timer, ref due, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0))
				{
					_hiRes = false;     // the timer failed: sleeps from here on
					Period1();
					_margin = _f * 15 / 10000;      // 1.5 ms
				}
				else
				{
					WaitForSingleObject(_timer, uint.MaxValue);
					long late = Stopwatch.GetTimestamp() - wake;        // how late the timer woke
					// The peak only grows here, and only decays at the top of Wait.
					if (late > _peak) { _peak = late; Margin(); }
				}
			}
			else Thread.Sleep(1);
		}
		while (Stopwatch.GetTimestamp() < target) Thread.SpinWait(4);
	}
}
