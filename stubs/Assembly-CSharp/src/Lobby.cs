// Stand-in for the game's lobby, client, score and round scripts (Assembly-CSharp is not available here).
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

// One per connected player: its id, name and Steam id, and the player it spawns.
public class ClientInstance : NetworkBehaviour
{
    public static ClientInstance Instance;
    public static Dictionary<int, ClientInstance> playerInstances = new Dictionary<int, ClientInstance>();
    public string PlayerName;
    public ulong PlayerSteamID;
    public int PlayerId;
    public PlayerManager PlayerSpawner;
    public bool nonSteamworksTransport;
    public InputAction record;
    public AudioClip leaveSfx;
    public byte[] lastVoice;
    public bool recording;

    private void Awake()
    {
        PlayerSpawner = GetComponent<PlayerManager>();
        record = new InputAction("Record", InputActionType.Button, "<Keyboard>/v");
        record.started += ctx => { recording = true; SteamUser.StartVoiceRecording(); };
        record.canceled += ctx => { recording = false; SteamUser.StopVoiceRecording(); };
    }

    private void Start()
    {
        if (IsOwner) { Instance = this; record.Enable(); }
        RpcLogic___AddNewPlayer_2166193949(PlayerId);
        if (PauseManager.Instance != null) PauseManager.Instance.WriteLog(PlayerName + " joined the lobby");
        if (IsOwner && LobbyController.Instance != null) LobbyController.Instance.LocalPlayerController = this;
    }

    public void RpcLogic___AddNewPlayer_2166193949(int id)
    {
        PlayerId = id;
        playerInstances.Add(id, this);
    }

    public void RpcLogic___PlayVoiceChatObservers_3345084894(byte[] voiceData)
    {
        lastVoice = voiceData;
    }

    // Leaving: the entry goes, and for the local player the leave sound, the Steam lobby and the voice key.
    private void OnDisable()
    {
        playerInstances.Remove(PlayerId);
        LobbyController lc = LobbyController.Instance;
        if (lc == null || lc.LocalPlayerController != this) return;
        if (!SteamLobby.Instance.isInExplorationMap) SoundManager.Instance.PlaySound(leaveSfx);
        SteamLobby.Instance.LeaveSteamLobby(true);
        record.Disable();
        playerInstances.Clear();
    }
}

public class SteamLobby : MonoBehaviour
{
    public static SteamLobby Instance;
    public ulong CurrentLobbyID;
    public bool isInExplorationMap;
    public Toggle enemyOutlineToggle;
    public Toggle friendlyFireToggle;
    public bool inLobby;

    private void Awake()
    {
        Instance = this;
        Heathen.Steamworks.SteamTools.Initialize();
    }

    private void Start()
    {
        if (enemyOutlineToggle != null) enemyOutlineToggle.SetIsOnWithoutNotify(PlayerPrefs.GetInt("enemyOutline", 1) == 1);
        if (friendlyFireToggle != null) friendlyFireToggle.SetIsOnWithoutNotify(PlayerPrefs.GetInt("friendlyFire", 0) == 1);
    }

    public void LeaveSteamLobby(bool toMenu)
    {
        CurrentLobbyID = 0UL;
        inLobby = false;
    }
}

// A row of the player list and its copy on the tab screen.
public class PlayerListItems
{
    public PlayerListItem PlayerListItem;
    public PlayerListItem PlayerListItemTab;
}

public class PlayerListItem : MonoBehaviour
{
    public string PlayerName;
    public int PlayerIdNumber;
    public ulong PlayerSteamID;
    public TextMeshProUGUI PlayerNameText;

    public void SetPlayerValues()
    {
        if (PlayerNameText != null) PlayerNameText.text = PlayerName;
    }
}

public class LobbyController : MonoBehaviour
{
    public static LobbyController Instance;
    public ClientInstance LocalPlayerController;
    public Transform playerListContent;
    public Transform tabScreen;
    public Dictionary<int, PlayerListItems> PlayerIdToListItem = new Dictionary<int, PlayerListItems>();

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        UpdatePlayerList();
    }

    // Rows for new players, names kept up to date, rows of players who left removed.
    public void UpdatePlayerList()
    {
        foreach (KeyValuePair<int, ClientInstance> p in ClientInstance.playerInstances)
            if (!PlayerIdToListItem.ContainsKey(p.Key)) { CreateNewObjects(); break; }
        List<int> gone = new List<int>();
        foreach (KeyValuePair<int, PlayerListItems> row in PlayerIdToListItem)
        {
            ClientInstance c;
            if (!ClientInstance.playerInstances.TryGetValue(row.Key, out c) || c == null) { gone.Add(row.Key); continue; }
            row.Value.PlayerListItem.PlayerName = c.PlayerName;
            row.Value.PlayerListItem.SetPlayerValues();
        }
        foreach (int id in gone)
        {
            PlayerListItems row = PlayerIdToListItem[id];
            PlayerIdToListItem.Remove(id);
            if (row.PlayerListItem != null) Object.Destroy(row.PlayerListItem.gameObject);
            if (row.PlayerListItemTab != null) Object.Destroy(row.PlayerListItemTab.gameObject);
        }
    }

    public void CreateNewObjects()
    {
        foreach (KeyValuePair<int, ClientInstance> p in ClientInstance.playerInstances)
        {
            if (PlayerIdToListItem.ContainsKey(p.Key) || p.Value == null) continue;
            PlayerListItems row = new PlayerListItems { PlayerListItem = Row(p.Value, playerListContent), PlayerListItemTab = Row(p.Value, tabScreen) };
            PlayerIdToListItem.Add(p.Key, row);
        }
    }

    private static PlayerListItem Row(ClientInstance c, Transform parent)
    {
        GameObject go = new GameObject("PlayerListItem");
        go.transform.SetParent(parent, false);
        PlayerListItem item = go.AddComponent<PlayerListItem>();
        item.PlayerName = c.PlayerName;
        item.PlayerIdNumber = c.PlayerId;
        item.PlayerSteamID = c.PlayerSteamID;
        item.PlayerNameText = new GameObject("Name").AddComponent<TextMeshProUGUI>();
        item.PlayerNameText.transform.SetParent(go.transform, false);
        item.SetPlayerValues();
        return item;
    }
}

