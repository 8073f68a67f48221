/*
 * Tests the plug-in's Thunderstore whitelist. Each test runs inside WithStore, which writes the
 * package list to a temporary file and opens a ModStore on it. WithStore also points
 * ThunderstoreUrl at the store's address and turns the whitelist on, restoring both afterward.
 * JoinWith joins a player and answers the plug-in's mod-list request with the nonce it sent, which
 * starts the lookups. Engine.Run then advances time so the lookups finish, and the test checks
 * Main.Verified, Main.Pending, Main.StoreCache, the kick messages and the store's request log.
 */
using System;
using System.IO;
using System.Linq;
using CodeTalker.Networking;
using ModStoreStandIn;
using UnityEngine;
using Xunit;

namespace HardAntiCheat.Tests
{
    public class ModStoreTests
    {
        /// <summary>
        /// The listed-mod test expects u-maps in the cache, not the flagged Better_Maps_Extra that
        /// comes before it, so only the entry whose name matches counts. Stale_Mod is flagged, so
        /// the stale-cache test ends in a kick once the entry is checked again.
        /// </summary>
        private const string Packages = @"[
  {""uuid4"": ""u-hac"", ""namespace"": ""Host"", ""name"": ""HardAntiCheat"", ""is_deprecated"": false, ""is_flagged"": false},
  {""uuid4"": ""u-maps2"", ""namespace"": ""Maker"", ""name"": ""Better_Maps_Extra"", ""is_deprecated"": false, ""is_flagged"": true},
  {""uuid4"": ""u-maps"", ""namespace"": ""Maker"", ""name"": ""Better_Maps"", ""is_deprecated"": false, ""is_flagged"": false},
  {""uuid4"": ""u-old"", ""namespace"": ""Maker"", ""name"": ""Old_Tool"", ""is_deprecated"": true, ""is_flagged"": false},
  {""uuid4"": ""u-bad"", ""namespace"": ""Maker"", ""name"": ""Bad_Tool"", ""is_deprecated"": false, ""is_flagged"": true},
  {""uuid4"": ""u-stale"", ""namespace"": ""Maker"", ""name"": ""Stale_Mod"", ""is_deprecated"": false, ""is_flagged"": true}
]";

