/*
 * Covers the mobile cover feature: planting a tower shield as cover with block plus E, the cover
 * taking area damage until it falls, picking it up with its wear, placement checks, and the pure
 * CoverRules and HitReplayWindow logic. Blast drops a fire area effect at a point for two frames.
 * Plant is shared with CompatTests and asserts that exactly one cover exists afterwards. Scenario
 * tests start from a fresh world, while the rule tests pin fixed numbers.
 */
using ShieldTactics.Example;
using ShieldTactics.MobileCover;
using UnityEngine;
using Xunit;

namespace ShieldTactics.Tests
{
    public class CoverTests
    {
        static void Blast(Vector3 at)
        {
            // The object exists for two stepped frames and is then destroyed, so each call is a
            // separate blast.
            var blast = new GameObject("Blast");
            blast.transform.position = at;
            Aoe aoe = blast.AddComponent<Aoe>();
            aoe.m_damage = new DamageTypes { m_fire = 30f };
            World.Step(2);
            Object.Destroy(blast);
        }

        /// <summary>Block + E with the tower shield in hand; one cover stands afterwards.</summary>
        internal static void Plant()
        {
            Input.Press(KeyCode.Mouse1);
            World.Step(3);
            World.Tap(KeyCode.E);
            // Thirty frames leave time for the plant to finish before block is released.
            World.Step(30);
            Input.ReleaseAll();
            Assert.Single(CoverWorld.Instances);
        }

        [Fact]
        public void BlockAndE_PlantsTheTowerShield_ItTakesTheHitUntilItFalls_EPicksItUpWithItsWear()
        {
            LoadTests.FreshWorld();
            World.LoadPlugin();
            Player player = World.Spawn<Player>("Viking", Vector3.zero, Vector3.forward, 0, "ShieldWoodTower");
            Player.m_localPlayer = player;
            Plant();
            CoverWorld cover = CoverWorld.Instances[0];
            Assert.True(cover.Standing);
            // While the shield stands as cover it is no longer in the player's left hand.
            Assert.Null(player.GetLeftItem());

            Blast(new Vector3(0f, 0.9f, 2.5f));
            // A blast 2.5 ahead, past the cover, leaves the player at full health.
            Assert.Equal(100f, player.GetHealth());
            // Blasts until the cover falls, capped at ten so a cover that never falls fails the
            // next assert instead of looping.
            for (int i = 0; i < 10 && cover.Standing; i++) Blast(new Vector3(0f, 0.9f, 2.5f));
            Assert.False(cover.Standing);
            Blast(new Vector3(0f, 0.9f, 2.5f));
            // With the cover down, the same 30 fire blast reaches the player.
            Assert.Equal(70f, player.GetHealth());

            // Looks down and ahead toward the fallen cover so E picks it up.
            player.SetLookDir(new Vector3(0f, -0.6f, 1f));
            World.Tap(KeyCode.E);
            Assert.Empty(CoverWorld.Instances);
            ItemDrop.ItemData shield = player.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "ShieldWoodTower");
            // The picked-up item keeps the wear the cover took.
            Assert.True(shield.m_durability < 200f);
            player.EquipItem(shield);
            Input.Press(KeyCode.Mouse1);
            World.Step(3);
            World.Tap(KeyCode.E);
            // Planting again straight away is refused because Stability has not recovered, and no
            // cover appears.
            Assert.Contains("The shield needs a moment to recover Stability.", MessageHud.instance.Shown);
            Assert.Empty(CoverWorld.Instances);
        }

        [Fact]
        public void TextsAreTurkishWhenTheGameIsInTurkish()
        {
            LoadTests.FreshWorld();
            World.LoadPlugin();
            Player.m_localPlayer = World.Spawn<Player>("Viking", Vector3.zero, Vector3.forward, 0, "ShieldWoodTower");
            Localization.instance.SetLanguage("Turkish");
            // The finally restores English so a failed plant cannot leave later tests in Turkish.
            try { Plant(); }
            finally { Localization.instance.SetLanguage("English"); }
            Assert.Contains("Kalkan siper olarak dikildi. Geri almak için E.", MessageHud.instance.Shown);
        }

        [Fact]
        public void PlacementNeedsFlatFreeGroundAhead()
        {
            LoadTests.FreshWorld();
            World.LoadPlugin();
            // Spawns a player, asks for a spot ahead, and returns null on success or the refusal
            // reason.
            string Find(Vector3 at)
            {
                Player player = World.Spawn<Player>("Viking", at, Vector3.forward, 0, "ShieldWoodTower");
                bool found = CoverPlacement.TryFind(player, player.GetLeftItem(), out _, out string reason);
                Object.Destroy(player.gameObject);
                return found ? null : reason;
            }
            GameObject Box(string layer, Vector3 at, Vector3 size, float tilt = 0f)
            {
                // Each box sits on the layer named by its first argument; the tilt turns it about
                // the x axis.
                var go = new GameObject(layer) { layer = LayerMask.NameToLayer(layer) };
                go.transform.position = at;
                go.transform.rotation = Quaternion.Euler(tilt, 0f, 0f);
                go.AddComponent<BoxCollider>().size = size;
                return go;
            }
            Assert.Null(Find(Vector3.zero));
            // Position 99.5 along z gets the no-ground reason.
            Assert.Equal("No free, flat ground for the shield here.", Find(new Vector3(0f, 0f, 99.5f)));
            // Each case uses its own x offset so the boxes from earlier cases are not ahead of
            // later players.
            Box("terrain", new Vector3(10f, 0f, 1.2f), new Vector3(3f, 0.2f, 3f), -35f);
            // Ground tilted by 35 degrees ahead counts as not flat.
            Assert.Equal("No free, flat ground for the shield here.", Find(new Vector3(10f, 0f, 0f)));
            Box("piece", new Vector3(20f, 1f, 0.7f), new Vector3(2f, 2f, 0.1f));
            // A thin wall 0.7 ahead blocks placement as an obstacle.
            Assert.Equal("A wall or obstacle is in the way.", Find(new Vector3(20f, 0f, 0f)));
            Box("piece", new Vector3(30.2f, 0.5f, 1.2f), new Vector3(0.1f, 1f, 0.1f));
            // A thin post at the planting spot makes it occupied rather than blocked.
            Assert.Equal("That spot is occupied.", Find(new Vector3(30f, 0f, 0f)));
        }

