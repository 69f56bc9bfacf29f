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
        /// Last cut, so that a line written again every frame is searched once and
        /// not once per frame it is on screen.
        /// </summary>
        static string _from;
        /// <summary>
        /// One cache shared by both prompts; switching between them triggers a fresh search.
        /// </summary>
        static string _to;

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

                Cut(manager.grabPopup);
                Cut(manager.interactPopup);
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
        static void Cut(TMP_Text text)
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
            if (ReferenceEquals(shown, _from) || shown == _from)
            {
                // The game wrote the full line again, so the cut form is put back.
                text.text = _to;
                return;
            }

            // Already cut by the other prompt hook this frame: left as it is.
            if (shown == _to)
                return;

            // Only the last bracket goes: "Pick up [Gun] [E]" becomes "Pick up [Gun]", and "Grab
            // [E]" becomes "Grab".
            var open = shown.LastIndexOf(" [", StringComparison.Ordinal);
            // A line with no " [" is neither cut nor cached.
            if (open < 0)
                return;

            _from = shown;
            _to = shown.Substring(0, open);
            text.text = _to;
        }
    }
}
