/*
 * Runs server-side movement checks every frame from PlayerMove.Update, and blocks some movement
 * commands outright. The per-frame postfix compares move speed with the speed captured at spawn
 * and watches for sustained fast running at full stamina. It also measures the distance moved
 * between frames and tracks air time and height, reverting the position where it reports.
 * Per-netId state lives in Main dictionaries seeded by the spawn patch, and reports are throttled
 * with cooldown timestamps. The jump count is kept in the airborne data, and both CmdTeleport
 * overloads are refused.
 */
using HarmonyLib;
using Mirror;
using UnityEngine;
using System.Collections.Generic;

namespace HardAntiCheat
{
    [HarmonyPatch(typeof(PlayerMove), nameof(PlayerMove.Update))]
    public static class MovementAndAirborneValidationPatch
    {
        private const float MAX_ALLOWED_AIR_TIME = 10f;
        private const float MAX_FLIGHT_HEIGHT = 4240f;

        public static void Postfix(PlayerMove __instance)
        {
            // In solo mode, every check is skipped.
            if (AtlyssNetworkManager._current == null || !NetworkServer.active || !Main.EnableAntiCheat.Value || AtlyssNetworkManager._current._soloMode)
            {
                return;
            }

            if (__instance == null) return;
            Player player = __instance.GetComponent<Player>();
            if (player == null || Main._x3a7k9m(player)) return;
            
            uint netId = __instance.netId;

            // Nothing is checked while the spawn grace lasts; once it has passed, the entry is
            // removed so later frames skip this lookup.
            if (Main.Grace.TryGetValue(netId, out float grace))
            {
                if (Time.time < grace) return;
                Main.Grace.Remove(netId);
            }

            if (Main.EnableSpeedChecks.Value)
            {
                // The cooldown is set only after a detection, so speed goes unchecked for
                // SpeedHackDetectionCooldown seconds afterwards.
                if (!Main.SpeedCd.ContainsKey(netId) || Time.time > Main.SpeedCd[netId])
                {
                    if (Main.InitialSpd.TryGetValue(netId, out float initSpeed))
                    {
                        // Example: with a spawn speed of 40, any speed above 60 is reset to 40.
                        if (__instance._movSpeed > initSpeed * 1.5f)
                        {
                            Main._xr5n2w(__instance, "Stat Manipulation (Move Speed)", $"Detected illegal move speed of {__instance._movSpeed}. Reverting.");
                            __instance._movSpeed = initSpeed;
                            Main.SpeedCd[netId] = Time.time + Main.SpeedHackDetectionCooldown.Value;
                        }
                    }
                }
            }

            if (Main.EnableExperienceChecks.Value)
            {
                StatusEntity statusEntity = __instance.GetComponent<StatusEntity>();
                PlayerStats playerStats = __instance.GetComponent<PlayerStats>();
                // The suspicious case is stamina within 1 of its maximum while grounded and moving
                // faster than 1.2 times the spawn speed. Any frame outside this case resets the
                // timer to now.
                if (statusEntity != null && playerStats != null && statusEntity.Network_currentStamina >= playerStats._statStruct._maxStamina - 1 &&
                    __instance.RayGroundCheck() && Main.InitialSpd.TryGetValue(netId, out float initialSpeed))
                {
                    Rigidbody body = __instance.GetComponent<Rigidbody>();
                    if (body != null && new Vector3(body.velocity.x, 0, body.velocity.z).magnitude > initialSpeed * 1.2f)
                    {
                        if (!Main.Stamina.ContainsKey(netId)) Main.Stamina[netId] = Time.time;
                        // The case must hold for 3 seconds. After a report the timer is set 5
                        // seconds ahead, so the next report needs 8 more seconds.
                        if (Time.time - Main.Stamina[netId] > 3.0f) 
                        {
                            Main._xr5n2w(__instance, "Stat Manipulation (Infinite Stamina)", "Sustained high speed with full stamina.");
                            Main.Stamina[netId] = Time.time + 5.0f;
                        }
                    }
                    else Main.Stamina[netId] = Time.time; 
                }
                else Main.Stamina[netId] = Time.time;
            }

            Vector3 currentPos = __instance.transform.position;
            if (Main.EnableMovementChecks.Value && Main.Positions.TryGetValue(netId, out PlayerPositionData lastData))
            {
                float timeDelta = Time.time - lastData.Timestamp;
                float distMoved = Vector3.Distance(lastData.Position, currentPos);
                // Positions is refreshed every frame below, so timeDelta is the gap since the
                // previous check, and only gaps above the threshold are tested.
                if (timeDelta > Main.MovementTimeThreshold.Value)
                {
                    float initialSpeed = Main.InitialSpd.TryGetValue(netId, out float spd) ? spd : 50f;
                    // Example: a spawn speed of 50, a gap of 0.5 s and a buffer of 2 allow
                    // 50*1.5*0.5+2 = 39.5 units. With no recorded speed, 50 is used.
                    float allowedDist = ((initialSpeed * 1.5f) * timeDelta) + Main.MovementGraceBuffer.Value;
                    if (distMoved > allowedDist)
                    {
                        // The label only changes the report; both cases are reverted the same way.
                        string type = distMoved > Main.TeleportDistanceThreshold.Value ? "Movement Hack (Teleport)" : "Movement Hack (Speed Mismatch)";
                        Main._xr5n2w(__instance, type, $"Moved {distMoved:F1} units in {timeDelta:F2}s (Expected max: {allowedDist:F1}). Reverting position.");

                        player.transform.position = currentPos = lastData.Position;
                    }
                }
                Main.Positions[netId] = new PlayerPositionData { Position = currentPos, Timestamp = Time.time };
            }

            if (Main.EnableAirborneChecks.Value)
            {
                // A fresh record starts at the current position, and it is stored only at the end
                // of the non-height branch.
                PlayerAirborneData airData = Main.Air.ContainsKey(netId) ? Main.Air[netId] : new PlayerAirborneData { AirTime = 0.0f, LastGroundedPosition = currentPos, ServerSideJumpCount = 0, LastVerticalPosition = currentPos.y, VerticalStallTime = 0.0f };
                bool isGrounded = __instance.RayGroundCheck();
                if (isGrounded)
                {
                    airData.AirTime = 0.0f;
                    airData.LastGroundedPosition = currentPos;
                    airData.ServerSideJumpCount = 0;
                }
                else
                {
                    airData.AirTime += Time.deltaTime;
                }

                // Above the height limit, the player is sent back to the last grounded point
                // whatever their air time.
                if (currentPos.y > MAX_FLIGHT_HEIGHT)
                {
                    Main._xr5n2w(__instance, "Movement Hack (Fly)", "Exceeded maximum height limit. Reverting.");
                    player.transform.position = airData.LastGroundedPosition;
                    Main.Positions[netId] = new PlayerPositionData { Position = airData.LastGroundedPosition, Timestamp = Time.time };
                }
                else
                {
                    // AirCd throttles only the report; the revert below happens every time the air
                    // time passes 10 seconds.
                    if (airData.AirTime > MAX_ALLOWED_AIR_TIME && (!Main.AirCd.ContainsKey(netId) || Time.time > Main.AirCd[netId]))
                    {
                        Main._xr5n2w(__instance, "Movement Hack (Fly)", $"Airborne for {airData.AirTime:F1} seconds. Reverting.");
                        Main.AirCd[netId] = Time.time + Main.AirborneHackDetectionCooldown.Value;
                    }
                    if (airData.AirTime > MAX_ALLOWED_AIR_TIME)
                    {
                        player.transform.position = airData.LastGroundedPosition;
                        Main.Positions[netId] = new PlayerPositionData { Position = airData.LastGroundedPosition, Timestamp = Time.time };
                        // Air time restarts, so the next revert needs another 10 seconds in the
                        // air.
                        airData.AirTime = 0.0f;
                    }
                    Main.Air[netId] = airData;
                }
            }
        }
    }

    
    /// <summary>
    /// The parameter types select which CmdTeleport overload is patched. The prefix reports and
    /// returns false, so the teleport never runs unless a check is disabled or Main._x3a7k9m passes
    /// the player.
    /// </summary>
    [HarmonyPatch(typeof(NetworkTransformBase), "CmdTeleport", new System.Type[] { typeof(Vector3), typeof(Quaternion) })]
    public static class CmdTeleportValidationPatch2 { public static bool Prefix(NetworkBehaviour __instance) { if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !Main.EnableMovementChecks.Value || Main._x3a7k9m(__instance.GetComponent<Player>())) return true; Main._xr5n2w(__instance, "Movement Hack (Illegal Teleport Command)", "Player directly called a Teleport command."); return false; } }
    [HarmonyPatch(typeof(NetworkTransformBase), "CmdTeleport", new System.Type[] { typeof(Vector3) })]
    public static class CmdTeleportValidationPatch { public static bool Prefix(NetworkBehaviour __instance) { if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !Main.EnableMovementChecks.Value || Main._x3a7k9m(__instance.GetComponent<Player>())) return true; Main._xr5n2w(__instance, "Movement Hack (Illegal Teleport Command)", "Player directly called a Teleport command."); return false; } }

    [HarmonyPatch(typeof(PlayerMove), nameof(PlayerMove.Init_Jump))]
    public static class JumpValidationPatch
    {
        public static bool Prefix(PlayerMove __instance)
        {
            Player player = __instance.GetComponent<Player>();
            if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !Main.EnableAirborneChecks.Value || Main._x3a7k9m(player))
            {
                return true;
            }

            uint netId = __instance.netId;
            if (!Main.Air.ContainsKey(netId)) Main.Air[netId] = new PlayerAirborneData { AirTime = 0.0f, LastGroundedPosition = __instance.transform.position, ServerSideJumpCount = 0, LastVerticalPosition = __instance.transform.position.y, VerticalStallTime = 0.0f };
            PlayerAirborneData data = Main.Air[netId];

            // A jump is counted only when it is allowed. Once the count reaches JumpThreshold,
            // Init_Jump is skipped until the movement check sees the player on the ground again.
            if (data.ServerSideJumpCount < Main.JumpThreshold.Value)
            {
                data.ServerSideJumpCount++;
                Main.Air[netId] = data;
                return true;
            }

            return false;
        }
    }
}