        [Fact]
        public void CapacityScalesWithDurability_AndBadInputsGiveZero()
        {
            // 50 of 200 durability gives 25 of 40, durability above the maximum caps at 40, and
            // NaN gives 0.
            Assert.Equal(25f, CoverRules.Capacity(40f, 50f, 200f, 1f));
            Assert.Equal(40f, CoverRules.Capacity(40f, 400f, 200f, 1f));
            Assert.Equal(0f, CoverRules.Capacity(float.NaN, 50f, 200f, 1f));
        }

        [Fact]
        public void WearRecordRoundTrips_RecoversAfterTheDelay_AndUnreadableWearFallsBack()
        {
            // The hit time is expressed in ticks, at 1000 seconds.
            long hit = 1000L * System.TimeSpan.TicksPerSecond;
            string wear = CoverRules.RecordWear(4f, hit);
            Assert.True(CoverRules.ReadWear(wear, out float stability, out long at));
            Assert.Equal((4f, hit), (stability, at));
            // Reading refuses an empty first part, a negative first part and a zero second part.
            Assert.False(CoverRules.ReadWear(":5", out _, out _));
            Assert.False(CoverRules.ReadWear("-1:5", out _, out _));
            Assert.False(CoverRules.ReadWear("4:0", out _, out _));
            // Five seconds after the hit, stability is still the recorded 4; at nine it is 12, and
            // at twelve it is back to the full 20.
            Assert.Equal(4f, CoverRules.CurrentStability(20f, wear, hit + 5 * System.TimeSpan.TicksPerSecond, 0f));
            Assert.Equal(12f, CoverRules.CurrentStability(20f, wear, hit + 9 * System.TimeSpan.TicksPerSecond, 0f), 3);
            Assert.Equal(20f, CoverRules.CurrentStability(20f, wear, hit + 12 * System.TimeSpan.TicksPerSecond, 0f));
            // Unreadable wear falls back to full stability, ignoring the last argument.
            Assert.Equal(20f, CoverRules.CurrentStability(20f, "garbage", hit, 50f));
        }

        [Fact]
        public void PlantingNeedsOneStabilityOrFullWhenSmall_HitsFallAtZero()
        {
            // Planting needs at least 1 Stability, or full Stability when the maximum is below 1,
            // and a zero maximum never plants.
            Assert.True(CoverRules.CanPlant(1f, 20f));
            Assert.False(CoverRules.CanPlant(0.9f, 20f));
            Assert.True(CoverRules.CanPlant(0.6f, 0.6f));
            Assert.False(CoverRules.CanPlant(5f, 0f));
            CoverRules.HitResult hit = CoverRules.Hit(10f, 100f, 8f, 1f, 0.5f);
            // A hit of 8 on 10 Stability leaves 2, costs 4 durability, and the cover stays up.
            Assert.Equal((2f, 96f, false), (hit.Stability, hit.Durability, hit.Falls));
            Assert.True(CoverRules.Hit(10f, 100f, 12f, 1f, 0.5f).Falls);
            // A hit larger than the remaining Stability fells the cover, while a negative hit does
            // not.
            Assert.False(CoverRules.Hit(10f, 100f, -3f, 1f, 0.5f).Falls);
            Assert.True(CoverRules.Occludes(CoverRules.Fallen, true));
            Assert.False(CoverRules.Occludes(CoverRules.Fallen, false));
        }

        [Fact]
        public void ReplayWindowRejectsRepeatsAndForgetsTheOldestPastItsLimit()
        {
            var window = new HitReplayWindow();
            // The first sight of a key returns true and repeats return false.
            Assert.True(window.Remember("a"));
            Assert.False(window.Remember("a"));
            // A key containing '|' is refused.
            Assert.False(window.Remember("a|b"));
            for (int i = 0; i < HitReplayWindow.Limit; i++) window.Remember("t" + i);
            // Save and the loading constructor round-trip the window.
            var reloaded = new HitReplayWindow(window.Save());
            // After Limit newer keys, "a" has been forgotten, while "t31" is still remembered.
            Assert.True(reloaded.Remember("a"));
            Assert.False(reloaded.Remember("t31"));
        }
    }
}
