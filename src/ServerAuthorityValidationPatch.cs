/*
 * Blocks two server-side status commands that could revive a player without cause. A revive aimed
 * at the caller's own entity is refused. A replenish at zero health is allowed only if a tear use
 * was recorded in Main.SelfRevive within the last 1.5 seconds, and it consumes that record.
 */
using HarmonyLib;
using Mirror;

namespace HardAntiCheat
{

    [HarmonyPatch]
    public static class ServerAuthorityValidationPatch
    {

        [HarmonyPatch(typeof(StatusEntity), nameof(StatusEntity.Cmd_RevivePlayer))]
        [HarmonyPrefix]
        public static bool ValidateRevive(StatusEntity __instance, StatusEntity _statusEntity)
        {
            if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !Main.EnableReviveChecks.Value)
            {
                return true;
            }

            Player target = _statusEntity.GetComponent<Player>();
            if (target == null || Main._x3a7k9m(target))
            {
                return true;
            }

            // Reviving another player is allowed; only matching netIds are blocked.
            if (__instance.netId == _statusEntity.netId)
            {
                Main._xr5n2w(__instance, "Unauthorized Action (Direct Self-Revive)", "Blocked direct call to self-revive.");
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(StatusEntity), nameof(StatusEntity.Cmd_ReplenishAll))]
        [HarmonyPrefix]
        public static bool ValidateReplenish(StatusEntity __instance)
        {
            Player player = __instance.GetComponent<Player>();
            if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !Main.EnableReviveChecks.Value || Main._x3a7k9m(player))
            {
                return true;
            }

            // A replenish on a player with health above zero is not checked.
            if (__instance.Network_currentHealth <= 0)
            {
                uint netId = player.netId;

                // Example: a tear used at 10.0 s allows a replenish before 11.5 s; one at 11.6 s
                // is blocked.
                bool isSelfRevive = Main.SelfRevive.TryGetValue(netId, out float lastUseTime) &&
                                    (UnityEngine.Time.time - lastUseTime < 1.5f);

                if (isSelfRevive)
                {
                    // The record is removed, so one tear use covers one replenish.
                    Main.SelfRevive.Remove(netId);
                    return true;
                }
                else
                {
                    Main._xr5n2w(__instance, "Unauthorized Action (Replenish while Dead)", "Blocked replenish call - was not authorized by UI button press.");
                    return false;
                }
            }
            return true;
        }
    }
}
