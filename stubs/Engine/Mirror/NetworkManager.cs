// Stand-in for Mirror's NetworkManager and its transport, in-process (see NetworkServer.cs). StartServer listens
// on the transport's TCP port on 127.0.0.1 with a real TcpListener (so a client's reachability probe, a plain TCP
// connect, is real; probes are accepted and closed) and stops listening on StopServer. StartClient connects this
// process's client to that server: OnClientConnect, whose default makes the client ready and asks for its player
// (OnServerAddPlayer: instantiates playerPrefab and adds it for the connection; that player is the local one).
// When no server of this process listens on the transport's port, the connect fails on the next frame
// (OnClientDisconnect). StopServer drops every connection: a still connected client of this process loses its link
// (OnClientDisconnect), so stop the client first for a quiet end. Destroying the manager stops both.
// In batch mode, Start starts the server by itself (a headless server build). One manager at a time: a second one
// (e.g. the start scene loaded again) destroys itself; the first one lives on (DontDestroyOnLoad).
// The host must give the manager's GameObject its transport (a TelepathyTransport) and set playerPrefab.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using UnityEngine;

namespace Mirror
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; private set; }

        public string networkAddress = "localhost";
        public GameObject playerPrefab;
        public Transport transport;


        public virtual void Awake()
        {
            if (singleton != null && singleton != this)
            {
                Debug.LogWarning("Multiple NetworkManagers detected in the scene. Only one NetworkManager can exist at a time. The duplicate NetworkManager will be destroyed.");
                enabled = false;
                Destroy(gameObject);
                return;
            }
            singleton = this;
            DontDestroyOnLoad(gameObject);
            if (transport == null) transport = GetComponent<Transport>();
            if (transport == null) Debug.LogError("No Transport on Network Manager...add a transport and assign it.");
        }

        public virtual void Start()
        {
            if (Application.isBatchMode) StartServer();
        }

        public virtual void OnDestroy()
        {
            if (!ReferenceEquals(singleton, this)) return;
            StopClient();
            StopServer();
            singleton = null;
        }

        public void StartServer()
        {
            if (NetworkServer.active) { Debug.LogWarning("Server already started."); return; }
            if (transport == null) { Debug.LogError("No Transport on Network Manager...add a transport and assign it."); return; }
            if (!transport.ServerStart()) return;
            NetworkServer.active = true;
            NetworkServer.Safe(OnStartServer, "OnStartServer");
            NetworkServer.SpawnObjects();
        }

        public void StopServer()
        {
            if (!NetworkServer.active) return;
            transport?.ServerStop();
            NetworkServer.Shutdown();
        }

        public void StartClient()
        {
            if (NetworkClient.active) { Debug.LogWarning("Client already started."); return; }
            NetworkClient.Connect(this);
        }

        public void StopClient()
        {
            if (!NetworkClient.active) return;
            NetworkServer.Safe(OnStopClient, "OnStopClient");
            NetworkClient.Stop();
        }

        public virtual void OnStartServer() { }

        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            if (playerPrefab == null)
            {
                Debug.LogError("The PlayerPrefab is empty on the NetworkManager. Please setup a PlayerPrefab object.");
                return;
            }
            var player = Instantiate(playerPrefab);
            player.name = $"{playerPrefab.name} [connId={conn.connectionId}]";
            NetworkServer.AddPlayerForConnection(conn, player);
        }

        public virtual void OnServerDisconnect(NetworkConnectionToClient conn) => NetworkServer.DestroyPlayerForConnection(conn);

        public virtual void OnClientConnect()
        {
            if (!NetworkClient.ready) NetworkClient.Ready();
            NetworkClient.AddPlayer();
        }

        public virtual void OnClientDisconnect() => StopClient();

        public virtual void OnStopClient() { }
    }

    public abstract class Transport : MonoBehaviour
    {
        internal abstract bool ServerStart();
        internal abstract void ServerStop();
        /// <summary>True when the server listens where a client of this transport connects to.</summary>
        internal abstract bool ServerReachable();
    }

    public class TelepathyTransport : Transport
    {
        public ushort port = 7777;

        TcpListener listener;
        int listeningPort;

        internal override bool ServerStart()
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            try { l.Start(); }
            catch (SocketException e)
            {
                Debug.LogError($"Server failed to listen on port {port}: {e.Message}");
                return false;
            }
            listener = l;
            listeningPort = port;
            Task.Run(async () =>
            {
                try { while (true) using (await l.AcceptTcpClientAsync()) { } }
                catch (Exception) { } // stopped
            });
            Debug.Log($"Server listening on 127.0.0.1:{port}");
            return true;
        }

        internal override void ServerStop()
        {
            listener?.Stop();
            listener = null;
        }

        internal override bool ServerReachable() => listener != null && listeningPort == port;
    }
}
