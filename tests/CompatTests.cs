/*
 * Checks how the plugin shares input with a separate shield-bash add-on loaded through the BepInEx
 * chainloader. Scene loads the given add-on first, then the plugin, and spawns a player with a
 * tower shield and a flint spear. Click blocks, taps a key for a second and counts the add-on's
 * new hits. OldShieldBash registers the add-on's id without its API to check that the plugin
 * disables itself. Dispose removes that registration after each test.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using ShieldBash;
using ShieldTactics.Example;
using UnityEngine;
using Xunit;

namespace ShieldTactics.Tests
{
    /// <summary>An add-on under the ShieldBash id whose API is gone.</summary>
    [BepInPlugin("sysarel.ShieldBash", "ShieldBash", "0.1.0")]
    public class OldShieldBash : BaseUnityPlugin { }

    public class CompatTests : IDisposable
    {
        static Player player;

        public void Dispose()
        {
            // Without this removal the add-on would stay registered in the chainloader's static
            // table, and later tests would see it as loaded.
            Chainloader.PluginInfos.Remove(ShieldBashCompatibility.PluginId);
            Frames.Clear();
        }

        static void Scene<T>() where T : BaseUnityPlugin
        {
            LoadTests.FreshWorld();
            // Loaded before the plugin, so the plugin's own load finds the add-on already
            // registered.
            Chainloader.Load<T>(new GameObject("BepInEx_Manager"));
            World.LoadPlugin();
            player = World.Spawn<Player>("Viking", Vector3.zero, Vector3.forward, 0, "ShieldWoodTower", "SpearFlint");
            Player.m_localPlayer = player;
        }

        static Humanoid Sleeper(Vector3 at)
        {
            Humanoid h = World.Spawn<Humanoid>("Greyling", at, Vector3.back);
            // Asleep, so the target stays put and its health only reflects the player's hits.
            h.GetComponent<MonsterAI>().m_sleeping = true;
            return h;
        }

        /// <summary>Blocks, taps the key and returns the add-on's new hits.</summary>
        static int Click(KeyCode key)
        {
            // Hits is a running counter; the difference before and after gives this click's hits.
            int hits = Bash.Hits;
            Input.Press(KeyCode.Mouse1);
            World.Step(3);
            World.Tap(key);
            World.Seconds(1f);
            Input.ReleaseAll();
            World.Step();
            return Bash.Hits - hits;
        }

        [Fact]
        public void WithShieldBashLoaded_TheSharedButtonGoesToTheSpear_AnotherKeyToTheAddOn()
        {
            Scene<ShieldBashPlugin>();
            Assert.True(Plugin.ShieldBashLoaded);
            Humanoid target = Sleeper(new Vector3(0f, 0f, 1.5f));

            // The shared primary button goes to the spear thrust: the add-on gets no hit, and the
            // spear alone takes the target to 80.
            Assert.Equal(0, Click(KeyCode.Mouse0));
            Assert.Equal(80f, target.GetHealth());
            Assert.False(Bashing.Bash.Local.Active);

            // Once the add-on is rebound to Mouse3, that button reaches it: one hit, and health
            // drops to 75.
            ShieldBashPlugin.BashKey.Value = KeyCode.Mouse3;
            Assert.Equal(1, Click(KeyCode.Mouse3));
            Assert.Equal(75f, target.GetHealth());
        }

        [Fact]
        public void CoverCancelsTheAddOnsPush_AndTheStrikeScopeClosesWhenItsHitThrows()
        {
            Scene<ShieldBashPlugin>();
            // A planted tower-shield cover stands in front; the player then switches to a round
            // shield to attack past it.
            CoverTests.Plant();
            ItemDrop.ItemData round = World.NewItem("ShieldWood");
            player.GetInventory().AddItem(round);
            player.EquipItem(round);
            Humanoid hidden = Sleeper(new Vector3(0f, 0f, 1.9f));
            Assert.Equal(0, Click(KeyCode.Mouse0));
            // The sleeper behind the cover is untouched, so the cover cancelled the add-on's push.
            Assert.Equal(100f, hidden.GetHealth());

            var harmony = new Harmony("tests.throwing-hit");
            // Adds a prefix that throws inside DoHit, after the plugin's own prefix has opened its
            // strike scope.
            harmony.Patch(AccessTools.Method(typeof(Bash), nameof(Bash.DoHit)), prefix: new HarmonyMethod(typeof(CompatTests), nameof(Throw)));
            // The message "hit failed" shows the scope was open when the hit threw.
            try { Assert.Equal("hit failed", Assert.Throws<InvalidOperationException>(() => Bash.DoHit(player)).Message); }
            finally { harmony.UnpatchAll("tests.throwing-hit"); }
            // The scope is closed again even though the hit ended in an exception.
            Assert.Null(MobileCover.CoverStrikeScope.Current);
        }

        /// <summary>Runs after the plug-in's own prefix, inside its strike scope.</summary>
        static void Throw() => throw new InvalidOperationException(MobileCover.CoverStrikeScope.Current == null ? "no scope" : "hit failed");

        [Fact]
        public void AnAddOnWithoutTheBashApi_DisablesThePlugin_WithNothingPatched()
        {
            Scene<OldShieldBash>();
            // There is exactly one Plugin component, and it is disabled.
            Assert.False(UnityEngine.Object.FindObjectsByType<Plugin>(FindObjectsSortMode.None).Single().enabled);
            // No game method keeps a patch owned by the plugin's id.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id));
        }
    }
}
