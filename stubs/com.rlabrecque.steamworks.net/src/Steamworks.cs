// Stand-in for Steamworks.NET (the Steam client is not available here): the called members over in-memory data, no network.
using System.Collections.Generic;

namespace StandIn
{
    /// <summary>What the Steam client would tell; plain settings.</summary>
    public static class Steam
    {
        public static string PersonaName = "Player";
        public static ulong SteamId = 76561198000000001UL;
        public static bool Running = true;
        public static bool Recording;
    }
}

namespace Steamworks
{
    public struct CSteamID : System.IEquatable<CSteamID>
    {
        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID) { m_SteamID = ulSteamID; }

        public bool Equals(CSteamID other) { return m_SteamID == other.m_SteamID; }
        public override bool Equals(object other) { return other is CSteamID id && Equals(id); }
        public override int GetHashCode() { return m_SteamID.GetHashCode(); }
        public override string ToString() { return m_SteamID.ToString(); }
        public static bool operator ==(CSteamID x, CSteamID y) { return x.m_SteamID == y.m_SteamID; }
        public static bool operator !=(CSteamID x, CSteamID y) { return x.m_SteamID != y.m_SteamID; }
    }

    public static class SteamAPI
    {
        public static bool IsSteamRunning() { return StandIn.Steam.Running; }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() { return StandIn.Steam.PersonaName; }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() { return new CSteamID(StandIn.Steam.SteamId); }
        /// <summary>
        /// Unlike Steamworks.NET, which starts capturing the microphone, this stub only sets
        /// StandIn.Steam.Recording.
        /// </summary>
        public static void StartVoiceRecording() { StandIn.Steam.Recording = true; }
        public static void StopVoiceRecording() { StandIn.Steam.Recording = false; }
    }

    public static class SteamMatchmaking
    {
        private static readonly Dictionary<ulong, Dictionary<string, string>> Lobbies = new Dictionary<ulong, Dictionary<string, string>>();

        /// <summary>The lobby's value for the key; empty when it has none.</summary>
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            lock (Lobbies)
                return Lobbies.TryGetValue(steamIDLobby.m_SteamID, out var data) && data.TryGetValue(pchKey, out string v) ? v : "";
        }

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            if (pchKey == null) return false;
            lock (Lobbies)
            {
                // Any lobby id gets an entry on its first write, with no owner check, and the data
                // stays in this process; on Steam only the lobby's owner can set lobby data.
                if (!Lobbies.TryGetValue(steamIDLobby.m_SteamID, out var data)) Lobbies[steamIDLobby.m_SteamID] = data = new Dictionary<string, string>();
                data[pchKey] = pchValue ?? "";
            }
            return true;
        }
    }
}
