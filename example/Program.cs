// The example: a stand-in host that plays the host game's part, and nothing more. It loads the built
// plug-in through the stand-in loader, hosts a game, lets two players join over the Steam transport
// and answers the plug-in's mod-list requests as their clients would; one runs a blacklisted mod, the
// other tries a few cheats. Every verdict printed comes from the plug-in's own log.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using CodeTalker.Networking;
using HardAntiCheat;
using Mirror;
using Mirror.FizzySteam;
using Steamworks;
using UnityEngine;

const string CheatMod = "com.example.speedhack";
const string Guid = "com.HardAntiCheat.melvinex";
int seen = 0;

// The settings beside the example; the host turns the blacklist on and names the cheat mod.
Paths.ConfigPath = AppContext.BaseDirectory;
string cfg = Path.Combine(Paths.ConfigPath, Guid + ".cfg");
var lines = File.Exists(cfg) ? File.ReadAllLines(cfg).ToList() : new() { "[9. Mod List]" };
lines.RemoveAll(l => l.StartsWith("Enable Mod Blacklist") || l.StartsWith("Blacklisted Mods"));
lines.InsertRange(lines.IndexOf("[9. Mod List]") + 1, new[] { "Enable Mod Blacklist = true", "Blacklisted Mods = " + CheatMod });
File.WriteAllLines(cfg, lines);
Say("settings: " + cfg);

SteamUser.LocalSteamID = 76561190000000001;
new GameObject("GameManager").AddComponent<GameManager>();
var manager = new GameObject("NetworkManager").AddComponent<AtlyssNetworkManager>();
Chainloader.LoadPlugins(AppContext.BaseDirectory, "HardAntiCheat.dll");
manager.OnStartServer();
manager.OnServerAddPlayer(NetworkServer.localConnection);

Player cheater = Join(76561190000000002, Guid);
Player modded = Join(76561190000000003, Guid, CheatMod);
Engine.Run(0.5f);

Say($"{cheater._nickname} loads a saved character, then plays past the join window");
var stats = cheater.GetComponent<PlayerStats>();
stats.Network_currentExp = 1000;
Engine.Run(11);

Say($"{cheater._nickname} gains 100000 experience at once");
stats.Network_currentExp += 100000;
Say($"{cheater._nickname} sends a teleport command");
cheater.GetComponent<NetworkTransformBase>().CmdTeleport(new Vector3(5000, 0, 5000));
Say($"{cheater._nickname} runs five times too fast");
cheater.GetComponent<PlayerMove>()._movSpeed *= 5;
Engine.Run(3);
Say($"{cheater._nickname} now: experience {stats.Network_currentExp}, position {cheater.transform.position}, speed {cheater.GetComponent<PlayerMove>()._movSpeed}");
Say($"{modded._nickname} still in the game: {modded != null}");
return 0;

// A remote player connects through the Steam transport and spawns; its client answers the
// plug-in's mod-list request with the mods it runs.
Player Join(ulong steamId, params string[] mods)
{
    NetworkConnectionToClient conn = ((NextServer)Transport.active).ReceiveConnection(steamId);
    Say($"Steam user {steamId} connects: " + (conn != null ? $"accepted as connection {conn.connectionId}" : "refused"));
    Player player = manager.OnServerAddPlayer(conn);
    Engine.Step();
    Wire();
    var request = CodeTalkerNetwork.Outbox.Last(p => p.TargetSteamID == steamId && p.Signature == "HAC_Request_V7").Read<HAC_ModListRequest>();
    Say($"{player._nickname}'s client answers with: {string.Join(", ", mods)}");
    CodeTalkerNetwork.Deliver(steamId, new HAC_ModListResponse
    {
        ChallengeNonce = request.ChallengeNonce,
        ClientModGUIDs = mods.ToList(),
        ClientModNames = mods.Select(m => m.Split('.').Last()).ToList(),
        ClientModVersions = mods.Select(_ => "1.0.0").ToList()
    });
    Wire();
    return player;
}

// Packets the plug-in has sent since the last look, as they go out.
void Wire()
{
    foreach (SentPacket p in CodeTalkerNetwork.Outbox.Skip(seen))
        Say($"packet {p.Signature} -> {p.TargetSteamID}" + (p.Signature == "HAC_Kick_V7" ? $": \"{p.Read<HAC_KickMessage>().Reason}\"" : ""));
    seen = CodeTalkerNetwork.Outbox.Count;
}

static void Say(string line) => Console.WriteLine($"[Host   :   Example] t={Time.time:F2}s {line}");
