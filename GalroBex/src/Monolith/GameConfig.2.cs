using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Monolith;

// The game's own settings (its PlayerPrefs keys) as configs. The game
// applies them at start and keeps them in live copies (its Settings
// component, the sound manager), so a set writes both the key and the live
// copy, then refreshes the game's settings menu if it is open.
static class GameConfig
{
	internal const string Mod = "game";
	internal const string Settings = "Settings";
	internal const string Binds = "Keybinds";

	internal static ConfigEntry<bool> TakeKeys;

	internal static void Bind(ConfigFile c)
	{
		TakeKeys = c.Bind("Configs", "Include Keybinds", false,
			"Loading a config also sets its keybinds. Off: your keybinds stay as they are.");
	}

	// Key, type (f float, i int, b bool, s string) and the live copy's field.
	static readonly string[,] Prefs =
	{
		{"fovValue", "f", "normalFovValue"}, {"brightness", "f", "brightness"},
		{"damageIntensity", "f", "damageIntensity"}, {"qualitySetting", "i", "qualitySetting"},
		{"reduceVFX", "b", "reduceVFX"}, {"motionBlur", "b", "motionBlur"},
		{"minimalistUi", "b", "minimalistUi"}, {"showSpeedometer", "b", "showSpeedometer"},
		{"inGameMusic", "b", "inGameMusic"}, {"enableFixedCrosshair", "b", "enableFixedCrosshair"},
		{"disableCrosshair", "b", "disableCrosshair"}, {"sprintToggle", "b", "sprintToggle"},
		{"aimToggle", "b", "aimToggle"}, {"leanToggle", "b", "leanToggle"},
		{"crouchToggle", "b", "crouchToggle"}, {"reverseSprintBind", "b", "reverseSprintBind"},
		{"inverseFireBinding", "b", "inverseFireBinding"},
		{"masterVolume", "f", null}, {"effectsVolume", "f", null}, {"musicVolume", "f", null},
		{"ambientVolume", "f", null}, {"menuMusicVolume", "f", null},

		// Keys with no live copy.
		{"CrosshairSize", "f", null}, {"CrosshairTintColor", "s", null},
		{"CrosshairFilteringDisabled", "i", null}, {"OutlineWidthMultiplier", "f", null},
		{"DisableVoiceChatUI", "i", null},
	};

	static IEnumerable<UnityEngine.InputSystem.InputAction> Actions()
	{
		var inp = InputManager.inputActions;
		if (inp == null) yield break;
		foreach (var a in inp.asset)
			yield return a;
	}

	/// <summary>
	/// The map text, action name and binding index. The same string is the PlayerPrefs key written
	/// in Apply, so both must stay in step.
	/// </summary>
	static string BindKey(UnityEngine.InputSystem.InputAction a, int i) =>
		(a.actionMap?.ToString() ?? "") + a.name + i;

	internal static void Capture(Dictionary<uint, string> into)
	{
		try
		{
			for (int i = 0; i < Prefs.GetLength(0); i++)
			{
				string key = Prefs[i, 0], type = Prefs[i, 1];
				// Keys the game never saved are left out of the config, so loading it leaves them
				// alone.
				if (!PlayerPrefs.HasKey(key))
					continue;
				into[Profiles.IdOf(Mod, GameConfig.Settings, key)] =
					type == "f" ? PlayerPrefs.GetFloat(key).ToString("R", Inv) :
					type == "s" ? PlayerPrefs.GetString(key) : PlayerPrefs.GetInt(key).ToString(Inv);
			}
			bool any = false;
			foreach (var a in Actions())
			{
				any = true;
				for (int i = 0; i < a.bindings.Count; i++)
					if (!string.IsNullOrEmpty(a.bindings[i].overridePath))
						into[Profiles.IdOf(Mod, GameConfig.Binds, BindKey(a, i))] = a.bindings[i].overridePath;
			}
			if (any)
				into[Profiles.IdOf(Mod, GameConfig.Binds, "all")] = "1";       // keys may have been reset
		}
		catch (Exception e)
		{
			BundlePlugin.Log.LogWarning("Configs: the game's settings could not be read: " + e.Message);
		}
	}

