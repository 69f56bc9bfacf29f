// Stand-in for the Minimal Viewmodels Reborn plug-in (its build is not available here): it sets the weapon camera's FOV
// when the local player starts, through a Harmony patch under its own id.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MinimalViewmodels
{
    [BepInPlugin("kestrel.straftat.minimalviewmodels", "Minimal Viewmodels Reborn", "1.0.0")]
    public class MinimalViewmodelsPlugin : BaseUnityPlugin
    {
        private static ConfigEntry<float> fov;

        private void Awake()
        {
            fov = Config.Bind("Viewmodel", "Viewmodel FOV", 90f, "FOV of the weapon camera.");
            new Harmony("kestrel.straftat.minimalviewmodels").Patch(AccessTools.Method(typeof(PlayerSetup), "OnStartClient"),
                postfix: new HarmonyMethod(typeof(MinimalViewmodelsPlugin), nameof(Started)));
        }

        // The local player's weapon camera (cameras[1]) gets this mod's FOV.
        private static void Started(PlayerSetup __instance, Camera[] ___cameras)
        {
            if (__instance.IsOwner && ___cameras.Length > 1) ___cameras[1].fieldOfView = fov.Value;
        }
    }
}
