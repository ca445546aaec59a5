/*
 * Checks the spear thrust made while blocking with a tower shield. Thrust builds a fresh world
 * with bash turned off and a sleeping creature 1.5 ahead. It then holds block, taps primary attack
 * and watches 40 frames for whether blocking held throughout and whether the guard flag appeared
 * in the player's network data. The second test drives ThrustClock directly.
 */
using ShieldTactics.Example;
using UnityEngine;
using Xunit;

namespace ShieldTactics.Tests
{
    public class GuardJobTests
    {
        /// <summary>Blocks, clicks, and returns whether the block and the guard flag held through the thrust and the creature's health after it.</summary>
        static (bool blockHeld, bool flagSeen, float health) Thrust(string shield)
        {
            LoadTests.FreshWorld();
            World.LoadPlugin();
            // Bash is off so the primary click cannot be taken by the bash.
            Plugin.BashEnabled.Value = false;
            Player player = World.Spawn<Player>("Viking", Vector3.zero, Vector3.forward, 0, shield, "SpearFlint");
            Player.m_localPlayer = player;
            Humanoid target = World.Spawn<Humanoid>("Greyling", new Vector3(0f, 0f, 1.5f), Vector3.back);
            target.GetComponent<MonsterAI>().m_sleeping = true;
            Input.Press(KeyCode.Mouse1);
            World.Step(5);
            World.Tap(KeyCode.Mouse0);
            bool held = true, seen = false;
            for (int i = 0; i < 40; i++)
            {
                World.Step();
                // One frame without blocking clears held, while one frame with the flag sets seen.
                held &= player.IsBlocking();
                seen |= GuardCombat.View(player).GetZDO().GetBool(GuardCombat.GuardHash);
            }
            Input.ReleaseAll();
            return (held, seen, target.GetHealth());
        }

        [Fact]
        public void TowerShieldAndSpear_ThrustHitsWhileTheBlockStaysUp_RoundShieldBreaksIt()
        {
            var tower = Thrust("ShieldWoodTower");
            Assert.True(tower.blockHeld);
            Assert.True(tower.flagSeen);
            Assert.True(tower.health < 100f);
            var round = Thrust("ShieldWood");
            // With a round shield the attack still lands, but the block drops and the guard flag
            // never appears.
            Assert.False(round.blockHeld);
            Assert.False(round.flagSeen);
            Assert.True(round.health < 100f);
        }

        [Fact]
        public void ThrustChainedMidReach_AimFallsToZeroAtItsEnd()
        {
            var clock = new ThrustClock();
            clock.Reset(0.6f, 0.5f);
            for (int i = 0; i < 10; i++) clock.Step(0.02f, 1f, false, 0f);
            // Chains a new thrust partway through, keeping progress, then runs it to the end of
            // its phase.
            clock.Reset(0.6f, 0.5f, carry: true);
            while (clock.Phase < 1f) clock.Step(0.02f, 1f, false, 0f);
            Assert.Equal(0f, clock.Aim);
        }
    }
}
