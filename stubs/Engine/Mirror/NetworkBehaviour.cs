// Stand-in for Mirror's NetworkIdentity, NetworkBehaviour and NetworkMatch, in-process (see NetworkServer.cs):
// the identity holds what the server set when it spawned the object (netId, isServer, isClient, isLocalPlayer,
// the owner's connection); a NetworkBehaviour reads them from the identity on its GameObject.
using System;
using UnityEngine;

namespace Mirror
{
    public sealed class NetworkIdentity : MonoBehaviour
    {
        internal bool clientStarted;

        public uint netId { get; internal set; }
        public bool isServer { get; internal set; }
        public bool isClient { get; internal set; }
        public bool isLocalPlayer { get; internal set; }
        public NetworkConnectionToClient connectionToClient { get; internal set; }

        internal NetworkBehaviour[] Behaviours => GetComponents<NetworkBehaviour>();
    }

    [RequireComponent(typeof(NetworkIdentity))]
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity identity;

        public NetworkIdentity netIdentity => ReferenceEquals(identity, null) ? identity = GetComponent<NetworkIdentity>() : identity;
        public bool isServer => netIdentity.isServer;
        public bool isLocalPlayer => netIdentity.isLocalPlayer;
        public NetworkConnectionToClient connectionToClient => netIdentity.connectionToClient;

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnStartLocalPlayer() { }
    }

    /// <summary>The match an object belongs to (Mirror's match interest management; here everyone sees everything).</summary>
    public sealed class NetworkMatch : MonoBehaviour
    {
        public Guid matchId;
    }
}
