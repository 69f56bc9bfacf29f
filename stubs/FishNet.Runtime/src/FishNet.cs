// Stand-in for FishNet's runtime types: manager, connections, network objects and behaviours (FishNet is not available here; nothing goes over a network).
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        /// <summary>The network manager that woke last and still exists.</summary>
        public static NetworkManager NetworkManager => NetworkManager.Current != null ? NetworkManager.Current : null;
    }
}

namespace FishNet.Transporting
{
    public enum Channel { Reliable, Unreliable }
}

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        public NetworkConnection(int clientId) { ClientId = clientId; }

        public int ClientId { get; }
        public HashSet<NetworkObject> Objects { get; } = new HashSet<NetworkObject>();
        public NetworkObject FirstObject { get; private set; }

        /// <summary>Picks the first still existing owned object.</summary>
        internal void SetFirstObject()
        {
            FirstObject = null;
            foreach (NetworkObject o in Objects)
                if (o != null) { FirstObject = o; return; }
        }
    }
}

namespace FishNet.Object
{
    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>Settable here; a local single player owns what it sees.</summary>
        public bool IsOwner { get; set; } = true;
    }

    public class NetworkObject : MonoBehaviour
    {
        public int ObjectId { get; private set; } = -1;

        /// <summary>Spawned when it wakes while a network manager exists.</summary>
        private void Awake()
        {
            NetworkManager nm = InstanceFinder.NetworkManager;
            if (nm == null) return;
            ObjectId = nm.NextObjectId++;
            // Any network object that wakes while a manager exists goes into both Spawned tables
            // at once, under a local id that counts up from 0. In FishNet, the server spawns
            // objects, with ServerManager.Spawn for instantiated ones, and clients learn of them
            // over the network.
            nm.ServerManager.Objects.Spawned[ObjectId] = this;
            nm.ClientManager.Objects.Spawned[ObjectId] = this;
        }

        /// <summary>Destroyed: despawned, and waits for the clients' acknowledgement, which no network brings here.</summary>
        private void OnDestroy()
        {
            NetworkManager nm = InstanceFinder.NetworkManager;
            if (nm == null || ObjectId < 0) return;
            nm.ServerManager.Objects.Despawn(this);
            nm.ClientManager.Objects.Spawned.Remove(ObjectId);
        }
    }
}

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        internal static NetworkManager Current;
        internal int NextObjectId;

        public Client.ClientManager ClientManager { get; } = new Client.ClientManager();
        public Server.ServerManager ServerManager { get; } = new Server.ServerManager();
        public Scened.SceneManager SceneManager { get; } = new Scened.SceneManager();
        public Timing.TimeManager TimeManager { get; } = new Timing.TimeManager();

        private void Awake()
        {
            Current = this;
            ServerManager.Clients[0] = ClientManager.Clients[0] = ClientManager.Connection;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += SceneManager.Loaded;
        }

        private void OnDestroy()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= SceneManager.Loaded;
            if (Current == this) Current = null;
        }

        private void Update() { TimeManager.Step(Time.unscaledDeltaTime); }
    }
}

namespace FishNet.Managing.Object
{
    public abstract class ManagedObjects
    {
        public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>();
    }
}

namespace FishNet.Managing.Client
{
    public class ClientObjects : Object.ManagedObjects { }

    public class ClientManager
    {
        /// <summary>The local client's connection (host: id 0).</summary>
        public NetworkConnection Connection { get; } = new NetworkConnection(0);
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();
        public ClientObjects Objects { get; } = new ClientObjects();
    }
}

namespace FishNet.Managing.Server
{
    public class ServerObjects : Object.ManagedObjects
    {
        private readonly Dictionary<int, NetworkObject> _pendingDestroy = new Dictionary<int, NetworkObject>();

        internal void Despawn(NetworkObject o)
        {
            Spawned.Remove(o.ObjectId);
            _pendingDestroy[o.ObjectId] = o;
        }
    }

    public class ServerManager
    {
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();
        public ServerObjects Objects { get; } = new ServerObjects();
    }
}

namespace FishNet.Managing.Scened
{
    public class SceneManager
    {
        /// <summary>
        /// In this stub the event has no arguments and fires for every Unity scene load that
        /// sceneLoaded reports, however the scene was loaded. FishNet's OnLoadEnd passes
        /// SceneLoadEndEventArgs and reports loads made through its own scene manager.
        /// </summary>
        public event Action OnLoadEnd;

        internal void Loaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode) { OnLoadEnd?.Invoke(); }
    }
}

namespace FishNet.Managing.Timing
{
    public class TimeManager
    {
        private float owed;

        public event Action OnUpdate;
        public event Action OnTick;
        public ushort TickRate { get; set; } = 30;
        public uint Tick { get; private set; }
        /// <summary>Milliseconds to the server and back; nothing travels here, so 0 unless set.</summary>
        public long RoundTripTime { get; set; }

        internal void Step(float dt)
        {
            OnUpdate?.Invoke();
            for (owed += dt; owed >= 1f / TickRate; owed -= 1f / TickRate) { Tick++; OnTick?.Invoke(); }
        }
    }
}

namespace FishNet.Component.Utility
{
    /// <summary>Shows the round trip time in the screen's corner.</summary>
    public class PingDisplay : MonoBehaviour
    {
        private void OnGUI()
        {
            FishNet.Managing.NetworkManager nm = InstanceFinder.NetworkManager;
            if (nm != null) GUI.Label(new Rect(10f, 10f, 200f, 25f), "Ping: " + nm.TimeManager.RoundTripTime + "ms");
        }
    }
}
