/*
 * Posts a configured chat line automatically after a win. Install listens for scene loads, and
 * when "VictoryScene" loads with AutoGg on, Say runs as a coroutine on the Host object.
 */
using System;
using System.Collections;
using HeathenEngineering.DEMO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GalroBex
{
    internal static class GgLine
    {
        internal static void Install()
        {
            Scenes.Loaded += delegate(Scene scene, LoadSceneMode mode)
            {
                if (scene.name == "VictoryScene" && GalroBexPlugin.AutoGg.Value)
                    Host.Run(Say());
            };
        }

        /// <summary>
        /// Waits briefly after the victory screen loads, then sends the configured line,
        /// flattened to one line, to the lobby chat.
        /// </summary>
        private static IEnumerator Say()
        {
            // Realtime wait, so it still elapses if the time scale is zero.
            yield return new WaitForSecondsRealtime(1.5f);

            // Null becomes empty and line breaks become spaces, e.g. "gg\r\nwp" gives "gg  wp".
            string text = (GalroBexPlugin.GgMessage.Value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (text.Length == 0)
                yield break;

            // The true argument also searches inactive objects.
            LobbyChatUILogic chat = UnityEngine.Object.FindObjectOfType<LobbyChatUILogic>(true);
            if (chat == null)
            {
                GalroBexPlugin.Note("Auto GG: no lobby chat on the victory screen");
                yield break;
            }

            try { chat.SendChatMessage(text); }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "Say"); }
        }
    }
}
