/*
 * Supplies FreshWorld, which every scenario test calls first, and checks plugin load and unload.
 * FreshWorld clears frames and held input and points the config path at a new random temp
 * directory, so each test binds its settings into its own file before World rebuilds the scene.
 * The test checks that loading writes every config section, patches game methods and adds
 * components, and that destroying the plugin removes its patches, its components and the guard
 * flag.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using ShieldTactics.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShieldTactics.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Counts game methods that still carry a patch owned by the plugin's id.
        /// </summary>
        static int PatchedByUs() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id));

        internal static string FreshWorld()
        {
            Frames.Clear();
            Input.ReleaseAll();
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "st-tests-" + Path.GetRandomFileName());
            World.Build();
            return Paths.ConfigPath;
        }

        [Fact]
        public void AwakeBindsSettingsAndPatchesTheGame_OnDestroyUndoesIt()
        {
            FreshWorld();
            Plugin plugin = World.LoadPlugin();
            string text = File.ReadAllText(plugin.Config.ConfigFilePath);
            foreach (string section in new[] { "1 - Tower Spear", "2 - Shield Bash", "3 - Mobile Cover", "4 - Shield Clash", "5 - Bash Animation", "6 - Multiplayer", "99 - Debug" })
                Assert.Contains("[" + section + "]", text);
            Assert.True(plugin.enabled);
            Assert.Contains(AccessTools.Method(typeof(Humanoid), "IsBlocking"), Harmony.GetAllPatchedMethods());
            Assert.Contains(AccessTools.Method(typeof(Character), "UpdateWalking"), Harmony.GetAllPatchedMethods());
            Assert.True(plugin.GetComponent<Bashing.BashPose>());

            Player player = World.Spawn<Player>("Viking", Vector3.zero, Vector3.forward);
            Assert.True(player.GetComponent<GuardPose>());
            // Sets the guard flag by hand to check that unloading clears it.
            GuardCombat.View(player).GetZDO().Set(GuardCombat.GuardHash, true);
            Object.Destroy(plugin.gameObject);
            Assert.Equal(0, PatchedByUs());
            Assert.False(player.GetComponent<GuardPose>());
            Assert.False(player.GetComponent<ShieldClash.ClashAgent>());
            Assert.False(GuardCombat.View(player).GetZDO().GetBool(GuardCombat.GuardHash));
        }
    }
}
