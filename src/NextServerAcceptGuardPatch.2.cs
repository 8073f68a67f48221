using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mirror.FizzySteam;
using Steamworks;
using UnityEngine;

namespace HardAntiCheat
{
    // Enforces the per-Steam-ID connection limit at the moment a connection arrives, before
    // FizzySteam builds the user and fires Connected.
    // Nobody connected yet means no Player, so the check is a steam-id table kept in sync with the connection callbacks.
    // Falls back to the vanilla accept if anything goes wrong, so it can never block connections by mistake.
    [HarmonyPatch(typeof(NextServer), "OnConnectionStatusChanged")]
    public static class NextServerAcceptGuardPatch
    {
        private sealed class Live
        {
            public ulong SteamId;
            public float Time; // Time.unscaledTime when the connection was first seen
            public bool Connected; // true once the connection has reached the Connected state

            public Live() { }
        }

        private static readonly Dictionary<uint, Live> Table = new Dictionary<uint, Live>();
        private static readonly Dictionary<ulong, float> LastLog = new Dictionary<ulong, float>();

        private const float PendingTimeoutSeconds = 15f;
        private const float LogCooldownSeconds = 5f;

        private static readonly bool Ready;
        private static readonly AccessTools.FieldRef<NextServer, BidirectionalDictionary<HSteamNetConnection, int>> ConnMap;
        private static readonly AccessTools.FieldRef<NextServer, HSteamListenSocket> ListenSocket;

        static NextServerAcceptGuardPatch()
        {
            try
            {
                ConnMap = AccessTools.FieldRefAccess<NextServer, BidirectionalDictionary<HSteamNetConnection, int>>("connToMirrorID");
                ListenSocket = AccessTools.FieldRefAccess<NextServer, HSteamListenSocket>("listenSocket");
                Ready = true;
            }
            catch (Exception ex)
            {
                Main.Log.LogError("[HAC] [AcceptGuard] Could not bind NextServer fields, accept-time guard disabled: " + ex.Message);
            }
        }

        public static bool Prefix(NextServer __instance, SteamNetConnectionStatusChangedCallback_t param)
        {
            if (!Ready) return true;

            try
            {
                ESteamNetworkingConnectionState state = param.m_info.m_eState;
                uint handle = param.m_hConn.m_HSteamNetConnection;

                if (state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting)
                {
                    if (!(Main.EnableAntiCheat.Value && ConnectionLimiter.EnableConnectionLimit.Value)
                        || !ConnectionLimiter.EnableAcceptGuard.Value)
                        return true; // never touch the connection while the feature is off

                    if (!param.m_info.m_hListenSocket.Equals(ListenSocket(__instance))) return true; // not our socket

                    ulong steamId = param.m_info.m_identityRemote.GetSteamID64();
                    if (steamId == 0 || Main.IsSteamIdTrusted(steamId)) return true;

                    float now = Time.unscaledTime;
                    Prune(__instance, now);

                    int max = Math.Max(1, ConnectionLimiter.MaxConnectionsPerSteamId.Value);
                    List<uint> others = Table.Where(kv => kv.Key != handle && kv.Value.SteamId == steamId).Select(kv => kv.Key).ToList();

                    var info = new Live { SteamId = steamId, Time = now };
                    if (others.Count < max)
                    {
                        Table[handle] = info; // listed until it connects, closes, or times out
                        return true;
                    }

                    bool kickAll = ConnectionLimiter.KickAllOnViolation.Value;
                    bool logOnly = ConnectionLimiter.LogOnly.Value;
                    string action = logOnly ? "Log-only, allowing it" : kickAll ? "Refusing it and dropping all of this Steam ID's connections" : "Refusing the new connection";
                    LogThrottled(steamId, $"[HAC] [AcceptGuard] SteamID {steamId} already has {others.Count} connection(s) (max {max}). {action}.");

                    if (logOnly)
                    {
                        Table[handle] = info;
                        return true;
                    }

                    if (kickAll)
                    {
                        foreach (uint other in others) DropExisting(__instance, other);
                    }
                    // Refuse the new connection before FizzySteam accepts it.
                    SteamNetworkingSockets.CloseConnection(param.m_hConn, 0, "Connection limit", false);
                    return false;
                }

                if (state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected)
                {
                    if (Table.TryGetValue(handle, out Live live)) live.Connected = true;
                }
                else if (state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer
                    || state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally)
                {
                    Table.Remove(handle);
                }
            }
            catch (Exception ex)
            {
                Main.Log.LogWarning("[HAC] [AcceptGuard] Error, falling back to vanilla accept: " + ex.Message);
            }

            return true;
        }

        private static void DropExisting(NextServer server, uint handle)
        {
            Table.Remove(handle);
            var hsc = new HSteamNetConnection(handle);
            if (ConnMap(server).TryGetValue(hsc, out int mirrorId))
                server.Disconnect(mirrorId); // clean Mirror-level disconnect
            else
                SteamNetworkingSockets.CloseConnection(hsc, 0, "Connection limit", false);
        }

        private static void Prune(NextServer server, float now)
        {
            if (Table.Count == 0) return;
            BidirectionalDictionary<HSteamNetConnection, int> map = ConnMap(server);
            var stale = Table
                .Where(kv => kv.Value.Connected
                    ? !map.TryGetValue(new HSteamNetConnection(kv.Key), out _)
                    : now - kv.Value.Time > PendingTimeoutSeconds)
                .Select(kv => kv.Key).ToList();
            foreach (uint handle in stale) Table.Remove(handle);
        }

        private static void LogThrottled(ulong steamId, string message)
        {
            float now = Time.unscaledTime;
            if (LastLog.TryGetValue(steamId, out float last) && now - last < LogCooldownSeconds) return;
            LastLog[steamId] = now;
            Main.Log.LogWarning(message);
        }
    }
}
