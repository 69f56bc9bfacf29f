/*
 * Silences incoming voice, chat and taunts on this client, each from its own config toggle. Every
 * hook's condition reads its toggle, and any toggle change runs RefreshAll, so patches are added
 * or removed while the game runs.
 */
using BepInEx.Configuration;
using FishNet.Object;
using HeathenEngineering.DEMO;
using HeathenEngineering.SteamworksIntegration;
using System;
using UnityEngine;

namespace GalroBex
{
    internal static class Mute
    {
        internal static void Install()
        {
            ConfigEntry<bool> voice = GalroBexPlugin.MuteVoice;
            ConfigEntry<bool> text = GalroBexPlugin.MuteText;
            ConfigEntry<bool> taunts = GalroBexPlugin.MuteTaunts;

            // Two receivers, because the voice relay may arrive on either one.
            GameHook.Add(typeof(ClientInstance), "RpcLogic___PlayVoiceChatObservers_3345084894", null,
                typeof(Mute), nameof(Skip), null, () => voice.Value);
            GameHook.Add(typeof(FirstPersonController), "RpcLogic___PlayVoiceChatObservers_3345084894", null,
                typeof(Mute), nameof(Skip), null, () => voice.Value);

            GameHook.Add(typeof(LobbyChatUILogic), "HandleChatMessage", null,
                typeof(Mute), nameof(TextPrefix), null, () => text.Value);

            GameHook.Add(typeof(FirstPersonController), "RpcLogic___AboubiPlayObservers_3316948804", null,
                typeof(Mute), nameof(TauntPrefix), null, () => taunts.Value);

            EventHandler flip = delegate { GameHook.RefreshAll(); };
            voice.SettingChanged += flip;
            text.SettingChanged += flip;
            taunts.SettingChanged += flip;

            GameHook.RefreshAll();
        }

        /// <summary>
        /// A Harmony prefix returning false skips the original method, so the received voice data
        /// is not played.
        /// </summary>
        private static bool Skip() { return false; }

        private static bool TextPrefix(LobbyChatMsg message)
        {
            // Only messages whose sender equals UserData.Me reach the original handler; all others
            // are dropped.
            return message.sender == UserData.Me;
        }

        private static bool TauntPrefix(FirstPersonController __instance)
        {
            // The taunt runs only on the controller this client owns; taunts from other players
            // are skipped.
            return __instance.IsOwner;
        }
    }
}