        // Runs the test against a fresh stand-in store with the mod-store whitelist on.
        private static void WithStore(Action<ModStore> test)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, Packages);
            // Reading Host.Plugin runs Host's static constructor, which loads the plug-in before
            // Main's settings are touched; the old URL is kept for the finally block.
            string url = Host.Plugin != null ? Main.ThunderstoreUrl.Value : null;
            using (var store = new ModStore(file))
                try
                {
                    Main.ThunderstoreUrl.Value = store.Address;
                    Main.EnableThunderstoreWhitelist.Value = true;
                    test(store);
                }
                finally
                {
                    // Both settings are reset even when the test throws, so a failed test does not
                    // leave later tests on the whitelist or on a closed store.
                    Main.EnableThunderstoreWhitelist.Value = false;
                    Main.ThunderstoreUrl.Value = url;
                }
        }

        // A player joins and answers the mod-list request with the host's plug-in and the given mods.
        private static ulong JoinWith(params string[] mods)
        {
            ulong steamId = Host.NewSteamId();
            Host.Join(steamId);
            // GUIDs drop the spaces, so "Better Maps" becomes "test.BetterMaps", the key
            // StoreCache is read with. Names keep the space that the search query uses. The
            // plug-in's own entry goes first at version 2.6.0.
            CodeTalkerNetwork.Deliver(steamId, new HAC_ModListResponse
            {
                ChallengeNonce = Host.Sent<HAC_ModListRequest>(steamId).Single().ChallengeNonce,
                ClientModGUIDs = mods.Select(m => "test." + m.Replace(" ", "")).Prepend("com.HardAntiCheat.melvinex").ToList(),
                ClientModNames = mods.Prepend("HardAntiCheat").ToList(),
                ClientModVersions = mods.Select(m => "1.0.0").Prepend("2.6.0").ToList()
            });
            return steamId;
        }

        [Fact]
        public void ListedModsPassAndAreCachedSoASecondJoinAsksNothing()
        {
            WithStore(store =>
            {
                ulong first = JoinWith("Better Maps");
                // The player is still pending straight after answering; the store lookup completes
                // only once time advances.
                Assert.True(Main.Pending.ContainsKey(first));
                Engine.Run(0.1f);
                Assert.Contains(first, Main.Verified);
                Assert.False(Main.Pending.ContainsKey(first));
                Assert.Empty(Host.Sent<HAC_KickMessage>(first));
                // The search uses the mod's display name, URL-encoded.
                Assert.Contains("/api/v1/package/?search=Better%20Maps", store.Requests);
                Assert.Equal("u-maps", Main.StoreCache["test.BetterMaps"].ThunderstoreUUID);
                // Exactly one file in the config folder has "thunderstore" in its name, and it
                // holds the cached UUID.
                string cache = Directory.GetFiles(BepInEx.Paths.ConfigPath, "*thunderstore*").Single();
                Assert.Contains("u-maps", File.ReadAllText(cache));

                // The second join lists the same mod, so it is served from the cache and the
                // request count stays unchanged.
                int asked = store.Requests.Count;
                ulong second = JoinWith("Better Maps");
                Engine.Run(0.1f);
                Assert.Contains(second, Main.Verified);
                Assert.Equal(asked, store.Requests.Count);
            });
        }

        [Fact]
        public void UnlistedDeprecatedAndFlaggedModsKick()
        {
            WithStore(store =>
            {
                // Each case pairs a mod with the reason fragment its kick must name; the reason
                // must also contain the mod name.
                foreach (var (mod, reason) in new[] { ("Unknown Mod", "not on Thunderstore"), ("Old Tool", "deprecated"), ("Bad Tool", "flagged") })
                {
                    ulong steamId = JoinWith(mod);
                    Engine.Run(0.1f);
                    string kick = Host.Sent<HAC_KickMessage>(steamId).Single().Reason;
                    Assert.Contains(reason, kick);
                    Assert.Contains(mod, kick);
                    Assert.DoesNotContain(steamId, Main.Verified);
                }
            });
        }

        [Fact]
        public void StaleCacheEntryIsCheckedAgainThroughTheDetailRequest()
        {
            WithStore(store =>
            {
                // LastVerified is two days old and IsFlagged is left unset. The plug-in must look
                // the UUID up through the detail path rather than search, and update this same
                // object in place.
                var entry = new ThunderstoreModCache { BepInExGUID = "test.StaleMod", ThunderstoreUUID = "u-stale", Name = "Stale_Mod",
                    LastVerified = DateTime.UtcNow.AddDays(-2) };
                Main.StoreCache["test.StaleMod"] = entry;
                ulong steamId = JoinWith("Stale Mod");
                Engine.Run(0.1f);
                Assert.Contains("/api/v1/package/u-stale/", store.Requests);
                Assert.True(entry.IsFlagged);
                Assert.True(DateTime.UtcNow - entry.LastVerified < TimeSpan.FromMinutes(1));
                Assert.Contains("flagged on Thunderstore: Stale Mod", Host.Sent<HAC_KickMessage>(steamId).Single().Reason);
            });
        }

        [Fact]
        public void UnreachableStoreLetsThePlayerPass()
        {
            WithStore(store =>
            {
                // Closing the store before the join makes the lookup fail. The player is still
                // verified, the failure is logged, and nothing is cached for the mod.
                store.Dispose();
                ulong steamId = JoinWith("Unknown Mod");
                Engine.Run(0.1f);
                Assert.Contains(steamId, Main.Verified);
                Assert.True(Host.Logged("Mod-store lookup of Unknown Mod (test.UnknownMod) failed"));
                Assert.False(Main.StoreCache.ContainsKey("test.UnknownMod"));
            });
        }
    }
}
