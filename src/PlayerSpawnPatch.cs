/*
 * Sets up anti-cheat state whenever a player object starts. On the server it attaches the honeypot
 * component, opens a short grace period and records spawn speed and position baselines. It then
 * screens remote players: banned IDs are kicked, players passing Main._x3a7k9m are marked
 * verified, and the rest start mod verification once. On a client, it asks the host for its mod
 * list when the host's player object appears.
 */
using CodeTalker.Networking;
using HarmonyLib;
using Mirror;

namespace HardAntiCheat
{

    [HarmonyPatch(typeof(PlayerMove), nameof(PlayerMove.Start))]
    public static class PlayerSpawnPatch
    {
        private const float GRACE_PERIOD_SECONDS = 3.0f;

        public static void Postfix(PlayerMove __instance)
        {
            uint netId = __instance.netId;
            Player player = __instance.GetComponent<Player>();

            if (NetworkServer.active)
            {

                // The check means a later Start does not add a second component.
                if (__instance.gameObject.GetComponent<HoneypotComponent>() == null)
                {
                    __instance.gameObject.AddComponent<HoneypotComponent>();
                }

                // Movement and attribute checks skip this netId until 3 seconds after spawn.
                Main.Grace[netId] = UnityEngine.Time.time + GRACE_PERIOD_SECONDS;
                // Only the first spawn sets the speed baseline, so a later Start does not replace
                // it.
                if (!Main.InitialSpd.ContainsKey(netId)) Main.InitialSpd[netId] = __instance.Network_movSpeed;
                Main.Positions[netId] = new PlayerPositionData { Position = __instance.transform.position, Timestamp = UnityEngine.Time.time };
                Main.MoveStats[netId] = new PlayerMovementStats { RecentSpeeds = new System.Collections.Generic.List<float>(), TimeAtMaxSpeed = 0.0f };
                Main.MoveTimer[netId] = UnityEngine.Time.time;

                // The local player is not screened.
                if (player != null && !player.isLocalPlayer && ulong.TryParse(player._steamID, out ulong steamId))
                {

                    if (Main._x9f1c7d(steamId))
                    {
                        Main.Log.LogInfo($"Player {player._nickname} ({steamId}) is on the banned list. Kicking immediately.");
                        Main.Instance.StartCoroutine(Main.Instance._od6h8g(player, "You are banned from this server."));

                    }
                    else if (Main._x3a7k9m(player))
                    {
                        Main.Log.LogInfo($"Player {player._nickname} is exempt. Skipping verification.");
                        Main.Verified.Add(steamId);
                    }
                    else if (!Main.Pending.ContainsKey(steamId) && !Main.Verified.Contains(steamId))
                    {

                        // Verification starts only for IDs that are neither pending nor verified,
                        // and only if a mod-list check is enabled.
                        if (Main.EnableModBlacklist.Value || Main.EnableModWhitelist.Value || Main.EnableRequiredMods.Value || Main.EnableThunderstoreWhitelist.Value)
                            Main.Instance.StartCoroutine(Main.Instance._os2m5k(player, steamId));
                    }
                }
            }
            else
            {

// This branch runs on clients, for a remote player flagged as the host.
if (Main.EnableModBlacklist.Value || Main.EnableModWhitelist.Value || Main.EnableRequiredMods.Value || Main.EnableThunderstoreWhitelist.Value)
                {
                    if (player != null && player._isHostPlayer && !player.isLocalPlayer && ulong.TryParse(player._steamID, out ulong hostSteamId))
                    {
                        
                            Main.Log.LogInfo($"[HAC] Requesting Host ({hostSteamId}) Mod List... ");
                        CodeTalkerNetwork.SendNetworkPacket(player, new HAC_ModListRequest { TargetSteamID = hostSteamId });
                    }
                }
            }
        }
    }
}