	// Sets the game's settings from a loaded config, and its keybinds too when
	// asked and the config holds them. Returns how many changed.
	internal static int Apply(Dictionary<uint, string> from, bool keys)
	{
		int did = 0;
		try
		{
			var st = global::Settings.Instance;
			for (int i = 0; i < Prefs.GetLength(0); i++)
			{
				string key = Prefs[i, 0], type = Prefs[i, 1], field = Prefs[i, 2];
				if (!from.TryGetValue(Profiles.IdOf(Mod, GameConfig.Settings, key), out var s))
					continue;
				if (type == "f")
				{
					if (!float.TryParse(s, NumberStyles.Float, Inv, out var f) ||
					    PlayerPrefs.HasKey(key) && PlayerPrefs.GetFloat(key) == f)
						continue;
					PlayerPrefs.SetFloat(key, f);
					if (st != null && field != null) Traverse.Create(st).Field(field).SetValue(f);
				}
				else if (type == "s")
				{
					// A missing key reads as "", so an empty saved string counts as unchanged.
					if (PlayerPrefs.GetString(key) == s)
						continue;
					PlayerPrefs.SetString(key, s);
				}
				else
				{
					if (!int.TryParse(s, NumberStyles.Integer, Inv, out var n) ||
					    PlayerPrefs.HasKey(key) && PlayerPrefs.GetInt(key) == n)
						continue;
					PlayerPrefs.SetInt(key, n);
					if (st != null && field != null)
						Traverse.Create(st).Field(field).SetValue(type == "b" ? (object)(n == 1) : n);
					if (key == "qualitySetting")
						QualitySettings.SetQualityLevel(n, true);
				}
				did++;
			}
			Volumes();
			// Keybinds are set only from a config that holds the "all" marker. An older config
			// without it leaves them untouched.
			keys = keys && from.ContainsKey(Profiles.IdOf(Mod, GameConfig.Binds, "all"));
			if (keys)
				foreach (var a in Actions())
					for (int i = 0; i < a.bindings.Count; i++)
					{
						if (!from.TryGetValue(Profiles.IdOf(Mod, GameConfig.Binds, BindKey(a, i)), out var path))
							path = "";
						if ((a.bindings[i].overridePath ?? "") == path)
							continue;
						if (path.Length == 0)
							a.RemoveBindingOverride(i);
						else
							a.ApplyBindingOverride(i, path);
						// A removed override is saved as an empty string.
						PlayerPrefs.SetString(BindKey(a, i), path);
						did++;
					}
			PlayerPrefs.Save();
			if (did > 0) Menus();
			if (keys) Keys.SyncSwap();
		}
		catch (Exception e)
		{
			BundlePlugin.Log.LogWarning("Configs: the game's settings could not all be set: " + e.Message);
		}
		return did;
	}

	// The listener and the sound manager's sources take the saved volumes.
	static void Volumes()
	{
		// Each read falls back to the current volume, so a missing key leaves that volume as it
		// is.
		AudioListener.volume = PlayerPrefs.GetFloat("masterVolume", AudioListener.volume);
		var sm = SoundManager.Instance;
		if (sm == null) return;
		if (sm._effectsSource != null)
			sm._effectsSource.volume = PlayerPrefs.GetFloat("effectsVolume", sm._effectsSource.volume);
		if (sm._musicSource != null)
			sm._musicSource.volume = PlayerPrefs.GetFloat("musicVolume", sm._musicSource.volume);
		if (sm._ambientSource != null)
			sm._ambientSource.volume = PlayerPrefs.GetFloat("ambientVolume", sm._ambientSource.volume);
		sm.menuMusicVolume = PlayerPrefs.GetFloat("menuMusicVolume", sm.menuMusicVolume);
	}

	// The game's settings views read their values in LoadValues, a coroutine:
	// it is run through here for every view in a scene.
	static void Menus()
	{
		foreach (var d in Resources.FindObjectsOfTypeAll<DisplayLoadValues>())
		{
			// FindObjectsOfTypeAll also returns prefabs and assets. Only objects in a loaded scene
			// are refreshed.
			if (d == null || !d.gameObject.scene.IsValid()) continue;
			try
			{
				var co = Traverse.Create(d).Method("LoadValues").GetValue<IEnumerator>();
				// The coroutine is run to completion in place, for at most 16 steps. A yielded
				// wait does not delay anything, and a longer coroutine stops partway.
				for (int n = 0; co != null && n < 16 && co.MoveNext(); n++) { }
			}
			catch (Exception e)
			{
				BundlePlugin.Log.LogWarning("Configs: the game's settings menu could not be updated: " + e.Message);
			}
		}
	}

	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