public class GameManager : NetworkBehaviour
{
    public static GameManager Instance;
    public List<NetworkConnection> ConnectionsToStartGame = new List<NetworkConnection>();
    public List<NetworkConnection> NetworkConnectionsReady = new List<NetworkConnection>();
    public int roundNumber;

    private void Awake()
    {
        Instance = this;
    }

    // A round's spawn reaching this client: the start screen shows and the countdown runs.
    public void RpcLogic___ObserversRoundSpawn_3428404692()
    {
        roundNumber++;
        if (PauseManager.Instance != null) PauseManager.Instance.onStartRoundScreen = true;
        foreach (ClientInstance c in ClientInstance.playerInstances.Values)
            if (c != null && c.PlayerSpawner != null && c.PlayerSpawner.IsOwner) c.PlayerSpawner.WaitForRoundStartCoroutineStart();
    }
}

public class ScoreManager : NetworkBehaviour
{
    public static ScoreManager Instance;
    public Dictionary<int, int> PlayerIdToTeamId = new Dictionary<int, int>();
    public Dictionary<int, int> TeamIdToScore = new Dictionary<int, int>();

    private void Awake()
    {
        Instance = this;
    }

    public int GetTeamId(int playerId)
    {
        int team;
        return PlayerIdToTeamId.TryGetValue(playerId, out team) ? team : playerId;
    }

    public void AddPoint(int teamId)
    {
        int score;
        TeamIdToScore.TryGetValue(teamId, out score);
        TeamIdToScore[teamId] = score + 1;
    }

    public void ResetScores()
    {
        TeamIdToScore.Clear();
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public TextMeshProUGUI playerName;
    public TextMeshProUGUI[] enemyName = new TextMeshProUGUI[0];
    public int round;

    private void Awake()
    {
        Instance = this;
    }

    // The end of a round: the names of the players on the round screen, then the next round.
    public void NextRoundCall()
    {
        round++;
        int i = 0;
        foreach (ClientInstance c in ClientInstance.playerInstances.Values)
        {
            if (c == null) continue;
            if (c.IsOwner) { if (playerName != null) playerName.text = c.PlayerName; }
            else if (i < enemyName.Length) { if (enemyName[i] != null) enemyName[i].text = c.PlayerName; i++; }
        }
        if (PauseManager.Instance != null) PauseManager.Instance.onEndRoundScreen = true;
    }
}

public class Playlist
{
    public string Name;
    public string[] Maps;
    public bool IsPreset;

    public Playlist(string name, string[] maps, bool isPreset)
    {
        Name = name;
        Maps = maps;
        IsPreset = isPreset;
    }
}

public class MapsManager : MonoBehaviour
{
    public static MapsManager Instance;
    public List<Playlist> Playlists = new List<Playlist>();
    public int selectedPlaylistIndex;
    public int activePlaylistIndex = -1;
    public TextMeshProUGUI activePlaylistText;
    public TextMeshProUGUI currentPlaylistText;
    public List<string> shownMaps = new List<string>();
    public bool saved;

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        LoadState();
    }

    public void AddPresetPlaylists()
    {
        Playlists.Add(new Playlist("Classic", new[] { "Crossroads", "Factory", "Harbor" }, true));
        Playlists.Add(new Playlist("Small maps", new[] { "Attic", "Bathroom" }, true));
    }

    public void LoadState()
    {
        if (Playlists.Count == 0) AddPresetPlaylists();
        selectedPlaylistIndex = Mathf.Clamp(PlayerPrefs.GetInt("selectedPlaylist", 0), 0, Playlists.Count - 1);
        activePlaylistIndex = PlayerPrefs.GetInt("activePlaylist", -1);
        UpdatePlaylists(false);
    }

    public void UpdatePlaylists(bool save)
    {
        if (activePlaylistIndex >= Playlists.Count) activePlaylistIndex = -1;
        if (activePlaylistText != null) activePlaylistText.text = activePlaylistIndex < 0 ? "all maps" : Playlists[activePlaylistIndex].Name;
        if (currentPlaylistText != null && selectedPlaylistIndex < Playlists.Count) currentPlaylistText.text = Playlists[selectedPlaylistIndex].Name;
        if (!save) return;
        PlayerPrefs.SetInt("selectedPlaylist", selectedPlaylistIndex);
        PlayerPrefs.SetInt("activePlaylist", activePlaylistIndex);
        saved = true;
    }

    public void PopulateMapsFromPlayList(int index)
    {
        shownMaps.Clear();
        if (index >= 0 && index < Playlists.Count && Playlists[index].Maps != null) shownMaps.AddRange(Playlists[index].Maps);
    }
}

public class PlayerNameGradientManager : MonoBehaviour
{
    public static PlayerNameGradientManager Instance;

    private void Awake()
    {
        Instance = this;
    }

    public string GetPersonaName()
    {
        return SteamFriends.GetPersonaName();
    }
}
