using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace Monolith
{
    /*
     * MONOLITH-STREPLAY patched the same things MONOLITH now does. When it is still installed,
     * its Harmony patches are taken off for this session so nothing is patched twice, and the
     * log says so.
     */
    internal static class Replays
    {
        /// <summary>
        /// Plugin GUID of the older add-on, also used here as its Harmony ID.
        /// </summary>
        private const string OldMod = "brarafen.straftat.monolithstreplay";

        internal static void Start()
        {
            // Nothing is done unless BepInEx loaded the older add-on.
            if (!Chainloader.PluginInfos.ContainsKey(OldMod)) return;
            // Removes only the patches registered under this exact Harmony ID, for the current
            // session only.
            new Harmony(OldMod).UnpatchAll(OldMod);
            BundlePlugin.Log.LogWarning("MONOLITH-STREPLAY is still installed. MONOLITH does its job now and " +
                "has switched its hooks off for this session. You can remove MONOLITH-STREPLAY.");
        }
    }
}
