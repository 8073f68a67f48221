using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Mirror;
using UnityEngine;

namespace HardAntiCheat
{
    // Limits how many simultaneous connections a single Steam ID may hold.
    // Stops multi-client cloner mods that connect one account several times.
    // Only the host can stop this because NetworkServer.connections is host-side state.
    // Steam ID is read from conn.address, falling back to Player._steamID when the address isn't a SteamID64.
    public static class ConnectionLimiter
    {
        public static ConfigEntry<bool> EnableConnectionLimit;
        public static ConfigEntry<int> MaxConnectionsPerSteamId;
        public static ConfigEntry<bool> KickAllOnViolation;
        public static ConfigEntry<float> ScanIntervalSeconds;
        public static ConfigEntry<bool> LogOnly;
        public static ConfigEntry<bool> EnableAcceptGuard;

        private sealed class Tracked
        {
            public ulong SteamId;

            public Tracked() { }
        }

        // connectionId -> tracked info.
        private static readonly Dictionary<int, Tracked> Known = new Dictionary<int, Tracked>();
        // connectionId -> resolve attempts. Re-checked each scan until the address or player resolves.
        private static readonly Dictionary<int, int> ResolveAttempts = new Dictionary<int, int>();
        private const int MaxAddressAttempts = 3;
        // connectionId -> time it was kicked; float.MaxValue once its cleanup has run.
        private static readonly Dictionary<int, float> PendingCleanup = new Dictionary<int, float>();
        private const float CleanupDelaySeconds = 2f;
        // SteamID -> last violation log time, so a flooding attacker can't spam the log.
        private static readonly Dictionary<ulong, float> LastViolationLog = new Dictionary<ulong, float>();
        private const float ViolationLogCooldown = 5f;
        private static readonly HashSet<string> WarnedAddresses = new HashSet<string>();

        public static void BindConfig(ConfigFile config)
        {
            EnableConnectionLimit = config.Bind(
                "11. Connection Limit",
                "Enable Connection Limit",
                true,
                "Disconnect Steam IDs that hold more simultaneous connections than allowed (stops multi-client cloner mods).");

            MaxConnectionsPerSteamId = config.Bind(
                "11. Connection Limit",
                "Max Connections Per Steam ID",
                1,
                new ConfigDescription(
                    "Max simultaneous connections allowed per Steam ID.",
                    new AcceptableValueRange<int>(1, 16)));

            KickAllOnViolation = config.Bind(
                "11. Connection Limit",
                "Kick All Connections On Violation",
                true,
                "When a Steam ID goes over the limit, disconnect every connection it has, including the original one. "
                + "If false, only the newest extras are dropped and the oldest connections are kept.");

            ScanIntervalSeconds = config.Bind(
                "11. Connection Limit",
                "Scan Interval (Seconds)",
                0.25f,
                new ConfigDescription(
                    "How often connections are checked while hosting.",
                    new AcceptableValueRange<float>(0.05f, 5f)));

            LogOnly = config.Bind(
                "11. Connection Limit",
                "Log Only (Test Mode)",
                false,
                "If true, violations are only logged and nobody is disconnected. Use this to test first.");

            EnableAcceptGuard = config.Bind(
                "11. Connection Limit",
                "Enforce Limit At Accept",
                true,
                "Enforce the limit the moment a connection arrives, before the game sees it. A connection over the limit is refused, and (if Kick All is on) the Steam ID's other connections are dropped too.");
        }

        public static void AddSettings(Nessie.ATLYSS.EasySettings.SettingsTab tab)
        {
            tab.AddHeader("Connection Limit");
            tab.AddToggle(EnableConnectionLimit);
            tab.AddAdvancedSlider(MaxConnectionsPerSteamId);
            tab.AddToggle(KickAllOnViolation);
            tab.AddToggle(LogOnly);
            tab.AddToggle(EnableAcceptGuard);
        }

        public static IEnumerator Run()
        {
            while (true)
            {
                yield return new WaitForSeconds(Mathf.Max(0.05f, ScanIntervalSeconds.Value));

                if (!(NetworkServer.active && Main.EnableAntiCheat.Value) || !EnableConnectionLimit.Value)
                {
                    ResetState();
                    continue;
                }

                try
                {
                    Scan();
                }
                catch (Exception ex)
                {
                    Main.Log.LogWarning("[HAC] [ConnLimit] Scan error: " + ex.Message);
                }
            }
        }

        private static void ResetState()
        {
            if (Known.Count == 0 && ResolveAttempts.Count == 0 && PendingCleanup.Count == 0 && LastViolationLog.Count == 0 && WarnedAddresses.Count == 0)
                return;

            Known.Clear();
            ResolveAttempts.Clear();
            PendingCleanup.Clear();
            LastViolationLog.Clear();
            WarnedAddresses.Clear();
        }

        private static Player GetPlayer(NetworkConnectionToClient conn)
        {
            return conn != null && conn.identity != null ? conn.identity.GetComponent<Player>() : null;
        }

