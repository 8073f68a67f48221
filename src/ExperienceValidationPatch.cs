/*
 * Guards the server-side setters for a player's experience and level, rewriting the incoming value
 * through the ref parameter before the original setter stores it. Main.Stats keeps the last
 * accepted experience and level for each netId as the baseline. During the join window, or when no
 * baseline exists, the value is accepted and becomes the baseline. Experience gains are capped per
 * tick and then checked against a sliding-window total kept in Main.XpHist and Main.XpTotal. A
 * level change of more than one step is held at the old level.
 */
using HarmonyLib;
using Mirror;
using System.Collections.Generic;

namespace HardAntiCheat
{

    [HarmonyPatch]
    public static class ExperienceValidationPatch
    {

        [HarmonyPatch(typeof(PlayerStats), "set_Network_currentExp")]
        [HarmonyPrefix]
        public static bool ValidateExperience(PlayerStats __instance, ref int value)
        {
            Player player = __instance.GetComponent<Player>();
            if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !Main.EnableExperienceChecks.Value || Main._x3a7k9m(player))
            {
                return true;
            }

            uint netId = __instance.netId;

            // Inside the join window every value is accepted and overwrites the baseline, so
            // loading a character does not count as a gain.
            if (StatTracking.InJoinWindow(netId))
            {
                Main.Stats[netId] = new PlayerStatsData { Experience = value, Level = __instance.Network_currentLevel };
                return true;
            }

            if (!Main.Stats.TryGetValue(netId, out PlayerStatsData playerStats))
            {
                Main.Stats[netId] = new PlayerStatsData { Experience = value, Level = __instance.Network_currentLevel };
                return true;
            }

            int oldExp = playerStats.Experience;
            int gain = value - oldExp;

            // A change of zero or less is accepted and only moves the baseline.
            if (gain <= 0)
            {
                var data = Main.Stats[netId];
                data.Experience = value;
                Main.Stats[netId] = data;
                return true;
            }

            if (gain > Main.MaxPlausibleXPGain.Value)
            {
                Main._xr5n2w(__instance, "Stat Manipulation (Experience)", $"Capped massive XP gain: {gain} -> {Main.MaxPlausibleXPGain.Value}");
                // Example with a cap of 500: an old value of 100 and a new value of 2000 become
                // 600, and only 500 goes on to the rate check.
                value = oldExp + Main.MaxPlausibleXPGain.Value;
                gain = Main.MaxPlausibleXPGain.Value;
            }

            if (IsXpGainRateExceeded(netId, gain))
            {
                Main._xr5n2w(__instance, "Stat Manipulation (XP Rate)", "XP Gain Rate Exceeded. Capping tick.");
                // A tick over the window limit is dropped entirely, and the baseline stays at
                // oldExp, which matches the value written.
                value = oldExp;
                return true;
            }

            var finalData = Main.Stats[netId];
            finalData.Experience = value;
            Main.Stats[netId] = finalData;
            return true;
        }

        private static bool IsXpGainRateExceeded(uint netId, int gain)
        {
            if (!Main.XpHist.ContainsKey(netId))
            {
                Main.XpHist[netId] = new List<(float, int)>();
                Main.XpTotal[netId] = 0;
            }
            var history = Main.XpHist[netId];
            float currentTime = UnityEngine.Time.time;
            float window = Main.XPGainWindowSeconds.Value;

            // Each expired entry is removed and its gain subtracted, so XpTotal stays equal to the
            // sum of what remains in history.
            history.RemoveAll(entry =>
            {
                if (currentTime - entry.Item1 > window)
                {
                    Main.XpTotal[netId] -= entry.Item2;
                    return true;
                }
                return false;
            });

            // Example with a limit of 1000: a running total of 900 plus a gain of 200 is refused.
            // A refused gain is not recorded.
            if (Main.XpTotal[netId] + gain > Main.MaxXPGainPerWindow.Value)
            {
                return true;
            }

            history.Add((currentTime, gain));
            Main.XpTotal[netId] += gain;
            return false;
        }

        [HarmonyPatch(typeof(PlayerStats), "set_Network_currentLevel")]
        [HarmonyPrefix]
        public static bool ValidateLevel(PlayerStats __instance, ref int value)
        {
            Player player = __instance.GetComponent<Player>();
            if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !Main.EnableExperienceChecks.Value || Main._x3a7k9m(player))
            {
                return true;
            }

            uint netId = __instance.netId;

            if (StatTracking.InJoinWindow(netId))
            {
                Main.Stats[netId] = new PlayerStatsData { Experience = __instance.Network_currentExp, Level = value };
                return true;
            }

            if (!Main.Stats.TryGetValue(netId, out PlayerStatsData playerStats))
            {
                Main.Stats[netId] = new PlayerStatsData { Experience = __instance.Network_currentExp, Level = value };
                return true;
            }

            int oldLevel = playerStats.Level;
            int gain = value - oldLevel;

            // Only a rise of more than one level is blocked: 4 to 5 passes, 4 to 6 stays at 4, and
            // drops are accepted.
            if (gain > 1)
            {
                Main._xr5n2w(__instance, "Stat Manipulation (Level)", $"Attempted to jump from level {oldLevel} to {value}. Blocked.");
                value = oldLevel;
            }

            var data = Main.Stats[netId];
            data.Level = value;
            Main.Stats[netId] = data;
            return true;
        }
    }
}
