/*
 * Binds the "7. Stats" settings that the attribute and skill budget checks read, and adds them to
 * the in-game settings tab, using hand-built dropdowns for the two action settings. Also keeps the
 * per-netId join window, which honours Main.Grace on top of a fixed length. The window's map is
 * private to this class, is not part of Main's per-player clean-up, and only shrinks through its
 * age-based prune.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Nessie.ATLYSS.EasySettings;
using UnityEngine;

namespace HardAntiCheat
{
  // Settings for the stat checks and the join window they share.
  public static class StatTracking
  {
    // 7. Stats
    public static ConfigEntry<bool> EnableAttributeChecks;
    /// <summary>
    /// SkillBudget also reads this, but measures the window from its own first-seen time rather
    /// than this class's.
    /// </summary>
    public static ConfigEntry<float> JoinWindowSeconds;

    public static ConfigEntry<bool> EnableAttributeBudget;
    public static ConfigEntry<string> AttributeBudgetAction;
    public static ConfigEntry<int> AttributeBudgetTolerance;

    public static ConfigEntry<bool> EnableSkillBudget;
    public static ConfigEntry<string> SkillBudgetAction;
    public static ConfigEntry<int> SkillBudgetTolerance;

    // ----- Join window -----

    // Players the server knows about, accrued by the join window. Bounded by the same
    // prune-over-threshold approach the other tracking dictionaries use.
    private static readonly Dictionary<uint, float> FirstSeen = new Dictionary<uint, float>();
    /// <summary>
    /// Pruning starts only once 64 players are tracked, and then drops entries older than two
    /// hours, much longer than SkillBudget's five minutes.
    /// </summary>
    private const int PruneThreshold = 64;
    private const float PruneAgeSeconds = 2 * 60 * 60f;

    public static void BindConfig(ConfigFile config)
    {
      EnableAttributeChecks = config.Bind("7. Stats",
        "Enable Attribute Point Checks",
        true,
        "Blocks attribute point requests that spend more points than the player has, lower a stat, or raise a stat by more than " +
        "was paid for. Nothing is reset or refunded.");

      JoinWindowSeconds = config.Bind("7. Stats",
        "Join Window (Seconds)",
        10f,
        "After a player's stats first load, XP and level changes are accepted as their saved values and are not checked. " +
        "Prevents false flags when a character joins.");

      EnableAttributeBudget = config.Bind("7. Stats",
        "Enable Attribute Budget Check",
        true,
        "Flags players whose unspent plus spent attribute points exceed what their level allows, whichever way " +
        "the points were obtained. Checked after the join window and after every attribute point request.");

      // AcceptableValueList limits the value to the three strings that the dropdown below also
      // offers.
      AttributeBudgetAction = config.Bind("7. Stats",
        "Attribute Budget Action",
        "Log Only",
        new ConfigDescription(
          "Log Only: write to the HAC log, nothing else. Infraction: count toward auto-punish. Reset: count as an infraction and " +
          "reset the player's attributes to 1 with all of their legitimate points refunded.",
          new AcceptableValueList<string>("Log Only", "Infraction", "Reset")));

      AttributeBudgetTolerance = config.Bind("7. Stats",
        "Attribute Budget Tolerance",
        0,
        new ConfigDescription(
          "Extra points allowed above the computed budget before a player is flagged. Raise it if a modded server changes attribute " +
          "points in ways HAC does not see.",
          new AcceptableValueRange<int>(0, 50)));

      EnableSkillBudget = config.Bind("7. Stats",
        "Enable Skill Point Budget Check",
        true,
        "Flags players who have unlocked skills that cost more skill points than their level has ever handed out. The server cannot " +
        "see unspent skill points, so only the skills a client reports as unlocked are counted. Checked after the join window and " +
        "whenever the client reports its skills.");

      // SkillBudget.Evaluate treats any value other than "Log Only" and "Reset" as Infraction.
      SkillBudgetAction = config.Bind("7. Stats",
        "Skill Point Budget Action",
        "Log Only",
        new ConfigDescription(
          "Log Only: write to the HAC log, nothing else. Infraction: count toward auto-punish. Reset: count as an infraction and " +
          "reset the player's skill points (every skill locked, every legitimate point refunded). The reset runs on the player's " +
          "own client, so a modified client can ignore it; such a player keeps being reported.",
          new AcceptableValueList<string>("Log Only", "Infraction", "Reset")));

      SkillBudgetTolerance = config.Bind("7. Stats",
        "Skill Point Budget Tolerance",
        0,
        new ConfigDescription(
          "Extra skill points allowed above the computed budget before a player is flagged. Raise it if a modded server hands out " +
          "skill points in ways HAC does not see.",
          new AcceptableValueRange<int>(0, 50)));
    }

    public static void AddSettings(SettingsTab tab)
    {
      tab.AddToggle(EnableAttributeChecks);
      tab.AddSlider(JoinWindowSeconds);
      tab.AddToggle(EnableAttributeBudget);

      string[] budgetActions = { "Log Only", "Infraction", "Reset" };
      // The dropdown starts at the current value's position, for example 2 for "Reset", or at 0
      // ("Log Only") for an unknown value. Choosing an option writes the matching string back to
      // the entry.
      var attrDropdown = tab.AddDropdown("Attribute Budget Action", budgetActions,
        System.Array.IndexOf(budgetActions, AttributeBudgetAction.Value) is int i && i >= 0 ? i : 0);
      attrDropdown.OnValueChanged.AddListener((val) => AttributeBudgetAction.Value = budgetActions[val]);

      tab.AddAdvancedSlider(AttributeBudgetTolerance);
      tab.AddToggle(EnableSkillBudget);

      string[] skillActions = { "Log Only", "Infraction", "Reset" };
      var skillDropdown = tab.AddDropdown("Skill Point Budget Action", skillActions,
        System.Array.IndexOf(skillActions, SkillBudgetAction.Value) is int j && j >= 0 ? j : 0);
      skillDropdown.OnValueChanged.AddListener((val) => SkillBudgetAction.Value = skillActions[val]);

      tab.AddAdvancedSlider(SkillBudgetTolerance);
    }

    // True while the join window is open for this player: the server has known them for less than
    // JoinWindowSeconds, or is inside the player's grace period.
    // The first call for a netId records when the server first saw them.
    public static bool InJoinWindow(uint netId)
    {
      float now = Time.time;

      if (!FirstSeen.TryGetValue(netId, out float first))
      {
        Prune(now);
        FirstSeen[netId] = now;
        return true;
      }

      // For example, a player first asked about at 100 s with a 10 s window is inside it until 110
      // s, and afterwards only while their Main.Grace time is still in the future.
      if (now - first < JoinWindowSeconds.Value)
        return true;

      return Main.Grace.TryGetValue(netId, out float grace) && now < grace;
    }

    /// <summary>
    /// Runs only when a new netId is added, and removes nothing while fewer than 64 are tracked, so
    /// entries for players who left can remain until the map grows.
    /// </summary>
    private static void Prune(float now)
    {
      if (FirstSeen.Count < PruneThreshold)
        return;

      // The keys are copied with ToList before removal, because a Dictionary cannot be changed
      // while it is being enumerated.
      foreach (uint netId in FirstSeen.Where(kv => now - kv.Value > PruneAgeSeconds).Select(kv => kv.Key).ToList())
        FirstSeen.Remove(netId);
    }
  }
}