        private static void Scan()
        {
            // NetworkServer.connections is the host-side table of live connections.
            Dictionary<int, NetworkConnectionToClient> connections = NetworkServer.connections;

            // Drop tracked info for connections that are gone.
            foreach (int id in Known.Keys.Where(k => !connections.ContainsKey(k)).ToList()) Known.Remove(id);
            foreach (int id in ResolveAttempts.Keys.Where(k => !connections.ContainsKey(k)).ToList()) ResolveAttempts.Remove(id);
            foreach (int id in PendingCleanup.Keys.Where(k => !connections.ContainsKey(k)).ToList()) PendingCleanup.Remove(id);

            // Record new connections as they appear, once we can resolve a SteamID for them.
            foreach (NetworkConnectionToClient conn in connections.Values.ToList())
            {
                if (conn == null) continue;
                if (conn == NetworkServer.localConnection) continue; // never judge the host itself
                if (Known.ContainsKey(conn.connectionId)) continue;

                if (TryResolveSteamId(conn, out ulong steamId))
                {
                    Known[conn.connectionId] = new Tracked { SteamId = steamId };
                    Main.Log.LogInfo($"[HAC] [ConnLimit] New connection {conn.connectionId} from SteamID {steamId}");
                }
            }

            RunCleanup(connections);

            // Group live connections by Steam ID and enforce the limit.
            var bySteamId = new Dictionary<ulong, List<NetworkConnectionToClient>>();
            var exemptSteamIds = new HashSet<ulong>();
            foreach (KeyValuePair<int, Tracked> kv in Known)
            {
                if (PendingCleanup.ContainsKey(kv.Key)) continue; // already kicked, just waiting to confirm
                if (!connections.TryGetValue(kv.Key, out NetworkConnectionToClient conn) || conn == null) continue;

                // An exempt player exempts the whole Steam ID group below rather than just this entry.
                ulong sid = kv.Value.SteamId;
                Player plr = GetPlayer(conn);
                if (plr != null && Main.IsPlayerExempt(plr)) exemptSteamIds.Add(sid);

                if (!bySteamId.TryGetValue(sid, out List<NetworkConnectionToClient> list))
                    bySteamId[sid] = list = new List<NetworkConnectionToClient>();
                list.Add(conn);
            }

            int max = MaxConnectionsPerSteamId.Value;
            bool kickAll = KickAllOnViolation.Value;

            foreach (KeyValuePair<ulong, List<NetworkConnectionToClient>> group in bySteamId)
            {
                if (exemptSteamIds.Contains(group.Key)) continue;
                if (group.Value.Count <= max) continue;

                List<NetworkConnectionToClient> ordered = group.Value.OrderBy(c => c.connectionId).ToList();
                List<NetworkConnectionToClient> toKick = kickAll ? ordered : ordered.Skip(max).ToList();

                if (ShouldLog(group.Key))
                {
                    string ids = string.Join(", ", ordered.Select(c => c.connectionId.ToString()).ToArray());
                    string action = LogOnly.Value ? "Log-only, would disconnect" : "Disconnecting";
                    string scope = kickAll ? "all" : "the newest extra";
                    Main.Log.LogWarning($"[HAC] [ConnLimit] SteamID {group.Key} has {group.Value.Count} connections (max {max}; ids {ids}). {action} {scope} connection(s).");
                }

                if (LogOnly.Value) continue;

                foreach (NetworkConnectionToClient conn in toKick) Kick(conn);
            }
        }

        private static bool TryResolveSteamId(NetworkConnectionToClient conn, out ulong steamId)
        {
            steamId = 0;

            ResolveAttempts.TryGetValue(conn.connectionId, out int attempts);
            if (attempts < MaxAddressAttempts)
            {
                ResolveAttempts[conn.connectionId] = attempts + 1;

                string address = conn.address;
                if (!string.IsNullOrEmpty(address))
                {
                    if (ulong.TryParse(address, out steamId) && steamId != 0) return true;
                    if (WarnedAddresses.Add(address))
                        Main.Log.LogWarning("[HAC] [ConnLimit] Connection address '" + address + "' is not a SteamID64; trying the player's Steam ID instead.");
                }
            }

            Player player = GetPlayer(conn);
            if (player != null && ulong.TryParse(player._steamID, out steamId) && steamId != 0) return true;

            // Nothing yet. Keep it unresolved and check again next scan.
            steamId = 0;
            return false;
        }

        private static bool ShouldLog(ulong steamId)
        {
            float now = Time.unscaledTime;
            if (LastViolationLog.TryGetValue(steamId, out float last) && now - last < ViolationLogCooldown) return false;

            LastViolationLog[steamId] = now;
            return true;
        }

        private static void Kick(NetworkConnectionToClient conn)
        {
            PendingCleanup[conn.connectionId] = Time.unscaledTime;
            try
            {
                conn.Disconnect();
            }
            catch (Exception ex)
            {
                Main.Log.LogWarning($"[HAC] [ConnLimit] Disconnect failed for connection {conn.connectionId}: {ex.Message}");
            }
        }

        // Disconnect hands off to the transport, so it isn't necessarily down when Disconnect returns.
        // If the connection is still listed after CleanupDelaySeconds, remove the player object so the
        // attacker can't linger as a ghost. The connection itself is still the transport's to clean up.
        private static void RunCleanup(Dictionary<int, NetworkConnectionToClient> connections)
        {
            foreach (int connectionId in PendingCleanup.Keys.ToList())
            {
                float queuedAt = PendingCleanup[connectionId];
                if (queuedAt == float.MaxValue) continue;
                if (Time.unscaledTime - queuedAt < CleanupDelaySeconds) continue;

                if (connections.TryGetValue(connectionId, out NetworkConnectionToClient conn) && conn != null)
                {
                    try
                    {
                        NetworkServer.DestroyPlayerForConnection(conn);
                        Main.Log.LogInfo($"[HAC] [ConnLimit] Connection {connectionId} was still listed after being kicked; removed its player object.");
                    }
                    catch (Exception ex)
                    {
                        Main.Log.LogWarning($"[HAC] [ConnLimit] Cleanup failed for connection {connectionId}: {ex.Message}");
                    }
                }

                PendingCleanup[connectionId] = float.MaxValue; // leave the connection alone after this
            }
        }
    }
}
