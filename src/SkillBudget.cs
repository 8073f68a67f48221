/*
 * Runs on the server from two PlayerCasting hooks: a throttled check after every Update, and a
 * forced check after the client reports its skills. Evaluate skips a player while their join
 * window or grace period is open. It then compares the summed point cost of the distinct unlocked
 * skills with GetBudget's level-based total plus a tolerance. On excess it logs, reports an
 * infraction, or reports and resets skill points, as configured. Timing per netId lives in its own
 * States map, pruned by age once it grows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace HardAntiCheat
{
  // Compares the skill points a player's unlocked skills cost with what their level has handed out.
  public static class SkillBudget
  {
    /// <summary>
    /// A forced check ignores this interval but still sets the next one.
    /// </summary>
    private const float CheckIntervalSeconds = 2f;
    /// <summary>
    /// A player over budget is reported at most once per this period. The checks in between still
    /// run.
    /// </summary>
    private const float ReportCooldownSeconds = 30f;
    /// <summary>
    /// Pruning runs only when a new netId is added while 64 or more are tracked, and it drops those
    /// not seen for five minutes.
    /// </summary>
    private const int PruneThreshold = 64;
    private const float PruneAgeSeconds = 300f;

    private static readonly Dictionary<uint, State> States = new Dictionary<uint, State>();

    private sealed class State
    {
      public float FirstSeen;
      public float LastSeen;
      public float NextCheck;
      public float NextReport;
    }

    public static int GetBudget(PlayerStats stats)
    {
      StatLogics logics = GameManager._current._statLogics;
      // The level is at least 1 and, when the game sets a maximum, at most that. Integer division
      // grants points every second level: level 7 with 2 points per level gives 7 / 2 * 2 = 6.
      int level = Mathf.Max(1, stats._currentLevel);
      if (logics._maxMainLevel > 0)
        level = Mathf.Min(level, logics._maxMainLevel);

      return level / 2 * Math.Max(0, logics._skillPointsEachLevel);
    }

    public static long GetUsed(PlayerCasting casting, out int unlockedCount)
    {
      long used = 0;
      unlockedCount = 0;
      HashSet<string> seen = new HashSet<string>();
      List<SkillStruct> skills = casting._playerSkillStructs;

      for (int i = 0; i < skills.Count; i++)
      {
        SkillStruct skill = skills[i];
        // Each skill name is charged once, so a duplicated entry in the client's list doesn't
        // count twice. Skills the game cannot locate are ignored.
        if (!skill._skillUnlocked || string.IsNullOrEmpty(skill._skillName) || !seen.Add(skill._skillName))
          continue;

        ScriptableSkill scriptable = GameManager._current.Locate_Skill(skill._skillName);
        if (!scriptable)
          continue;

        unlockedCount++;
        used += Math.Max(0, scriptable._skillRankParams._skillPointCost);
      }

      return used;
    }

    public static void Evaluate(PlayerCasting casting, bool force)
    {
      if (!NetworkServer.active || !Main.EnableAntiCheat.Value || !StatTracking.EnableSkillBudget.Value)
        return;

      try
      {
        uint netId = casting.netId;
        float now = Time.time;

        if (!States.TryGetValue(netId, out State state))
        {
          Prune(now);
          state = new State { FirstSeen = now };
          States[netId] = state;
        }

        state.LastSeen = now;

        // The state is created and LastSeen updated before these early returns, so the join window
        // runs from the first Evaluate for this netId.
        if (now - state.FirstSeen < StatTracking.JoinWindowSeconds.Value)
          return;

        if (Main.Grace.TryGetValue(netId, out float grace) && now < grace)
          return;

        if (!force && now < state.NextCheck)
          return;

        state.NextCheck = now + CheckIntervalSeconds;

        Player player = casting.GetComponent<Player>();
        PlayerStats stats = casting.GetComponent<PlayerStats>();
        if (player == null || stats == null || Main._x3a7k9m(player))
          return;

        int budget = GetBudget(stats);
        long used = GetUsed(casting, out int unlockedCount);
        // For example, with a budget of 6 and a tolerance of 0, a cost of 7 is reported and a cost
        // of 6 passes.
        if (used <= budget + StatTracking.SkillBudgetTolerance.Value)
          return;

        if (now < state.NextReport)
          return;

        state.NextReport = now + ReportCooldownSeconds;

        string detail = $"Unlocked skills cost {used} skill point(s) but level {stats._currentLevel} only pays for {budget} ({unlockedCount} skill(s) unlocked).";
        string action = StatTracking.SkillBudgetAction.Value;

        if (action == "Log Only")
        {
          Main.Log.LogWarning("[HAC] [SkillBudget] " + player._nickname + " (" + player._steamID + "): " + detail + " Log-only, no action taken.");
          return;
        }

        if (action == "Reset")
        {
          Main._xr5n2w(casting, "Stat Manipulation (Skill Point Budget)", detail + " Skill points reset.");
          stats.Server_ResetSkillPoints();
          return;
        }

        Main._xr5n2w(casting, "Stat Manipulation (Skill Point Budget)", detail);
      }
      catch (Exception ex)
      {
        Main.Log.LogWarning("[HAC] [SkillBudget] Check failed: " + ex.Message);
      }
    }

    private static void Prune(float now)
    {
      if (States.Count < PruneThreshold)
        return;

      foreach (uint netId in States.Where(kv => now - kv.Value.LastSeen > PruneAgeSeconds).Select(kv => kv.Key).ToList())
        States.Remove(netId);
    }
  }

  [HarmonyPatch(typeof(PlayerCasting), "Update")]
  public static class SkillBudgetSweepPatch
  {
    public static void Postfix(PlayerCasting __instance)
    {
      SkillBudget.Evaluate(__instance, false);
    }
  }

  [HarmonyPatch(typeof(PlayerCasting), "UserCode_Cmd_QuerySkillStructs__SkillStruct[]")]
  public static class SkillBudgetQueryPatch
  {
    public static void Postfix(PlayerCasting __instance)
    {
      SkillBudget.Evaluate(__instance, true);
    }
  }
}
