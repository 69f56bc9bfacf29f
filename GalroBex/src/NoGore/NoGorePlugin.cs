using System;
using System.Collections.Generic;
using System.Reflection;

using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

using HarmonyLib;

using UnityEngine;

using Object = UnityEngine.Object;

namespace NoGore
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("kestrel.straftat.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class NoGorePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx names the config file after the GUID, and the Harmony id uses it too. Changing
        /// it would strand saved settings.
        /// </summary>
        public const string Guid = "brarafen.straftat.nogore";
        public const string Name = "NoGore";
        public const string Version = "1.3.8";

        internal static ManualLogSource Log;

        // One on/off per type, instead of the one all-or-nothing this started with.
        // The old settings are carried over in Awake, so nobody who turned
        // something off gets it back on.
        internal static ConfigEntry<bool> HideBodies;
        internal static ConfigEntry<bool> HideRagdolls;
        internal static ConfigEntry<bool> HideHats;
        internal static ConfigEntry<bool> NoBlood;
        internal static ConfigEntry<bool> NoHitBlood;
        internal static ConfigEntry<bool> NoDeathBlood;
        internal static ConfigEntry<bool> NoBloodStains;

        static bool _errorLogged;

        /// <summary>
        /// A master switch overrides the finer ones. With Hide Bodies on, ragdolls and hats are
        /// hidden whatever their own entries say.
        /// </summary>
        internal static bool Ragdolls => HideBodies.Value || HideRagdolls.Value;
        internal static bool Hats => HideBodies.Value || HideHats.Value;
        internal static bool HitBlood => NoBlood.Value || NoHitBlood.Value;
        internal static bool DeathBlood => NoBlood.Value || NoDeathBlood.Value;
        internal static bool Stains => NoBlood.Value || NoBloodStains.Value;

        void Awake()
        {
            Log = Logger;

            // The masters default to on and the fine switches to off, so a fresh install hides
            // everything.
            HideBodies = Config.Bind("Bodies", "Hide Bodies", true,
                "No ragdolls, body pieces or dropped hats. Turn off to pick which.");
            HideRagdolls = Config.Bind("Bodies", "Hide Ragdolls", false,
                "Dead bodies (yours too) and the pieces from an explosive death.");
            HideHats = Config.Bind("Bodies", "Hide Dropped Hats", false,
                "Hats that come off players.");
            NoBlood = Config.Bind("Blood", "No Blood", true,
                "No blood at all. Turn off to pick which.");
            NoHitBlood = Config.Bind("Blood", "No Hit Blood", false, "Blood from hits.");
            NoDeathBlood = Config.Bind("Blood", "No Death Blood", false,
                "The blood that comes out of a body when it dies. It shows without the body too.");
            NoBloodStains = Config.Bind("Blood", "No Blood Stains", false,
                "Blood left on floors and walls.");

            // CarryOld writes the bound entries, so it must run after binding. If it fails, the
            // defaults stand.
            try { CarryOld(); }
            catch (Exception e) { Log.LogWarning("The old settings could not be carried over. (" + e.Message + ")"); }

            var harmony = new Harmony(Guid);

            // Each feature is installed on its own, so one failing leaves the other working.
            Install("deaths", () => Deaths.Install(harmony));
            Install("blood", () => Blood.Install(harmony));
            Install("menu links", () => MenuLinks.Install(harmony));
        }

        // Older releases kept an "Enabled" switch per section. Where the ones for
        // blood particles and blood textures exist they pick what's turned off;
        // otherwise the single blood switch decides.
        void CarryOld()
        {
            // Orphaned entries are lines in the file with no binding. The property is read by
            // reflection, and if it's absent nothing is carried over.
            var orphans = HarmonyLib.AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                ?.GetValue(Config, null) as Dictionary<ConfigDefinition, string>;
            if (orphans == null || orphans.Count == 0) return;

            Func<string, bool?> read = section =>
            {
                string text;
                // A missing key gives null, not false, so it changes nothing below.
                if (!orphans.TryGetValue(new ConfigDefinition(section, "Enabled"), out text) || text == null) return null;
                // Any text other than "true", trimmed and in any case, reads as false.
                return string.Equals(text.Trim(), "true", StringComparison.OrdinalIgnoreCase);
            };

            var ragdolls = read("NoRagdoll");
            var blood = read("NoBlood");
            var particles = read("NoBloodParticles");
            var textures = read("NoBloodTextures");
            string oldText;
            bool flag;

            // Only an explicit false turns the master off.
            if (ragdolls == false) HideBodies.Value = false;
            if (particles != null || textures != null)
            {
                // A missing switch counts as on. Worked example: particles false with textures
                // missing gives No Blood off, hit and death blood shown, and stains hidden.
                bool p = particles ?? true, t = textures ?? true;
                NoBlood.Value = p && t;
                if (!NoBlood.Value) { NoHitBlood.Value = p; NoDeathBlood.Value = p; NoBloodStains.Value = t; }
            }
            else if (blood == false) NoBlood.Value = false;
            // Text that doesn't parse as a bool leaves the default.
            if (orphans.TryGetValue(new ConfigDefinition("Bodies", "Hide Hats"), out oldText) && bool.TryParse(oldText, out flag))
                HideHats.Value = flag;
            // The old blood spray option covered both hit and death blood.
            if (orphans.TryGetValue(new ConfigDefinition("Blood", "No Blood Spray"), out oldText) && oldText != null
                && string.Equals(oldText.Trim(), "true", StringComparison.OrdinalIgnoreCase))
            { NoHitBlood.Value = true; NoDeathBlood.Value = true; }

            // BepInEx saves orphaned entries too. Clearing them first drops the old keys from the
            // file, so this carry-over happens only once.
            orphans.Clear();
            Config.Save();
        }

        static void Install(string feature, Action install)
        {
            try { install(); }
            catch (Exception e)
            {
                Log.LogWarning("The " + feature + " hooks don't fit this game version, so they're off. (" + e.Message + ")");
            }
        }

        // Logging the same exception every few milliseconds would be the mod
        // making a game that's already crashing twice as unplayable.
        internal static void LogErrorOnce(Exception e)
        {
            // The flag is never reset, so only the first error of the session is logged, across
            // all hooks.
            if (_errorLogged) return;
            _errorLogged = true;
            Log.LogError("Error (further errors are not logged): " + e);
        }

        // The game's own names, resolved by hand, so a game version that doesn't
        // have them is found out by a thrown exception in install (and logged) and
        // not by Harmony throwing per patch.
        internal static MethodInfo Method(Type type, string name)
        {
            var m = AccessTools.Method(type, name);
            return m != null ? m : throw new MissingMethodException(type.Name, name);
        }

        // FishNet's RPCs don't keep their name in the assembly: every one
        // becomes RpcLogic___<Name>_<hash>.
        internal static MethodInfo Rpc(Type type, string name)
        {
            // The first match is taken. The trailing underscore keeps "ExplodeForAllX_…" from
            // matching "ExplodeForAll".
            foreach (var m in AccessTools.GetDeclaredMethods(type))
                if (m.Name.StartsWith("RpcLogic___" + name + "_", StringComparison.Ordinal))
                    return m;
            throw new MissingMethodException(type.Name, "RpcLogic___" + name);
        }

        internal static HarmonyMethod Patch(Type type, string name) { return new HarmonyMethod(Method(type, name)); }
    }
}
