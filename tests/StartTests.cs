/*
 * Checks that plugin startup took effect: config sections were written, each Harmony patch class
 * was applied, network handlers react to three message kinds, and a joining player gets logged.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using CodeTalker.Networking;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace HardAntiCheat.Tests
{
    public class StartTests
    {
        [Fact]
        public void AwakeBindsSettingsPatchesRegistersListenersAndStartsTheScan()
        {
            Assert.NotNull(Host.Plugin);
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "com.HardAntiCheat.melvinex.cfg"));
            foreach (string section in new[] { "[1. General]", "[4. Experience]", "[7. Stats]", "[9. Mod List]", "[11. Connection Limit]" })
                Assert.Contains(section, cfg);

            // Collects the declaring types of every applied prefix and postfix, so patch classes
            // are matched by type.
            var applied = Harmony.GetAllPatchedMethods()
                .Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes))
                .Select(patch => patch.PatchMethod.DeclaringType)
                .ToHashSet();
            var patchClasses = typeof(Main).Assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
            // Pins the patch class count, so adding or removing a patch class means updating it.
            Assert.Equal(21, patchClasses.Count);
            Assert.All(patchClasses, c => Assert.Contains(c, applied));

            CodeTalkerNetwork.Deliver(Host.HostSteamId, new HAC_KickMessage { Reason = "test" });
            Assert.True(Host.Logged("Kicked by the host: test"));
            CodeTalkerNetwork.Deliver(Host.NewSteamId(), new HAC_ModListResponse { ClientModGUIDs = new() });
            // A response from a fresh id that was never sent a request must be rejected with a log
            // line.
            Assert.True(Host.Logged("answers no open request"));
            int sent = CodeTalkerNetwork.Outbox.Count;
            // A request that targets the host must get exactly one reply echoing nonce 7.
            CodeTalkerNetwork.Deliver(Host.NewSteamId(), new HAC_ModListRequest { TargetSteamID = Host.HostSteamId, ChallengeNonce = 7 });
            Assert.Equal(7UL, CodeTalkerNetwork.Outbox.Last().Read<HAC_ModListResponse>().ChallengeNonce);
            Assert.Equal(sent + 1, CodeTalkerNetwork.Outbox.Count);

            ulong steamId = Host.NewSteamId();
            Host.Join(steamId);
            // Runs half a second so the join is handled before the logs are checked.
            Engine.Run(0.5f);
            Assert.True(Host.Logged($"New connection") && Host.Logged(steamId.ToString()));
        }
    }
}
