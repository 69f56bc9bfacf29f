using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static GalroBex.GalroBexPlugin;

namespace GalroBex;

/// <summary>
/// Suppresses the vignette flash on a near-miss.
///
/// The prefix is only applied while <see cref="HideNearMissVignette"/> is on, so switching it off brings the flash back without a restart.
/// </summary>
internal static class NearMiss
{
    internal static void Install()
    {
        // Prefix-only and gated: when off, TrigSup runs unmodified.
        GameHook.Add(typeof(CameraEffect), "TrigSup", null, typeof(NearMiss), nameof(VignettePrefix), null,
            () => HideNearMissVignette.Value, -1, -1, null);
        HideNearMissVignette.SettingChanged += (_, _) => GameHook.RefreshAll();
    }

    /// <summary>
    /// Returning false skips TrigSup entirely, so no flash starts. Postfixes on TrigSup, such as
    /// IdleCameraEffect's, still run.
    /// </summary>
    private static bool VignettePrefix() => false;
}
