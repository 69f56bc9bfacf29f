using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;
using BepInEx.Configuration;
using FishNet;
using FishNet.Object;
using UnityEngine.InputSystem;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System;
using ModMenu;

namespace GalroBex;

/// Turns on the weapon's instantComebackOnFire flag for the duration of WeaponAnimation, so the viewmodel does not climb, and clears it again afterwards.
internal static class ViewmodelClimb
{
    private static AccessTools.FieldRef<Weapon, bool> _comeback;

    internal static void Install()
    {
        // A field reference lets the private flag be both read and assigned through Invoke.
        _comeback = AccessTools.FieldRefAccess<Weapon, bool>("instantComebackOnFire");
        GameHook.Add(typeof(Weapon), "WeaponAnimation", null, typeof(ViewmodelClimb), "AnimationPrefix", null, () => GalroBexPlugin.NoViewmodelClimb.Value, -1, -1, "AnimationFinalizer");
        GalroBexPlugin.OnChange(GalroBexPlugin.NoViewmodelClimb, () => { });
    }

    private static void AnimationPrefix(Weapon __instance, out bool __state)
    {
        // __state starts false, so a failure before the flag is set leaves nothing for the
        // finalizer to undo.
        __state = false;
        try
        {
            // If the flag is already on, this patch leaves it alone and __state stays false, so
            // the finalizer never clears a flag it did not set.
            if (_comeback.Invoke(__instance) || __instance.behaviour == null)
                return;
            _comeback.Invoke(__instance) = true;
            __state = true;
        }
        catch (Exception e)
        {
            GalroBexPlugin.LogErrorOnce(e, "AnimationPrefix");
        }
    }

    /// <summary>
    /// A finalizer runs whether WeaponAnimation returns or throws. Returning __exception unchanged
    /// passes any exception on as before.
    /// </summary>
    private static Exception AnimationFinalizer(Weapon __instance, bool __state, Exception __exception)
    {
        try
        {
            // Every way out: never leave the flag on that this patch turned on.
            if (__state && __instance != null)
                _comeback.Invoke(__instance) = false;
        }
        catch (Exception e)
        {
            GalroBexPlugin.LogErrorOnce(e, "AnimationFinalizer");
        }
        return __exception;
    }
}

/// Removes ejected bullet casings: each case object is destroyed as soon as its script wakes, and its collision handling is skipped.
internal static class BulletCasings
{
    internal static void Install()
    {
        var gate = new Func<bool>(() => GalroBexPlugin.NoBulletCasings.Value);
        GameHook.Add(typeof(EjectedCaseScript), "Awake", null, typeof(BulletCasings), null, "MadePostfix", gate, -1, -1, null);
        GameHook.Add(typeof(EjectedCaseScript), "OnParticleCollision", null, typeof(BulletCasings), "LandedPrefix", null, gate, -1, -1, null);
        GalroBexPlugin.OnChange(GalroBexPlugin.NoBulletCasings, () => { });
    }

    private static void MadePostfix(EjectedCaseScript __instance)
    {
        try
        {
            // Destroy takes effect at the end of the frame, so the collision prefix still covers
            // the rest of that frame.
            if (__instance != null)
                UnityEngine.Object.Destroy(__instance.gameObject);
        }
        catch (Exception e)
        {
            GalroBexPlugin.LogErrorOnce(e, "MadePostfix");
        }
    }

    /// <summary>
    /// False skips the original collision handler every time.
    /// </summary>
    private static bool LandedPrefix()
    {
        return false;
    }
}

/// Hides the FPS and ping readouts by disabling their HUD components and text, and the pause menu's minimal counters.
internal static class Stats
{
    private static AccessTools.FieldRef<HUD, bool> _fps, _ping;

    private static readonly List<HUD> Counters = new List<HUD>();
    private static readonly HashSet<Behaviour> Hidden = new HashSet<Behaviour>();

    internal static void Install()
    {
        _fps = AccessTools.FieldRefAccess<HUD, bool>("fpsDisplay");
        _ping = AccessTools.FieldRefAccess<HUD, bool>("pingDisplay");
        GalroBexPlugin.Harmony.Patch(GalroBexPlugin.Target(typeof(HUD), "Awake"), postfix: GalroBexPlugin.Patch(typeof(Stats), nameof(HudAwakePostfix)));
        GalroBexPlugin.HideFps.SettingChanged += (sender, args) => ApplyAll();
        GalroBexPlugin.HidePing.SettingChanged += (sender, args) => ApplyAll();
    }

    private static void HudAwakePostfix(HUD __instance)
    {
        try
        {
            // HUDs that show neither counter are left alone.
            if (!_fps.Invoke(__instance) && !_ping.Invoke(__instance))
                return;
            // Destroyed HUDs and parts compare equal to null and are pruned before the lists grow.
            Counters.RemoveAll(c => c == null);
            Hidden.RemoveWhere(b => b == null);
            Counters.Add(__instance);
            Apply(__instance);
        }
        catch (Exception e)
        {
            GalroBexPlugin.LogErrorOnce(e, "HudAwakePostfix");
        }
    }

    /// Every known counter and the pause menu's minimal counters, re-applied when a setting changes.
    internal static void ApplyAll()
    {
        try
        {
            Counters.RemoveAll(c => c == null);
            foreach (var h in Counters)
                Apply(h);
            var pm = PauseManager.Instance;
            if (pm == null)
                return;
            Show(pm.minimalFpsText, !GalroBexPlugin.HideFps.Value);
            Show(pm.minimalPingText, !GalroBexPlugin.HidePing.Value);
        }
        catch (Exception e)
        {
            GalroBexPlugin.LogErrorOnce(e, "ApplyAll");
        }
    }

    /// One counter: its own text (Graphic), the counter component itself and, when it has exactly one sibling without children or HUD, that sibling's Graphic.
    private static void Apply(HUD counter)
    {
        // A HUD without fpsDisplay is treated as the ping counter.
        bool show = !(_fps.Invoke(counter) ? GalroBexPlugin.HideFps.Value : GalroBexPlugin.HidePing.Value);
        Show(counter.GetComponent<UnityEngine.UI.Graphic>(), show);
        Show(counter, show);
        var parent = counter.transform.parent;
        // The twin is used only when the parent holds exactly this counter and one other child.
        if (parent == null || parent.childCount != 2)
            return;
        var twin = parent.GetChild(0) == counter.transform ? parent.GetChild(1) : parent.GetChild(0);
        if (twin.childCount != 0 || twin.GetComponent<HUD>() != null)
            return;
        Show(twin.GetComponent<UnityEngine.UI.Graphic>(), show);
    }

    private static void Show(Behaviour part, bool show)
    {
        if (part == null)
            return;
        if (!show)
        {
            // Hidden records only parts this class disabled. Showing again re-enables those alone,
            // never a part the game turned off itself.
            if (part.enabled && Hidden.Add(part))
                part.enabled = false;
        }
        else if (Hidden.Remove(part))
        {
            part.enabled = true;
        }
    }
}
