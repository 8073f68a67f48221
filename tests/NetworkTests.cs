/*
 * Tests the plug-in's network-side checks on the one shared host from Host. These checks are the
 * honeypot, spawn screening, the mod-list handshake with its nonce, connection limits, start and
 * stop, infraction punishment, and the settings tab. Main's dictionaries and the packet outbox
 * persist across tests, so each test joins fresh Steam IDs from Host.NewSteamId. Each test also
 * reads only the last packet sent to an ID, through Sent. With changes ConfigEntry values through
 * BoxedValue for its body and restores them in finally, so one test's settings do not reach the
 * next. AssertKicked checks a kick in two stages: the message is sent first, and the connection is
 * gone after a little over a second of engine time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using CodeTalker.Networking;
using CodeTalker.Packets;
using Mirror;
using Mirror.FizzySteam;
using Nessie.ATLYSS.EasySettings;
using Steamworks;
using UnityEngine;
using Xunit;

namespace HardAntiCheat.Tests
{
    // The honeypot, the spawn screening, the mod-list handshake, the connection limits, the network
    // lifecycle, infraction punishment and the settings tab.
    public class NetworkTests
    {
        /// <summary>
        /// Every mod list these tests answer with includes this GUID, as a client running the
        /// plug-in would.
        /// </summary>
        private const string PluginGuid = "com.HardAntiCheat.melvinex";

        // The host loads the plug-in before a test reads its settings.
        public NetworkTests() => Assert.NotNull(Host.Plugin);

        [Fact]
        public void HoneypotBansThroughTheHostConsoleElseKicks()
        {
            Player banned = Host.Join();
            NetworkConnectionToClient conn = banned.connectionToClient;
            var console = new GameObject("HostConsole").AddComponent<HostConsole>();
            try
            {
                // Registering the player's identity in the console's peer list lets the honeypot
                // ban through the console. The ban and the dropped connection are both checked
                // straight away, without advancing time.
                console._peerListEntries.Add(new HC_PeerListEntry { _netId = banned.GetComponent<NetworkIdentity>() });
                banned.GetComponent<HoneypotComponent>().CmdHoneypotTrigger();
                Assert.Contains(banned._steamID, console._bannedSteamIDs);
                Assert.Equal("Honeypot triggered. Banned.", Sent<HAC_KickMessage>(SteamOf(banned))?.Reason);
                Assert.DoesNotContain(conn, NetworkServer.connections.Values);
            }
            finally
            {
                // Clearing _current leaves no console for the next honeypot trigger, which then
                // falls back to a kick.
                UnityEngine.Object.Destroy(console.gameObject);
                HostConsole._current = null;
            }

            Player kicked = Host.Join();
            // Calling this command also counts as triggering the honeypot.
            kicked.GetComponent<HoneypotComponent>().Cmd_ExecuteDebugBypass();
            Assert.True(Host.Logged($"HONEYPOT TRIGGERED by SteamID {kicked._steamID}"));
            AssertKicked(kicked, "Honeypot triggered. Kicked.");
        }

        [Fact]
        public void SpawnExemptsTrustedPlayersAndAsksTheOthersForTheirMods()
        {
            // With no mod-list check on, nobody is asked; the grace period and baselines are set.
            Player plain = Host.Join();
            // The grace period must end after the current time, and the speed baseline is recorded
            // at spawn.
            Assert.True(Main.Grace[plain.netId] > Time.time && Main.InitialSpd.ContainsKey(plain.netId));
            Assert.Null(Sent<HAC_ModListRequest>(SteamOf(plain)));

            ulong trustedId = Host.NewSteamId();
            // The blacklist check turns the handshake on, and trustedId is listed as trusted, so
            // it is verified without being asked.
            With(() =>
            {
                Host.Join(trustedId);
                Assert.Contains(trustedId, Main.Verified);
                Assert.Null(Sent<HAC_ModListRequest>(trustedId));

                Player player = Host.Join();
                ulong steamId = SteamOf(player);
                HAC_ModListRequest request = Sent<HAC_ModListRequest>(steamId);
                Assert.Equal(steamId, request.TargetSteamID);
                // The request's nonce is the one stored in Nonces, and Pending holds the joining
                // Player itself.
                Assert.Equal(Main.Nonces[steamId], request.ChallengeNonce);
                Assert.Same(player, Main.Pending[steamId]);

                // On a client, the host's player object appearing sends the request for its list.
                var go = new GameObject("_player(Clone)");
                go.AddComponent<NetworkIdentity>();
                go.AddComponent<Rigidbody>();
                Player hostPlayer = go.AddComponent<Player>();
                hostPlayer._steamID = Host.HostSteamId.ToString();
                hostPlayer._isHostPlayer = true;
                go.AddComponent<PlayerMove>();
                // Only packets sent after this count are checked, so earlier requests in the
                // shared outbox are skipped.
                int sent = CodeTalkerNetwork.Outbox.Count;
                NetworkServer.active = false;
                try
                {
                    Engine.Step();
                }
                finally
                {
                    NetworkServer.active = true;
                    UnityEngine.Object.Destroy(go);
                }
                // Exactly one mod-list request goes out during the step, and both its packet
                // target and its TargetSteamID are the host.
                SentPacket hostRequest = CodeTalkerNetwork.Outbox.Skip(sent).Single(p => p.Signature == request.PacketSignature);
                Assert.Equal(Host.HostSteamId, hostRequest.TargetSteamID);
                Assert.Equal(Host.HostSteamId, hostRequest.Read<HAC_ModListRequest>().TargetSteamID);
            }, (Main.EnableModBlacklist, true), (Main.TrustedSteamIDs, trustedId.ToString()));
        }

        [Fact]
        public void RightAnswerVerifiesAWrongNonceIsIgnoredAndNoAnswerKicks()
        {
            With(() =>
            {
                Player player = Host.Join();
                ulong steamId = SteamOf(player);
                ulong nonce = Sent<HAC_ModListRequest>(steamId).ChallengeNonce;

                // A nonce one off is ignored and logged, but the player stays pending, so the
                // right answer that follows still counts.
                Answer(player, nonce + 1, PluginGuid);
                Assert.True(Host.Logged($"Ignored a mod list from {steamId}"));
                Assert.DoesNotContain(steamId, Main.Verified);

                Answer(player, nonce, PluginGuid);
                Assert.Contains(steamId, Main.Verified);
                Assert.False(Main.Pending.ContainsKey(steamId));
                // The answered request's timeout passes without a kick.
                Engine.Run(1.1f);
                Assert.Null(Sent<HAC_KickMessage>(steamId));
                Assert.Contains(player.connectionToClient, NetworkServer.connections.Values);

                Player silent = Host.Join();
                // With a one-second timeout, 0.9 seconds passes without a kick, and the extra 0.15
                // (1.05 in all) crosses the deadline.
                Engine.Run(0.9f);
                Assert.Null(Sent<HAC_KickMessage>(SteamOf(silent)));
                Engine.Run(0.15f);
                AssertKicked(silent, "No mod list received in time.");
            }, (Main.EnableModBlacklist, true), (Main.VerificationTimeoutSeconds, 1f));
        }

        [Fact]
        public void BlacklistedUnlistedOrMissingModsKickWithTheMessageFirst()
        {
            // Each case turns on one check. BlacklistedMods and RequiredMods are set in every
            // case, and the names equal the GUIDs, so the reasons read "bad.mod (bad.mod)".
            var cases = new (ConfigEntry<bool> Check, string[] Mods, string Reason)[]
            {
                (Main.EnableModBlacklist, new[] { PluginGuid, "bad.mod" }, "Blacklisted mod: bad.mod (bad.mod)."),
                (Main.EnableModWhitelist, new[] { PluginGuid, "other.mod" }, "Mod not on the whitelist: other.mod (other.mod)."),
                (Main.EnableRequiredMods, new[] { PluginGuid }, "Missing required mod: needed.mod."),
            };
            // With runs once per case, so each case's check is turned off again before the next
            // case enables its own.
            foreach (var c in cases)
                With(() =>
                {
                    Player player = Host.Join();
                    Answer(player, Sent<HAC_ModListRequest>(SteamOf(player)).ChallengeNonce, c.Mods);
                    Assert.DoesNotContain(SteamOf(player), Main.Verified);
                    AssertKicked(player, c.Reason);
                }, (c.Check, true), (Main.BlacklistedMods, "bad.mod"), (Main.RequiredMods, "needed.mod"));
        }

        /// <summary>
        /// Acts as a client: the server is inactive and the local Steam ID is the client's. A
        /// request naming another ID sends nothing, a request naming this ID gets one answer, and
        /// the host's own list is logged.
        /// </summary>
        [Fact]
        public void ClientAnswersARequestForItsOwnIdAndLogsTheHostsList()
        {
            ulong clientId = Host.NewSteamId();
            NetworkServer.active = false;
            SteamUser.LocalSteamID = clientId;
            try
            {
                int sent = CodeTalkerNetwork.Outbox.Count;
                CodeTalkerNetwork.Deliver(Host.HostSteamId, new HAC_ModListRequest { TargetSteamID = Host.NewSteamId(), ChallengeNonce = 5 });
                Assert.Equal(sent, CodeTalkerNetwork.Outbox.Count);

                CodeTalkerNetwork.Deliver(Host.HostSteamId, new HAC_ModListRequest { TargetSteamID = clientId, ChallengeNonce = 9 });
                var answer = Assert.Single(CodeTalkerNetwork.Outbox.Skip(sent)).Read<HAC_ModListResponse>();
                Assert.Equal(9UL, answer.ChallengeNonce);
                // The three lists are parallel, so the plug-in's index in the GUIDs also finds its
                // name and version.
                int i = answer.ClientModGUIDs.IndexOf(PluginGuid);
                Assert.Equal(("HardAntiCheat", "2.6.0"), (answer.ClientModNames[i], answer.ClientModVersions[i]));

                // A list from the host is logged with name, version and GUID even though it
                // carries nonce 0.
                CodeTalkerNetwork.Deliver(Host.HostSteamId, Response(0, "host.mod"));
                Assert.True(Host.Logged($"Host ({Host.HostSteamId}) mod list: host.mod 1.0 (host.mod)"));
            }
            finally
            {
                SteamUser.LocalSteamID = Host.HostSteamId;
                NetworkServer.active = true;
            }
        }

        /// <summary>
        /// The accept guard is off, so both connections are accepted and the periodic scan handles
        /// them. Kick-all drops both, otherwise only the newer one goes, and log-only keeps both.
        /// Kept connections are closed afterward.
        /// </summary>
        [Fact]
        public void ScanDisconnectsAllTheNewestOrNoneOfASteamIdsExtraConnections()
        {
            With(() =>
            {
                var (first, second) = TwoConnections();
                Assert.True(Host.Logged("has 2 connections") && Host.Logged("Disconnecting all connection(s)"));
                Assert.DoesNotContain(first, NetworkServer.connections.Values);
                Assert.DoesNotContain(second, NetworkServer.connections.Values);

                // This setting is listed in With below, so assigning it here is undone when the
                // body ends.
                ConnectionLimiter.KickAllOnViolation.Value = false;
                (first, second) = TwoConnections();
                Assert.Contains(first, NetworkServer.connections.Values);
                Assert.DoesNotContain(second, NetworkServer.connections.Values);
                first.Disconnect();

                ConnectionLimiter.LogOnly.Value = true;
                (first, second) = TwoConnections();
                Assert.True(Host.Logged("Log-only, would disconnect"));
                Assert.Contains(first, NetworkServer.connections.Values);
                Assert.Contains(second, NetworkServer.connections.Values);
                first.Disconnect();
                second.Disconnect();
            }, (ConnectionLimiter.EnableAcceptGuard, false), (ConnectionLimiter.KickAllOnViolation, true), (ConnectionLimiter.LogOnly, false));
        }

        /// <summary>
        /// Outside With, the accept guard refuses a second connection at once by returning null,
        /// and in kick-all mode it also drops the first.
        /// </summary>
        [Fact]
        public void AcceptRefusesAnExtraConnectionAndInKickAllModeDropsTheFirst()
        {
            var server = (NextServer)Transport.active;
            ulong steamId = Host.NewSteamId();
            NetworkConnectionToClient first = server.ReceiveConnection(steamId);
            Assert.NotNull(first);
            Assert.Null(server.ReceiveConnection(steamId));
            Assert.True(Host.Logged($"SteamID {steamId} already has 1 connection(s) (max 1). Refusing it and dropping all"));
            Assert.DoesNotContain(first, NetworkServer.connections.Values);

            With(() =>
            {
                steamId = Host.NewSteamId();
                first = server.ReceiveConnection(steamId);
                Assert.Null(server.ReceiveConnection(steamId));
                Assert.Contains(first, NetworkServer.connections.Values);
                first.Disconnect();
            }, (ConnectionLimiter.KickAllOnViolation, false));
        }

        /// <summary>
        /// OnStopClient clears Verified, Pending and Nonces. The test then drops every connection,
        /// lets a scan pass with the server inactive, and restarts the server, which verifies the
        /// host again and accepts new joins.
        /// </summary>
        [Fact]
        public void ServerStartVerifiesTheHostAndClientStopClearsVerification()
        {
            ulong trustedId = Host.NewSteamId();
            With(() =>
            {
                Host.Join(trustedId);
                Player pending = Host.Join();
                Assert.Contains(trustedId, Main.Verified);
                Assert.True(Main.Pending.ContainsKey(SteamOf(pending)) && Main.Nonces.ContainsKey(SteamOf(pending)));

                // Hosting stops: the client first, then the server drops every connection.
                Host.Manager.OnStopClient();
                // Even the trusted player's verification is removed.
                Assert.Empty(Main.Verified);
                Assert.Empty(Main.Pending);
                Assert.Empty(Main.Nonces);
                foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values.ToList())
                    conn.Disconnect();
                NetworkServer.active = false;
                Engine.Run(ConnectionLimiter.ScanIntervalSeconds.Value + 0.1f);

                Host.Manager.OnStartServer();
                Assert.Contains(Host.HostSteamId, Main.Verified);
                Assert.NotNull(Host.Join());
            }, (Main.EnableModBlacklist, true), (Main.TrustedSteamIDs, trustedId.ToString()));
        }

        [Fact]
        public void DisconnectForgetsThePlayersData()
        {
            With(() =>
            {
                // The blacklist check puts the player in Pending, so the Steam-ID data can also be
                // checked after the disconnect.
                Player player = Host.Join();
                ulong steamId = SteamOf(player);
                // The netId is read before the disconnect, since the per-netId data is checked
                // after it.
                uint netId = player.netId;
                Assert.True(Main.Pending.ContainsKey(steamId) && Main.Grace.ContainsKey(netId) && Main.Positions.ContainsKey(netId));

                player.connectionToClient.Disconnect();

                Assert.True(Host.Logged($"Cleared the data of {steamId} (netId {netId})"));
                Assert.False(Main.Pending.ContainsKey(steamId) || Main.Nonces.ContainsKey(steamId));
                Assert.False(Main.Grace.ContainsKey(netId) || Main.InitialSpd.ContainsKey(netId)
                    || Main.Positions.ContainsKey(netId) || Main.MoveStats.ContainsKey(netId) || Main.MoveTimer.ContainsKey(netId));
            }, (Main.EnableModBlacklist, true));
        }

        /// <summary>
        /// With two infractions allowed, the first teleport is only logged and the second punishes.
        /// Kick mode leaves the ban list alone. Ban mode adds the Steam ID to it, and that ID's
        /// next join is kicked without entering Pending. BannedSteamIDs gets its current value back
        /// at the end.
        /// </summary>
        [Fact]
        public void InfractionsUpToTheCountKickOrBanAndTheBanKicksOnTheNextSpawn()
        {
            With(() =>
            {
                Player player = Host.Join();
                Teleport(player);
                Assert.True(Host.Logged($"INFRACTION by {player._nickname} ({player._steamID}): Movement Hack"));
                Assert.Null(Sent<HAC_KickMessage>(SteamOf(player)));
                Teleport(player);
                AssertKicked(player, "Kicked after 2 infractions.");
                Assert.DoesNotContain(player._steamID, Main.BannedSteamIDs.Value);

                // PunishmentType is listed in With, so this change is reverted after the body.
                Main.PunishmentType.Value = "Ban";
                Player cheat = Host.Join();
                ulong steamId = SteamOf(cheat);
                Teleport(cheat);
                Teleport(cheat);
                Assert.Contains(steamId.ToString(), Main.BannedSteamIDs.Value);
                AssertKicked(cheat, "Banned after 2 infractions.");

                // The banned player rejoins under the same Steam ID.
                Player back = Host.Join(steamId);
                Assert.True(Host.Logged($"({steamId}) is on the banned list"));
                Assert.DoesNotContain(steamId, Main.Pending.Keys);
                AssertKicked(back, "You are banned from this server.");
            }, (Main.InfractionsBeforePunishment, 2), (Main.PunishmentType, "Kick"), (Main.BannedSteamIDs, Main.BannedSteamIDs.Value),
               (Main.EnableModBlacklist, true));
        }

        [Fact]
        public void SettingsTabHoldsTheControlsAndTheyWriteTheirSettings()
        {
            // This collects every public static ConfigEntryBase field of a type.
            static IEnumerable<ConfigEntryBase> Entries(Type type) =>
                type.GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => f.GetValue(null)).OfType<ConfigEntryBase>();

            List<string> labels = Settings.ModTab.Controls.Select(c => c.Label).ToList();
            // The tab must hold every boolean setting of Main and every setting of StatTracking
            // and ConnectionLimiter except the scan interval, labelled with the setting's key.
            IEnumerable<ConfigEntryBase> expected = Entries(typeof(Main)).OfType<ConfigEntry<bool>>()
                .Concat(Entries(typeof(StatTracking)))
                .Concat(Entries(typeof(ConnectionLimiter)).Where(e => e != ConnectionLimiter.ScanIntervalSeconds));
            Assert.All(expected, e => Assert.Contains(e.Definition.Key, labels));

            // Each control is found as the single control of its type whose label is the setting's
            // key.
            var toggle = Control<SettingsControl<bool>>(Main.EnableModWhitelist);
            var slider = Control<SettingsControl<float>>(ConnectionLimiter.MaxConnectionsPerSteamId);
            var dropdown = Control<SettingsDropdown>(StatTracking.AttributeBudgetAction);
            try
            {
                toggle.SetValue(true);
                slider.SetValue(3f);
                // Dropdown index 2 writes "Reset" to the setting.
                dropdown.SetValue(2);
                Assert.True(Main.EnableModWhitelist.Value);
                Assert.Equal(3, ConnectionLimiter.MaxConnectionsPerSteamId.Value);
                Assert.Equal("Reset", StatTracking.AttributeBudgetAction.Value);
            }
            finally
            {
                // The controls are set back to fixed values (off, 1 and index 0), not to the
                // values read before the test.
                toggle.SetValue(false);
                slider.SetValue(1f);
                dropdown.SetValue(0);
            }
        }

        private static T Control<T>(ConfigEntryBase entry) where T : SettingsControl =>
            Settings.ModTab.Controls.OfType<T>().Single(c => c.Label == entry.Definition.Key);

        private static ulong SteamOf(Player player) => ulong.Parse(player._steamID);

        // The last packet of the type sent to the Steam ID, or null.
        private static T Sent<T>(ulong steamId) where T : BinaryPacketBase, new() => Host.Sent<T>(steamId).LastOrDefault();

        /// <summary>
        /// The names repeat the GUIDs and every version is "1.0", so a logged entry reads "host.mod
        /// 1.0 (host.mod)".
        /// </summary>
        private static HAC_ModListResponse Response(ulong nonce, params string[] mods) => new HAC_ModListResponse
        {
            ChallengeNonce = nonce,
            ClientModGUIDs = mods.ToList(),
            ClientModNames = mods.ToList(),
            ClientModVersions = mods.Select(m => "1.0").ToList()
        };

        private static void Answer(Player player, ulong nonce, params string[] mods) =>
            CodeTalkerNetwork.Deliver(SteamOf(player), Response(nonce, mods));

        /// <summary>
        /// A jump of 500 units along x is logged as a Movement Hack infraction.
        /// </summary>
        private static void Teleport(Player player) =>
            player.GetComponent<NetworkTransformBase>().CmdTeleport(new Vector3(500, 0, 0));

        // The kick message goes out first; the connection drops a moment later.
        private static void AssertKicked(Player player, string reason)
        {
            // The connection is read before time advances, because the player object is destroyed
            // by the kick.
            NetworkConnectionToClient conn = player.connectionToClient;
            Assert.Equal(reason, Sent<HAC_KickMessage>(SteamOf(player))?.Reason);
            Assert.Contains(conn, NetworkServer.connections.Values);
            Engine.Run(1.1f);
            Assert.DoesNotContain(conn, NetworkServer.connections.Values);
            // Unity's overloaded == treats a destroyed object as null.
            Assert.True(player == null);
        }

        // Two connections from one fresh Steam ID, then a connection scan.
        private static (NetworkConnectionToClient, NetworkConnectionToClient) TwoConnections()
        {
            var server = (NextServer)Transport.active;
            ulong steamId = Host.NewSteamId();
            // Both connections come from one new Steam ID and exist before the scan runs.
            var pair = (server.ReceiveConnection(steamId), server.ReceiveConnection(steamId));
            // This runs just past one scan interval, so exactly one scan can act on the pair.
            Engine.Run(ConnectionLimiter.ScanIntervalSeconds.Value + 0.1f);
            return pair;
        }

        // Runs the body with the settings changed, and restores them.
        private static void With(Action body, params (ConfigEntryBase Entry, object Value)[] settings)
        {
            // The old values are captured before any change and restored by index in finally, even
            // when the body throws.
            object[] old = settings.Select(s => s.Entry.BoxedValue).ToArray();
            try
            {
                foreach (var s in settings)
                    s.Entry.BoxedValue = s.Value;
                body();
            }
            finally
            {
                for (int i = 0; i < settings.Length; i++)
                    settings[i].Entry.BoxedValue = old[i];
            }
        }
    }
}
