using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace HardAntiCheat.Tests
{
    // What a remote player's client asks the host to do, through the stand-in game's own
    // commands, setters and player loop. Each test takes fresh players.
    public class GameplayTests
    {
        /// <summary>
        /// Matches "(steamID): type" as a substring. For a player with _steamID 42 and type
        /// "Movement Hack (Fly): Airborne for", any line containing "(42): Movement Hack (Fly):
        /// Airborne for" counts. A short type such as "Movement Hack (Fly)" would also count every
        /// longer message that begins with it.
        /// </summary>
        private static int Reports(Player player, string type) =>
            Host.Log.Count(line => line.Contains($"({player._steamID}): {type}"));

        private static bool Reported(Player player, string type) => Reports(player, type) > 0;

        [Fact]
        public void SwapBlockAndConsumableInsideTheirIntervalsAreRefused()
        {
            Player player = Host.Join();
            var combat = player.GetComponent<PlayerCombat>();
            var inventory = player.GetComponent<PlayerInventory>();
            ItemData first = new ItemData { _itemName = "Bread" }, second = new ItemData { _itemName = "Bread" };
            inventory._heldItems.AddRange(new[] { first, second });

            // All actions go inside their intervals. The first swap is taken and the second is
            // refused, leaving _isUsingAltWeapon true. The block is raised, lowered, and its
            // second raise refused, leaving it down. Only the first bread is eaten, so the second
            // is still held.
            combat.Cmd_QuickSwapWeapon();
            combat.Cmd_QuickSwapWeapon();
            combat.Cmd_ApplyBlockCondition(true);
            combat.Cmd_ApplyBlockCondition(false); // lowering the block is never limited
            combat.Cmd_ApplyBlockCondition(true);
            inventory.Cmd_UseConsumable(first);
            inventory.Cmd_UseConsumable(second);
            Assert.True(combat._isUsingAltWeapon);
            Assert.False(combat._isBlocking);
            Assert.Equal(new[] { second }, inventory._heldItems);

            Engine.Run(Main.MinConsumableInterval.Value + 0.02f); // the longest of the three intervals
            // Past the interval each action is allowed once more. The swap returns to the main
            // weapon, the block goes up, and the last bread is eaten.
            combat.Cmd_QuickSwapWeapon();
            combat.Cmd_ApplyBlockCondition(true);
            inventory.Cmd_UseConsumable(second);
            Assert.False(combat._isUsingAltWeapon);
            Assert.True(combat._isBlocking);
            Assert.Empty(inventory._heldItems);
        }

        [Fact]
        public void CastDuringCooldownIsInterruptedUntilUpdateHasTickedItDown()
        {
            Player player = Host.Join();
            var casting = player.GetComponent<PlayerCasting>();
            var skill = new ScriptableSkill { name = "Test Bolt", _skillRankParams = new SkillRankParams { _baseCooldown = 1f } };
            casting._cooldownMod = 1f; // the cooldown runs down twice as fast
            // Sets the skill before every attempt because a refused cast clears _currentCastSkill.
            // Returns _isCasting as the outcome of the attempt.
            bool Cast()
            {
                casting._currentCastSkill = skill;
                casting.Server_CastSkill();
                return casting._isCasting;
            }

            // With _cooldownMod 1 the 1 s base cooldown lasts 0.5 s. The first cast starts it.
            // Engine.Run(0.4f) takes 20 steps of 0.02 s, leaving 0.1 s, so the second cast is
            // interrupted and reported. After 0.2 s more, at 0.6 s, the cooldown has run out and a
            // cast goes through.
            Assert.True(Cast());
            Engine.Run(0.4f);
            Assert.False(Cast());
            Assert.Null(casting._currentCastSkill);
            Assert.True(Reported(player, "Skill Manipulation: Attempted to cast Test Bolt"));

            Engine.Run(0.2f);
            Assert.True(Cast());
        }

        [Fact]
        public void ExperienceIsCappedAndRateLimitedAndLevelJumpsHeldAfterTheJoinWindow()
        {
            Player player = Host.Join();
            var stats = player.GetComponent<PlayerStats>();
            stats.Network_currentExp = 1000; // the character loads: the join window opens
            // Inside the join window the jump to 90000 experience and level 9 is taken as the
            // character's loaded values, without a cap or report.
            stats.Network_currentExp = 90000;
            stats.Network_currentLevel = 9;
            Assert.Equal((90000, 9), (stats.Network_currentExp, stats.Network_currentLevel));
            // Half a second past the window, so that every later change is checked.
            Engine.Run(StatTracking.JoinWindowSeconds.Value + 0.5f);

            // A gain of 100000 is cut to the plausible maximum. Experience ends at 90000 plus the
            // cap, and the experience report is made.
            int cap = Main.MaxPlausibleXPGain.Value;
            stats.Network_currentExp += 100000;
            Assert.Equal(90000 + cap, stats.Network_currentExp);
            Assert.True(Reported(player, "Stat Manipulation (Experience)"));

            // The window takes MaxXPGainPerWindow (four capped gains); a gain past it is dropped.
            for (int i = 1; i < Main.MaxXPGainPerWindow.Value / cap; i++)
                stats.Network_currentExp += cap;
            // The loop starts at 1 because the capped gain above already counts toward the window.
            // With four capped gains per window it adds three more, reaching exactly
            // MaxXPGainPerWindow, and this single extra point is refused with an XP Rate report.
            stats.Network_currentExp += 1;
            Assert.Equal(90000 + Main.MaxXPGainPerWindow.Value, stats.Network_currentExp);
            Assert.True(Reported(player, "Stat Manipulation (XP Rate)"));

            // A two-level jump from 9 to 11 is held at 9 and reported. The single step to 10 that
            // follows is accepted.
            stats.Network_currentLevel = 11;
            Assert.Equal(9, stats.Network_currentLevel);
            Assert.True(Reported(player, "Stat Manipulation (Level)"));
            stats.Network_currentLevel = 10;
            Assert.Equal(10, stats.Network_currentLevel);
        }

        [Fact]
        public void AttributeRequestsThatBreakTheRulesChangeNothing()
        {
            Player player = Host.Join();
            var stats = player.GetComponent<PlayerStats>();
            stats._currentAttributePoints = 3;
            int[] Values() => stats._syncAttributes.Select(a => a._attributeValue).ToArray();

            stats.Cmd_ApplyAttributePoints(new[] { 0, 1, 1, 1 }, new[] { 0, 0, 0, 0 }); // lowers a stat
            stats.Cmd_ApplyAttributePoints(new[] { 3, 1, 1, 1 }, new[] { 1, 0, 0, 0 }); // pays 1 for 2
            stats.Cmd_ApplyAttributePoints(new[] { 3, 3, 1, 1 }, new[] { 2, 2, 0, 0 }); // spends 4 of 3
            stats.Cmd_ApplyAttributePoints(new[] { 2, 1 }, new[] { 1, 0, 0, 0 }); // lists of different lengths
            // Each of the four bad requests is refused whole. All four values stay at 1 and the 3
            // points stay unspent, with one report per request.
            Assert.Equal(new[] { 1, 1, 1, 1 }, Values());
            Assert.Equal(3, stats._currentAttributePoints);
            Assert.Equal(4, Reports(player, "Stat Manipulation (Attribute Points)"));

            // A valid request raises the first two values by 2 and 1, paying exactly the 3 points
            // held, so the points drop to 0.
            stats.Cmd_ApplyAttributePoints(new[] { 3, 2, 1, 1 }, new[] { 2, 1, 0, 0 });
            Assert.Equal(new[] { 3, 2, 1, 1 }, Values());
            Assert.Equal(0, stats._currentAttributePoints);

            stats.Cmd_ApplyAttributePoints(new[] { 4, 2, 1, 1 }, new[] { 1, 0, 0, 0 }); // spends 1 of 0
            Assert.Equal(new[] { 3, 2, 1, 1 }, Values());
        }

        // Three players past the join window, each over budget under another action. A report
        // cooldown of 30 s keeps one player from being reported twice in the test.
        [Fact]
        public void AttributesOverTheLevelBudgetAreLoggedReportedOrReset()
        {
            string action = StatTracking.AttributeBudgetAction.Value;
            Player[] players = { Host.Join(), Host.Join(), Host.Join() };
            Engine.Run(StatTracking.JoinWindowSeconds.Value + 0.5f);
            try
            {
                // The action setting is shared, so it is set just before this player's sweep to
                // choose how that sweep treats the over-budget attributes.
                PlayerStats OverBudget(Player player, string set)
                {
                    StatTracking.AttributeBudgetAction.Value = set;
                    var stats = player.GetComponent<PlayerStats>();
                    stats._syncAttributes[0] = new AttributeStruct { _attributeValue = 10 }; // 9 points; level 1 allows 6
                    Engine.Run(2.1f); // one sweep
                    return stats;
                }

                PlayerStats logged = OverBudget(players[0], "Log Only");
                Assert.True(Reported(players[0], "Attribute points total 9 but level 1 allows 6 (unspent 0). Log-only"));
                Assert.False(Reported(players[0], "Stat Manipulation (Attribute Budget)"));
                Assert.Equal(10, logged._syncAttributes[0]._attributeValue);

                PlayerStats reported = OverBudget(players[1], "Infraction");
                Assert.True(Reported(players[1], "Stat Manipulation (Attribute Budget)"));
                Assert.Equal(10, reported._syncAttributes[0]._attributeValue);

                PlayerStats reset = OverBudget(players[2], "Reset");
                Assert.True(Reported(players[2], "Stat Manipulation (Attribute Budget)"));
                // Reset puts every attribute back to 1 and gives the level's allowance of 6 back
                // as unspent points, not the 9 the client claimed.
                Assert.All(reset._syncAttributes, a => Assert.Equal(1, a._attributeValue));
                Assert.Equal(6, reset._currentAttributePoints);
            }
            finally
            {
                // Restores the shared action, and resets the three players' attribute points so
                // they are no longer over budget.
                StatTracking.AttributeBudgetAction.Value = action;
                foreach (Player player in players)
                    player.GetComponent<PlayerStats>().Server_ResetAttributePoints();
            }
        }

        // The client's skill report is checked at once; level 1 pays for no skill points.
        [Fact]
        public void SkillsOverTheLevelBudgetAreLoggedReportedOrReset()
        {
            string action = StatTracking.SkillBudgetAction.Value;
            var skill = new ScriptableSkill { name = "Test Nova", _skillRankParams = new SkillRankParams { _skillPointCost = 4 } };
            // The budget check needs the skill's cost of 4, which the expected message quotes. The
            // skill is entered in the game manager's skill cache under its name, and the finally
            // block takes it out again.
            GameManager._current._cachedScriptableSkills[skill.name] = skill;
            Player[] players = { Host.Join(), Host.Join(), Host.Join() };
            Engine.Run(StatTracking.JoinWindowSeconds.Value + 0.5f);
            try
            {
                PlayerCasting OverBudget(Player player, string set)
                {
                    StatTracking.SkillBudgetAction.Value = set;
                    var casting = player.GetComponent<PlayerCasting>();
                    // The client reports the skill as unlocked. At level 1 there are 0 points to
                    // pay its cost of 4, so the check runs at once under the action just set.
                    casting.Cmd_QuerySkillStructs(new[] { new SkillStruct { _skillName = skill.name, _skillUnlocked = true } });
                    return casting;
                }

                PlayerCasting logged = OverBudget(players[0], "Log Only");
                Assert.True(Reported(players[0], "Unlocked skills cost 4 skill point(s) but level 1 only pays for 0 (1 skill(s) unlocked). Log-only"));
                Assert.False(Reported(players[0], "Stat Manipulation (Skill Point Budget)"));
                Assert.True(logged._playerSkillStructs[0]._skillUnlocked);

                PlayerCasting reported = OverBudget(players[1], "Infraction");
                Assert.True(Reported(players[1], "Stat Manipulation (Skill Point Budget)"));
                Assert.True(reported._playerSkillStructs[0]._skillUnlocked);

                PlayerCasting reset = OverBudget(players[2], "Reset");
                Assert.True(Reported(players[2], "Stat Manipulation (Skill Point Budget)"));
                // Only Reset changes the report: the skill is locked again. Log Only and
                // Infraction leave it unlocked.
                Assert.False(reset._playerSkillStructs[0]._skillUnlocked);
            }
            finally
            {
                StatTracking.SkillBudgetAction.Value = action;
                GameManager._current._cachedScriptableSkills.Remove(skill.name);
                foreach (Player player in players)
                    player.GetComponent<PlayerStats>().Server_ResetSkillPoints();
            }
        }

        [Fact]
        public void SpeedLongMovesStaminaAirTimeAndHeightAreReverted()
        {
            Player player = Host.Join();
            var move = player.GetComponent<PlayerMove>();
            var body = player.GetComponent<Rigidbody>();
            Transform transform = player.transform;
            int punishAt = Main.InfractionsBeforePunishment.Value;
            // This test causes many infractions in a row. Raising the threshold to 100 keeps them
            // from reaching punishment before the later checks run.
            Main.InfractionsBeforePunishment.Value = 100;
            Engine.Run(3.1f); // spawn grace
            try
            {
                move._movSpeed = 61f; // the spawn speed is 40
                Engine.Step();
                // One frame is enough for the speed of 61 to be put back to the spawn speed of 40
                // and reported.
                Assert.Equal(40f, move._movSpeed);
                Assert.True(Reported(player, "Stat Manipulation (Move Speed)"));

                transform.position = new Vector3(200, 0, 0);
                Engine.Run(0.5f);
                // A jump of 200 units in one move is undone within 0.5 s, back to the origin, with
                // exactly one teleport report.
                Assert.Equal(Vector3.zero, transform.position);
                Assert.Equal(1, Reports(player, "Movement Hack (Teleport)"));

                body.velocity = new Vector3(50, 0, 0); // above 1.2 times the spawn speed, stamina full
                // 50 is above 1.2 × 40 = 48. Held for 3.1 s with stamina full, the run draws the
                // infinite stamina report, and velocity is then cleared.
                Engine.Run(3.1f);
                body.velocity = Vector3.zero;
                Assert.True(Reported(player, "Stat Manipulation (Infinite Stamina)"));

                Vector3 ground = transform.position;
                // With gravity off, the upward velocity is held for 0.5 s and then zeroed. The
                // player hovers at about 50 for 10 s, long enough to exceed the allowed air time,
                // and is returned to the recorded ground position. The climb itself stayed within
                // the allowed speed, so no speed mismatch is reported.
                body.useGravity = false;
                body.velocity = new Vector3(0, 100, 0);
                Engine.Run(0.5f); // up to a height of 50 within the allowed speed
                body.velocity = Vector3.zero;
                Engine.Run(10f);
                Assert.Equal(ground, transform.position);
                Assert.True(Reported(player, "Movement Hack (Fly): Airborne for"));
                Assert.False(Reported(player, "Movement Hack (Speed Mismatch)"));

                // The height limit on its own: a climb to it within the allowed speed outlasts
                // the air time.
                Main.EnableMovementChecks.Value = false;
                // The move to height 5000 comes with the other movement checks switched off. The
                // position is still returned to the ground, and the height-limit report is made.
                transform.position = new Vector3(ground.x, 5000, ground.z);
                Engine.Run(0.5f);
                Assert.Equal(ground, transform.position);
                Assert.True(Reported(player, "Movement Hack (Fly): Exceeded maximum height limit"));
            }
            finally
            {
                Main.EnableMovementChecks.Value = true;
                // Restores both shared settings and the player's gravity.
                Main.InfractionsBeforePunishment.Value = punishAt;
                body.useGravity = true;
            }
        }

        [Fact]
        public void BothTeleportCommandsAreRefusedAndReported()
        {
            Player player = Host.Join();
            var netTransform = player.GetComponent<NetworkTransformBase>();
            netTransform.CmdTeleport(new Vector3(500, 0, 0));
            netTransform.CmdTeleport(new Vector3(500, 0, 0), Quaternion.identity);
            Assert.Equal(Vector3.zero, player.transform.position);
            Assert.Equal(2, Reports(player, "Movement Hack (Illegal Teleport Command)"));
        }

        [Fact]
        public void JumpsPastTheThresholdAreRefused()
        {
            int threshold = Main.JumpThreshold.Value;
            Main.JumpThreshold.Value = 2;
            try
            {
                var move = Host.Join().GetComponent<PlayerMove>();
                var body = move.GetComponent<Rigidbody>();
                // Velocity is cleared before each jump, so the returned y is that jump's own push,
                // or 0 when the jump is refused.
                float Jump()
                {
                    body.velocity = Vector3.zero;
                    move.Init_Jump();
                    return body.velocity.y;
                }

                // With a threshold of 2, back-to-back jumps at spawn give two full pushes and then
                // a refusal.
                Assert.Equal(new[] { move._jumpPower, move._jumpPower, 0f }, new[] { Jump(), Jump(), Jump() });
                Engine.Run(3.1f); // past the spawn grace, on the ground
                // After 3.1 s, past spawn grace and back on the ground, the count no longer holds
                // the next jump back.
                Assert.Equal(move._jumpPower, Jump());
            }
            finally
            {
                Main.JumpThreshold.Value = threshold;
            }
        }

        [Fact]
        public void SelfReviveIsRefusedAndReplenishWhileDeadNeedsTheTearButton()
        {
            Player player = Host.Join();
            var status = player.GetComponent<StatusEntity>();
            status.Network_currentHealth = 0;
            status.Cmd_RevivePlayer(status);
            status.Cmd_ReplenishAll();
            // A dead player can neither revive themselves nor replenish, and both attempts are
            // reported.
            Assert.Equal(0, status.Network_currentHealth);
            Assert.True(Reported(player, "Unauthorized Action (Direct Self-Revive)"));
            Assert.True(Reported(player, "Unauthorized Action (Replenish while Dead)"));
            Host.Join().GetComponent<StatusEntity>().Cmd_RevivePlayer(status); // another player may revive
            // A revive sent by a second, living player is accepted and restores full health.
            Assert.Equal(100, status.Network_currentHealth);

            // The client presses the death prompt's tear button: the held tear is used, then revives.
            status.Network_currentHealth = 0;
            var inventory = player.GetComponent<PlayerInventory>();
            inventory._heldItems.Add(new ItemData { _itemName = "Angela's Tear" });
            var prompt = new GameObject("DeathPrompt").AddComponent<DeathPromptManager>();
            Player._mainPlayer = player;
            try
            {
                prompt.GetComponent<Button>().OnPointerClick();
            }
            finally
            {
                // Object.Destroy only marks the prompt. Engine.Step makes it take effect, so the
                // prompt is gone before later tests run. _mainPlayer is cleared for the same
                // reason.
                Player._mainPlayer = null;
                UnityEngine.Object.Destroy(prompt.gameObject);
                Engine.Step();
            }
            // The tear button revived the player and used up the one tear held.
            Assert.Equal(100, status.Network_currentHealth);
            Assert.Empty(inventory._heldItems);

            status.Network_currentHealth = 0; // one tear pays for one replenish
            status.Cmd_ReplenishAll();
            Assert.Equal(0, status.Network_currentHealth);
        }
    }
}
