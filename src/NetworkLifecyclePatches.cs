/*
 * Keeps the mod-verification state in step with the server lifecycle. On server start, if any
 * mod-list check is enabled, the host's own Steam ID is marked verified, once per start. Stopping
 * the client clears the flag and the verified, pending and nonce collections, so the next start
 * adds the host again.
 */
using HarmonyLib;
using Mirror;
using Steamworks;

namespace HardAntiCheat
{
    [HarmonyPatch]
    public static class NetworkLifecyclePatches
    {
        private static bool hostVerified;

        [HarmonyPostfix, HarmonyPatch(typeof(AtlyssNetworkManager), nameof(AtlyssNetworkManager.OnStartServer))]
        public static void OnStartServer_Postfix()
        {
            Main.Log.LogInfo("Server started. Behavioral checks active.");
            if ((Main.EnableModBlacklist.Value || Main.EnableModWhitelist.Value || Main.EnableRequiredMods.Value || Main.EnableThunderstoreWhitelist.Value) && !hostVerified)
            {
                hostVerified = true;
                CSteamID steamId = SteamUser.GetSteamID();
                // An ID that fails IsValid is not added.
                if (steamId.IsValid()) Main.Verified.Add(steamId.m_SteamID);
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(AtlyssNetworkManager), nameof(AtlyssNetworkManager.OnStopClient))]
        public static void OnStopClient_Postfix()
        {
            hostVerified = false;
            Main.Verified.Clear();
            Main.Pending.Clear();
            Main.Nonces.Clear();
            Main.Log.LogInfo("Client stopped. HAC data cleared.");
        }
    }
}
