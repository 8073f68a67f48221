/*
 * Adds a networked command to player objects; when a client invokes it, the server bans that
 * player's Steam ID. If a host console exists, the matching peer entry is found by netId, the
 * client is sent a kick message over CodeTalker, and the entry is banned through the console.
 * Without a console, the player is only kicked through Main.Instance._od6h8g. The command stands
 * under two names.
 */
using UnityEngine;
using Mirror;
using CodeTalker.Networking;

using HarmonyLib;


namespace HardAntiCheat
{
    
    public class HoneypotComponent : NetworkBehaviour
    {
        [Command]
        public void CmdHoneypotTrigger()
        {
            // If the Steam ID does not parse, nothing is logged or done.
            if (ulong.TryParse(base.GetComponent<Player>()._steamID, out ulong steamId))
            {
                Main.Log.LogWarning($"HONEYPOT TRIGGERED by SteamID {steamId}. Banning immediately.");

                if (HostConsole._current != null)
                {
                    HC_PeerListEntry playerEntry = null;
                    foreach (var entry in HostConsole._current._peerListEntries)
                    {
                        if (entry._netId != null && entry._netId.netId == base.netId)
                        {
                            playerEntry = entry;
                            break;
                        }
                    }

                    if (playerEntry != null)
                    {
                        CodeTalkerNetwork.SendNetworkPacket(
                            base.GetComponent<Player>(),
                            new HAC_KickMessage { Reason = "Honeypot triggered. Banned." }
                        );

                        // Ban_Peer acts on the selected entry, so the selection has to be set
                        // first.
                        HostConsole._current._selectedPeerEntry = playerEntry;
                        HostConsole._current.Ban_Peer();
                    }
                }
                else
                {
                    Main.Instance.StartCoroutine(Main.Instance._od6h8g(
                        base.GetComponent<Player>(),
                        "Honeypot triggered. Kicked."
                    ));
                }
            }
        }

        // The honeypot's other command name; it does the same.
        [Command]
        public void Cmd_ExecuteDebugBypass()
        {
            CmdHoneypotTrigger();
        }
    }
}
