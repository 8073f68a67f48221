/*
 * Checks a non-trusted player's request to spend attribute points on the host before the game
 * applies it. The Harmony prefix decides whether to check at all, and FindProblem returns a
 * message for the first rule broken, or null. A message leads to a violation report and to the
 * original handler being skipped.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace HardAntiCheat
{
    [HarmonyPatch(typeof(PlayerStats), "UserCode_Cmd_ApplyAttributePoints__Int32[]__Int32[]")]
    public static class AttributePointValidationPatch
    {
        public static bool Prefix(PlayerStats __instance, int[] _attributeValues, int[] _pointsSpent)
        {
            if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !StatTracking.EnableAttributeChecks.Value)
                return true;

            Player p = __instance.GetComponent<Player>();
            if (p == null || Main._x3a7k9m(p))
                return true;

            string reason = FindProblem(__instance, _attributeValues, _pointsSpent);
            if (reason == null)
                return true;

            Main._xr5n2w(__instance, "Stat Manipulation (Attribute Points)", reason + " Request blocked.");
            // Returning false skips the game's handler, so none of the requested attribute changes
            // are applied.
            return false;
        }

        private static string FindProblem(PlayerStats stats, int[] values, int[] spent)
        {
            if (values == null || spent == null)
                return "Attribute request had no data.";

            if (values.Length != spent.Length)
                return $"Attribute request had mismatched lists ({values.Length} values, {spent.Length} costs).";

            SyncList<AttributeStruct> current = stats._syncAttributes;
            // Only as many stats as the request lists are checked, starting from index 0; any
            // stats past that are not checked.
            if (values.Length > current.Count)
                return $"Attribute request listed {values.Length} stats but only {current.Count} exist.";

            // Game rules: points may only be added to a stat, each point raises it by one,
            // and the total raised cannot exceed the points held.
            long totalSpent = 0;
            for (int i = 0; i < values.Length; i++)
            {
                int now = current[i]._attributeValue;
                int cost = spent[i];
                // Example: a stat at 5 requested at 7 with a cost of 2 passes, while the same
                // request with a cost of 1 fails with a gain of 2 over 1 point.
                int gain = values[i] - now;

                if (cost < 0)
                    return $"Negative point cost ({cost}) for attribute {i}.";
                if (gain < 0)
                    return $"Tried to lower attribute {i} from {now} to {values[i]}.";
                if (gain > cost)
                    return $"Raised attribute {i} by {gain} but only paid {cost} point(s).";

                totalSpent += cost;
            }

            if (totalSpent > stats._currentAttributePoints)
                return $"Spent {totalSpent} point(s) but only had {stats._currentAttributePoints}.";

            return null;
        }
    }
}
