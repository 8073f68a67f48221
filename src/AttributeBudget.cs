/*
 * Checks on the server that a player's spent and unspent attribute points stay within what their
 * level grants. Evaluate is the single entry point: a sweep from PlayerStats.Update calls it on a
 * throttle, and the attribute-apply command calls it forced. Per-player timing lives in States,
 * keyed by netId. It gates the first seconds after a player is first seen, sets the interval
 * between checks and holds the report cooldown. An over-budget player is logged only, reported
 * through Main._xr5n2w, or reported and reset, depending on the configured action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace HardAntiCheat
{
    /// <summary>
    /// Server-side check that a player's attribute points fit the budget for their level.
    /// Reads PlayerStats directly: _currentAttributePoints and _syncAttributes.
    /// </summary>
    public static class AttributeBudget
    {
        private const float CheckIntervalSeconds = 2f;
        private const float ReportCooldownSeconds = 30f;
        private const int PruneThreshold = 64;
        private const float PruneAgeSeconds = 300f;

        /// <summary>
        /// Per-netId timestamps in Time.time seconds: FirstSeen drives the join window, NextCheck
        /// the sweep throttle and NextReport the report cooldown.
        /// </summary>
        private sealed class State
        {
            public float FirstSeen;
            public float LastSeen;
            public float NextCheck;
            public float NextReport;
        }

        /// <summary>
        /// An entry is added on the first Evaluate for a netId and removed only by Prune.
        /// </summary>
        private static readonly Dictionary<uint, State> States = new Dictionary<uint, State>();

        /// <summary>
        /// Attribute points a player may hold at their level. A max main level of 0 means no level cap.
        /// </summary>
        public static int GetBudget(PlayerStats stats)
        {
            StatLogics logics = GameManager._current._statLogics;
            // A level below 1 counts as 1, and when a cap is set the level is clamped to it.
            // Example with 2 points per level: level 1 gives 6, and level 5 gives 4*2+6 = 14.
            int level = Mathf.Max(1, stats._currentLevel);
            if (logics._maxMainLevel > 0)
                level = Mathf.Min(level, logics._maxMainLevel);
            return level == 1 ? 6 : (level - 1) * logics._attributePointsEachLevel + 6;
        }

        /// <summary>Total attribute points currently accounted for: unspent + (growth above the base 1 per stat).</summary>
        public static long GetUsed(PlayerStats stats, out int unspent)
        {
            // Each attribute is taken to start at 1, so only the part above 1 counts as spent, and
            // negative values are clamped to 0. Example: unspent 3 and attributes 5, 1 and 2 give
            // 3+4+0+1 = 8.
            unspent = Math.Max(0, stats._currentAttributePoints);
            long used = unspent;
            SyncList<AttributeStruct> sync = stats._syncAttributes;
            for (int i = 0; i < sync.Count; i++)
                used += Math.Max(0, sync[i]._attributeValue - 1);
            return used;
        }

        public static void Evaluate(PlayerStats stats, bool force)
        {
            if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !StatTracking.EnableAttributeBudget.Value)
                return;

            try
            {
                uint netId = stats.netId;
                float now = Time.time;

                // Prune runs only when a new netId is about to be inserted.
                if (!States.TryGetValue(netId, out var state))
                {
                    Prune(now);
                    state = new State { FirstSeen = now, LastSeen = now };
                    States[netId] = state;
                }
                state.LastSeen = now;

                // The join window counts from the first Evaluate for this netId, not from spawn,
                // and forced calls also wait it out.
                if (now - state.FirstSeen < StatTracking.JoinWindowSeconds.Value)
                    return;

                if (Main.Grace.TryGetValue(netId, out float grace) && now < grace)
                    return;

                // force skips only this interval; the join window, the grace period and the report
                // cooldown still apply.
                if (!force && now < state.NextCheck)
                    return;
                state.NextCheck = now + CheckIntervalSeconds;

                Player player = stats._player;
                if (player == null || Main._x3a7k9m(player))
                    return;

                int budget = GetBudget(stats);
                long used = GetUsed(stats, out int unspent);
                // The tolerance is added to the budget: with a budget of 14 and a tolerance of 2,
                // up to 16 points pass.
                if (used <= budget + StatTracking.AttributeBudgetTolerance.Value)
                    return;

                // During the report cooldown an over-budget player is neither logged nor acted on
                // again.
                if (now < state.NextReport)
                    return;
                state.NextReport = now + ReportCooldownSeconds;

                string detail = $"Attribute points total {used} but level {stats._currentLevel} allows {budget} (unspent {unspent}).";

                // Any value other than the two named actions reports without resetting.
                string action = StatTracking.AttributeBudgetAction.Value;
                if (action == "Log Only")
                {
                    Main.Log.LogWarning($"[HAC] [AttrBudget] {player._nickname} ({player._steamID}): {detail} Log-only, no action taken.");
                    return;
                }
                if (action == "Reset")
                {
                    Main._xr5n2w(stats, "Stat Manipulation (Attribute Budget)", detail + " Attributes reset.");
                    stats.Server_ResetAttributePoints();
                    // Clear the report cooldown so a repeat offence is reported at once
                    state.NextReport = 0f;
                    return;
                }
                Main._xr5n2w(stats, "Stat Manipulation (Attribute Budget)", detail);
            }
            catch (Exception ex)
            {
                // Failures are logged instead of thrown, because the sweep calls this from every
                // PlayerStats.Update.
                Main.Log.LogWarning($"[HAC] [AttrBudget] Check failed: {ex.Message}");
            }
        }

        private static void Prune(float now)
        {
            // Below 64 entries nothing is pruned; at 64 or more, entries not seen for over 300
            // seconds are removed.
            if (States.Count < PruneThreshold)
                return;
            IEnumerable<uint> stale = States
                .Where(kv => now - kv.Value.LastSeen > PruneAgeSeconds)
                .Select(kv => kv.Key);
            // ToList takes the keys first, because removing from the dictionary while the query
            // still enumerates it would throw.
            foreach (uint id in stale.ToList())
                States.Remove(id);
        }
    }

    /// <summary>Periodic sweep from PlayerStats.Update.</summary>
    [HarmonyPatch(typeof(PlayerStats), nameof(PlayerStats.Update))]
    public static class AttributeBudgetSweepPatch
    {
        /// <summary>
        /// Runs every frame for every PlayerStats, but the check interval in Evaluate limits real
        /// checks to one per netId every 2 seconds.
        /// </summary>
        public static void Postfix(PlayerStats __instance)
        {
            AttributeBudget.Evaluate(__instance, force: false);
        }
    }

    /// <summary>Immediate evaluation on the attribute-point path — no waiting for the sweep.</summary>
    [HarmonyPatch(typeof(PlayerStats), "UserCode_Cmd_ApplyAttributePoints__Int32[]__Int32[]")]
    public static class AttributeBudgetApplyPatch
    {
        /// <summary>
        /// A postfix, so it runs after the server has applied the points and GetUsed sees the new
        /// values.
        /// </summary>
        public static void Postfix(PlayerStats __instance)
        {
            AttributeBudget.Evaluate(__instance, force: true);
        }
    }
}
