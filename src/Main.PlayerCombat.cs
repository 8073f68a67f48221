/*
 * Rate-limits two server commands from a player's combat component: weapon quick-swaps and the
 * start of a block. Each Harmony prefix drops a call that comes sooner than the configured
 * interval after the last accepted one. The time of that accepted call is stored under the
 * component's netId in a dictionary on Main, which Main's per-player clean-up empties.
 */
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace HardAntiCheat
{
    [HarmonyPatch(typeof(PlayerCombat), "Cmd_QuickSwapWeapon")]
    public static class PlayerCombat_QuickSwap_Patch
    {
        public static bool Prefix(PlayerCombat __instance)
        {
            if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !Main.EnableSpamChecks.Value)
                return true;

            Player player = __instance.GetComponent<Player>();
            if (Main._x3a7k9m(player))
                return true;

            uint netId = __instance.netId;
            float time = Time.time;

            // Dropped calls leave the stored time unchanged, so the interval runs from the last
            // accepted call. For example, with 0.25 s and a swap accepted at 10.0, a swap at 10.2
            // is dropped and one at 10.3 runs. Returning false skips the game's command.
            if (Main.LastWeaponSwapTime.TryGetValue(netId, out float lastSwap) && (time - lastSwap) < Main.MinWeaponSwapInterval.Value)
            {
                return false;
            }

            Main.LastWeaponSwapTime[netId] = time;
            return true;
        }
    }

    [HarmonyPatch(typeof(PlayerCombat), "Cmd_ApplyBlockCondition")]
    public static class PlayerCombat_Block_Patch
    {
        public static bool Prefix(PlayerCombat __instance, bool _isTrue)
        {
            // Only a request that starts a block is limited. Ending a block (_isTrue false) is
            // always let through.
            if (!_isTrue || !NetworkServer.active || !Main.EnableAntiCheat.Value || !Main.EnableSpamChecks.Value)
                return true;

            Player player = __instance.GetComponent<Player>();
            if (Main._x3a7k9m(player))
                return true;

            uint netId = __instance.netId;
            float time = Time.time;

            if (Main.LastBlockTime.TryGetValue(netId, out float last) && (time - last) < Main.MinBlockInterval.Value)
            {
                return false;
            }

            Main.LastBlockTime[netId] = time;
            return true;
        }
    }
}
