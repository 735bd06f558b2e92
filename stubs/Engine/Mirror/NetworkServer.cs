// Stand-in for Mirror (the networking library), in-process: the server and its clients live in this one process
// and share the same objects, as in Mirror's host mode. Nothing is serialized or sent: [Command], [ClientRpc],
// [TargetRpc], [SyncVar] and [Server] are plain attributes and those calls run directly on the shared object.
//
// - NetworkServer: `connections` (every client, this process's own included), Spawn/Destroy of networked objects.
//   Spawned objects belong to the server's world: Spawn activates them and moves them to DontDestroyOnLoad, so a
//   client's scene load does not take them (a separate server process would keep them too).
// - NetworkClient: this process's own client (NetworkManager.StartClient). Its connection is the server's
//   connection for it, so `NetworkClient.connection == player.connectionToClient`.
// - NetworkClient.ConnectAnother(): connects one more client (another player, whose client is not in this process):
//   the server adds a connection and runs OnServerAddPlayer for it; its Player is spawned but not local
//   (isLocalPlayer false, no OnStartLocalPlayer). Returns the new connection, or null when no server listens.
// - NetworkConnection.Disconnect(): the link is gone: the server removes the connection and runs OnServerDisconnect;
//   when it is this process's own client, that client then runs OnClientDisconnect (whose default stops the client).
//   NetworkManager.StopClient is a client that leaves: the server runs OnServerDisconnect, the client OnStopClient.
// - StartServer spawns the networked objects already in the scenes (active ones); an object made later (e.g. the
//   server's MatchMaker, which destroys itself when no server is active) is spawned with NetworkServer.Spawn.
// - Order on spawn: OnStartServer, then (when this process's client is ready) OnStartClient, then
//   OnStartLocalPlayer for the local player. On destroy: OnStopClient, OnStopServer.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Mirror
{
    [AttributeUsage(AttributeTargets.Method)] public sealed class ServerAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class CommandAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ClientRpcAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class TargetRpcAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SyncVarAttribute : Attribute { public string hook; }

    public abstract class NetworkConnection
    {
        public readonly int connectionId;
        public NetworkIdentity identity { get; internal set; }

        internal NetworkConnection(int connectionId) { this.connectionId = connectionId; }

        public abstract void Disconnect();
        public override string ToString() => $"connection({connectionId})";
    }

    public sealed class NetworkConnectionToClient : NetworkConnection
    {
        /// <summary>True for the connection of this process's own client (NetworkManager.StartClient).</summary>
        internal readonly bool local;

        internal NetworkConnectionToClient(int connectionId, bool local) : base(connectionId) { this.local = local; }

        public override void Disconnect()
        {
            if (!NetworkServer.RemoveConnection(this)) return;
            if (local && NetworkClient.connection == this) NetworkClient.Lost();
        }
    }

    public static class NetworkServer
    {
        static uint nextNetId = 1;
        static int nextConnectionId = 1;
        internal static readonly List<NetworkIdentity> spawned = new List<NetworkIdentity>();

        public static bool active { get; internal set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();

        internal static NetworkConnectionToClient AddConnection(bool local)
        {
            var conn = new NetworkConnectionToClient(nextConnectionId++, local);
            connections[conn.connectionId] = conn;
            return conn;
        }

        /// <summary>Drops the connection and runs OnServerDisconnect for it; false when it was already gone.</summary>
        internal static bool RemoveConnection(NetworkConnectionToClient conn)
        {
            if (!connections.Remove(conn.connectionId)) return false;
            var manager = NetworkManager.singleton;
            if (manager != null) Safe(() => manager.OnServerDisconnect(conn), "OnServerDisconnect");
            else DestroyPlayerForConnection(conn);
            return true;
        }

        internal static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            if (conn.identity != null) Destroy(conn.identity.gameObject);
            conn.identity = null;
        }

        /// <summary>Server gone: every connection is dropped (this process's client loses its link) and every
        /// spawned object destroyed.</summary>
        internal static void Shutdown()
        {
            bool localLost = connections.Values.Any(c => c.local) && NetworkClient.isConnected;
            connections.Clear();
            foreach (var identity in spawned.ToArray()) if (identity != null) Destroy(identity.gameObject);
            spawned.Clear();
            active = false;
            if (localLost) NetworkClient.Lost();
        }

        public static void Spawn(GameObject obj) => SpawnObject(obj, null);

        /// <summary>At server start: spawns the networked objects already in the scenes (active ones; an inactive
        /// GameObject is taken for a prefab).</summary>
        internal static void SpawnObjects()
        {
            foreach (var identity in Object.FindObjectsOfType<NetworkIdentity>()) SpawnObject(identity.gameObject, null);
        }

        internal static void SpawnObject(GameObject obj, NetworkConnectionToClient owner)
        {
            if (!active)
            {
                Debug.LogError($"SpawnObject for {obj}, NetworkServer is not active. Cannot spawn objects without an active server.");
                return;
            }
            if (!obj.TryGetComponent(out NetworkIdentity identity))
            {
                Debug.LogError($"SpawnObject {obj} has no NetworkIdentity. Please add a NetworkIdentity to {obj}");
                return;
            }
            if (spawned.Contains(identity)) return;
            Object.DontDestroyOnLoad(obj);
            if (!obj.activeSelf) obj.SetActive(true);
            identity.netId = nextNetId++;
            identity.isServer = true;
            identity.isClient = identity.clientStarted = false;
            identity.connectionToClient = owner;
            identity.isLocalPlayer = owner != null && owner.local && owner.identity == identity;
            if (identity.isLocalPlayer) NetworkClient.localPlayer = identity;
            spawned.Add(identity);
            foreach (var b in identity.Behaviours) Safe(b.OnStartServer, "OnStartServer");
            NetworkClient.StartObject(identity);
        }

        public static void Destroy(GameObject obj)
        {
            if (obj == null) return;
            if (obj.TryGetComponent(out NetworkIdentity identity) && spawned.Remove(identity))
            {
                if (identity.clientStarted)
                    foreach (var b in identity.Behaviours) Safe(b.OnStopClient, "OnStopClient");
                identity.clientStarted = false;
                foreach (var b in identity.Behaviours) Safe(b.OnStopServer, "OnStopServer");
                var owner = identity.connectionToClient;
                if (owner != null && owner.identity == identity) owner.identity = null;
                if (NetworkClient.localPlayer == identity) NetworkClient.localPlayer = null;
            }
            Object.Destroy(obj);
        }

        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            if (!player.TryGetComponent(out NetworkIdentity identity))
            {
                Debug.LogWarning($"AddPlayer: player GameObject has no NetworkIdentity. Please add a NetworkIdentity to {player}");
                return false;
            }
            if (conn.identity != null)
            {
                Debug.Log("AddPlayer: player object already exists");
                return false;
            }
            conn.identity = identity;
            SpawnObject(player, conn);
            return true;
        }

        internal static void Safe(Action action, string what)
        {
            try { action(); }
            catch (Exception e) { Debug.LogError($"Exception in {what}: {e.Message}"); Debug.LogException(e); }
        }
    }

    public static class NetworkClient
    {
        static int attempt;
        internal static bool ready;

        /// <summary>Started: connecting or connected.</summary>
        public static bool active { get; private set; }
        public static bool isConnected { get; private set; }
        public static NetworkConnection connection { get; private set; }
        public static NetworkIdentity localPlayer { get; internal set; }

        /// <summary>NetworkManager.StartClient: connects at once to the server of this process when it listens on the
        /// transport's port; otherwise the connect fails on the next frame (OnClientDisconnect), as a refused one does.</summary>
        internal static void Connect(NetworkManager manager)
        {
            active = true;
            int mine = ++attempt;
            if (!NetworkServer.active || manager.transport == null || !manager.transport.ServerReachable())
            {
                PlayerLoop.Post(() =>
                {
                    if (mine != attempt || !active || isConnected) return;
                    Debug.LogWarning($"Client failed to connect to {manager.networkAddress}");
                    active = false;
                    NetworkServer.Safe(manager.OnClientDisconnect, "OnClientDisconnect");
                });
                return;
            }
            connection = NetworkServer.AddConnection(local: true);
            isConnected = true;
            NetworkServer.Safe(manager.OnClientConnect, "OnClientConnect");
        }

        /// <summary>The client is ready: it sees every spawned object (OnStartClient).</summary>
        internal static void Ready()
        {
            if (!isConnected) return;
            ready = true;
            foreach (var identity in NetworkServer.spawned.ToArray()) StartObject(identity);
        }

        /// <summary>Asks the server for this client's player (OnServerAddPlayer).</summary>
        internal static void AddPlayer()
        {
            var manager = NetworkManager.singleton;
            if (connection is NetworkConnectionToClient conn && manager != null)
                NetworkServer.Safe(() => manager.OnServerAddPlayer(conn), "OnServerAddPlayer");
        }

        internal static void StartObject(NetworkIdentity identity)
        {
            if (!ready || identity == null || identity.clientStarted) return;
            identity.clientStarted = true;
            identity.isClient = true;
            foreach (var b in identity.Behaviours) NetworkServer.Safe(b.OnStartClient, "OnStartClient");
            if (identity.isLocalPlayer)
                foreach (var b in identity.Behaviours) NetworkServer.Safe(b.OnStartLocalPlayer, "OnStartLocalPlayer");
        }

        /// <summary>The server dropped this client's connection.</summary>
        internal static void Lost()
        {
            if (!isConnected) return;
            isConnected = false;
            var manager = NetworkManager.singleton;
            if (manager != null) NetworkServer.Safe(manager.OnClientDisconnect, "OnClientDisconnect");
            else Stop();
        }

        /// <summary>This client leaves: its objects stop (OnStopClient) and the server drops its connection.</summary>
        internal static void Stop()
        {
            var conn = connection as NetworkConnectionToClient;
            attempt++;
            active = false;
            isConnected = false;
            ready = false;
            connection = null;
            foreach (var identity in NetworkServer.spawned.ToArray())
            {
                if (identity == null || !identity.clientStarted) continue;
                identity.clientStarted = false;
                identity.isClient = false;
                foreach (var b in identity.Behaviours) NetworkServer.Safe(b.OnStopClient, "OnStopClient");
            }
            localPlayer = null;
            if (conn != null) NetworkServer.RemoveConnection(conn);
        }

        /// <summary>Connects one more client (another player) to the server of this process: a new connection whose
        /// player the server adds (OnServerAddPlayer) and which is not local. Null when no server listens.</summary>
        public static NetworkConnectionToClient ConnectAnother()
        {
            var manager = NetworkManager.singleton;
            if (!NetworkServer.active || manager == null || manager.transport == null || !manager.transport.ServerReachable())
            {
                Debug.LogWarning("ConnectAnother: no server listens in this process");
                return null;
            }
            var conn = NetworkServer.AddConnection(local: false);
            NetworkServer.Safe(() => manager.OnServerAddPlayer(conn), "OnServerAddPlayer");
            return conn;
        }
    }
}
