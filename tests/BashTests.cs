using ShieldTactics.Bashing;
using ShieldTactics.Example;
using UnityEngine;
using Xunit;

namespace ShieldTactics.Tests
{
    public class BashTests
    {
        static Player player;

        static Humanoid Sleeper(Vector3 at)
        {
            Humanoid h = World.Spawn<Humanoid>("Greyling", at, Vector3.back);
            h.GetComponent<MonsterAI>().m_sleeping = true;
            return h;
        }

        static void Scene(params string[] items)
        {
            LoadTests.FreshWorld();
            World.LoadPlugin();
            player = World.Spawn<Player>("Viking", Vector3.zero, Vector3.forward, 0, items);
            Player.m_localPlayer = player;
            // The bash cooldown is static, as in the game: a bash of an earlier test must be past it.
            World.Seconds(Plugin.BashCooldown.Value);
        }

        /// <summary>Presses BashKey, blocking or not, and returns whether a bash motion started.</summary>
        static bool Press(bool block = true)
        {
            if (block) Input.Press(KeyCode.Mouse1);
            World.Step(3);
            World.Tap(Plugin.BashKey.Value);
            bool started = Bash.Local.Active;
            World.Seconds(Motion.BashDuration + 0.1f);
            Input.ReleaseAll();
            return started;
        }

        [Fact]
        public void BlockingBash_HitsTheNearestInFrontUpToTheCap_WithBluntDamageAndStamina_OthersReplayItWithShowOthers()
        {
            Scene("ShieldWood", "SwordIron");
            Plugin.BashMaxTargets.Value = 2;
            Humanoid near = Sleeper(new Vector3(0f, 0f, 1.5f)), side = Sleeper(new Vector3(0.8f, 0f, 1.6f));
            Humanoid third = Sleeper(new Vector3(-0.8f, 0f, 1.9f)), behind = Sleeper(new Vector3(0f, 0f, -1.5f));
            Assert.True(Press());
            Assert.Equal(100f - Plugin.BashStamina.Value, player.GetStamina(), 1);
            float blunt = Mathf.Max(Plugin.BashMinBlunt.Value, 15f * Plugin.BashBluntRatio.Value);
            Assert.Equal(100f - blunt, near.GetHealth(), 3);
            Assert.Equal(100f - blunt, side.GetHealth(), 3);
            Assert.True(near.transform.position.z > 1.5f);
            Assert.Equal(100f, third.GetHealth());
            Assert.Equal(100f, behind.GetHealth());

            Player other = World.Spawn<Player>("Other", new Vector3(5f, 0f, 0f), Vector3.forward, 2, "ShieldWood");
            World.Step(3);
            ZDO zdo = GuardCombat.View(other).GetZDO();
            int key = "Garravia.ShieldTactics.bash".GetStableHashCode();
            zdo.Set(key, 1);
            World.Step(2);
            Assert.True(BashNet.Get(other).Motion.Active);
            World.Seconds(1f);
            Plugin.ShowOthers.Value = false;
            zdo.Set(key, 2);
            World.Step(2);
            Assert.Null(BashNet.Get(other));
        }

        [Fact]
        public void NoBashWithoutBlockOrShieldOrStamina_OnCooldown_WhileKnockedBack_OrWhenTheGuardTakesTheKey()
        {
            Scene("ShieldWood", "SwordIron");
            Assert.False(Press(block: false));
            World.Seconds(1f);
            Assert.True(Press());
            Assert.False(Press());
            World.Seconds(Plugin.BashCooldown.Value);
            player.Damage(new HitData { m_dir = Vector3.back, m_pushForce = 250f });
            Assert.False(Press());
            World.Seconds(1f);
            player.UseStamina(player.GetStamina() - 1f);
            Assert.False(Press());
            World.Seconds(Plugin.BashCooldown.Value);
            player.UnequipItem(player.GetLeftItem());
            Assert.False(Press());

            Scene("ShieldWoodTower", "SpearFlint");
            Assert.False(Press());
            World.Seconds(1f);
            Plugin.Enabled.Value = false;
            Assert.True(Press());
        }

        [Fact]
        public void CoverBetweenStopsTheBashForThatCreature()
        {
            Scene("ShieldWoodTower", "ShieldWood", "SwordIron");
            player.EquipItem(player.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "ShieldWoodTower"));
            CoverTests.Plant();
            player.EquipItem(player.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "ShieldWood"));
            Humanoid hidden = Sleeper(new Vector3(0f, 0f, 2f));
            Assert.True(Press());
            Assert.Equal(100f, hidden.GetHealth());
        }
    }
}
