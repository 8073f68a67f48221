/*
 * Holds the plug-in's settings, the per-player state that the Harmony patches read and write, and
 * the server's verdict paths: counting infractions, punishing with a kick or ban, and the delayed
 * kick. Mod-list verification runs in this order. _os2m5k sends a nonce and starts a timeout.
 * OnModListResponse accepts only an answer from a pending Steam ID that carries that nonce.
 * FindModProblem applies the local lists. CheckModStore optionally asks the mod store before
 * FinishVerification marks the player verified or kicks them. Mod-store matches are cached in a
 * JSON file that outlasts restarts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using CodeTalker.Networking;
using CodeTalker.Packets;
using HarmonyLib;
using Mirror;
using Nessie.ATLYSS.EasySettings;
using Newtonsoft.Json;
using Steamworks;
using UnityEngine;
using UnityEngine.Networking;

namespace HardAntiCheat
{
  /// <summary>
  /// Used for the BepInEx plug-in attribute, the Harmony id and the cache file name. The GUID is
  /// also the default whitelist entry.
  /// </summary>
  internal static class ModInfo
  {
    public const string GUID = "com.HardAntiCheat.melvinex";
    public const string NAME = "HardAntiCheat";
    public const string VERSION = "2.6.0";
  }

  /// <summary>
  /// The last level and experience seen for a player, stored in Main.Stats by netId.
  /// </summary>
  public struct PlayerStatsData
  {
    public int Level;
    public int Experience;
  }

  /// <summary>
  /// A position together with the Time.time at which it was recorded, stored per netId in
  /// Positions.
  /// </summary>
  public struct PlayerPositionData
  {
    public UnityEngine.Vector3 Position;
    public float Timestamp;
  }

  /// <summary>
  /// Because this is a struct, a copy read out of MoveStats shares the RecentSpeeds list with the
  /// stored value but not TimeAtMaxSpeed. A changed TimeAtMaxSpeed therefore only sticks once the
  /// value is written back to the dictionary.
  /// </summary>
  public struct PlayerMovementStats
  {
    public List<float> RecentSpeeds;
    public float TimeAtMaxSpeed;
  }

  /// <summary>
  /// Stored by netId in Air. Like any struct read from a dictionary, changed fields only take
  /// effect once the value is stored back.
  /// </summary>
  public struct PlayerAirborneData
  {
    public float AirTime;
    public UnityEngine.Vector3 LastGroundedPosition;
    public int ServerSideJumpCount;
    public float LastVerticalPosition;
    public float VerticalStallTime;
  }
}

namespace HardAntiCheat
{
  // The plug-in's start: the game's plug-in loader creates it on a GameObject and Unity calls Awake,
  // which binds the settings, applies every patch, registers the mod-list packet listeners, starts
  // the connection scan and adds the settings tab. It also holds the state that the patches share,
  // keyed by netId or Steam ID, and the infraction, kick and mod-list verification logic they call.
  [BepInPlugin(ModInfo.GUID, ModInfo.NAME, ModInfo.VERSION)]
  public class Main : BaseUnityPlugin
  {
    private const float KickDelaySeconds = 1f;

    /// <summary>
    /// Set in Awake. The static methods use it to start coroutines, which need a MonoBehaviour
    /// instance.
    /// </summary>
    public static Main Instance;
    public static ManualLogSource Log;

    // 1. General
    public static ConfigEntry<bool> EnableAntiCheat;
    /// <summary>
    /// Re-split on every check through SplitList, so edits apply without a restart. Entries are
    /// compared as trimmed decimal strings.
    /// </summary>
    public static ConfigEntry<string> TrustedSteamIDs;

    // 2. Spam
    public static ConfigEntry<bool> EnableSpamChecks;
    public static ConfigEntry<float> MinWeaponSwapInterval;
    public static ConfigEntry<float> MinBlockInterval;
    public static ConfigEntry<float> MinConsumableInterval;

    // 3. Skills
    public static ConfigEntry<bool> EnableCooldownChecks;

    // 4. Experience
    public static ConfigEntry<bool> EnableExperienceChecks;
    public static ConfigEntry<int> MaxPlausibleXPGain;
    public static ConfigEntry<float> XPGainWindowSeconds;
    public static ConfigEntry<int> MaxXPGainPerWindow;

    // 5. Movement
    public static ConfigEntry<bool> EnableSpeedChecks;
    public static ConfigEntry<float> SpeedHackDetectionCooldown;
    public static ConfigEntry<bool> EnableMovementChecks;
    public static ConfigEntry<float> MovementTimeThreshold;
    public static ConfigEntry<float> MovementGraceBuffer;
    public static ConfigEntry<float> TeleportDistanceThreshold;

    // 6. Airborne
    public static ConfigEntry<bool> EnableAirborneChecks;
    public static ConfigEntry<float> AirborneHackDetectionCooldown;
    public static ConfigEntry<int> JumpThreshold;

    // 8. Revive
    public static ConfigEntry<bool> EnableReviveChecks;

    // 9. Mod List
    public static ConfigEntry<bool> EnableModBlacklist;
    public static ConfigEntry<string> BlacklistedMods;
    public static ConfigEntry<bool> EnableModWhitelist;
    public static ConfigEntry<string> WhitelistedMods;
    public static ConfigEntry<bool> EnableRequiredMods;
    public static ConfigEntry<string> RequiredMods;
    /// <summary>
    /// Read once when _os2m5k starts waiting, so a changed value applies only to later requests.
    /// </summary>
    public static ConfigEntry<float> VerificationTimeoutSeconds;
    public static ConfigEntry<bool> EnableThunderstoreWhitelist;
    public static ConfigEntry<string> ThunderstoreUrl;

    // 10. Punishment
    public static ConfigEntry<int> InfractionsBeforePunishment;
    /// <summary>
    /// _xr5n2w compares this with the exact string "Ban". Any other value only kicks.
    /// </summary>
    public static ConfigEntry<string> PunishmentType;
    /// <summary>
    /// _xr5n2w appends bans here by setting Value, so a ban is stored in the config entry like a
    /// hand-made one.
    /// </summary>
    public static ConfigEntry<string> BannedSteamIDs;

    // Per-player state, keyed by netId.
    public static readonly Dictionary<uint, float> Grace = new Dictionary<uint, float>();
    public static readonly Dictionary<uint, float> InitialSpd = new Dictionary<uint, float>();
    public static readonly Dictionary<uint, PlayerPositionData> Positions = new Dictionary<uint, PlayerPositionData>();
    public static readonly Dictionary<uint, PlayerMovementStats> MoveStats = new Dictionary<uint, PlayerMovementStats>();
    public static readonly Dictionary<uint, float> MoveTimer = new Dictionary<uint, float>();
    public static readonly Dictionary<uint, PlayerStatsData> Stats = new Dictionary<uint, PlayerStatsData>();
    public static readonly Dictionary<uint, List<(float, int)>> XpHist = new Dictionary<uint, List<(float, int)>>();
    public static readonly Dictionary<uint, int> XpTotal = new Dictionary<uint, int>();
    public static readonly Dictionary<uint, Dictionary<string, float>> Cooldowns = new Dictionary<uint, Dictionary<string, float>>();
    public static readonly Dictionary<uint, float> SelfRevive = new Dictionary<uint, float>();
    public static readonly Dictionary<uint, PlayerAirborneData> Air = new Dictionary<uint, PlayerAirborneData>();
    public static readonly Dictionary<uint, float> SpeedCd = new Dictionary<uint, float>();
    public static readonly Dictionary<uint, float> Stamina = new Dictionary<uint, float>();
    public static readonly Dictionary<uint, float> AirCd = new Dictionary<uint, float>();
    public static readonly Dictionary<uint, float> LastWeaponSwapTime = new Dictionary<uint, float>();
    public static readonly Dictionary<uint, float> LastBlockTime = new Dictionary<uint, float>();
    public static readonly Dictionary<uint, float> LastConsumableTime = new Dictionary<uint, float>();

    // Mod-list verification, keyed by Steam ID: verified players, players asked for their list
    // (with the player object) and the nonce each request carried.
    public static readonly HashSet<ulong> Verified = new HashSet<ulong>();
    /// <summary>
    /// Keeping the Player object lets CheckModStore check that the same object is still pending,
    /// which separates a rejoin under the same Steam ID from the original join.
    /// </summary>
    public static readonly Dictionary<ulong, Player> Pending = new Dictionary<ulong, Player>();
    /// <summary>
    /// A key present here means the request is still unanswered. OnModListResponse removes it on a
    /// valid answer, and that removal is what ends the timeout in _os2m5k.
    /// </summary>
    public static readonly Dictionary<ulong, ulong> Nonces = new Dictionary<ulong, ulong>();

    /// <summary>
    /// Keyed by Steam ID rather than netId. _xc8v4j clears it too, so the count restarts whenever a
    /// player's data is forgotten.
    /// </summary>
    private static readonly Dictionary<ulong, int> Infractions = new Dictionary<ulong, int>();

    // The mod-store packages matched so far, keyed by plug-in GUID, kept in a JSON file beside the .cfg file.
    public static Dictionary<string, ThunderstoreModCache> StoreCache = new Dictionary<string, ThunderstoreModCache>();
    /// <summary>
    /// Set in Awake before any lookup can run. After a run that changed an entry, CheckModStore
    /// rewrites the whole cache to this path.
    /// </summary>
    private static string StoreCachePath;

    /// <summary>
    /// This is a property, so each use builds a fresh array. _xc8v4j clears every dictionary listed
    /// here through the non-generic IDictionary view. A new netId-keyed dictionary must be added to
    /// this list, or its entries outlive the player.
    /// </summary>
    private static IDictionary[] NetIdState => new IDictionary[]
    {
      Grace, InitialSpd, Positions, MoveStats, MoveTimer, Stats, XpHist, XpTotal, Cooldowns, SelfRevive, Air, SpeedCd,
      Stamina, AirCd, LastWeaponSwapTime, LastBlockTime, LastConsumableTime
    };

    private void Awake()
    {
      Instance = this;
      Log = Logger;

      // The entries must be bound before the settings tab below adds them and before any patched
      // method reads .Value, because an unbound entry is still null.
      BindConfig(Config);
      StatTracking.BindConfig(Config);
      ConnectionLimiter.BindConfig(Config);
      // The cache file sits in the config folder and is named after the GUID. A missing file keeps
      // the empty cache, and a file that parses to null keeps it through the ?? fallback.
      StoreCachePath = Path.Combine(Path.GetDirectoryName(Config.ConfigFilePath), ModInfo.GUID + ".thunderstore-cache.json");
      try
      {
        if (File.Exists(StoreCachePath))
          StoreCache = JsonConvert.DeserializeObject<Dictionary<string, ThunderstoreModCache>>(File.ReadAllText(StoreCachePath)) ?? StoreCache;
      }
      catch (Exception ex) when (ex is IOException || ex is JsonException)
      {
        Log.LogWarning($"[HAC] Could not read the mod-store cache {StoreCachePath}, starting empty: {ex.Message}");
      }

      var harmony = new Harmony(ModInfo.GUID);
      // PatchAll applies every [HarmonyPatch] class in this assembly, including the spam limits
      // and the skill budget hooks.
      harmony.PatchAll(typeof(Main).Assembly);
      Log.LogInfo($"[HAC] Patched {harmony.GetPatchedMethods().Count()} methods.");

      // These listeners are registered on the host and on clients alike. Each handler decides for
      // itself, through NetworkServer.active or the target Steam ID, whether it has work to do.
      CodeTalkerNetwork.RegisterBinaryListener<HAC_ModListRequest>(OnModListRequest);
      CodeTalkerNetwork.RegisterBinaryListener<HAC_ModListResponse>(OnModListResponse);
      CodeTalkerNetwork.RegisterBinaryListener<HAC_KickMessage>(OnKickMessage);

      // The coroutine is hosted by this MonoBehaviour, so it stops if the plug-in's GameObject is
      // destroyed.
      StartCoroutine(ConnectionLimiter.Run());

      SettingsTab tab = Settings.ModTab;
      tab.AddHeader(ModInfo.NAME);
      // Of Main's own entries, only the on/off switches appear in the tab. Intervals, thresholds
      // and lists are edited in the config file.
      foreach (ConfigEntry<bool> toggle in new[] { EnableAntiCheat, EnableSpamChecks, EnableCooldownChecks, EnableExperienceChecks,
        EnableSpeedChecks, EnableMovementChecks, EnableAirborneChecks, EnableReviveChecks, EnableModBlacklist, EnableModWhitelist,
        EnableRequiredMods, EnableThunderstoreWhitelist })
        tab.AddToggle(toggle);
      StatTracking.AddSettings(tab);
      ConnectionLimiter.AddSettings(tab);

      Log.LogInfo($"{ModInfo.NAME} {ModInfo.VERSION} loaded.");
    }

    private static void BindConfig(ConfigFile config)
    {
      EnableAntiCheat = config.Bind("1. General", "Enable Anti-Cheat", true,
        "Master switch. When off, no check runs.");
      TrustedSteamIDs = config.Bind("1. General", "Trusted Steam IDs", "",
        "Comma-separated SteamID64s that are exempt from every check, like the host.");

      EnableSpamChecks = config.Bind("2. Spam", "Enable Spam Checks", true,
        "Drops weapon swaps, blocks and consumable uses that come faster than the intervals below.");
      MinWeaponSwapInterval = config.Bind("2. Spam", "Min Weapon Swap Interval (Seconds)", 0.25f,
        "Shortest time allowed between two weapon swaps.");
      MinBlockInterval = config.Bind("2. Spam", "Min Block Interval (Seconds)", 0.1f,
        "Shortest time allowed between two block starts.");
      MinConsumableInterval = config.Bind("2. Spam", "Min Consumable Interval (Seconds)", 0.5f,
        "Shortest time allowed between two consumable uses.");

      EnableCooldownChecks = config.Bind("3. Skills", "Enable Cooldown Checks", true,
        "Tracks skill cooldowns on the server and interrupts a cast of a skill that is still cooling down.");

      EnableExperienceChecks = config.Bind("4. Experience", "Enable Experience Checks", true,
        "Caps experience gains, limits them per time window and holds level jumps of more than one level.");
      MaxPlausibleXPGain = config.Bind("4. Experience", "Max Plausible XP Gain", 5000,
        "Largest experience gain accepted in one change. A larger gain is capped to this and reported.");
      XPGainWindowSeconds = config.Bind("4. Experience", "XP Gain Window (Seconds)", 60f,
        "Length of the sliding window over which experience gains are added up.");
      MaxXPGainPerWindow = config.Bind("4. Experience", "Max XP Gain Per Window", 20000,
        "Most experience a player may gain inside one window. A gain past it is dropped and reported.");

      EnableSpeedChecks = config.Bind("5. Movement", "Enable Speed Checks", true,
        "Reverts a move speed above 1.5 times the speed the player spawned with.");
      SpeedHackDetectionCooldown = config.Bind("5. Movement", "Speed Hack Detection Cooldown (Seconds)", 5f,
        "After a speed detection, speed goes unchecked for this long.");
      EnableMovementChecks = config.Bind("5. Movement", "Enable Movement Checks", true,
        "Reverts moves longer than the player's speed allows, and refuses teleport commands sent by clients.");
      MovementTimeThreshold = config.Bind("5. Movement", "Movement Time Threshold (Seconds)", 0.01f,
        "Only gaps between two position checks longer than this are tested for distance.");
      MovementGraceBuffer = config.Bind("5. Movement", "Movement Grace Buffer", 5f,
        "Extra distance allowed on top of what the player's speed covers in a gap.");
      TeleportDistanceThreshold = config.Bind("5. Movement", "Teleport Distance Threshold", 100f,
        "A reverted move longer than this is reported as a teleport, a shorter one as a speed mismatch.");

      EnableAirborneChecks = config.Bind("6. Airborne", "Enable Airborne Checks", true,
        "Sends players who stay in the air too long or fly above the height limit back to the ground, and limits jumps.");
      AirborneHackDetectionCooldown = config.Bind("6. Airborne", "Airborne Hack Detection Cooldown (Seconds)", 5f,
        "After an air time report, the next one waits this long. Players are still sent back to the ground.");
      JumpThreshold = config.Bind("6. Airborne", "Jump Threshold", 1000,
        "Jumps the server counts for a player between landings before it refuses further jumps.");

      EnableReviveChecks = config.Bind("8. Revive", "Enable Revive Checks", true,
        "Refuses self-revives, and replenishes while dead that no tear use paid for.");

      EnableModBlacklist = config.Bind("9. Mod List", "Enable Mod Blacklist", false,
        "Asks joining players for their mod list and kicks players who run a blacklisted mod.");
      BlacklistedMods = config.Bind("9. Mod List", "Blacklisted Mods", "",
        "Comma-separated plug-in GUIDs or names that players may not run.");
      EnableModWhitelist = config.Bind("9. Mod List", "Enable Mod Whitelist", false,
        "Asks joining players for their mod list and kicks players who run a mod that is not whitelisted.");
      WhitelistedMods = config.Bind("9. Mod List", "Whitelisted Mods", ModInfo.GUID,
        "Comma-separated plug-in GUIDs or names that players may run. Keep HardAntiCheat itself in the list.");
      EnableRequiredMods = config.Bind("9. Mod List", "Enable Required Mods", false,
        "Asks joining players for their mod list and kicks players who lack a required mod.");
      RequiredMods = config.Bind("9. Mod List", "Required Mods", "",
        "Comma-separated plug-in GUIDs or names that every player must run.");
      VerificationTimeoutSeconds = config.Bind("9. Mod List", "Verification Timeout (Seconds)", 15f,
        "A player whose client has not answered the mod-list request in this time is kicked.");
      EnableThunderstoreWhitelist = config.Bind("9. Mod List", "Enable Thunderstore Whitelist", false,
        "Asks joining players for their mod list and checks each mod against the mod store.");
      ThunderstoreUrl = config.Bind("9. Mod List", "Thunderstore URL", "https://thunderstore.io",
        "Address of the mod store that the Thunderstore whitelist asks.");

      // AcceptableValueRange makes BepInEx clamp the value to 1–100. At 1, every infraction
      // punishes at once.
      InfractionsBeforePunishment = config.Bind("10. Punishment", "Infractions Before Punishment", 5,
        new ConfigDescription("Infractions a player may collect before the punishment below is applied.",
          new AcceptableValueRange<int>(1, 100)));
      // AcceptableValueList restricts the setting to the two strings that _xr5n2w expects.
      PunishmentType = config.Bind("10. Punishment", "Punishment", "Kick",
        new ConfigDescription("Kick: disconnect the player. Ban: add the player's Steam ID to the ban list, then disconnect.",
          new AcceptableValueList<string>("Kick", "Ban")));
      BannedSteamIDs = config.Bind("10. Punishment", "Banned Steam IDs", "",
        "Comma-separated SteamID64s that are kicked as soon as they spawn. Bans add to this list.");
    }

    /// <summary>
    /// Splits on commas, trims each item and drops empty ones. For example, " a, ,b " gives [a, b]
    /// and an empty setting gives an empty list. Duplicates are kept.
    /// </summary>
    private static List<string> SplitList(string list)
    {
      return list.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
    }

    // _x3a7k9m: the player is exempt from checks, being the host's own player or a trusted Steam ID.
    // A null player is exempt.
    public static bool _x3a7k9m(Player player)
    {
      if (player == null)
        return true;
      // && binds before ||, so the Steam ID is parsed only for a player that is not local. An ID
      // that does not parse as a number earns no exemption by ID.
      return player.isLocalPlayer || ulong.TryParse(player._steamID, out ulong steamId) && ShouldSkipSteamId(steamId);
    }

    // The host's own Steam ID or a trusted one.
    public static bool ShouldSkipSteamId(ulong steamId)
    {
      // SteamUser.GetSteamID returns this process's own account, so on the host it is the host's
      // ID.
      return steamId == SteamUser.GetSteamID().m_SteamID || SplitList(TrustedSteamIDs.Value).Contains(steamId.ToString());
    }

    // _x9f1c7d: the Steam ID is on the ban list.
    public static bool _x9f1c7d(ulong steamId)
    {
      // Exact string match after trimming, so an entry written with leading zeros never matches
      // ulong.ToString().
      return SplitList(BannedSteamIDs.Value).Contains(steamId.ToString());
    }

    // _xr5n2w: reports an infraction. It is logged with the player's name and Steam ID and counted;
    // at the configured count the player is kicked, or banned and kicked, and the count starts over.
    public static void _xr5n2w(NetworkBehaviour source, string type, string detail)
    {
      // A source without a Player component is only logged and never counted.
      Player player = source.GetComponent<Player>();
      if (player == null)
      {
        Log.LogWarning($"[HAC] INFRACTION by an unknown player: {type}: {detail}");
        return;
      }
      Log.LogWarning($"[HAC] INFRACTION by {player._nickname} ({player._steamID}): {type}: {detail}");

      // Counting needs a numeric Steam ID. With an unparsable ID, the infraction is only logged.
      if (!ulong.TryParse(player._steamID, out ulong steamId))
        return;
      // TryGetValue leaves count at 0 for a new player, so the first infraction stores 1. With the
      // default threshold of 5, the fifth infraction reaches 5, removes the entry and punishes,
      // and a sixth would start again at 1.
      Infractions.TryGetValue(steamId, out int count);
      Infractions[steamId] = ++count;
      if (count < InfractionsBeforePunishment.Value)
        return;

      // The count is cleared before the kick starts, so reports that arrive during the kick delay
      // begin again from zero.
      Infractions.Remove(steamId);
      string reason = $"Kicked after {count} infractions.";
      if (PunishmentType.Value == "Ban")
      {
        // The ID is appended only if it is missing, so repeated bans don't duplicate it. The
        // rewritten value comes back trimmed and without empty items.
        if (!_x9f1c7d(steamId))
          BannedSteamIDs.Value = string.Join(",", SplitList(BannedSteamIDs.Value).Append(steamId.ToString()));
        reason = $"Banned after {count} infractions.";
      }
      Instance.StartCoroutine(Instance._od6h8g(player, reason));
    }

    // _xc8v4j: forgets everything held for a player who has left.
    public static void _xc8v4j(uint netId, ulong steamId)
    {
      // Remove on an absent key does nothing, so this also works for a netId that was never
      // tracked.
      foreach (IDictionary state in NetIdState)
        state.Remove(netId);
      // Removing the nonce makes a waiting _os2m5k give up at its check. Removing Pending keeps a
      // running CheckModStore from finishing this player's verification.
      Verified.Remove(steamId);
      Pending.Remove(steamId);
      Nonces.Remove(steamId);
      Infractions.Remove(steamId);
      Log.LogInfo($"[HAC] Cleared the data of {steamId} (netId {netId}).");
    }

    // _od6h8g: kicks a player. The kick message goes first, and the connection is dropped a moment
    // later so that the message arrives.
    public IEnumerator _od6h8g(Player player, string reason)
    {
      // The player may already be destroyed when the coroutine runs. Unity's == null is also true
      // for destroyed objects.
      if (player == null)
        yield break;
      Log.LogWarning($"[HAC] Kicking {player._nickname} ({player._steamID}): {reason}");
      // Sent with the player as the target; OnKickMessage on that client logs the reason.
      CodeTalkerNetwork.SendNetworkPacket(player, new HAC_KickMessage { Reason = reason });

      yield return new WaitForSeconds(KickDelaySeconds);
      // Checked again after the wait, because the player may have left or been destroyed in the
      // meantime.
      if (player != null && player.connectionToClient != null)
        player.connectionToClient.Disconnect();
    }

    // _os2m5k: asks a joining player's client for its mod list, with a fresh nonce that the answer
    // must carry, and kicks the player if no valid answer has come within the timeout.
    public IEnumerator _os2m5k(Player player, ulong steamId)
    {
      // The nonce comes from a cryptographic generator, so a client cannot produce the expected
      // value without receiving this request.
      byte[] bytes = new byte[8];
      using (var random = RandomNumberGenerator.Create())
        random.GetBytes(bytes);
      ulong nonce = BitConverter.ToUInt64(bytes, 0);

      // These overwrite any earlier request for the same Steam ID. The older coroutine then finds
      // a different nonce and stops without kicking.
      Pending[steamId] = player;
      Nonces[steamId] = nonce;
      Log.LogInfo($"[HAC] Requesting the mod list of {player._nickname} ({steamId}).");
      CodeTalkerNetwork.SendNetworkPacket(player, new HAC_ModListRequest { TargetSteamID = steamId, ChallengeNonce = nonce });

      yield return new WaitForSeconds(VerificationTimeoutSeconds.Value);
      // Answered, left, or asked again since: nothing to do.
      if (!Nonces.TryGetValue(steamId, out ulong open) || open != nonce)
        yield break;
      // Both entries are removed before the kick, so an answer arriving later is ignored by
      // OnModListResponse.
      Pending.Remove(steamId);
      Nonces.Remove(steamId);
      StartCoroutine(_od6h8g(player, "No mod list received in time."));
    }

    // A client answers a request for its own Steam ID with the plug-ins it has loaded; the host
    // answers a client's request for the host's list the same way.
    private static void OnModListRequest(PacketHeader header, BinaryPacketBase packet)
    {
      // Every receiver checks the target, so only the process whose own Steam ID is named answers.
      var request = (HAC_ModListRequest)packet;
      if (request.TargetSteamID != SteamUser.GetSteamID().m_SteamID)
        return;

      // Every plug-in loaded by BepInEx is listed, this one included. The GUIDs, names and
      // versions form three parallel lists built from the same source, so they have equal length.
      List<BepInPlugin> plugins = Chainloader.PluginInfos.Values.Select(p => p.Metadata).ToList();
      // The challenge nonce is echoed back unchanged.
      CodeTalkerNetwork.SendNetworkPacket(new HAC_ModListResponse
      {
        ChallengeNonce = request.ChallengeNonce,
        ClientModGUIDs = plugins.Select(p => p.GUID).ToList(),
        ClientModNames = plugins.Select(p => p.Name).ToList(),
        ClientModVersions = plugins.Select(p => p.Version.ToString()).ToList()
      });
    }

    // On a client, the host's list is logged. On the server, only an answer from a pending Steam ID
    // with the nonce of its request counts; its mods are then checked.
    private static void OnModListResponse(PacketHeader header, BinaryPacketBase packet)
    {
      var response = (HAC_ModListResponse)packet;
      // The Steam ID comes from the packet header's sender, not from the packet body, so Pending
      // is looked up by whoever sent the answer.
      ulong steamId = header.SenderID;
      List<string> guids = response.ClientModGUIDs;
      List<string> names = response.ClientModNames;

      if (!NetworkServer.active)
      {
        // The three lists are read by index, pairing each GUID with its name and version.
        Log.LogInfo($"[HAC] Host ({steamId}) mod list: " +
          string.Join(", ", guids.Select((guid, i) => $"{names[i]} {response.ClientModVersions[i]} ({guid})")));
        return;
      }

      // A stale nonce, a sender who was never asked, or a second answer all fail here, because a
      // valid answer removes the nonce right after this check.
      if (!Pending.TryGetValue(steamId, out Player player) || !Nonces.TryGetValue(steamId, out ulong nonce) || nonce != response.ChallengeNonce)
      {
        Log.LogWarning($"[HAC] Ignored a mod list from {steamId} that answers no open request.");
        return;
      }
      // The nonce goes at once, which stops the timeout. Pending stays set until the store lookup,
      // if any, finishes.
      Nonces.Remove(steamId);

      // The mod store is asked only when the local lists found nothing. Otherwise the verdict,
      // problem or pass, is final now.
      string problem = FindModProblem(guids, names);
      if (problem == null && EnableThunderstoreWhitelist.Value)
        Instance.StartCoroutine(Instance.CheckModStore(player, steamId, guids, names));
      else
        FinishVerification(player, steamId, problem);
    }

    // Ends a player's verification: kicks for the problem found, or marks the player verified.
    private static void FinishVerification(Player player, ulong steamId, string problem)
    {
      // Pending is removed in both branches. Verified is only added on a pass.
      Pending.Remove(steamId);
      if (problem != null)
      {
        Instance.StartCoroutine(Instance._od6h8g(player, problem));
        return;
      }
      Verified.Add(steamId);
      Log.LogInfo($"[HAC] {player._nickname} ({steamId}) passed mod verification.");
    }

    // Looks each mod up on the mod store while the player stays pending, then verifies the player or
    // kicks naming the first mod that is unlisted, deprecated or flagged. A mod already cached uses its
    // cached package, asked again by its uuid once a day; any other is searched for by name. A lookup
    // that fails lets its mod pass, so a store that is down kicks nobody.
    private IEnumerator CheckModStore(Player player, ulong steamId, List<string> guids, List<string> names)
    {
      string problem = null;
      bool cacheChanged = false;
      // The loop stops at the first problem, so later mods are not looked up.
      for (int i = 0; i < guids.Count && problem == null; i++)
      {
        StoreCache.TryGetValue(guids[i], out ThunderstoreModCache entry);
        // A cached entry younger than a day is used without a request. An entry verified 30 hours
        // ago, for example, is asked for again by its uuid.
        if (entry == null || DateTime.UtcNow - entry.LastVerified > TimeSpan.FromDays(1))
        {
          // TrimEnd avoids a double slash when the configured address ends in '/'. The name is
          // escaped for use in the query string.
          string url = ThunderstoreUrl.Value.TrimEnd('/') + "/api/v1/package/" +
            (entry == null ? "?search=" + Uri.EscapeDataString(names[i]) : entry.ThunderstoreUUID + "/");
          using (UnityWebRequest request = UnityWebRequest.Get(url))
          {
            // The coroutine waits here for the answer while the game and other coroutines keep
            // running.
            yield return request.SendWebRequest();
            try
            {
              // A failed request becomes an IOException, so it reaches the same catch as a bad
              // answer and the mod passes.
              if (request.result != UnityWebRequest.Result.Success)
                throw new IOException(request.error);
              if (entry == null)
              {
                // Search results are matched by simplified name, and only the first match counts.
                // No match leaves entry null, which reports the mod as not on the store.
                string key = Simplify(names[i]);
                // A missing results field throws JsonException, and the mod passes. An empty
                // results list finds nothing, and the mod fails.
                ThunderstorePackageV1 package = (JsonConvert.DeserializeObject<ThunderstoreSearchResponse>(request.downloadHandler.text)?.results
                  ?? throw new JsonException("The answer holds no results.")).FirstOrDefault(p => Simplify(p.name) == key);
                if (package != null)
                  entry = StoreCache[guids[i]] = new ThunderstoreModCache { BepInExGUID = guids[i], ThunderstoreUUID = package.uuid4,
                    Namespace = package.namespace_name, Name = package.name, IsDeprecated = package.is_deprecated,
                    IsFlagged = package.is_flagged, FirstSeen = DateTime.UtcNow, LastVerified = DateTime.UtcNow };
              }
              else
              {
                // A refresh keeps the cached identity and updates only the two flags and the
                // verification time.
                var detail = JsonConvert.DeserializeObject<ThunderstorePackageDetail>(request.downloadHandler.text)
                  ?? throw new JsonException("The answer is empty.");
                entry.IsDeprecated = detail.is_deprecated;
                entry.IsFlagged = detail.is_flagged;
                entry.LastVerified = DateTime.UtcNow;
              }
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException)
            {
              Log.LogWarning($"[HAC] Mod-store lookup of {names[i]} ({guids[i]}) failed, letting it pass: {ex.Message}");
              // continue skips the verdict below, so problem stays null for this mod and
              // cacheChanged is not set by it.
              continue;
            }
            // A search that found nothing caches nothing. A found or refreshed entry marks the
            // cache for saving.
            cacheChanged |= entry != null;
          }
        }
        // When both flags are set, deprecated is reported before flagged.
        problem = entry == null ? "not on Thunderstore" : entry.IsDeprecated ? "deprecated on Thunderstore" : entry.IsFlagged ? "flagged on Thunderstore" : null;
        if (problem != null)
          problem = $"Mod {problem}: {names[i]} ({guids[i]}).";
      }
      // The cache is written at most once per check, after all lookups, rather than once per mod.
      if (cacheChanged)
        File.WriteAllText(StoreCachePath, JsonConvert.SerializeObject(StoreCache, Formatting.Indented));
      // Left, or left and joined again, while the lookups ran: nothing to do.
      if (Pending.TryGetValue(steamId, out Player open) && open == player)
        FinishVerification(player, steamId, problem);
    }

    // A mod's name as the store's package names are compared with it: case, spaces and underscores aside.
    private static string Simplify(string name) => name.Replace(" ", "").Replace("_", "").ToLowerInvariant();

    // The first mod that breaks the blacklist, the whitelist or the required mods, as a kick reason.
    private static string FindModProblem(List<string> guids, List<string> names)
    {
      // A mod counts as listed if its GUID or its name matches an entry, ignoring case.
      bool Listed(List<string> list, int i) =>
        list.Contains(guids[i], StringComparer.OrdinalIgnoreCase) || list.Contains(names[i], StringComparer.OrdinalIgnoreCase);

      List<string> blacklist = SplitList(BlacklistedMods.Value);
      List<string> whitelist = SplitList(WhitelistedMods.Value);
      // Mods are taken in the order the client sent them, with the blacklist tested before the
      // whitelist for each, so the first offending mod decides the reason.
      for (int i = 0; i < guids.Count; i++)
      {
        if (EnableModBlacklist.Value && Listed(blacklist, i))
          return $"Blacklisted mod: {names[i]} ({guids[i]}).";
        // With the whitelist on, a list that lacks this plug-in's own GUID and name rejects every
        // client that runs it.
        if (EnableModWhitelist.Value && !Listed(whitelist, i))
          return $"Mod not on the whitelist: {names[i]} ({guids[i]}).";
      }

      // Required mods are checked only once every mod has passed the lists. An empty required list
      // checks nothing.
      if (EnableRequiredMods.Value)
        foreach (string required in SplitList(RequiredMods.Value))
          if (!guids.Contains(required, StringComparer.OrdinalIgnoreCase) && !names.Contains(required, StringComparer.OrdinalIgnoreCase))
            return $"Missing required mod: {required}.";
      return null;
    }

    // A client logs why the host kicked it.
    private static void OnKickMessage(PacketHeader header, BinaryPacketBase packet)
    {
      // This only logs. The disconnect itself comes from the host.
      Log.LogWarning("[HAC] Kicked by the host: " + ((HAC_KickMessage)packet).Reason);
    }
  }
}
