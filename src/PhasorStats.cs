/*
 * Enforces server-side limits on a player's attributes, skill cooldowns, experience, level,
 * teleport commands, jumps and revives, and runs the mod-list verification handshake when players
 * spawn. Harmony prefixes return false to cancel a call, or rewrite the ref value to cap it, and
 * postfixes record state after the call has run. Most state lives in dictionaries on Main keyed by
 * the player's netId. Spawn seeds those dictionaries and a grace period, the validators read and
 * update them, and disconnect or client shutdown clears them. Every validator first checks that
 * the server is active, that the relevant setting is on and that the player is not exempt.
 */
using BepInEx;
using BepInEx.Configuration;
using CodeTalker;
using CodeTalker.Networking;
using EasySettings;
using HarmonyLib;
using Mirror;
using Newtonsoft.Json;
using Steamworks;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace HardAntiCheat 
{
    // Caps how many points a player may hold or sink into attributes at their
    // level. Vanilla pays out _attributePointsEachLevel points per level with a
    // flat 6 base.
    public static class AttributeBudget
    {
        /// <summary>
        /// Per-netId timing state for the attribute check. Entries are only added in Evaluate and
        /// only removed by Prune.
        /// </summary>
        private static readonly Dictionary<uint, State> States = new Dictionary<uint, State>();

        /// <summary>
        /// FirstSeen anchors the join window, and LastSeen drives pruning. NextCheck throttles
        /// evaluation, and NextReport throttles infraction reports.
        /// </summary>
        private sealed class State
        {
            public float FirstSeen;
            public float LastSeen;
            public float NextCheck;
            public float NextReport;
        }

        /// <summary>
        /// A non-forced check runs at most every 2 seconds per player, and a given player is
        /// reported at most every 30 seconds.
        /// </summary>
        private const float CheckIntervalSeconds = 2f;
        private const float ReportCooldownSeconds = 30f;
        /// <summary>
        /// Pruning runs only once 64 or more players are tracked, and it drops entries that have
        /// not been evaluated for 300 seconds.
        /// </summary>
        private const int PruneThreshold = 64;
        private const float PruneAgeSeconds = 300f;

        /// <summary>
        /// Returns the point budget as 6 base points plus _attributePointsEachLevel for each level
        /// above 1. For example, level 10 with 2 points per level gives 9 * 2 + 6 = 24.
        /// </summary>
        public static int GetBudget(PlayerStats stats)
        {
            StatLogics logics = GameManager._current._statLogics;
            // A level below 1 is treated as 1, and the level is capped at _maxMainLevel when that
            // is positive, so an inflated level cannot raise the budget past the cap.
            int level = Mathf.Max(1, stats._currentLevel);
            if (logics._maxMainLevel > 0)
                level = Mathf.Min(level, logics._maxMainLevel);
            // The level 1 branch yields the same 6 that the general formula would give.
            return level == 1 ? 6 : (level - 1) * logics._attributePointsEachLevel + 6;
        }

        /// <summary>
        /// Counts unspent points plus every point above the base of 1 in each attribute, with
        /// negative values clamped to 0. For example, 3 unspent and attributes at 1, 4 and 2 give 3
        /// + 0 + 3 + 1 = 7.
        /// </summary>
        public static long GetUsed(PlayerStats stats, out int unspent)
        {
            unspent = System.Math.Max(0, stats._currentAttributePoints);
            long used = unspent;
            SyncList<AttributeStruct> attributes = stats._syncAttributes;
            for (int i = 0; i < attributes.Count; i++)
                used += System.Math.Max(0, attributes[i]._attributeValue - 1);
            return used;
        }

        /// <summary>
        /// Compares points used against the level budget and acts on any excess according to the
        /// configured action. With force set, the 2-second throttle is skipped, but the join
        /// window, grace period and report cooldown still apply.
        /// </summary>
        public static void Evaluate(PlayerStats stats, bool force)
        {
            if (!NetworkServer.active || !Main.EnableAntiCheat.Value
                || !StatTracking.EnableAttributeBudget.Value)
                return;

            try
            {
                uint netId = stats.netId;
                float now = Time.time;

                // A first sighting may prune stale entries before it adds the new one, which keeps
                // the dictionary bounded without any scan on ordinary frames.
                if (!States.TryGetValue(netId, out State state))
                {
                    Prune(now);
                    state = new State { FirstSeen = now };
                    States[netId] = state;
                }

                state.LastSeen = now;
                // LastSeen is refreshed before these early returns, so a player in the join window
                // or grace period is never pruned as stale.
                if (now - state.FirstSeen < StatTracking.JoinWindowSeconds.Value)
                    return;
                if (Main.ServerPlayerGracePeriod.TryGetValue(netId, out float grace) && now < grace)
                    return;
                // NextCheck is set only after the join and grace checks pass, so the first real
                // check runs immediately once they expire.
                if (!force && now < state.NextCheck)
                    return;
                state.NextCheck = now + CheckIntervalSeconds;

                Player player = stats._player;
                if (player == null || Main.IsPlayerExempt(player))
                    return;

                int budget = GetBudget(stats);
                long used = GetUsed(stats, out int unspent);
                // Tolerance is added to the budget, so for example a budget of 24 with tolerance 2
                // accepts up to 26 points used.
                if (used <= budget + StatTracking.AttributeBudgetTolerance.Value)
                    return;

                // The report cooldown applies only after excess has been found, so a clean check
                // does not postpone a later report.
                if (now < state.NextReport)
                    return;
                state.NextReport = now + ReportCooldownSeconds;

                string reason = string.Format(
                    "Attribute points total {0} but level {1} allows {2} (unspent {3}).",
                    used, stats._currentLevel, budget, unspent);

                // The action is matched by exact string. Any value other than "Log Only" or
                // "Reset" logs an infraction without resetting.
                string action = StatTracking.AttributeBudgetAction.Value;
                if (action == "Log Only")
                {
                    Main.Log.LogWarning($"[HAC] [AttrBudget] {player._nickname} ({player._steamID}): {reason} Log-only, no action taken.");
                }
                else if (action == "Reset")
                {
                    Main.LogInfraction(stats, "Stat Manipulation (Attribute Budget)", reason + " Attributes reset.");
                    stats.Server_ResetAttributePoints();
                    // After a reset the cooldown is cleared, so if the points are still over
                    // budget on the next check they are reported again at once.
                    state.NextReport = 0f;
                }
                else
                {
                    Main.LogInfraction(stats, "Stat Manipulation (Attribute Budget)", reason);
                }
            }
            catch (System.Exception ex)
            {
                // Any exception during the check is logged as a warning and swallowed, so a failed
                // check never breaks PlayerStats.Update.
                Main.Log.LogWarning($"[HAC] [AttrBudget] Check failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Prune is skipped below the threshold. Keys are copied first so that entries can be
        /// removed while iterating.
        /// </summary>
        private static void Prune(float now)
        {
            if (States.Count < PruneThreshold)
                return;
            foreach (uint key in new List<uint>(States.Keys))
            {
                if (now - States[key].LastSeen > PruneAgeSeconds)
                    States.Remove(key);
            }
        }
    }

    // Periodic check from the Update sweep, plus a forced check after the
    // attribute apply command.
    [HarmonyPatch(typeof(PlayerStats), "Update")]
    public static class AttributeBudgetSweepPatch
    {
        /// <summary>
        /// Runs after every PlayerStats.Update, and the 2-second throttle in Evaluate keeps this
        /// cheap.
        /// </summary>
        public static void Postfix(PlayerStats __instance)
        {
            AttributeBudget.Evaluate(__instance, false);
        }
    }

    [HarmonyPatch(typeof(PlayerStats), "UserCode_Cmd_ApplyAttributePoints__Int32[]__Int32[]")]
    public static class AttributeBudgetApplyPatch
    {
        /// <summary>
        /// Runs after attribute points are applied. It forces a check so a bad allocation is caught
        /// without waiting for the next sweep.
        /// </summary>
        public static void Postfix(PlayerStats __instance)
        {
            AttributeBudget.Evaluate(__instance, true);
        }
    }

    /// <summary>
    /// Tracks skill cooldowns on the server. Cast validation registers a cooldown, the per-frame
    /// update counts it down, and a cast of a skill still in the map is refused.
    /// </summary>
    [HarmonyPatch]
    public static class CombatValidationPatch
    {
        /// <summary>
        /// Decrements the server-tracked cooldowns of every casting entity.
        /// </summary>
        [HarmonyPatch(typeof(PlayerCasting), "Update")]
        [HarmonyPostfix]
        public static void CooldownUpdate(PlayerCasting __instance)
        {
            if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !Main.EnableCooldownChecks.Value)
                return;

            uint entityNetId = __instance.netId;
            if (Main.ServerRemainingCooldowns.TryGetValue(entityNetId, out var cooldowns))
            {
                var expiredSkills = new List<string>();
                // Keys are copied so that remaining times can be rewritten during the loop, and
                // expired entries are removed afterwards for the same reason.
                foreach (var skillName in new List<string>(cooldowns.Keys))
                {
                    // Each frame subtracts deltaTime scaled by (1 + _cooldownMod). For example,
                    // 0.02 seconds with a mod of 0.5 removes 0.03 seconds of cooldown.
                    float remaining = cooldowns[skillName] - (Time.deltaTime + Time.deltaTime * __instance._cooldownMod);
                    if (remaining <= 0f)
                        expiredSkills.Add(skillName);
                    else
                        cooldowns[skillName] = remaining;
                }
                foreach (var skillName in expiredSkills)
                    cooldowns.Remove(skillName);
            }
        }

        /// <summary>
        /// Single server-side cooldown check for skill casts. Blocks casts
        /// whose skill is still tracked as on cooldown and registers new
        /// entries from the skill data.
        /// </summary>
        [HarmonyPatch(typeof(PlayerCasting), "Server_CastSkill")]
        [HarmonyPrefix]
        public static bool UnifiedCooldownValidation(PlayerCasting __instance)
        {
            Player player = __instance.GetComponent<Player>();
            if (!NetworkServer.active || !Main.EnableAntiCheat.Value
                || !Main.EnableCooldownChecks.Value || Main.IsPlayerExempt(player))
                return true;

            // Skills are keyed by their asset name, so two casts of the same ScriptableSkill share
            // one cooldown entry.
            ScriptableSkill skillData = __instance._currentCastSkill;
            if (skillData == null)
                return true;

            uint entityNetId = __instance.netId;
            // A cast whose skill is still present is interrupted, logged and cancelled. Because
            // nothing is re-registered, the original cooldown keeps counting down.
            if (Main.ServerRemainingCooldowns.TryGetValue(entityNetId, out var cooldowns)
                && cooldowns.ContainsKey(skillData.name))
            {
                __instance.Server_InterruptCast();
                Main.LogInfraction(__instance, "Skill Manipulation", "Attempted to cast " + skillData.name + " while on cooldown.");
                return false;
            }

            if (!Main.ServerRemainingCooldowns.ContainsKey(entityNetId))
                Main.ServerRemainingCooldowns[entityNetId] = new Dictionary<string, float>();
            // The cooldown is always registered from the base cooldown of the rank parameters, and
            // the per-frame mod shortens it over time.
            Main.ServerRemainingCooldowns[entityNetId][skillData.name] = skillData._skillRankParams._baseCooldown;
            return true;
        }
    }

    [HarmonyPatch]
    public static class ExperienceValidationPatch
    {
        /// <summary>
        /// Intercepts the synced experience setter and may rewrite the incoming value before it is
        /// stored, against a per-player baseline in ServerPlayerStats.
        /// </summary>
        [HarmonyPatch(typeof(PlayerStats), "set_Network_currentExp")]
        [HarmonyPrefix]
        public static bool ValidateExperienceChange(PlayerStats __instance, ref int value)
        {
            Player player = __instance.GetComponent<Player>();
            if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !Main.EnableExperienceChecks.Value || Main.IsPlayerExempt(player))
                return true;

            uint entityNetId = __instance.netId;
            // While StatTracking.InJoinWindow reports the player is in their join window, whatever
            // values arrive become the baseline. This lets loaded save data set experience freely.
            if (StatTracking.InJoinWindow(entityNetId))
            {
                Main.ServerPlayerStats[entityNetId] = new PlayerStatsData { Experience = value, Level = __instance.Network_currentLevel };
                return true;
            }

            if (!Main.ServerPlayerStats.TryGetValue(entityNetId, out PlayerStatsData data))
            {
                Main.ServerPlayerStats[entityNetId] = new PlayerStatsData { Experience = value, Level = __instance.Network_currentLevel };
                return true;
            }

            int oldValue = data.Experience;
            int gain = value - oldValue;

            // Losses and unchanged values are accepted and simply move the baseline, so only gains
            // are limited.
            if (gain <= 0)
            {
                var temp = Main.ServerPlayerStats[entityNetId];
                temp.Experience = value;
                Main.ServerPlayerStats[entityNetId] = temp;
                return true;
            }

            // A single jump larger than MaxPlausibleXPGain is cut down to the cap. For example, a
            // 5000 gain with a cap of 1000 stores old + 1000, and that reduced gain then goes
            // through the rate check.
            if (gain > Main.MaxPlausibleXPGain.Value)
            {
                Main.LogInfraction(__instance, "Stat Manipulation (Experience)", $"Capped massive XP gain: {gain} -> {Main.MaxPlausibleXPGain.Value}");
                value = oldValue + Main.MaxPlausibleXPGain.Value;
                gain = Main.MaxPlausibleXPGain.Value;
            }

            // When the rate limit is hit, value is reset to the old experience, so the setter runs
            // but stores no gain, and the baseline is left unchanged.
            if (IsXpGainRateExceeded(entityNetId, gain))
            {
                Main.LogInfraction(__instance, "Stat Manipulation (XP Rate)", $"XP Gain Rate Exceeded. Capping tick.");
                value = oldValue;
                return true; // Allow the assignment with the capped 'value'
            }

            var current = Main.ServerPlayerStats[entityNetId];
            current.Experience = value;
            Main.ServerPlayerStats[entityNetId] = current;
            return true;
        }

        /// <summary>
        /// Keeps a sliding window of timestamped gains per player, together with a running total of
        /// that window. A gain is refused when it would push the total over MaxXPGainPerWindow.
        /// </summary>
        private static bool IsXpGainRateExceeded(uint netId, int gain)
        {
            if (!Main.XpGainHistory.ContainsKey(netId))
            {
                Main.XpGainHistory[netId] = new List<(float, int)>();
                Main.ServerRunningXpTotal[netId] = 0;
            }

            var history = Main.XpGainHistory[netId];
            float currentTime = Time.time;
            float window = Main.XPGainWindowSeconds.Value;

            // Entries older than the window are subtracted from the running total while they are
            // removed, which keeps the total equal to the sum of the remaining history.
            history.RemoveAll(entry => {
                if (currentTime - entry.Item1 > window) {
                    Main.ServerRunningXpTotal[netId] -= entry.Item2;
                    return true;
                }
                return false;
            });

            // A refused gain is not added to the history, so blocked attempts do not count against
            // later gains.
            if (Main.ServerRunningXpTotal[netId] + gain > Main.MaxXPGainPerWindow.Value)
                return true;

            history.Add((currentTime, gain));
            Main.ServerRunningXpTotal[netId] += gain;
            return false;
        }

        /// <summary>
        /// Intercepts the synced level setter. A rise of more than one level per assignment is
        /// blocked.
        /// </summary>
        [HarmonyPatch(typeof(PlayerStats), "set_Network_currentLevel")]
        [HarmonyPrefix]
        public static bool ValidateLevelChange(PlayerStats __instance, ref int value)
        {
            Player player = __instance.GetComponent<Player>();
            if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !Main.EnableExperienceChecks.Value || Main.IsPlayerExempt(player))
                return true;

            uint entityNetId = __instance.netId;
            if (StatTracking.InJoinWindow(entityNetId))
            {
                Main.ServerPlayerStats[entityNetId] = new PlayerStatsData { Experience = __instance.Network_currentExp, Level = value };
                return true;
            }

            if (!Main.ServerPlayerStats.TryGetValue(entityNetId, out PlayerStatsData data))
            {
                Main.ServerPlayerStats[entityNetId] = new PlayerStatsData { Experience = __instance.Network_currentExp, Level = value };
                return true;
            }

            int oldValue = data.Level;
            int levelGain = value - oldValue;

            // For example, a jump from 5 to 8 is reset to 5, while 5 to 6 is allowed. Decreases
            // always pass.
            if (levelGain > 1)
            {
                Main.LogInfraction(__instance, "Stat Manipulation (Level)", $"Attempted to jump from level {oldValue} to {value}. Blocked.");
                value = oldValue;
            }

            var current = Main.ServerPlayerStats[entityNetId];
            current.Level = value;
            Main.ServerPlayerStats[entityNetId] = current;
            return true;
        }
    }

    /// <summary>
    /// Gives each player object a networked command that no code here invokes. Any call to it bans
    /// the caller when a host console exists, and otherwise schedules a kick.
    /// </summary>
    public class HoneypotComponent : NetworkBehaviour
    {
        [Command]
        public void Cmd_ExecuteDebugBypass()
        {
            // Nothing happens unless the caller's _steamID parses as a number.
            if (ulong.TryParse(GetComponent<Player>()._steamID, out ulong steamId))
            {
                Main.Log.LogWarning($"HONEYPOT TRIGGERED by SteamID {steamId}. Banning immediately.");
                
                if (HostConsole._current != null)
                {
                    HC_PeerListEntry peerEntry = null;
                    // Finds the console peer entry whose network identity matches this component's
                    // netId. Without a match, no ban is issued.
                    foreach (var entry in HostConsole._current._peerListEntries)
                    {
                        if (entry._netId != null && entry._netId.netId == netId) { peerEntry = entry; break; }
                    }
                    
                    if (peerEntry != null)
                    {
                        // The kick message is sent before Ban_Peer, because the ban works by
                        // selecting the matching entry in the console and banning the selected
                        // peer.
                        CodeTalkerNetwork.SendNetworkPacket(GetComponent<Player>(), new HAC_KickMessage { Reason = "Honeypot triggered. Banned." });
                        HostConsole._current._selectedPeerEntry = peerEntry;
                        HostConsole._current.Ban_Peer();
                    }
                }
                else
                {
                    Main.Instance.StartCoroutine(Main.Instance.DelayedKick(GetComponent<Player>(), "Honeypot triggered. Kicked.")); 
                }
            }
        }
    }

    /// <summary>
    /// Cancels any client call of the position-and-rotation CmdTeleport overload on the server and
    /// logs it as an infraction.
    /// </summary>
    [HarmonyPatch(typeof(NetworkTransformBase), "CmdTeleport", new System.Type[] { typeof(Vector3), typeof(Quaternion) })]
    public static class CmdTeleportValidationPatch2
    {
        public static bool Prefix(NetworkBehaviour __instance)
        {
            if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !Main.EnableMovementChecks.Value || Main.IsPlayerExempt(__instance.GetComponent<Player>()))
                return true;

            Main.LogInfraction(__instance, "Movement Hack (Illegal Teleport Command)", "Player directly called a Teleport command.");
            return false;
        }
    }

    /// <summary>
    /// Same rule for the position-only CmdTeleport overload, so both overloads are blocked.
    /// </summary>
    [HarmonyPatch(typeof(NetworkTransformBase), "CmdTeleport", new System.Type[] { typeof(Vector3) })]
    public static class CmdTeleportValidationPatch
    {
        public static bool Prefix(NetworkBehaviour __instance)
        {
            if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !Main.EnableMovementChecks.Value || Main.IsPlayerExempt(__instance.GetComponent<Player>()))
                return true;

            Main.LogInfraction(__instance, "Movement Hack (Illegal Teleport Command)", "Player directly called a Teleport command.");
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerMove), "Init_Jump")]
    public static class JumpValidationPatch
    {
        /// <summary>
        /// Counts jumps on the server per player and cancels Init_Jump once the count reaches
        /// JumpThreshold. A missing state is created grounded at the current position with a count
        /// of zero.
        /// </summary>
        public static bool Prefix(PlayerMove __instance)
        {
            Player player = __instance.GetComponent<Player>();
            if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !Main.EnableAirborneChecks.Value || Main.IsPlayerExempt(player))
                return true;

            uint entityNetId = __instance.netId;
            if (!Main.ServerPlayerAirborneStates.ContainsKey(entityNetId))
                Main.ServerPlayerAirborneStates[entityNetId] = new PlayerAirborneData { AirTime = 0f, LastGroundedPosition = __instance.transform.position, ServerSideJumpCount = 0, LastVerticalPosition = __instance.transform.position.y, VerticalStallTime = 0f };

            var state = Main.ServerPlayerAirborneStates[entityNetId];
            // This prefix only increments and caps the count, and the updated state is written
            // back into the map after incrementing.
            if (state.ServerSideJumpCount >= Main.JumpThreshold.Value) return false;
            
            state.ServerSideJumpCount++;
            Main.ServerPlayerAirborneStates[entityNetId] = state;
            return true;
        }
    }

    [HarmonyPatch]
    public static class NetworkLifecyclePatches
    {
        /// <summary>
        /// Ensures the host's Steam ID is added to the verified list only once per session.
        /// OnStopClient resets this flag.
        /// </summary>
        private static bool serverListenersRegistered = false;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(AtlyssNetworkManager), "OnStartServer")]
        public static void OnStartServer_Postfix()
        {
            Main.Log.LogInfo("Server started. Behavioral checks active.");
            // When any mod-list check is enabled, the host's own valid Steam ID is marked
            // verified, so the host never goes through verification.
            if ((Main.EnableModBlacklist.Value || Main.EnableModWhitelist.Value || Main.EnableRequiredMods.Value || Main.EnableThunderstoreWhitelist.Value) && !serverListenersRegistered)
            {
                serverListenersRegistered = true;
                CSteamID hostId = SteamUser.GetSteamID();
                if (hostId.IsValid()) Main.VerifiedSteamIDs.Add(hostId.m_SteamID);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(AtlyssNetworkManager), "OnStopClient")]
        public static void OnStopClient_Postfix()
        {
            // Stopping the client clears verified and pending IDs, so the next session verifies
            // everyone again.
            serverListenersRegistered = false;
            Main.VerifiedSteamIDs.Clear();
            Main.PendingVerification.Clear();
            Main.Log.LogInfo("Client stopped. HAC data cleared.");
        }
    }

    [HarmonyPatch(typeof(AtlyssNetworkManager), "OnServerDisconnect")]
    public static class PlayerDisconnectPatch
    {
        public static void Postfix(NetworkConnectionToClient _conn)
        {
            // Player data is cleared only when the connection has an identity with a Player and a
            // numeric Steam ID.
            if (_conn != null && _conn.identity != null && ulong.TryParse(_conn.identity.GetComponent<Player>()?._steamID, out ulong steamId))
                Main.ClearAllPlayerData(_conn.identity.netId, steamId);
        }
    }

    [HarmonyPatch(typeof(PlayerMove), "Start")]
    public static class PlayerSpawnPatch
    {
        /// <summary>
        /// After spawn, the attribute check and the other checks that consult the grace period are
        /// skipped for 3 seconds.
        /// </summary>
        private const float GRACE_PERIOD_SECONDS = 3.0f;

        public static void Postfix(PlayerMove __instance)
        {
            uint entityNetId = __instance.netId;
            Player player = __instance.GetComponent<Player>();

            if (NetworkServer.active)
            {
                // On the server, each spawning player gets the honeypot command component, fresh
                // movement baselines and a grace period. The initial speed is recorded only the
                // first time a netId is seen.
                if (__instance.gameObject.GetComponent<HoneypotComponent>() == null) __instance.gameObject.AddComponent<HoneypotComponent>();
                Main.ServerPlayerGracePeriod[entityNetId] = Time.time + GRACE_PERIOD_SECONDS;
                if (!Main.ServerPlayerInitialSpeeds.ContainsKey(entityNetId)) Main.ServerPlayerInitialSpeeds[entityNetId] = __instance.Network_movSpeed;
                Main.ServerPlayerPositions[entityNetId] = new PlayerPositionData { Position = __instance.transform.position, Timestamp = Time.time };
                Main.ServerPlayerMovementStats[entityNetId] = new PlayerMovementStats { RecentSpeeds = new List<float>(), TimeAtMaxSpeed = 0f };
                Main.ServerPlayerMovementTimers[entityNetId] = Time.time;

                // Only remote players with a numeric Steam ID go through ban, exemption and
                // verification handling. The local host player is skipped.
                if (player != null && !player.isLocalPlayer && ulong.TryParse(player._steamID, out ulong steamId))
                {
                    if (Main.IsPlayerBanned(steamId)) {
                        Main.Log.LogInfo($"Player {player._nickname} ({steamId}) is on the banned list. Kicking immediately.");
                        Main.Instance.StartCoroutine(Main.Instance.DelayedKick(player, "You are banned from this server."));
                    }
                    else if (Main.IsPlayerExempt(player)) {
                        Main.Log.LogInfo($"Player {player._nickname} is exempt. Skipping verification.");
                        Main.VerifiedSteamIDs.Add(steamId);
                    }
                    else if (!Main.PendingVerification.ContainsKey(steamId) && !Main.VerifiedSteamIDs.Contains(steamId))
                    {
                        // A verification request is started only when the player is neither
                        // pending nor verified, so a respawn does not send a second request.
                        if (Main.EnableModBlacklist.Value || Main.EnableModWhitelist.Value || Main.EnableRequiredMods.Value || Main.EnableThunderstoreWhitelist.Value)
                            Main.Instance.StartCoroutine(Main.Instance.SendRequestWithDelay(player, steamId));
                    }
                }
            }
            else
            {
                if (Main.EnableModBlacklist.Value || Main.EnableModWhitelist.Value || Main.EnableRequiredMods.Value || Main.EnableThunderstoreWhitelist.Value)
                {
                    // On a non-host client, seeing the remote host's player spawn triggers a
                    // request for the host's mod list, keyed by the host's Steam ID.
                    if (player != null && player._isHostPlayer && !player.isLocalPlayer && ulong.TryParse(player._steamID, out ulong hostId))
                    {
                        Main.Log.LogInfo($"[HAC] Requesting Host ({hostId}) Mod List... ");
                        var req = new HAC_ModListRequest { TargetSteamID = hostId };
                        CodeTalkerNetwork.SendNetworkPacket(player, req);
                    }
                }
            }
        }
    }

    [HarmonyPatch]
    public static class ItemUsageValidationPatch
    {
        /// <summary>
        /// Runs on the server before a consumable is used. For the named tear item it stamps the
        /// time, which ValidateReplenish then accepts as authorization.
        /// </summary>
        [HarmonyPatch(typeof(PlayerInventory), "UserCode_Cmd_UseConsumable__ItemData")]
        [HarmonyPrefix]
        public static void GrantTokenOnTearUsage(PlayerInventory __instance, ItemData _itemData)
        {
            if (!NetworkServer.active) return;

            if (_itemData != null && _itemData._itemName == "Angela's Tear")
            {
                Main.AuthorizedSelfRevives[__instance.netId] = Time.time;
            }
        }
    }

    [HarmonyPatch]
    public static class ServerAuthorityValidationPatch
    {
        /// <summary>
        /// Blocks a revive in which the caller's entity is also the target. Reviving another player
        /// passes through.
        /// </summary>
        [HarmonyPatch(typeof(StatusEntity), "Cmd_RevivePlayer")]
        [HarmonyPrefix]
        public static bool ValidateRevive(StatusEntity __instance, StatusEntity _statusEntity)
        {
            if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !Main.EnableReviveChecks.Value) return true;

            Player player = _statusEntity.GetComponent<Player>();
            if (player == null || Main.IsPlayerExempt(player)) return true;

            if (__instance.netId == _statusEntity.netId)
            {
                Main.LogInfraction(__instance, "Unauthorized Action (Direct Self-Revive)", "Blocked direct call to self-revive.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Refuses a full replenish while health is at or below zero, unless a tear was used within
        /// the last 1.5 seconds.
        /// </summary>
        [HarmonyPatch(typeof(StatusEntity), "Cmd_ReplenishAll")]
        [HarmonyPrefix]
        public static bool ValidateReplenish(StatusEntity __instance)
        {
            Player player = __instance.GetComponent<Player>();
            if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !Main.EnableReviveChecks.Value || Main.IsPlayerExempt(player)) return true;

            if (__instance.Network_currentHealth <= 0)
            {
                uint netId = player.netId;
                // The authorization is removed once it is used, so a single tear permits only one
                // replenish while dead.
                if (Main.AuthorizedSelfRevives.TryGetValue(netId, out float grantTime) && (Time.time - grantTime) < 1.5f)
                {
                    Main.AuthorizedSelfRevives.Remove(netId);
                    return true;
                }

                Main.LogInfraction(__instance, "Unauthorized Action (Replenish while Dead)", "Blocked replenish call - was not authorized by UI button press.");
                return false; 
            }
            return true;
        }
    }
}
