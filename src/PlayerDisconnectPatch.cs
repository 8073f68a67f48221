/*
 * On a server-side disconnect, passes the player's netId and parsed Steam ID to Main._xc8v4j.
 */
using HarmonyLib;
using Mirror;

namespace HardAntiCheat
{

    [HarmonyPatch(typeof(AtlyssNetworkManager), "OnServerDisconnect")]
    public static class PlayerDisconnectPatch
    {

        public static void Postfix(NetworkConnectionToClient _conn)
        {
            // A missing Player gives null, which TryParse rejects, so nothing is passed on.
            if (_conn != null && _conn.identity != null && ulong.TryParse(_conn.identity.GetComponent<Player>()?._steamID, out var steamId))
            {
                Main._xc8v4j(_conn.identity.netId, steamId);
            }
        }
    }
}
