using System;
using HarmonyLib;
using static GalroBex.GalroBexPlugin;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace GalroBex;

/// <summary>
/// Switches a scene's <see cref="CameraEffect"/> off while there is nothing for it to show.
///
/// The effect is disabled as soon as it wakes, enabled again when it takes a hit or is
/// suppressed, and disabled once more after rendering when both its damage and suppression
/// values are back at zero.
/// </summary>
internal static class IdleCameraEffect
{
    /// <summary>The shader values that keep the effect awake.</summary>
    private static readonly int Damage = Shader.PropertyToID("_Damage");
    private static readonly int Suppression = Shader.PropertyToID("_Suppression");

    internal static void Install()
    {
        Type owner = typeof(IdleCameraEffect);

        // Disable a scene's CameraEffect as soon as it wakes.
        GalroBexPlugin.Harmony.Patch(Target(typeof(CameraEffect), "Awake"), postfix: Patch(owner, nameof(SleepPostfix)));

        // Wake it when it takes a hit or is suppressed.
        GalroBexPlugin.Harmony.Patch(Target(typeof(CameraEffect), "TakeHit"), postfix: Patch(owner, nameof(WakePostfix)));
        // Harmony runs this postfix even when NearMiss's prefix skipped TrigSup.
        GalroBexPlugin.Harmony.Patch(Target(typeof(CameraEffect), "TrigSup"), postfix: Patch(owner, nameof(WakePostfix)));

        // Put it back to sleep once both values have faded to zero.
        GalroBexPlugin.Harmony.Patch(Target(typeof(CameraEffect), "OnRenderImage"), postfix: Patch(owner, nameof(DonePostfix)));
    }

    // --- disable / re-enable ---------------------------------------------------------------

    /// <summary>
    /// Disables the effect right after it wakes, provided it has its material.
    /// </summary>
    private static void SleepPostfix(CameraEffect __instance)
    {
        try
        {
            // Without a material, DonePostfix can never switch the effect off again, so such an
            // effect is left as the game set it.
            if (__instance != null && __instance.material != null)
            {
                __instance.enabled = false;
            }
        }
        catch (Exception e) { LogErrorOnce(e, "SleepPostfix"); }
    }

    private static void WakePostfix(CameraEffect __instance)
    {
        try
        {
            // Unity only calls OnRenderImage on enabled components, so the effect must be on
            // before the hit can be drawn.
            if (__instance != null && !__instance.enabled)
            {
                __instance.enabled = true;
            }
        }
        catch (Exception e) { LogErrorOnce(e, "WakePostfix"); }
    }

    private static void DonePostfix(CameraEffect __instance)
    {
        try
        {
            Material material = __instance != null ? __instance.material : null;
            // Checked after rendering, so the frame where both values reach zero still draws
            // before the effect sleeps.
            if (material != null && material.GetFloat(Damage) <= 0f && material.GetFloat(Suppression) <= 0f)
            {
                __instance.enabled = false;
            }
        }
        catch (Exception e) { LogErrorOnce(e, "DonePostfix"); }
    }
}
