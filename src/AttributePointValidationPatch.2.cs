using System;
using HarmonyLib;
using Mirror;

namespace HardAntiCheat
{
    [HarmonyPatch(typeof(PlayerStats), "UserCode_Cmd_ApplyAttributePoints__Int32[]__Int32[]")]
    public static class AttributePointValidationPatch
    {
        // Returning false skips the original handler, so a rejected request changes nothing on the server.
        public static bool Prefix(PlayerStats __instance, int[] _attributeValues, int[] _pointsSpent)
        {
            if (!(NetworkServer.active && Main.EnableAntiCheat.Value) || !StatTracking.EnableAttributeChecks.Value) return true;

            Player player = __instance.GetComponent<Player>();
            if (player == null || Main.IsPlayerExempt(player)) return true;

            // Only requests made while points are available are checked.
            if (__instance._currentAttributePoints <= 0) return true;

            string problem = FindProblem(__instance, _attributeValues, _pointsSpent);
            if (problem == null) return true;

            Main.LogInfraction(__instance, "Stat Manipulation (Attribute Points)", problem + " Request blocked.");
            return false;
        }

        // A null result means the request passed every check.
        private static string FindProblem(PlayerStats stats, int[] values, int[] spent)
        {
            if (values == null || spent == null)
                return "Attribute request had no data.";

            if (values.Length != spent.Length)
                return $"Attribute request had mismatched lists ({values.Length} values, {spent.Length} costs).";

            SyncList<AttributeStruct> attributes = stats._syncAttributes;
            // Anything past the real attribute count is a request for a stat that doesn't exist.
            if (values.Length > attributes.Count)
                return $"Attribute request listed {values.Length} stats but only {attributes.Count} exist.";

            long spentTotal = 0;
            for (int i = 0; i < values.Length; i++)
            {
                int current = attributes[i]._attributeValue;
                int cost = spent[i];
                int gain = values[i] - current;

                if (cost < 0) return $"Negative point cost ({cost}) for attribute {i}.";
                if (gain < 0) return $"Tried to lower attribute {i} from {current} to {values[i]}.";

                // Every level gained must be paid for with at least one point.
                if (gain > cost) return $"Raised attribute {i} by {gain} but only paid {cost} point(s).";

                spentTotal += cost;
            }

            if (spentTotal > stats._currentAttributePoints)
                return $"Spent {spentTotal} point(s) but only had {stats._currentAttributePoints}.";

            return null;
        }
    }
}
