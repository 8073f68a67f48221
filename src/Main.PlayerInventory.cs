/*
 * Drops a player's consumable-use command on the server when it comes sooner than the configured
 * interval after the last accepted use, keyed by netId, the same way as the combat spam limits.
 */
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace HardAntiCheat
{
    [HarmonyPatch(typeof(PlayerInventory), "Cmd_UseConsumable")]
    public static class PlayerInventory_UseConsumable_Patch
    {
        public static bool Prefix(PlayerInventory __instance)
        {
            if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !Main.EnableSpamChecks.Value)
                return true;

            Player player = __instance.GetComponent<Player>();
            if (Main._x3a7k9m(player))
                return true;

            uint netId = __instance.netId;
            float time = Time.time;

            // A first use has no stored time and passes. With 0.5 s, uses at 3.0 and 3.4 drop the
            // second, and a use at 3.6 is accepted.
            if (Main.LastConsumableTime.TryGetValue(netId, out float last) && (time - last) < Main.MinConsumableInterval.Value)
            {
                return false;
            }

            Main.LastConsumableTime[netId] = time;
            return true;
        }
    }
}
