/*
 * Holds the static on/off flags that other code reads, and works each one out from a master config
 * toggle, an optional Solo selector and a table of named tiers. Create stores the config and log
 * and adds the component. Awake then fills the tier table, subscribes to setting and scene events,
 * applies the first Harmony patch set, creates a hidden persistent Keeper object and does a first
 * Refresh. Start applies the late patch set and refreshes again. Config changes and Test calls
 * also re-run Refresh, which rewrites every flag and then sets Keeper.Dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace UltimateTweaks
{
    internal sealed class TweaksPlugin : MonoBehaviour
    {
        public const string Guid = "brarafen.straftat.ultimatetweaks";
        internal static ManualLogSource L;
        /// <summary>
        /// Set in Awake; Test uses it to refresh flags only once the component exists.
        /// </summary>
        internal static TweaksPlugin I;
        internal static ConfigEntry<bool> Master;
        internal static bool FadedLines, KillCamText, LineMatOne, ArcPath, WeaponLayer;
        internal static bool GuiNoLayout, FovReuse, SvNoSearch, OtherArcs, FovPile, MycPoll;
        internal static bool ItemNameOn, SceneNameOn, HudText, LobbyRowsLate;
        internal static bool DecalSmall, MouseEventsOff, CrosshairFix, LobbyThrottle, SteamCheckThrottle;
        internal static bool PreviewDollIdle, Plain, Forward, OwnTagCanvasOff, KillCamLean;
        internal static bool WeaponInputCopyOff, DeadInputOff, DeadNetOff;
        internal static bool GcSteps, VoiceOffThread, PreCompileOn;
        internal static bool JobLimit, TrickLine, GunScan;
        internal static ulong GcStepNs = 250_000UL;
        /// <summary>
        /// Test's jobworkers key replaces this with any integer that parses.
        /// </summary>
        internal static int JobCount = 2;
        internal static string Solo = ""; // ""=all per toggle; else override
        internal static float LobbyInterval = 0.2f;
        internal static bool InMenu = true; // flipped by the scene watcher

        /// <summary>
        /// Maps each toggle name to "Safe" or "Experimental". Active indexes it directly, so a name
        /// Awake did not register throws KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<string, string> tierOf = new Dictionary<string, string>();

        /// <summary>
        /// Master and L are stored before AddComponent because, on an active host, Awake runs
        /// inside AddComponent and reads both.
        /// </summary>
        internal static void Create(GameObject host, ConfigEntry<bool> master, ManualLogSource log)
        {
            Master = master;
            L = log;
            host.AddComponent<TweaksPlugin>();
        }
        // Mod Menu actions.
        public static string Test(string key, string value)
        {
            // Keys match case-insensitively, and a null key falls to the default case. Success
            // returns null, failure returns a message, e.g. ("JobWorkers","3") sets JobCount to 3,
            // while ("jobworkers","x") returns the error and changes nothing.
            switch ((key ?? "").ToLowerInvariant())
            {
                case "solo": Solo = value ?? ""; break;
                case "jobworkers":
                    if (!int.TryParse(value, out var w)) return "jobworkers needs a number";
                    JobCount = w; break;
                default: return "unknown key " + key;
            }
            // Before Awake has run, the new values take effect at Awake's own Refresh.
            if (I != null) I.Refresh();
            return null;
        }

        /// <summary>
        /// Created in Awake and used in Start, so late patches go in one frame phase after the
        /// first set.
        /// </summary>
        HarmonyLib.Harmony lateHarmony;

        void Start()
        {
            // The null check skips late patching if Awake stopped before creating lateHarmony. A
            // failure here is logged by message only, and Start still continues.
            try { if (lateHarmony != null) Patches.ApplyLate(lateHarmony); }
            catch (System.Exception e) { L.LogWarning("Late patching failed: " + e.Message); }
            Patches.PreInitOnMainThread();
            Refresh();
        }

        void Awake()
        {
            I = this;
            foreach (var n in new[]{"FadedLinesEndEarly","NoMouseEvents","CrosshairFix","LobbyListThrottle",
                "SteamRunningCheckThrottle","PreviewDollIdle","OwnNameTagCanvasOff","KillCamLean","WeaponNoInputCopy",
                "DeadInputCallbacks","TrickShotLineNoGarbage","GunSoundsNoScanInPlay",
                "DecalSmallBuffers","ItemNameNoGarbage","SceneNameNoGarbage","HudNumbersNoGarbage","LobbyRowsNotInPlay","MyceliumPollRate",
                "OtherArcsAtScreenRate","FovTweensNoPileUp","SpawnViewerNoSearch","WeaponLayerNoGarbage",
                "OnGuiNoLayout","FovTweensReuse",
                "ArcPathNoGarbage","ExplosionLinesOneMaterial","KillCamNoGarbage","DeadNetworkObjects",
                "GcSmallSteps"})
                tierOf[n] = "Safe";
            // Every name passed to Active must appear in one of these two lists.
            foreach (var n in new[]{"PreCompile","VoiceKeyOffThread","JobWorkerLimit"}) tierOf[n] = "Experimental";
            Master.SettingChanged += (s, e) => Refresh();
            // If NoPostProcessing can't be reached, the subscription is silently skipped. Refresh
            // guards the same read.
            try { GalroBex.GalroBexPlugin.NoPostProcessing.SettingChanged += (s, e) => Refresh(); }
            catch {}
            SceneManager.sceneLoaded += (sc, m) => { Keeper.SceneLoaded(sc); Keeper.Dirty = true; };
            SceneManager.sceneUnloaded += sc => Keeper.SceneUnloaded(sc);
            try { Patches.Apply(new HarmonyLib.Harmony(Guid)); }
            catch (Exception e) { L.LogError("Patching failed: " + e); }
            // A separate id from the early instance, so the two patch sets are kept apart.
            lateHarmony = new HarmonyLib.Harmony(Guid + ".late");

            var keeper = new GameObject("UltimateTweaks");
            // Hidden, not saved with scenes, and kept across scene loads.
            keeper.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(keeper);
            keeper.AddComponent<Keeper>();
            SceneManager.activeSceneChanged += (a, b) => { InMenu = b.name == "MainMenu"; Keeper.Dirty = true; };
            // Sets the starting value for a scene that was already active before the subscription
            // above.
            InMenu = SceneManager.GetActiveScene().name == "MainMenu";
            Refresh();
            // Lists the names that are active at startup, or "off" when Master is false.
            GalroBex.GalroBexPlugin.Note("Ultimate Tweaks " + (Master.Value ? "on: " + string.Join(", ", tierOf.Keys.Where(Active).ToArray()) : "off"));
        }

        /// <summary>
        /// An empty Solo defers to Master, and any other Solo ignores Master. For example,
        /// "tier:Safe+PreCompile" turns on every Safe name plus PreCompile even with Master off,
        /// and "none" turns everything off.
        /// </summary>
        bool Active(string name)
        {
            var solo = (Solo ?? "").Trim();
            string tier = tierOf[name];
            if (solo.Length == 0) return Master.Value;
            if (solo.Equals("none", StringComparison.OrdinalIgnoreCase)) return false;
            foreach (var part in solo.Split('+'))
            {
                var p = part.Trim();
                if (p.StartsWith("tier:", StringComparison.OrdinalIgnoreCase))
                {
                    // Takes the text after "tier:". A bare "tier:" leaves an empty string, which
                    // matches no tier.
                    var sel = p.Substring(5);
                    if (sel.Equals("All", StringComparison.OrdinalIgnoreCase)
                        || sel.Equals(tier, StringComparison.OrdinalIgnoreCase)) return true;
                }
                else if (p.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        internal void Refresh()
        {
            bool nopost = false;
            // If the read throws, post-processing is treated as enabled, so Plain and Forward stay
            // false.
            try { nopost = GalroBex.GalroBexPlugin.NoPostProcessing.Value; } catch { }
            Plain = nopost;
            Forward = nopost;
            MouseEventsOff = Active("NoMouseEvents");
            CrosshairFix = Active("CrosshairFix");
            LobbyThrottle = Active("LobbyListThrottle");
            SteamCheckThrottle = Active("SteamRunningCheckThrottle");
            PreviewDollIdle = Active("PreviewDollIdle");
            OwnTagCanvasOff = Active("OwnNameTagCanvasOff");
            JobLimit = Active("JobWorkerLimit");
            KillCamLean = Active("KillCamLean");
            WeaponInputCopyOff = Active("WeaponNoInputCopy");
            DeadInputOff = Active("DeadInputCallbacks");
            DeadNetOff = Active("DeadNetworkObjects");
            TrickLine = Active("TrickShotLineNoGarbage");
            GunScan = Active("GunSoundsNoScanInPlay");
            DecalSmall = Active("DecalSmallBuffers");
            MycPoll = Active("MyceliumPollRate");
            OtherArcs = Active("OtherArcsAtScreenRate");
            FovPile = Active("FovTweensNoPileUp");
            SvNoSearch = Active("SpawnViewerNoSearch");
            WeaponLayer = Active("WeaponLayerNoGarbage");
            ArcPath = Active("ArcPathNoGarbage");
            LineMatOne = Active("ExplosionLinesOneMaterial");
            FadedLines = Active("FadedLinesEndEarly");
            KillCamText = Active("KillCamNoGarbage");
            GuiNoLayout = Active("OnGuiNoLayout");
            // FovReuse only turns on together with FovPile.
            FovReuse = Active("FovTweensReuse") && FovPile;
            // Called after GuiNoLayout is set, so it sees the new value.
            Patches.GuiLayoutRefresh();
            ItemNameOn = Active("ItemNameNoGarbage");
            SceneNameOn = Active("SceneNameNoGarbage");
            HudText = Active("HudNumbersNoGarbage");
            LobbyRowsLate = Active("LobbyRowsNotInPlay");
            GcSteps = Active("GcSmallSteps");
            VoiceOffThread = Active("VoiceKeyOffThread");
            PreCompileOn = Active("PreCompile");
            // Called after PreCompileOn is set, so it sees the new value.
            Patches.PreCompile();
            Keeper.Dirty = true;
        }
    }
}
