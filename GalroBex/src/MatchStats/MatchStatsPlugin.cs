/*
 * Plugin entry point that keeps the logger in a static field for other code, then binds match
 * statistics to the config and a Harmony instance named by the GUID.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace MatchStats
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class MatchStatsPlugin : BaseUnityPlugin
    {
        public const string Guid = "brarafen.straftat.matchstats";
        public const string Name = "MatchStats";
        public const string Version = "1.0.9";

        internal static ManualLogSource Log;

        void Awake()
        {
            Log = Logger;
            // Any exception from binding only turns the stats off with a warning, so the plugin
            // itself still loads.
            try { Stats.Bind(Config, new Harmony(Guid)); }
            catch (Exception e) { Log.LogWarning("Match stats are off: " + e.Message); }
        }
    }
}
