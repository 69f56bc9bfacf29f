using System;
using HarmonyLib;
using TMPro;

namespace GalroBex
{
    /// <summary>
    /// Removes the bracketed key hint from the end of the grab and interact
    /// prompts, leaving only their words.
    /// </summary>
    internal static class KeyPrompt
    {
        /// <summary>
        /// Last cut of each prompt (0 grab, 1 interact), so that a line written again every frame
        /// is searched once and not once per frame it is on screen.
        /// </summary>
        static readonly string[] _from = new string[2];
        static readonly string[] _to = new string[2];

        internal static void Install()
        {
            var cut = GalroBexPlugin.Patch(typeof(KeyPrompt), "Postfix");

            // Runs after the game has written the prompts.
            GalroBexPlugin.Harmony.Patch(
                GalroBexPlugin.Target(typeof(PlayerPickup), "HandleInteractEnvironment"),
                postfix: cut);

            GalroBexPlugin.Harmony.Patch(
                GalroBexPlugin.Target(typeof(PlayerPickup), "HandleInteractionCheck"),
                postfix: cut);
        }

        static void Postfix()
        {
            if (!GalroBexPlugin.HideKeyPrompt.Value)
                return;

            try
            {
                var manager = PauseManager.Instance;
                if (manager == null)
                    return;

                Cut(manager.grabPopup, 0);
                Cut(manager.interactPopup, 1);
            }
            catch (Exception error)
            {
                GalroBexPlugin.LogErrorOnce(error);
            }
        }

        /// <summary>
        /// Takes the bracketed tail off the end of shown text, leaving the words.
        ///
        /// Only a line that ends in "]" and holds a " [" is cut; anything else is
        /// left alone.
        /// </summary>
        static void Cut(TMP_Text text, int i)
        {
            // A hidden prompt is left as it is.
            if (text == null || !text.gameObject.activeSelf)
                return;

            var shown = text.text;
            // The cheap test on the last character comes before any search.
            if (string.IsNullOrEmpty(shown) || shown[shown.Length - 1] != ']')
                return;

            // Only changes when the line does, so the same line is not searched
            // for its bracket twice in a row.
            if (ReferenceEquals(shown, _from[i]) || shown == _from[i])
            {
                // The game wrote the full line again, so the cut form is put back.
                text.text = _to[i];
                return;
            }

            // Already cut by the other prompt hook this frame: left as it is.
            if (shown == _to[i])
                return;

            // Only the last bracket goes: "Pick up [Gun] [E]" becomes "Pick up [Gun]", and "Grab
            // [E]" becomes "Grab".
            var open = shown.LastIndexOf(" [", StringComparison.Ordinal);
            // A line with no " [" is neither cut nor cached.
            if (open < 0)
                return;

            _from[i] = shown;
            _to[i] = shown.Substring(0, open);
            text.text = _to[i];
        }
    }
}
