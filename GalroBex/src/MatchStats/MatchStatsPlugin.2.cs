using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using FishNet.Object;
using FishNet.Connection;

namespace MatchStats
{
    [BepInPlugin(Guid, "MatchStats", "1.0.0")]
    public sealed class MatchStatsPlugin : BaseUnityPlugin
    {
        public const string Guid = "brarafen.straftat.matchstats";
        public const string Name = "MatchStats";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log;

        void Awake()
        {
            Log = Logger;
            Log.LogInfo(Name + " " + Version + " loaded. Brarafen was here.");

            // Checked before anything is bound, since binding settings can write this file and it
            // would then always exist.
            var fresh = !File.Exists(Config.ConfigFilePath);
            try { Stats.Bind(Config, new Harmony(Guid)); }
            catch (Exception e) { Log.LogWarning("Match stats are off: " + e.Message); return; }

            // A fresh install is migrated from MONOLITH's settings, so someone who had
            // counting switched off stays off.
            if (fresh) { try { Carry(); } catch { } }
        }

        // Reads the old settings out of MONOLITH's file.
        void Carry()
        {
            // Without the older combined mod's file there is nothing to carry over, and the new
            // default stays.
            var path = Path.Combine(Paths.ConfigPath, "brarafen.straftat.monolith.cfg");
            if (!File.Exists(path)) return;

            var inSection = false;
            foreach (var line in File.ReadAllLines(path))
            {
                var t = line.Trim();
                // Every section header resets the flag, so only lines under "[Match Stats]" are
                // looked at.
                if (t.StartsWith("[", StringComparison.Ordinal)) { inSection = t == "[Match Stats]"; continue; }
                if (!inSection || !t.StartsWith("Enabled", StringComparison.Ordinal)) continue;

                var eq = t.IndexOf('=');
                // Only an explicit false switches counting off. The first Enabled line in that
                // section ends the search, whatever its value.
                if (eq > 0 && t.Substring(eq + 1).Trim().Equals("false", StringComparison.OrdinalIgnoreCase))
                    Stats.On.Value = false;
                return;
            }
        }
    }
}
