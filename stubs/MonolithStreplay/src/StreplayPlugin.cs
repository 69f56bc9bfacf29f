// Stand-in for the old MONOLITH-STREPLAY add-on (its build is not available here): it hooks the game's shots under its own Harmony id.
using BepInEx;
using HarmonyLib;

namespace MonolithStreplay
{
    [BepInPlugin("brarafen.straftat.monolithstreplay", "MONOLITH-STREPLAY", "1.0.3")]
    public class StreplayPlugin : BaseUnityPlugin
    {
        public static int Shots;

        private void Awake()
        {
            new Harmony("brarafen.straftat.monolithstreplay").Patch(AccessTools.Method(typeof(Weapon), "OnShoot"),
                postfix: new HarmonyMethod(typeof(StreplayPlugin), nameof(Shot)));
            Logger.LogInfo("Hooked the game's shots");
        }

        // Each shot is counted, as the add-on marked shots for the replay's hitmarkers.
        private static void Shot() { Shots++; }
    }
}
