/*
 * Copies the game's settings and keybind overrides between PlayerPrefs and a dictionary of string
 * values keyed by Profiles.IdOf ids. Capture reads every listed pref that exists, every non-empty
 * binding override, and a marker saying that bindings were read. Apply writes back only the values
 * that differ and mirrors them into the live Settings object and audio sources. It also applies or
 * removes binding overrides, saves PlayerPrefs, and refreshes the game's settings menus when
 * anything changed. Both methods catch their own exceptions and log a warning, so work already
 * done before a failure stays in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Monolith {
    // The game's own settings and keybinds, as it keeps them in PlayerPrefs, for saving into
    // a config and loading back.
    // The keys the game's scripts read: name, how it is stored, and the field of Settings to keep in step
    static class GameConfig {
        internal const string Mod = "game";
        internal const string Settings = "Settings", Binds = "Keybinds";
        /// <summary>
        /// The second column is the storage type: f is a float, s a string, i an int, and b a bool
        /// kept as an int where 1 means true. A null third column means only the pref is written,
        /// with no Settings field to update.
        /// </summary>
        static readonly string[,] Prefs = new[,] {
            { "fovValue", "f", "normalFovValue" }, { "brightness", "f", "brightness" },
            { "damageIntensity", "f", "damageIntensity" }, { "qualitySetting", "i", "qualitySetting" },
            { "reduceVFX", "b", "reduceVFX" }, { "motionBlur", "b", "motionBlur" },
            { "minimalistUi", "b", "minimalistUi" }, { "showSpeedometer", "b", "showSpeedometer" },
            { "inGameMusic", "b", "inGameMusic" }, { "enableFixedCrosshair", "b", "enableFixedCrosshair" },
            { "disableCrosshair", "b", "disableCrosshair" }, { "sprintToggle", "b", "sprintToggle" },
            { "aimToggle", "b", "aimToggle" }, { "leanToggle", "b", "leanToggle" },
            { "crouchToggle", "b", "crouchToggle" }, { "reverseSprintBind", "b", "reverseSprintBind" },
            { "inverseFireBinding", "b", "inverseFireBinding" },
            { "masterVolume", "f", null }, { "effectsVolume", "f", null }, { "musicVolume", "f", null },
            { "ambientVolume", "f", null }, { "menuMusicVolume", "f", null },
            { "CrosshairSize", "f", null }, { "CrosshairTintColor", "s", null },
            { "CrosshairFilteringDisabled", "i", null },
            { "OutlineWidthMultiplier", "f", null }, { "DisableVoiceChatUI", "i", null },
            { "mouseSensitivity", "f", "mouseSensitivity" }, { "mouseAimSensitivity", "f", "mouseAimSensitivity" },
            { "mouseAimScopeSensitivity", "f", "mouseAimScopeSensitivity" },
            { "mouseXSensitivity", "f", "horizontalSensitivity" }, { "mouseYSensitivity", "f", "verticalSensitivity" }
        };
        internal static ConfigEntry<bool> TakeKeys;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static void Bind(ConfigFile c) {
            TakeKeys = c.Bind("Configs", "Include Controls", false,
                "Loading a config also sets its sensitivity and keybinds. Off: yours stay as they are.");
        }
        static IEnumerable<InputAction> Actions() {
            var x = InputManager.inputActions;
            if (x == null) yield break;
            foreach (var a in x.asset) yield return a;
        }
        // PlayerPrefs keys are the same ones the game writes, so capturing right after a save
        // captures exactly what was saved; a slot it never wrote stays its default.
        internal static void Capture(Dictionary<uint, string> into) {
            try {
                for (int i = 0; i < Prefs.GetLength(0); i++) {
                    string k = Prefs[i, 0];
                    if (PlayerPrefs.HasKey(k))
                        into[Profiles.IdOf(Mod, Settings, k)] = Prefs[i, 1] == "f"
                            ? PlayerPrefs.GetFloat(k).ToString("R", Inv)
                            : Prefs[i, 1] == "s" ? PlayerPrefs.GetString(k) : PlayerPrefs.GetInt(k).ToString(Inv);
                }
                bool any = false;
                foreach (var a in Actions()) {
                    any = true;
                    for (int i = 0; i < a.bindings.Count; i++)
                        if (!string.IsNullOrEmpty(a.bindings[i].overridePath))
                            into[Profiles.IdOf(Mod, Binds, BindKey(a, i))] = a.bindings[i].overridePath;
                }
                // The marker tells Apply that bindings were captured at all, so a config with no
                // overrides can be told apart from one that never recorded controls.
                if (any) into[Profiles.IdOf(Mod, Binds, "all")] = "1";
            } catch (Exception e) {
                BundlePlugin.Log.LogWarning("Configs: the game's settings could not be read: " + e.Message);
            }
        }
        /// <summary>
        /// The key joins the action map, the action name and the binding index, so it depends on
        /// where the binding sits in its action. The same string is also the PlayerPrefs key the
        /// binding is stored under.
        /// </summary>
        internal static string BindKey(InputAction a, int i) { return a.actionMap + a.name + i; }
        // keeps the Settings fields in step with the keys
        internal static int Apply(Dictionary<uint, string> from, bool keys) {
            int n = 0;
            try {
                // global:: is needed because this class's Settings constant hides the game's
                // Settings type.
                var settings = global::Settings.Instance;
                for (int i = 0; i < Prefs.GetLength(0); i++) {
                    string k = Prefs[i, 0], t = Prefs[i, 1], field = Prefs[i, 2];
                    // With keys off, the five entries whose names contain Sensitivity are skipped,
                    // so sensitivity follows the same switch as keybinds.
                    if (!keys && k.IndexOf("Sensitivity", StringComparison.Ordinal) >= 0) continue;
                    string v;
                    if (!from.TryGetValue(Profiles.IdOf(Mod, Settings, k), out v)) continue;
                    if (t == "f") {
                        float f;
                        if (!float.TryParse(v, NumberStyles.Float, Inv, out f)) continue;
                        // Unchanged values are skipped so that n counts only real changes; a value
                        // that fails to parse is skipped too.
                        if (PlayerPrefs.HasKey(k) && PlayerPrefs.GetFloat(k) == f) continue;
                        PlayerPrefs.SetFloat(k, f);
                        if (settings != null && field != null) Traverse.Create(settings).Field(field).SetValue(f);
                    } else if (t == "s") {
                        // GetString returns an empty string for a missing key, so an empty stored
                        // value and an absent key count as equal.
                        if (PlayerPrefs.GetString(k) == v) continue;
                        PlayerPrefs.SetString(k, v);
                    } else {
                        int iv;
                        if (!int.TryParse(v, NumberStyles.Integer, Inv, out iv)) continue;
                        if (PlayerPrefs.HasKey(k) && PlayerPrefs.GetInt(k) == iv) continue;
                        PlayerPrefs.SetInt(k, iv);
                        // A b pref sets its bool field from iv == 1, so any stored value other
                        // than 1 gives false.
                        if (settings != null && field != null) Traverse.Create(settings).Field(field).SetValue(t == "b" ? (object)(iv == 1) : iv);
                        // The quality level is also applied to the running game, with expensive
                        // changes allowed.
                        if (k == "qualitySetting") QualitySettings.SetQualityLevel(iv, true);
                    }
                    n++;
                }
                Volumes();
                // Bindings are touched only when the caller asks for them and the source has the
                // marker. A binding with no stored path then loses its override, so the controls
                // end up exactly as captured.
                keys = keys && from.ContainsKey(Profiles.IdOf(Mod, Binds, "all"));
                if (keys) foreach (var a in Actions()) {
                    for (int i = 0; i < a.bindings.Count; i++) {
                        string p; if (!from.TryGetValue(Profiles.IdOf(Mod, Binds, BindKey(a, i)), out p)) p = "";
                        if ((a.bindings[i].overridePath ?? "") == p) continue;
                        if (p.Length == 0) a.RemoveBindingOverride(i); else a.ApplyBindingOverride(i, p);
                        PlayerPrefs.SetString(BindKey(a, i), p);
                        n++;
                    }
                }
                PlayerPrefs.Save();
                // the game's settings menu is reloaded so that it shows the new values
                if (n > 0) Menus();
                // n is both the returned count of changed entries and the trigger for the menu
                // refresh. If an exception stops the work partway, the count so far is returned.
                if (keys) Keys.SyncSwap();
            } catch (Exception e) {
                BundlePlugin.Log.LogWarning("Configs: the game's settings could not all be set: " + e.Message);
            }
            return n;
        }
        // its loader is an IEnumerator, stepped through here; menus that TrueSens has taken
        // over are left alone while it is on
        static void Menus() { foreach (var d in Resources.FindObjectsOfTypeAll<DisplayLoadValues>()) {
            // FindObjectsOfTypeAll also returns objects that are not in a loaded scene; those are
            // skipped.
            if (d == null || !d.gameObject.scene.IsValid()) continue;
            if (TrueSens.Plugin.On != null && TrueSens.Plugin.On.Value &&
                (d.GetComponent<TrueSens.Takeover>() != null || d.GetComponent<TrueSens.SwitchTakeover>() != null)) continue;
            try {
                var e = Traverse.Create(d).Method("LoadValues").GetValue<System.Collections.IEnumerator>();
                // Up to 16 steps of the loader run at once on this frame, and nothing it yields is
                // waited for.
                for (int i = 0; e != null && i < 16 && e.MoveNext(); i++) { }
            } catch (Exception e) { BundlePlugin.Log.LogWarning("Configs: the game's settings menu could not be updated: " + e.Message); }
        } }

        static void Volumes() {
            // Each read falls back to the current volume, so a missing pref leaves that level as
            // it is.
            AudioListener.volume = PlayerPrefs.GetFloat("masterVolume", AudioListener.volume);
            var s = SoundManager.Instance;
            if (s == null) return;
            if (s._effectsSource != null) s._effectsSource.volume = PlayerPrefs.GetFloat("effectsVolume", s._effectsSource.volume);
            if (s._musicSource != null) s._musicSource.volume = PlayerPrefs.GetFloat("musicVolume", s._musicSource.volume);
            if (s._ambientSource != null) s._ambientSource.volume = PlayerPrefs.GetFloat("ambientVolume", s._ambientSource.volume);
            s.menuMusicVolume = PlayerPrefs.GetFloat("menuMusicVolume", s.menuMusicVolume);
        }
    }
}
