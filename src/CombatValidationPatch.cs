/*
 * Tracks skill cooldowns on the server and refuses to cast a skill whose cooldown has not run out.
 * When a cast passes, ValidateSkillCast stores the skill's base cooldown in Main.Cooldowns under
 * the caster's netId and the skill name. TickCooldowns counts these entries down every frame and
 * removes each one when it reaches zero. So the presence of a key alone means the skill is still
 * cooling down.
 */
using HarmonyLib;
using Mirror;
using System.Collections.Generic;

namespace HardAntiCheat
{

    [HarmonyPatch]
    public static class CombatValidationPatch
    {
        [HarmonyPatch(typeof(PlayerCasting), nameof(PlayerCasting.Update))]
        [HarmonyPostfix]
        public static void TickCooldowns(PlayerCasting __instance)
        {
            if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !Main.EnableCooldownChecks.Value) return;

            uint netId = __instance.netId;
            if (Main.Cooldowns.TryGetValue(netId, out var playerCooldowns))
            {
                var keysToRemove = new List<string>();

                // The keys are copied because the loop writes back into the dictionary it walks.
                foreach (var key in new List<string>(playerCooldowns.Keys))
                {
                    // _cooldownMod speeds the countdown: with a deltaTime of 0.02 and a mod of
                    // 0.5, each frame takes 0.03 off.
                    float newCooldown = playerCooldowns[key] - (UnityEngine.Time.deltaTime + UnityEngine.Time.deltaTime * __instance._cooldownMod);
                    if (newCooldown <= 0)
                    {
                        keysToRemove.Add(key);
                    }
                    else
                    {
                        playerCooldowns[key] = newCooldown;
                    }
                }

                foreach (var key in keysToRemove)
                {
                    playerCooldowns.Remove(key);
                }
            }
        }

        [HarmonyPatch(typeof(PlayerCasting), nameof(PlayerCasting.Server_CastSkill))]
        [HarmonyPrefix]
        public static bool ValidateSkillCast(PlayerCasting __instance)
        {
            Player player = __instance.GetComponent<Player>();
            if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !Main.EnableCooldownChecks.Value || Main._x3a7k9m(player))
            {
                return true;
            }

            ScriptableSkill skill = __instance._currentCastSkill;
            if (skill == null) return true;

            uint netId = __instance.netId;
            // The cast is interrupted, then returning false skips the original cast.
            if (Main.Cooldowns.TryGetValue(netId, out var playerCooldowns) && playerCooldowns.ContainsKey(skill.name))
            {
                __instance.Server_InterruptCast();
                Main._xr5n2w(__instance, "Skill Manipulation", $"Attempted to cast {skill.name} while on cooldown.");
                return false;
            }

            if (!Main.Cooldowns.ContainsKey(netId)) Main.Cooldowns[netId] = new Dictionary<string, float>();
            // Cooldowns are keyed by skill name, so skills that share a name share one cooldown.
            Main.Cooldowns[netId][skill.name] = skill._skillRankParams._baseCooldown;

            return true;
        }
    }
}
