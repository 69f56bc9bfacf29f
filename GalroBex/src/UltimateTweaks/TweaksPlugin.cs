/*
 * Keeps the static on/off switches that the tweak patches read, and recomputes them whenever the
 * master setting, the post-processing setting or the Solo override changes. Awake registers each
 * feature name with its tier and applies the main Harmony patches. It also creates a
 * scene-surviving Keeper object and hooks the scene events. Start then applies the late patches
 * and recomputes once more. Refresh resolves every switch through Active and finishes by setting
 * Keeper.Dirty.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GalroBex;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Heathen.Steamworks;

namespace UltimateTweaks;

internal sealed class TweaksPlugin : MonoBehaviour
{
    public const string Guid = "brarafen.straftat.ultimatetweaks";
    internal static ManualLogSource L;
    internal static TweaksPlugin I;
    internal static ConfigEntry<bool> Master;
    /// <summary>
    /// These switches are written only by Refresh, one per registered feature name, so they hold
    /// their last values until the next Refresh.
    /// </summary>
    internal static bool FadedLines, KillCamText, LineMatOne, ArcPath, WeaponLayer, GuiNoLayout, FovReuse;
    internal static bool SvNoSearch;
    internal static bool OtherArcs, FovPile, MycPoll;
    internal static bool ItemNameOn, SceneNameOn, HudText, LobbyRowsLate;
    internal static bool DecalSmall;
    internal static bool MouseEventsOff, CrosshairFix, LobbyThrottle, SteamCheckThrottle, PreviewDollIdle, Plain, Forward;
    internal static bool OwnTagCanvasOff, KillCamLean, KillCamNoOne, WeaponInputCopyOff, DeadInputOff, DeadNetOff, GcSteps;
    internal static bool VoiceOffThread, PreCompileOn, JobLimit, TrickLine, GunScan;
    /// <summary>
    /// Empty means every feature follows Master; "none" turns all off; otherwise it is a
    /// '+'-separated list of feature names or "tier:Safe", "tier:Experimental" or "tier:All".
    /// </summary>
    internal static string Solo = "";
    /// <summary>
    /// Filled in Awake before the first Refresh; Active indexes it directly, so a name missing here
    /// throws KeyNotFoundException.
    /// </summary>
    static readonly Dictionary<string, string> tierOf = new();
    internal static ulong GcStepNs = 250_000; // 0.25ms steps
    internal static int JobCount = 2;
    internal static float LobbyInterval = 0.2f;
    /// <summary>
    /// True while the active scene is named "MainMenu"; kept current by the activeSceneChanged
    /// handler in Awake.
    /// </summary>
    internal static bool InMenu = true;
    Harmony lateHarmony;

    /// <summary>
    /// The statics are set before AddComponent because Awake can run inside that call and reads
    /// Master and L.
    /// </summary>
    internal static void Create(GameObject host, ConfigEntry<bool> master, ManualLogSource log)
    {
        Master = master; L = log;
        host.AddComponent<TweaksPlugin>();
    }

    /// <summary>
    /// Returns null on success or an error message otherwise; keys are case-insensitive. For
    /// example, ("solo", "tier:Safe") stores the value and refreshes, while ("jobworkers", "x")
    /// returns early and leaves JobCount unchanged.
    /// </summary>
    public static string Test(string key, string value)
    {
        switch ((key ?? "").ToLowerInvariant())
        {
            case "solo": Solo = value ?? ""; break;
            case "jobworkers": if (!int.TryParse(value, out var n)) return "jobworkers needs a number"; JobCount = n; break;
            default: return "unknown key " + key;
        }
        // Before Awake has run there is no instance, so the value is only stored and picked up by
        // the first Refresh.
        if (I != null) I.Refresh();
        return null;
    }

    void Start()
    {
        // A late-patch failure is logged as a warning and does not stop the rest of Start.
        try { if (lateHarmony != null) Patches.ApplyLate(lateHarmony); }
        catch (Exception e) { L.LogWarning("Late patching failed: " + e.Message); }
        Patches.PreInitOnMainThread();
        Refresh();
    }

    void Awake()
    {
        I = this;
        foreach (var s in new[] { "FadedLinesEndEarly", "NoMouseEvents", "CrosshairFix", "LobbyListThrottle", "SteamRunningCheckThrottle", "PreviewDollIdle",
            "OwnNameTagCanvasOff", "KillCamLean", "WeaponNoInputCopy", "DeadInputCallbacks", "TrickShotLineNoGarbage", "GunSoundsNoScanInPlay",
            "DecalSmallBuffers", "ItemNameNoGarbage", "SceneNameNoGarbage", "HudNumbersNoGarbage", "LobbyRowsNotInPlay",
            "MyceliumPollRate", "OtherArcsAtScreenRate", "FovTweensNoPileUp",
            "SpawnViewerNoSearch", "WeaponLayerNoGarbage",
            "OnGuiNoLayout", "FovTweensReuse", "ArcPathNoGarbage", "ExplosionLinesOneMaterial",
            "KillCamNoGarbage", "KillCamNoOneAlive", "DeadNetworkObjects", "GcSmallSteps" }) tierOf[s] = "Safe";
        foreach (var s in new[] { "PreCompile", "VoiceKeyOffThread", "JobWorkerLimit" }) tierOf[s] = "Experimental";
        Master.SettingChanged += (_, _) => { Refresh(); };
        GalroBexPlugin.NoPostProcessing.SettingChanged += (_, _) => { Refresh(); };
        SceneManager.sceneLoaded += (sc, _) => { Keeper.SceneLoaded(sc); Keeper.Dirty = true; };
        SceneManager.sceneUnloaded += sc => Keeper.SceneUnloaded(sc);
        // A failure here is logged and Awake continues, so the keeper and the settings hooks still
        // get set up.
        try { Patches.Apply(new Harmony(Guid)); }
        catch (Exception e) { L.LogError("Patching failed: " + e); }
        // Only created here; these patches are applied in Start, after every Awake has run.
        lateHarmony = new Harmony(Guid + ".late");
        // the keeper has to outlive scene loads
        var obj = new GameObject("UltimateTweaks");
        obj.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(obj);
        obj.AddComponent<Keeper>();
        SceneManager.activeSceneChanged += (_, b) => { InMenu = b.name == "MainMenu"; Keeper.Dirty = true; };
        InMenu = SceneManager.GetActiveScene().name == "MainMenu";
        Refresh();
        // Lists the features Active reports as on, but only when Master is on.
        GalroBexPlugin.Note("Ultimate Tweaks " + (Master.Value
            ? "on: " + string.Join(", ", tierOf.Keys.Where(Active).ToArray())
            : "off"));
    }

    /// <summary>
    /// A non-empty Solo ignores Master entirely. Trace: with Solo "tier:Safe+PreCompile",
    /// "PreCompile" (Experimental) fails the tier part but matches by name and returns true.
    /// "JobWorkerLimit" matches neither part and returns false.
    /// </summary>
    bool Active(string name)
    {
        var s = (Solo ?? "").Trim();
        var tier = tierOf[name];
        if (s.Length == 0) return Master.Value;         // default tier behaviour
        if (s.Equals("none", StringComparison.OrdinalIgnoreCase)) return false;
        foreach (var part in s.Split('+'))
        {
            var p = part.Trim();
            if (p.StartsWith("tier:", StringComparison.OrdinalIgnoreCase))
            {
                // Skips the five characters of "tier:" to leave the tier name.
                var t = p.Substring(5);
                if (t.Equals("All", StringComparison.OrdinalIgnoreCase) || t.Equals(tier, StringComparison.OrdinalIgnoreCase)) return true;
            }
            else if (p.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    internal void Refresh()
    {
        // Both switches mirror the GalroBex no-post-processing setting rather than a tier entry.
        Forward = Plain = GalroBexPlugin.NoPostProcessing.Value;
        MouseEventsOff = Active("NoMouseEvents");
        CrosshairFix = Active("CrosshairFix");
        LobbyThrottle = Active("LobbyListThrottle");
        SteamCheckThrottle = Active("SteamRunningCheckThrottle");
        PreviewDollIdle = Active("PreviewDollIdle");
        OwnTagCanvasOff = Active("OwnNameTagCanvasOff");
        JobLimit = Active("JobWorkerLimit");
        KillCamLean = Active("KillCamLean");
        KillCamNoOne = Active("KillCamNoOneAlive");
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
        FovReuse = Active("FovTweensReuse") && FovPile; // reuse only applies on top of the pile-up fix
        // Called after GuiNoLayout is assigned, so the layout refresh sees the new value.
        Patches.GuiLayoutRefresh(true);
        ItemNameOn = Active("ItemNameNoGarbage");
        SceneNameOn = Active("SceneNameNoGarbage");
        HudText = Active("HudNumbersNoGarbage");
        LobbyRowsLate = Active("LobbyRowsNotInPlay");
        GcSteps = Active("GcSmallSteps");
        VoiceOffThread = Active("VoiceKeyOffThread");
        PreCompileOn = Active("PreCompile");
        // Runs after PreCompileOn is assigned in the line above.
        Patches.PreCompile();
        // Set last, after every switch has been updated.
        Keeper.Dirty = true;
    }
}
