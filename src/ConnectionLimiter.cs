/*
 * Runs as a repeating coroutine that maps each Mirror connection to a Steam ID, groups live
 * connections by Steam ID, and disconnects groups larger than the configured maximum. A Steam ID
 * is resolved once per connection and kept in Known. Kicked connections go into PendingCleanup, so
 * they stop counting, and if Mirror still lists one two seconds later, its player object is
 * destroyed. All bookkeeping is static and is pruned against NetworkServer.connections at the
 * start of each scan. It is cleared entirely whenever hosting stops or the feature is off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Mirror;
using UnityEngine;

namespace HardAntiCheat
{
    // Stops one Steam ID from holding several simultaneous connections to the host.
    //
    // This limiter counts connections per Steam ID and disconnects connections over the
    // configured limit. It runs only while hosting.
    public static class ConnectionLimiter
    {
        /// <summary>
        /// These entries are null until BindConfig runs, so BindConfig must be called before Run or
        /// AddSettings.
        /// </summary>
        public static ConfigEntry<bool> EnableConnectionLimit;
        public static ConfigEntry<int> MaxConnectionsPerSteamId;
        public static ConfigEntry<bool> KickAllOnViolation;
        public static ConfigEntry<float> ScanIntervalSeconds;
        public static ConfigEntry<bool> LogOnly;
        public static ConfigEntry<bool> EnableAcceptGuard;

        // connectionId -> the Steam ID recorded for that connection when it was first seen.
        private static readonly Dictionary<int, Tracked> Known = new Dictionary<int, Tracked>();
        /// <summary>
        /// Connection id to the number of calls that tried the connection address; after three,
        /// only the player's Steam ID is tried.
        /// </summary>
        private static readonly Dictionary<int, int> ResolveAttempts = new Dictionary<int, int>();
        /// <summary>
        /// Connection id to the unscaled time it was kicked, or float.MaxValue once its cleanup has
        /// run; an entry stays until Mirror stops listing the connection.
        /// </summary>
        private static readonly Dictionary<int, float> PendingCleanup = new Dictionary<int, float>();
        /// <summary>
        /// Last violation warning time per Steam ID, read and stamped by ShouldLog.
        /// </summary>
        private static readonly Dictionary<ulong, float> LastViolationLog = new Dictionary<ulong, float>();
        /// <summary>
        /// Address strings already warned about, so each unparsable value is logged once until the
        /// state is reset.
        /// </summary>
        private static readonly HashSet<string> WarnedAddresses = new HashSet<string>();

        private const int MaxAddressAttempts = 3;
        private const float CleanupDelaySeconds = 2f;
        private const float ViolationLogCooldown = 5f;

        private sealed class Tracked
        {
            public ulong SteamId;
        }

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
                "When a Steam ID goes over the limit, disconnect every connection it has, including the original one. If false, only the newest extras are dropped and the oldest connections are kept.");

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

        /// <summary>
        /// The scan interval gets no control here, so it can only be changed in the config file.
        /// </summary>
        public static void AddSettings(Nessie.ATLYSS.EasySettings.SettingsTab tab)
        {
            tab.AddHeader("Connection Limit");
            tab.AddToggle(EnableConnectionLimit);
            tab.AddAdvancedSlider(MaxConnectionsPerSteamId);
            tab.AddToggle(KickAllOnViolation);
            tab.AddToggle(LogOnly);
            tab.AddToggle(EnableAcceptGuard);
        }

        /// <summary>
        /// The loop never ends on its own. Each pass waits at least 0.05 seconds, even if the
        /// config value is lower.
        /// </summary>
        public static IEnumerator Run()
        {
            while (true)
            {
                yield return new WaitForSeconds(Mathf.Max(0.05f, ScanIntervalSeconds.Value));

                if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !EnableConnectionLimit.Value)
                {
                    // Clearing while not hosting means that connection ids from an earlier session
                    // never match new connections.
                    ResetState();
                    continue;
                }

                try
                {
                    // A failing scan is logged and the loop keeps going, so one bad pass does not
                    // stop later checks.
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
            if (Known.Count == 0 && ResolveAttempts.Count == 0 && PendingCleanup.Count == 0
                && LastViolationLog.Count == 0 && WarnedAddresses.Count == 0)
                return;

            Known.Clear();
            ResolveAttempts.Clear();
            PendingCleanup.Clear();
            LastViolationLog.Clear();
            WarnedAddresses.Clear();
        }

        private static Player GetPlayer(NetworkConnectionToClient conn)
        {
            // Null until the connection has a spawned identity, so the trust check and the Steam
            // ID fallback only work once a player exists.
            return conn != null && conn.identity != null ? conn.identity.GetComponent<Player>() : null;
        }

        private static void Scan()
        {
            Dictionary<int, NetworkConnectionToClient> connections = NetworkServer.connections;

            // Drop bookkeeping for connections that are gone.
            foreach (int id in Known.Keys.Where(k => !connections.ContainsKey(k)).ToList())
                Known.Remove(id);
            foreach (int id in ResolveAttempts.Keys.Where(k => !connections.ContainsKey(k)).ToList())
                ResolveAttempts.Remove(id);
            foreach (int id in PendingCleanup.Keys.Where(k => !connections.ContainsKey(k)).ToList())
                PendingCleanup.Remove(id);

            // 1. Record the Steam ID for connections seen for the first time.
            foreach (KeyValuePair<int, NetworkConnectionToClient> kv in connections.ToList())
            {
                int id = kv.Key;
                NetworkConnectionToClient conn = kv.Value;

                // The host's own local connection is never counted, and a connection whose Steam
                // ID is already known is not resolved again.
                if (conn == null || conn == NetworkServer.localConnection || Known.ContainsKey(id))
                    continue;

                // If no Steam ID is found yet, the connection stays out of Known and out of the
                // count, and it is tried again on the next scan.
                if (TryResolveSteamId(conn, id, out ulong steamId))
                {
                    Known[id] = new Tracked { SteamId = steamId };
                    Main.Log.LogInfo($"[HAC] [ConnLimit] New connection {id} from SteamID {steamId}");
                }
            }

            // 2. Finish kicks that left the connection listed.
            RunCleanup(connections);

            // 3. Count live connections per Steam ID.
            var groups = new Dictionary<ulong, List<KeyValuePair<int, NetworkConnectionToClient>>>();
            // A whole Steam ID group is exempt if any one of its connections belongs to a trusted
            // player.
            var trusted = new HashSet<ulong>();

            foreach (KeyValuePair<int, Tracked> kv in Known)
            {
                // Kicked connections are left out so that they are neither counted nor kicked
                // again while Mirror finishes removing them.
                if (PendingCleanup.ContainsKey(kv.Key))
                    continue;

                if (!connections.TryGetValue(kv.Key, out NetworkConnectionToClient conn) || conn == null)
                    continue;

                ulong steamId = kv.Value.SteamId;

                Player player = GetPlayer(conn);
                if (player != null && Main._x3a7k9m(player))
                    trusted.Add(steamId);

                if (!groups.TryGetValue(steamId, out List<KeyValuePair<int, NetworkConnectionToClient>> list))
                    groups[steamId] = list = new List<KeyValuePair<int, NetworkConnectionToClient>>();

                list.Add(new KeyValuePair<int, NetworkConnectionToClient>(kv.Key, conn));
            }

            int max = MaxConnectionsPerSteamId.Value;
            bool kickAllOnViolation = KickAllOnViolation.Value;

            // 4. Disconnect Steam IDs that are over the limit.
            foreach (KeyValuePair<ulong, List<KeyValuePair<int, NetworkConnectionToClient>>> group in groups)
            {
                if (trusted.Contains(group.Key) || group.Value.Count <= max)
                    continue;

                // Lowest connection id first.
                List<KeyValuePair<int, NetworkConnectionToClient>> ordered = group.Value
                    .OrderBy(c => c.Key)
                    .ToList();

                // Kick-all takes every connection, while otherwise Skip(max) keeps the lowest max
                // ids. Example: with max 1 and ids 5, 9 and 12, kick-all kicks all three;
                // otherwise 9 and 12 are kicked.
                List<KeyValuePair<int, NetworkConnectionToClient>> toKick = kickAllOnViolation
                    ? ordered
                    : ordered.Skip(max).ToList();

                // Only the warning is throttled; the kicks below run on every scan that finds the
                // group over the limit.
                if (ShouldLog(group.Key))
                {
                    string ids = string.Join(", ", ordered.Select(c => c.Key.ToString()).ToArray());
                    string action = LogOnly.Value ? "Log-only, would disconnect" : "Disconnecting";
                    string scope = kickAllOnViolation ? "all" : "the newest extra";

                    Main.Log.LogWarning(
                        $"[HAC] [ConnLimit] SteamID {group.Key} has {group.Value.Count} connections "
                        + $"(max {max}; ids {ids}). {action} {scope} connection(s).");
                }

                // Log-only mode stops here, so nothing enters PendingCleanup and the same group is
                // reported again after the cooldown.
                if (LogOnly.Value)
                    continue;

                foreach (KeyValuePair<int, NetworkConnectionToClient> extra in toKick)
                    Kick(extra.Value, extra.Key);
            }
        }

        /// <summary>
        /// Parses the connection address as a nonzero SteamID64 for at most three calls per
        /// connection id, and then parses the player's _steamID; steamId is 0 whenever it returns
        /// false.
        /// </summary>
        private static bool TryResolveSteamId(NetworkConnectionToClient conn, int connectionId, out ulong steamId)
        {
            steamId = 0;

            ResolveAttempts.TryGetValue(connectionId, out int attempts);
            if (attempts < MaxAddressAttempts)
            {
                // The attempt is counted before parsing, so an empty address uses up attempts too.
                ResolveAttempts[connectionId] = attempts + 1;

                string address = conn.address;
                if (!string.IsNullOrEmpty(address))
                {
                    if (ulong.TryParse(address, out steamId) && steamId != 0)
                        return true;

                    // Warn once per value.
                    if (WarnedAddresses.Add(address))
                        Main.Log.LogWarning($"[HAC] [ConnLimit] Connection address '{address}' is not a SteamID64; trying the player's Steam ID instead.");
                }
            }

            Player player = GetPlayer(conn);

            // This fallback runs on every call, so a connection whose address never parses is
            // resolved once its player spawns.
            if (player != null && ulong.TryParse(player._steamID, out steamId) && steamId != 0)
                return true;

            steamId = 0;
            return false;
        }

        /// <summary>
        /// Returns true, and stamps the time, at most once per Steam ID every five seconds.
        /// </summary>
        private static bool ShouldLog(ulong steamId)
        {
            float now = Time.unscaledTime;
            if (LastViolationLog.TryGetValue(steamId, out float last) && now - last < ViolationLogCooldown)
                return false;

            LastViolationLog[steamId] = now;
            return true;
        }

        /// <summary>
        /// Drops a connection and marks it for cleanup.
        /// </summary>
        private static void Kick(NetworkConnectionToClient conn, int connectionId)
        {
            // Marked before Disconnect so that the connection stops counting and still gets
            // cleanup even if Disconnect throws.
            PendingCleanup[connectionId] = Time.unscaledTime;

            try
            {
                conn.Disconnect();
            }
            catch (Exception ex)
            {
                Main.Log.LogWarning($"[HAC] [ConnLimit] Disconnect failed for connection {connectionId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Destroys the player object of a kicked connection that is still listed after the
        /// cleanup delay. Each connection is cleaned up once.
        /// </summary>
        private static void RunCleanup(Dictionary<int, NetworkConnectionToClient> connections)
        {
            foreach (int id in PendingCleanup.Keys.ToList())
            {
                float marked = PendingCleanup[id];
                // float.MaxValue marks a connection whose cleanup has already run. Example: a
                // connection kicked at 10.0 is cleaned up on the first scan at or after 12.0.
                if (marked == float.MaxValue || Time.unscaledTime - marked < CleanupDelaySeconds)
                    continue;

                // Only a connection that Mirror still lists needs its player object destroyed; a
                // connection that is gone is simply marked as done.
                if (connections.TryGetValue(id, out NetworkConnectionToClient conn) && conn != null)
                {
                    try
                    {
                        NetworkServer.DestroyPlayerForConnection(conn);
                        Main.Log.LogInfo($"[HAC] [ConnLimit] Connection {id} was still listed after being kicked; removed its player object.");
                    }
                    catch (Exception ex)
                    {
                        Main.Log.LogWarning($"[HAC] [ConnLimit] Cleanup failed for connection {id}: {ex.Message}");
                    }
                }

                // The entry is kept rather than removed, so the connection stays out of the count
                // until Scan's pruning drops it once Mirror no longer lists it.
                PendingCleanup[id] = float.MaxValue;
            }
        }
    }
}
