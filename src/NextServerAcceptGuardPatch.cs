/*
 * Hooks the Steam transport's connection-status callback and keeps a static table, keyed by Steam
 * connection handle, of the connections it has let through. Connecting events are checked and
 * added, Connected events flag the entry, and closed events remove it. Before each check, stale
 * entries are pruned, and the other entries with the same Steam ID are counted against the limit.
 * Every path returns true except a refusal, so a disabled setting, an unbound field or any
 * exception leaves the game's own handling in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mirror.FizzySteam;
using Steamworks;
using UnityEngine;

namespace HardAntiCheat
{
    // Enforces the per-Steam-ID connection limit the moment a connection arrives, before the
    // game sees it. A refused connection is closed, and in KickAll mode the offender's existing
    // connections are dropped too.
    [HarmonyPatch(typeof(NextServer), "OnConnectionStatusChanged")]
    public static class NextServerAcceptGuardPatch
    {
        /// <summary>
        /// One tracked Steam connection: the Steam ID it came from, the unscaled time it was first
        /// seen while Connecting, and whether it has since reached Connected.
        /// </summary>
        private sealed class Live
        {
            public ulong SteamId;
            public float Time;
            public bool Connected;
        }

        /// <summary>
        /// Refused connections are never added, so only accepted or log-only-allowed connections
        /// count toward the limit.
        /// </summary>
        private static readonly Dictionary<uint, Live> Table = new Dictionary<uint, Live>();
        /// <summary>
        /// Last warning time per Steam ID, read and stamped by LogThrottled.
        /// </summary>
        private static readonly Dictionary<ulong, float> LastLog = new Dictionary<ulong, float>();
        /// <summary>
        /// A Connecting entry older than this that never reached Connected is dropped by Prune.
        /// </summary>
        private const float PendingTimeoutSeconds = 15f;
        private const float LogCooldownSeconds = 5f;

        /// <summary>
        /// Set only when both private NextServer fields bind; while false, Prefix lets every event
        /// through unchanged.
        /// </summary>
        private static readonly bool Ready;
        private static readonly AccessTools.FieldRef<NextServer, BidirectionalDictionary<HSteamNetConnection, int>> ConnMap;
        private static readonly AccessTools.FieldRef<NextServer, HSteamListenSocket> ListenSocket;

        /// <summary>
        /// Binds NextServer's private connToMirrorID map and listenSocket once; a missing field is
        /// logged and leaves Ready false instead of throwing from inside the patch.
        /// </summary>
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

        /// <summary>
        /// Harmony prefix: returning true runs the original OnConnectionStatusChanged, and
        /// returning false skips it, which happens only when a new connection is refused.
        /// </summary>
        public static bool Prefix(NextServer __instance, SteamNetConnectionStatusChangedCallback_t param)
        {
            if (!Ready)
                return true;
            try
            {
                ESteamNetworkingConnectionState state = param.m_info.m_eState;
                uint handle = param.m_hConn.m_HSteamNetConnection;

                if (state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting)
                {
                    if (!(Main.EnableAntiCheat.Value && ConnectionLimiter.EnableConnectionLimit.Value)
                        || !ConnectionLimiter.EnableAcceptGuard.Value)
                        return true;

                    // Only connections arriving on this server's own listen socket are judged;
                    // events for any other socket pass through.
                    if (!param.m_info.m_hListenSocket.Equals(ListenSocket(__instance)))
                        return true;

                    ulong steamId = param.m_info.m_identityRemote.GetSteamID64();
                    // A zero Steam ID, or one that Main says to skip, is let through without being
                    // recorded.
                    if (steamId == 0UL || Main.ShouldSkipSteamId(steamId))
                        return true;

                    float now = Time.unscaledTime;
                    // Pruning first keeps closed or timed-out connections from counting against
                    // the new arrival.
                    Prune(__instance, now);

                    // Clamped to at least 1 so that a zero or negative setting never refuses every
                    // connection.
                    int max = Math.Max(1, ConnectionLimiter.MaxConnectionsPerSteamId.Value);
                    // The new handle is excluded so that a repeated Connecting event for the same
                    // handle does not count against itself. Example: with max 1 and one live entry
                    // for this Steam ID, existing.Count is 1, which is not below 1, so the arrival
                    // is a violation.
                    List<uint> existing = Table
                        .Where(kv => kv.Key != handle && kv.Value.SteamId == steamId)
                        .Select(kv => kv.Key)
                        .ToList();

                    var fresh = new Live { SteamId = steamId, Time = now };

                    if (existing.Count < max)
                    {
                        Table[handle] = fresh;
                        return true;
                    }

                    bool dropAll = ConnectionLimiter.KickAllOnViolation.Value;
                    bool logOnly = ConnectionLimiter.LogOnly.Value;
                    string action = logOnly ? "Log-only, allowing it"
                        : dropAll ? "Refusing it and dropping all of this Steam ID's connections"
                        : "Refusing the new connection";
                    LogThrottled(steamId,
                        $"[HAC] [AcceptGuard] SteamID {steamId} already has {existing.Count} connection(s) (max {max}). {action}.");

                    // Log-only mode records and accepts the extra connection as if it were within
                    // the limit.
                    if (logOnly)
                    {
                        Table[handle] = fresh;
                        return true;
                    }

                    // Kick-all mode drops every earlier connection of this Steam ID first, and the
                    // new one is then closed below.
                    if (dropAll)
                        foreach (uint h in existing)
                            DropExisting(__instance, h);

                    // The new connection is closed without linger and the original handler is
                    // skipped, so NextServer never accepts it and it is never added to Table.
                    SteamNetworkingSockets.CloseConnection(param.m_hConn, 0, "Connection limit", false);
                    return false;
                }

                if (state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected)
                {
                    // Only connections that passed the Connecting check are tracked, so handles
                    // that are not in the table are ignored.
                    if (Table.TryGetValue(handle, out Live live))
                        live.Connected = true;
                    return true;
                }

                // Closed connections leave the table at once; all other states fall through to the
                // default return.
                if (state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer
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

        // Drops a connection that NextServer already accepted: through Mirror if it is mapped,
        // otherwise by closing the Steam connection directly.
        private static void DropExisting(NextServer server, uint handle)
        {
            // Removed first so that the dropped connection stops counting immediately, whichever
            // way it is closed.
            Table.Remove(handle);
            var steamConn = new HSteamNetConnection(handle);

            // A connection already handed to Mirror is disconnected through its Mirror id so that
            // Mirror removes its side; one that is not yet mapped is closed at the Steam level.
            if (ConnMap(server).TryGetValue(steamConn, out int mirrorId))
                server.Disconnect(mirrorId);
            else
                SteamNetworkingSockets.CloseConnection(steamConn, 0, "Connection limit", false);
        }

        // Removes entries for connections that are gone. A Connected entry stays only while
        // FizzySteam still maps it; a pending one expires after the timeout.
        private static void Prune(NextServer server, float now)
        {
            if (Table.Count == 0)
                return;

            BidirectionalDictionary<HSteamNetConnection, int> map = ConnMap(server);
            // Candidates are collected into a list first because Table cannot change while it is
            // being enumerated. Example: a pending entry seen at 10.0 is removed by any prune
            // after 25.0.
            foreach (uint handle in Table
                     .Where(kv => kv.Value.Connected
                         ? !map.TryGetValue(new HSteamNetConnection(kv.Key), out _)
                         : now - kv.Value.Time > PendingTimeoutSeconds)
                     .Select(kv => kv.Key)
                     .ToList())
                Table.Remove(handle);
        }

        private static void LogThrottled(ulong steamId, string message)
        {
            float now = Time.unscaledTime;
            // At most one warning per Steam ID every five seconds; suppressed messages are
            // dropped, not queued.
            if (LastLog.TryGetValue(steamId, out float last) && now - last < LogCooldownSeconds)
                return;
            LastLog[steamId] = now;
            Main.Log.LogWarning(message);
        }
    }
}
