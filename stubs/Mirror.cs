// Stand-in for Mirror, the game's networking library, and for its Steam transport (FizzySteam's
// NextServer). The server keeps its connections and player objects; the transport accepts Steam
// connections, maps them to Mirror connection ids and closes them. Messages do not travel: as on a
// listen host, a command runs its server side directly.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Steamworks;
using UnityEngine;

namespace Mirror
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
    }

    public abstract class Transport
    {
        public static Transport active;

        public abstract void ServerDisconnect(int connectionId);
    }

    public class NetworkConnectionToClient
    {
        public NetworkConnectionToClient(int connectionId, string address)
        {
            this.connectionId = connectionId;
            this.address = address;
        }

        public int connectionId { get; }
        public string address { get; }
        public NetworkIdentity identity { get; internal set; }

        public void Disconnect()
        {
            if (Transport.active != null && this != NetworkServer.localConnection)
                Transport.active.ServerDisconnect(connectionId);
            else
                NetworkServer.OnTransportDisconnected(connectionId);
        }
    }

    public static class NetworkServer
    {
        private static uint nextNetId = 1;

        public static bool active;
        public static Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static NetworkConnectionToClient localConnection;
        public static Action<NetworkConnectionToClient> OnDisconnectedEvent;

        /// <summary>
        /// Unlike Mirror, which refuses a connection id already in use and raises its connected
        /// event, this stub only stores the connection. Any entry under the same id is overwritten.
        /// </summary>
        public static NetworkConnectionToClient OnTransportConnected(int connectionId, string address)
        {
            var conn = new NetworkConnectionToClient(connectionId, address);
            connections[connectionId] = conn;
            return conn;
        }

        public static void OnTransportDisconnected(int connectionId)
        {
            if (connections.TryGetValue(connectionId, out NetworkConnectionToClient conn))
            {
                connections.Remove(connectionId);
                OnDisconnectedEvent?.Invoke(conn);
            }
        }

        /// <summary>
        /// Unlike Mirror, which also spawns the player to clients and returns whether it succeeded,
        /// this stub only gives out the next netId, counting from 1. It links identity and
        /// connection and sends nothing.
        /// </summary>
        public static void AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            NetworkIdentity identity = player.GetComponent<NetworkIdentity>();
            identity.netId = nextNetId++;
            identity.connectionToClient = conn;
            identity.isLocalPlayer = conn == localConnection;
            conn.identity = identity;
        }

        // The identity stays set on the connection until the object is gone at the end of the frame.
        public static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            if (conn.identity != null)
                UnityEngine.Object.Destroy(conn.identity.gameObject);
        }
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public uint netId { get; internal set; }
        public bool isLocalPlayer { get; internal set; }
        public NetworkConnectionToClient connectionToClient { get; internal set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        private NetworkIdentity identity => GetComponent<NetworkIdentity>();

        public uint netId => identity != null ? identity.netId : 0;
        public bool isLocalPlayer => identity != null && identity.isLocalPlayer;
        public NetworkConnectionToClient connectionToClient => identity?.connectionToClient;
    }

    /// <summary>
    /// Unlike Mirror's SyncList, this is a plain List: changes raise no callback and are never sent
    /// to clients.
    /// </summary>
    public class SyncList<T> : List<T>
    {
    }

    public class NetworkTransformBase : NetworkBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CmdTeleport(Vector3 destination)
        {
            transform.position = destination;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CmdTeleport(Vector3 destination, Quaternion rotation)
        {
            transform.position = destination;
            transform.rotation = rotation;
        }
    }
}

namespace Mirror.FizzySteam
{
    public class BidirectionalDictionary<T1, T2>
    {
        private readonly Dictionary<T1, T2> forward = new Dictionary<T1, T2>();
        private readonly Dictionary<T2, T1> reverse = new Dictionary<T2, T1>();

        public void Add(T1 key, T2 value)
        {
            forward[key] = value;
            reverse[value] = key;
        }

        public bool TryGetValue(T1 key, out T2 value) => forward.TryGetValue(key, out value);

        public bool TryGetValue(T2 key, out T1 value) => reverse.TryGetValue(key, out value);

        public void Remove(T1 key)
        {
            if (forward.TryGetValue(key, out T2 value))
                reverse.Remove(value);
            forward.Remove(key);
        }
    }

    public class NextServer : Transport
    {
        private readonly BidirectionalDictionary<HSteamNetConnection, int> connToMirrorID = new BidirectionalDictionary<HSteamNetConnection, int>();
        private HSteamListenSocket listenSocket;
        private int nextConnectionId = 1;

        public static NextServer CreateServer()
        {
            var server = new NextServer { listenSocket = SteamNetworkingSockets.CreateListenSocketP2P() };
            active = server;
            return server;
        }

        // The host's part: a remote Steam user connects. Steam reports Connecting, and once the
        // server has accepted, Connected. Returns Mirror's connection, or null when refused.
        public NetworkConnectionToClient ReceiveConnection(ulong steamId)
        {
            HSteamNetConnection conn = SteamNetworkingSockets.ConnectFrom(steamId);
            OnConnectionStatusChanged(SteamNetworkingSockets.StatusOf(conn, listenSocket, steamId));
            if (SteamNetworkingSockets.GetState(conn) != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected)
                return null;
            OnConnectionStatusChanged(SteamNetworkingSockets.StatusOf(conn, listenSocket, steamId));
            return connToMirrorID.TryGetValue(conn, out int id) ? NetworkServer.connections[id] : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnConnectionStatusChanged(SteamNetConnectionStatusChangedCallback_t param)
        {
            HSteamNetConnection conn = param.m_hConn;
            switch (param.m_info.m_eState)
            {
                case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting:
                    SteamNetworkingSockets.AcceptConnection(conn);
                    break;
                case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected:
                    int id = nextConnectionId++;
                    connToMirrorID.Add(conn, id);
                    NetworkServer.OnTransportConnected(id, param.m_info.m_identityRemote.GetSteamID64().ToString());
                    break;
                case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer:
                case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally:
                    if (connToMirrorID.TryGetValue(conn, out int closed))
                        Disconnect(closed);
                    break;
            }
        }

        public override void ServerDisconnect(int connectionId) => Disconnect(connectionId);

        public void Disconnect(int connectionId)
        {
            if (!connToMirrorID.TryGetValue(connectionId, out HSteamNetConnection conn))
                return;
            SteamNetworkingSockets.CloseConnection(conn, 0, "Disconnected by server", false);
            connToMirrorID.Remove(conn);
            NetworkServer.OnTransportDisconnected(connectionId);
        }
    }
}
