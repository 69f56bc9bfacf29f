// Stand-in for Heathen's Steamworks integration (the product is not available here): users, lobby chat and the callback pump, in memory over the Steamworks stand-in.
using System;
using System.Collections.Generic;
using HeathenEngineering.SteamworksIntegration;
using HeathenEngineering.SteamworksIntegration.API;
using Steamworks;
using UnityEngine;

namespace Heathen.Steamworks
{
    public static class SteamTools
    {
        /// <summary>Starts the hidden object that delivers Steam callbacks each frame.</summary>
        public static void Initialize() { Api.Ensure(); }
    }
}

namespace HeathenEngineering.SteamworksIntegration
{
    public struct UserData : IEquatable<UserData>
    {
        public CSteamID id;

        /// <summary>The local user.</summary>
        public static UserData Me => new UserData { id = SteamUser.GetSteamID() };

        public bool Equals(UserData other) { return id == other.id; }
        public override bool Equals(object other) { return other is UserData u && Equals(u); }
        public override int GetHashCode() { return id.GetHashCode(); }
        public static bool operator ==(UserData l, UserData r) { return l.id == r.id; }
        public static bool operator !=(UserData l, UserData r) { return l.id != r.id; }
    }

    public struct LobbyChatMsg
    {
        public UserData sender;
        public string message;
    }
}

namespace HeathenEngineering.SteamworksIntegration.API
{
    /// <summary>Runs the Steam callbacks that arrived since the last frame, while Steam runs.</summary>
    public class Api : MonoBehaviour
    {
        private static Api instance;
        private static readonly Queue<Action> Pending = new Queue<Action>();

        internal static void Ensure()
        {
            if (instance != null) return;
            GameObject go = new GameObject("[Steamworks]");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Api>();
        }

        internal static void Post(Action callback)
        {
            Ensure();
            Pending.Enqueue(callback);
        }

        private static bool steamRunning = true;

        // The callback pump, while Steam runs.
        private void Update()
        {
            if (!steamRunning) return;
            for (int n = Pending.Count; n > 0; n--) Pending.Dequeue()();
        }

        // Whether Steam still runs, checked after each frame's scripts.
        private void LateUpdate() { steamRunning = SteamAPI.IsSteamRunning(); }
    }
}

namespace HeathenEngineering.DEMO
{
    /// <summary>The lobby chat box: sends the local user's lines and keeps the lines received.</summary>
    public class LobbyChatUILogic : MonoBehaviour
    {
        public List<LobbyChatMsg> messages = new List<LobbyChatMsg>();

        /// <summary>Sends to the lobby; Steam hands every message back to its sender too.</summary>
        public void SendChatMessage(string message)
        {
            LobbyChatMsg sent = new LobbyChatMsg { sender = UserData.Me, message = message };
            Api.Post(() => { if (this != null) HandleChatMessage(sent); });
        }

        public void HandleChatMessage(LobbyChatMsg message)
        {
            messages.Add(message);
        }
    }
}
