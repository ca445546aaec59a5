/*
 * Exercises the shield clash feature in a running scene and through its pure rule types. Scene
 * builds a fresh world with the plugin loaded, a local player holding the given shield and an iron
 * sword at the origin, and a creature 1.2 ahead facing back toward it. Q holds block, taps Q and
 * reports a clash when both characters carry the same non-empty token in their network data. The
 * scenario tests then drive keys and time through World and check position, stamina, messages and
 * stagger. The last two tests call ClashRules, ClashPress and ClashLease directly with fixed
 * numbers.
 */
using System;
using ShieldTactics.Example;
using ShieldTactics.ShieldClash;
using UnityEngine;
using Xunit;

namespace ShieldTactics.Tests
{
    public class ClashTests
    {
        /// <summary>
        /// Shared static state reassigned by every Scene call; this only works because LoadTests
        /// turns off parallel test runs for the whole assembly.
        /// </summary>
        static Player player;
        static Humanoid foe;

        static void Scene(string shield)
        {
            LoadTests.FreshWorld();
            World.LoadPlugin();
            player = World.Spawn<Player>("Viking", Vector3.zero, Vector3.forward, 0, shield, "SwordIron");
            // Registers the spawn as the local player, the character the tapped keys are meant to
            // drive.
            Player.m_localPlayer = player;
            foe = World.Spawn<Humanoid>("Greyling", new Vector3(0f, 0f, 1.2f), Vector3.back);
        }

        /// <summary>
        /// An empty string means no clash, so the tests read "both tokens non-empty and equal" as a
        /// live clash.
        /// </summary>
        static string Token(Character c) => GuardCombat.View(c).GetZDO().GetString(ClashKeys.Token, "");

        /// <summary>Taps Q (blocking or not) and returns whether both sides now carry the same clash token.</summary>
        static bool Q(bool block = true)
        {
            // Block is pressed and left held, with three frames to raise it before Q; callers must
            // clear it with Input.ReleaseAll before the next Q.
            if (block) Input.Press(KeyCode.Mouse1);
            World.Step(3);
            World.Tap(KeyCode.Q);
            World.Step(2);
            // A token on one side only, or two different tokens, does not count as a clash.
            return Token(player) != "" && Token(player) == Token(foe);
        }

        [Fact]
        public void RoundShieldBlockAndQ_LocksTheFoe_PushesIt_DrainsStamina_AndEndsInAStagger()
        {
            Scene("ShieldWood");
            Assert.True(Q());
            // Checks the foe's agent reports the lock itself, beyond the matching tokens.
            Assert.True(foe.GetComponent<ClashAgent>().ServerLocked);
            // Holding forward and primary attack for one second: the attack must not start during
            // the clash, and the pair must move forward together.
            Input.Press(KeyCode.W);
            Input.Press(KeyCode.Mouse0);
            World.Seconds(1f);
            Assert.False(player.InAttack());
            Assert.True(foe.transform.position.z > 2f);
            // The gap stays at the starting 1.2 to one decimal, so the foe was pushed in step with
            // the player.
            Assert.Equal(1.2f, foe.transform.position.z - player.transform.position.z, 1);
            Assert.True(player.GetStamina() < 80f);
            // Lets the clash run down on its own for up to 300 frames, leaving the loop as soon as
            // the player's token clears.
            for (int i = 0; i < 300 && Token(player) != ""; i++) World.Step();
            Assert.Equal("", Token(player));
            Assert.Equal("", Token(foe));
            // Ending by exhaustion both shows the guard-broken message and staggers the player.
            Assert.Contains("Shield Clash: out of stamina, guard broken!", MessageHud.instance.Shown);
            Assert.True(player.IsStaggering());
        }

        [Fact]
        public void AHitOrReleasingBlockEndsTheClash_OnlyExhaustionStaggers()
        {
            Scene("ShieldWood");
            Assert.True(Q());
            // A slash hit on the foe ends the clash within a single frame.
            foe.Damage(new HitData { m_damage = new DamageTypes { m_slash = 5f }, m_dir = Vector3.forward });
            World.Step();
            Assert.Equal("", Token(player));
            World.Seconds(1f);
            Assert.True(Q());
            // Dropping block (with every other key) also ends it, and unlike exhaustion leaves the
            // player unstaggered.
            Input.ReleaseAll();
            World.Step(2);
            Assert.Equal("", Token(foe));
            Assert.False(player.IsStaggering());
        }

