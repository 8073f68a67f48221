// Stand-in for Steamworks (the Steam client API): the local user's Steam ID and the connection
// handles, states and status callbacks of Steam's networking sockets. No Steam client runs: the
// host's part opens connections from given Steam IDs, and the sockets keep each one's state.
using System.Collections.Generic;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id)
        {
            m_SteamID = id;
        }

        /// <summary>
        /// Unlike Steamworks, whose IsValid also checks the account type and universe, this stub
        /// accepts any nonzero ID.
        /// </summary>
        public bool IsValid() => m_SteamID != 0;
    }

    public static class SteamUser
    {
        // The Steam ID of the user this game runs as, set by the host's part.
        public static ulong LocalSteamID;

        public static CSteamID GetSteamID() => new CSteamID(LocalSteamID);
    }

    public struct HSteamNetConnection
    {
        public uint m_HSteamNetConnection;

        public HSteamNetConnection(uint value)
        {
            m_HSteamNetConnection = value;
        }
    }

    public struct HSteamListenSocket
    {
        public uint m_HSteamListenSocket;

        public HSteamListenSocket(uint value)
        {
            m_HSteamListenSocket = value;
        }
    }

    public struct SteamNetworkingIdentity
    {
        private ulong steamId;

        public void SetSteamID64(ulong id) => steamId = id;

        public ulong GetSteamID64() => steamId;
    }

    public enum ESteamNetworkingConnectionState
    {
        k_ESteamNetworkingConnectionState_None = 0,
        k_ESteamNetworkingConnectionState_Connecting = 1,
        k_ESteamNetworkingConnectionState_FindingRoute = 2,
        k_ESteamNetworkingConnectionState_Connected = 3,
        k_ESteamNetworkingConnectionState_ClosedByPeer = 4,
        k_ESteamNetworkingConnectionState_ProblemDetectedLocally = 5,
    }

    public struct SteamNetConnectionInfo_t
    {
        public SteamNetworkingIdentity m_identityRemote;
        public HSteamListenSocket m_hListenSocket;
        public ESteamNetworkingConnectionState m_eState;
    }

    public struct SteamNetConnectionStatusChangedCallback_t
    {
        public HSteamNetConnection m_hConn;
        public SteamNetConnectionInfo_t m_info;
    }

    public static class SteamNetworkingSockets
    {
        private static uint nextHandle = 1;
        private static readonly Dictionary<uint, ESteamNetworkingConnectionState> states = new Dictionary<uint, ESteamNetworkingConnectionState>();

        public static HSteamListenSocket CreateListenSocketP2P() => new HSteamListenSocket(nextHandle++);

        // The host's part: a remote user starts connecting.
        public static HSteamNetConnection ConnectFrom(ulong steamId)
        {
            var conn = new HSteamNetConnection(nextHandle++);
            states[conn.m_HSteamNetConnection] = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting;
            return conn;
        }

        public static ESteamNetworkingConnectionState GetState(HSteamNetConnection conn)
        {
            return states.TryGetValue(conn.m_HSteamNetConnection, out var state) ? state : ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_None;
        }

        public static SteamNetConnectionStatusChangedCallback_t StatusOf(HSteamNetConnection conn, HSteamListenSocket socket, ulong steamId)
        {
            var status = new SteamNetConnectionStatusChangedCallback_t { m_hConn = conn };
            status.m_info.m_identityRemote.SetSteamID64(steamId);
            status.m_info.m_hListenSocket = socket;
            status.m_info.m_eState = GetState(conn);
            return status;
        }

        /// <summary>
        /// Unlike Steam, AcceptConnection here sets Connected at once, posts no status callback and
        /// returns nothing. In Steam the connection reaches Connected only after its handshake, a
        /// callback reports it, and the call returns an EResult.
        /// </summary>
        public static void AcceptConnection(HSteamNetConnection conn)
        {
            if (GetState(conn) == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting)
                states[conn.m_HSteamNetConnection] = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected;
        }

        public static bool CloseConnection(HSteamNetConnection hPeer, int nReason, string pszDebug, bool bEnableLinger)
        {
            return states.Remove(hPeer.m_HSteamNetConnection);
        }
    }
}
