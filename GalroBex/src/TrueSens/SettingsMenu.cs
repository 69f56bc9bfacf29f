using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

using Object = UnityEngine.Object;

namespace TrueSens
{
    /// <summary>
    /// Finds the game's settings screen as it loads its values, and takes it over: the two-axis
    /// toggle gets a SwitchTakeover and the sensitivity rows a Takeover. The live ones are kept
    /// here, so a change of the plugin's settings reaches them.
    /// </summary>
    internal static class SettingsMenu
    {
        /// <summary>
        /// How many parents up a label is looked for. A row is rarely nested deeper.
        /// </summary>
        const int LabelDepth = 4;

        static readonly List<SwitchTakeover> switches = new List<SwitchTakeover>();
        static readonly List<Takeover> takeovers = new List<Takeover>();
        static bool warned;

        internal static void Patch(Harmony harmony)
        {
            // The screen loads its values whenever it's built or shown, so this is where it's found.
            harmony.Patch(AccessTools.Method(typeof(DisplayLoadValues), "LoadValues"),
                postfix: new HarmonyMethod(typeof(SettingsMenu), nameof(Loading)));
            // Screens that loaded before the plugin did are taken over now.
            foreach (var screen in Object.FindObjectsOfType<DisplayLoadValues>(true)) Loading(screen);
        }

        static void Loading(DisplayLoadValues __instance)
        {
            // A screen that can't be taken over keeps its sliders. The game's menu must still open.
            try { Attach(__instance); }
            catch (Exception e) { Warn(e); }
        }

        // One warning is enough: the same screen fails the same way each time it loads.
        static void Warn(Exception e)
        {
            if (warned) return;
            warned = true;
            Plugin.Log.LogWarning("The game's settings screen could not be taken over: " + e.Message);
        }

        static void Attach(DisplayLoadValues screen)
        {
            // Each screen is taken over once. Its own reloads and MONOLITH's land here again. The
            // Takeover goes first, so a toggle that fails isn't tried again on every load.
            if (screen == null || screen.GetComponent<Takeover>() != null) return;
            var go = screen.gameObject;
            go.AddComponent<Takeover>().Init(screen);
            foreach (var t in go.GetComponentsInChildren<Toggle>(true))
            {
                if (FindLabel(t.transform, s => s.Contains("axis")) == null) continue;
                go.AddComponent<SwitchTakeover>().Init(t);
                break;
            }
        }

        /// <summary>
        /// The text that labels a control: the first that passes the test, looked for in the
        /// control, then in each parent up, but never in a part that holds another control, where
        /// it would be that one's label. The test gets the text in lower case.
        /// </summary>
        internal static TextMeshProUGUI FindLabel(Transform control, Func<string, bool> test)
        {
            var at = control;
            for (int depth = 0; at != null && depth <= LabelDepth; depth++, at = at.parent)
            {
                foreach (var other in at.GetComponentsInChildren<Selectable>(true))
                    if (!other.transform.IsChildOf(control)) return null;
                foreach (var text in at.GetComponentsInChildren<TextMeshProUGUI>(true))
                    if (!string.IsNullOrEmpty(text.text) && test(text.text.ToLowerInvariant())) return text;
            }
            return null;
        }

        public static void Add(SwitchTakeover s) { switches.Add(s); }
        public static void Remove(SwitchTakeover s) { switches.Remove(s); }
        public static void Add(Takeover t) { takeovers.Add(t); }
        public static void Remove(Takeover t) { takeovers.Remove(t); }

        /// <summary>
        /// Brings every live screen in line with the plugin's settings. The Plugin's values are
        /// applied first, so a screen given back shows the game's own.
        /// </summary>
        internal static void Refresh()
        {
            // Backwards, and skipping destroyed ones, in case a refresh ends one. A screen that
            // fails doesn't keep the others from following.
            for (int i = switches.Count - 1; i >= 0; i--)
            {
                try { if (i < switches.Count && switches[i] != null) switches[i].Refresh(); }
                catch (Exception e) { Warn(e); }
            }
            for (int i = takeovers.Count - 1; i >= 0; i--)
            {
                try { if (i < takeovers.Count && takeovers[i] != null) takeovers[i].Refresh(); }
                catch (Exception e) { Warn(e); }
            }
        }
    }
}