        [Fact]
        public void NoClash_WithoutBlockOrRoundShield_AgainstTamedOrBossCreatures_OrWhenDisabled()
        {
            // A tower shield is not a round shield, so no clash starts.
            Scene("ShieldWoodTower");
            Assert.False(Q());
            Scene("ShieldWood");
            Assert.False(Q(block: false));
            ZDO zdo = GuardCombat.View(foe).GetZDO();
            // Marks the foe as tamed through its network data under the stable hash of "tamed".
            zdo.Set("tamed".GetStableHashCode(), true);
            Assert.False(Q());
            Assert.Contains("No suitable enemy at your shield.", MessageHud.instance.Shown);
            zdo.Set("tamed".GetStableHashCode(), false);
            // Each refused Q leaves block held, so all keys are released before the next attempt
            // presses it afresh.
            Input.ReleaseAll();
            foe.m_boss = true;
            Assert.False(Q());
            foe.m_boss = false;
            Input.ReleaseAll();
            ClashModule.Enabled.Value = false;
            Assert.False(Q());
            ClashModule.Enabled.Value = true;
            Input.ReleaseAll();
            // Once every flag is restored, Q succeeds again, showing each refusal came from its
            // flag and not from the scene.
            World.Step();
            Assert.True(Q());
        }

        [Fact]
        public void Rules_RoundShields_BodyLimits_Resistance_CostCriticalStamina_AndAFreshPressWhileEligible()
        {
            Assert.True(ClashRules.IsRound("ShieldBanded"));
            Assert.False(ClashRules.IsRound("ShieldWoodTower"));
            // Body limits are inclusive: exactly 150 and 2.7 fit, 151 does not, and NaN never
            // fits.
            Assert.True(ClashRules.FitsBody(150, 2.7, 150, 2.7));
            Assert.False(ClashRules.FitsBody(151, 1.8, 150, 2.7));
            Assert.False(ClashRules.FitsBody(double.NaN, 1.8, 150, 2.7));
            // Raising the third argument from 1 to 3 lifts resistance from 1.0 to 1.3, while first
            // arguments of 1 and 0 give 0.65 and 2.5.
            Assert.Equal(1.0, ClashRules.Resistance(20, 1.85, 1), 6);
            Assert.Equal(1.3, ClashRules.Resistance(20, 1.85, 3), 6);
            Assert.Equal(0.65, ClashRules.Resistance(1, 1.85, 1), 6);
            Assert.Equal(2.5, ClashRules.Resistance(0, 1.85, 1), 6);
            Assert.Equal(12.0, ClashRules.Cost(1, 0.01, 0.01), 6);
            // A negative second argument, or a third argument of 1, each add 2 over the base of
            // 20; a first argument of 2 with 0 and -1 gives 48.
            Assert.Equal(20.0, ClashRules.Cost(1, 1, 0), 6);
            Assert.Equal(22.0, ClashRules.Cost(1, -1, 0), 6);
            Assert.Equal(22.0, ClashRules.Cost(1, 1, 1), 6);
            Assert.Equal(48.0, ClashRules.Cost(2, 0, -1), 6);
            // The threshold is inclusive (15 of 100 at 0.15 is critical, 16 is not), and a zero
            // maximum counts as critical.
            Assert.True(ClashRules.Critical(15, 100, 0.15));
            Assert.False(ClashRules.Critical(16, 100, 0.15));
            Assert.True(ClashRules.Critical(50, 0, 0.15));

            // A true first argument that was already true at the previous sample does not fire,
            // even once the second turns true; only after a false first argument does the next
            // true-true sample return true.
            var press = new ClashPress();
            Assert.False(press.Sample(true, false));
            Assert.False(press.Sample(true, true));
            Assert.False(press.Reserved);
            press.Sample(false, true);
            Assert.True(press.Sample(true, true));
            // After firing, Consumes holds for the still-true first argument even with the second
            // false, until a sample with the first false clears it.
            Assert.True(press.Consumes(true, false));
            press.Sample(false, false);
            Assert.False(press.Consumes(true, false));
        }

        [Fact]
        public void Lease_HoldsOnePairWhileLive_RefusesReplays_AndForgetsAfter64Keys()
        {
            var lease = new ClashLease();
            string a = Guid.NewGuid().ToString("N"), b = Guid.NewGuid().ToString("N");
            // A malformed token is refused even when nothing is leased.
            Assert.False(lease.Begin(1, "not-a-token", 0));
            Assert.True(lease.Begin(1, a, 10));
            Assert.True(lease.Begin(1, a, 10.5));
            // While the lease is live, a second pair cannot take it, even with a fresh token.
            Assert.False(lease.Begin(2, b, 10.5));
            Assert.True(lease.Refresh(1, a, 10.8));
            // After a refresh at 10.8 the lease is live at 11.6 and gone at 11.8, so it lasts
            // between 0.8 and 1.0 past its last refresh.
            Assert.True(lease.Live(11.6));
            Assert.False(lease.Refresh(2, a, 11));
            Assert.False(lease.Live(11.8));
            Assert.True(lease.Matches(1, a));
            lease.End();
            // After End, the same pair and token are refused as a replay.
            Assert.False(lease.Begin(1, a, 20));
            // Sixty-four other tokens push the first one out of memory, so it is accepted again
            // afterwards.
            for (int i = 0; i < 64; i++) { Assert.True(lease.Begin(3, Guid.NewGuid().ToString("N"), 100 + i)); lease.End(); }
            Assert.True(lease.Begin(1, a, 200));
        }
    }
}
