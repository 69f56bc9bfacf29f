using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TrueSens
{
    /// <summary>
    /// Sensitivity set as the mouse's DPI and the distance for one full turn. While it's on, the
    /// game's own hip fire, aiming and scoped sensitivities are worked out from them and the
    /// two-axis mode is off. Turning it off gives the game its own values back.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx names the config file after the GUID, and MONOLITH finds the entries by it.
        /// </summary>
        public const string Guid = "brarafen.straftat.truesens";
        public const string Name = "TrueSens";
        public const string Version = "1.2.9";

        /// <summary>
        /// Degrees the game turns for one mouse count at a sensitivity of 1, as its mouse look
        /// multiplies them.
        /// </summary>
        const float GameDegrees = 0.1f;
        const float CmPerInch = 2.54f;

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<int> Dpi;
        internal static ConfigEntry<float> Cm360;
        internal static ConfigEntry<float> Ads;
        internal static ConfigEntry<float> Scoped;

        // The game's own values, kept while ours stand in for them. null: nothing is kept.
        static float? gameHip, gameAim, gameScope;
        static bool gameTwoAxis;
        // What was last written, so a value that differs from it is known to be the game's.
        static float wroteHip = float.NaN, wroteAim = float.NaN, wroteScope = float.NaN;

        void Awake()
        {
            Log = Logger;

            // Off by default, so installing it doesn't change anyone's aim until they set their DPI.
            On = Config.Bind("Sensitivity", "Enabled", false,
                "Sets the game's sensitivity from your mouse DPI and cm/360. Off: the game's own sensitivity.");
            Dpi = Config.Bind("Sensitivity", "Mouse DPI", 800,
                new ConfigDescription("The DPI of your mouse.", new AcceptableValueRange<int>(100, 32000)));
            Cm360 = Config.Bind("Sensitivity", "cm/360", 40f,
                new ConfigDescription("How far you move the mouse for one full turn, in cm.", new AcceptableValueRange<float>(1f, 200f)));
            Ads = Config.Bind("Sensitivity", "ADS Multiplier", 1f,
                new ConfigDescription("Aiming sensitivity as a share of hip fire. 1 feels the same as hip fire.", new AcceptableValueRange<float>(0.1f, 3f)));
            Scoped = Config.Bind("Sensitivity", "Scoped Multiplier", 1f,
                new ConfigDescription("Scoped sensitivity as a share of hip fire. 1 feels the same as hip fire.", new AcceptableValueRange<float>(0.1f, 3f)));

            // Every change applies at once, and the settings screen shows it.
            EventHandler changed = (_, _) => { Apply(); SettingsMenu.Refresh(); };
            On.SettingChanged += changed;
            Dpi.SettingChanged += changed;
            Cm360.SettingChanged += changed;
            Ads.SettingChanged += changed;
            Scoped.SettingChanged += changed;

            // Without the patch the settings screen keeps its sliders, and the sensitivity still applies.
            try { SettingsMenu.Patch(new Harmony(Guid)); }
            catch (Exception e) { Log.LogWarning("The game's settings screen could not be taken over (game update?): " + e.Message); }
        }

        // Settings appears with each scene and can be set by the game or a loaded config at any
        // time, so ours are put back every frame. Only a few comparisons run when nothing changed.
        void Update()
        {
            Apply();
        }

        /// <summary>
        /// The hip fire sensitivity: one count turns 360 degrees shared over the counts in a turn.
        /// 800 DPI at 40 cm/360 is 40 / 2.54 * 800 = 12598 counts, 0.0286 degrees each, so 0.286.
        /// </summary>
        static float Hip()
        {
            float counts = Mathf.Max(1f, Cm360.Value / CmPerInch * Dpi.Value);
            return 360f / counts / GameDegrees;
        }

        internal static void Apply()
        {
            var s = Settings.Instance;
            if (s == null || On == null) return;

            if (!On.Value)
            {
                // Only what was kept goes back. A value the game set while we were off is its own.
                if (gameHip.HasValue) s.mouseSensitivity = gameHip.Value;
                if (gameAim.HasValue) s.mouseAimSensitivity = gameAim.Value;
                if (gameScope.HasValue) s.mouseAimScopeSensitivity = gameScope.Value;
                if (gameTwoAxis) s.toggleTwoAxis = true;
                gameHip = gameAim = gameScope = null;
                gameTwoAxis = false;
                wroteHip = wroteAim = wroteScope = float.NaN;
                return;
            }

            float hip = Hip(), aim = hip * Ads.Value, scope = hip * Scoped.Value;
            // A value that isn't the one last written was set by the game (a new Settings, a
            // loaded config), so it's kept as the game's own. A changed DPI only rewrites ours.
            if (s.mouseSensitivity != hip)
            {
                if (s.mouseSensitivity != wroteHip) gameHip = s.mouseSensitivity;
                s.mouseSensitivity = wroteHip = hip;
            }
            if (s.mouseAimSensitivity != aim)
            {
                if (s.mouseAimSensitivity != wroteAim) gameAim = s.mouseAimSensitivity;
                s.mouseAimSensitivity = wroteAim = aim;
            }
            if (s.mouseAimScopeSensitivity != scope)
            {
                if (s.mouseAimScopeSensitivity != wroteScope) gameScope = s.mouseAimScopeSensitivity;
                s.mouseAimScopeSensitivity = wroteScope = scope;
            }
            // The two axes would turn by their own sensitivities, so they're switched off.
            if (s.toggleTwoAxis)
            {
                gameTwoAxis = true;
                s.toggleTwoAxis = false;
            }
        }
    }
}
