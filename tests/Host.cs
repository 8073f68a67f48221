using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using CodeTalker.Networking;
using CodeTalker.Packets;
using HardAntiCheat;
using Mirror;
using Mirror.FizzySteam;
using Steamworks;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HardAntiCheat.Tests
{
    // The host's part, shared by every test: the plug-in is loaded once through the stand-in loader
    // into a hosted game, as the game loads it. Players join through the Steam transport.
    public static class Host
    {
        public const ulong HostSteamId = 76561190000000001;
        private static ulong nextSteamId = 76561190000001000;

        public static readonly List<string> Log = new List<string>();
        public static readonly AtlyssNetworkManager Manager;

        static Host()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "hac-tests-" + Guid.NewGuid().ToString("N"));
            SteamUser.LocalSteamID = HostSteamId;
            ManualLogSource.LogEvent += (level, message) => Log.Add(message);
            new GameObject("GameManager").AddComponent<GameManager>();
            Manager = new GameObject("NetworkManager").AddComponent<AtlyssNetworkManager>();
            Chainloader.LoadPlugins(AppContext.BaseDirectory, "HardAntiCheat.dll");
            Manager.OnStartServer();
        }

        public static Main Plugin => (Main)Chainloader.PluginInfos["com.HardAntiCheat.melvinex"].Instance;

        public static ulong NewSteamId() => nextSteamId++;

        // A remote player connects through the Steam transport and spawns.
        public static Player Join(ulong steamId = 0)
        {
            NetworkConnectionToClient conn = ((NextServer)Transport.active).ReceiveConnection(steamId == 0 ? NewSteamId() : steamId);
            Player player = Manager.OnServerAddPlayer(conn);
            Engine.Step();
            return player;
        }

        public static bool Logged(string part) => Log.Any(line => line.Contains(part));

        // Every packet of the type that the plug-in has sent to the Steam ID, oldest first.
        public static List<T> Sent<T>(ulong steamId) where T : BinaryPacketBase, new() =>
            CodeTalkerNetwork.Outbox.Where(p => p.TargetSteamID == steamId && p.Signature == new T().PacketSignature)
                .Select(p => p.Read<T>()).ToList();
    }
}
