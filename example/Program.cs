// The start: does the host's part (BepInEx loading the plug-in, the game stepping frames and
// reading keys) for one named job and prints what the plug-in did.
//   dotnet run --project example -- <load|guard|cover|clash|bash|compat> [--lang Turkish] [--config DIR]
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ShieldTactics.Example
{
    public static class Program
    {
        /// <summary>
        /// Runs one job chosen by the first argument and returns its result as the process exit
        /// code: 0 for success, 1 for failure, 2 for an unknown command.
        /// </summary>
        public static int Main(string[] args)
        {
            // The command is the first argument not starting with "--", or "load" when there is
            // none. An option value such as "Turkish" does not start with "--" either, so "--lang
            // Turkish guard" would pick "Turkish" and end with code 2.
            string command = args.FirstOrDefault(a => !a.StartsWith("--")) ?? "load";
            // IndexOf gives -1 when an option is absent, and an option's value is used only when
            // another argument follows it.
            int lang = Array.IndexOf(args, "--lang"), config = Array.IndexOf(args, "--config");
            if (lang >= 0 && lang + 1 < args.Length) Localization.instance.SetLanguage(args[lang + 1]);
            // The jobs switch settings as they go; without --config they start from the defaults in a fresh folder.
            Paths.ConfigPath = config >= 0 && config + 1 < args.Length ? args[config + 1]
                : command == "load" ? System.IO.Path.Combine("BepInEx", "config") : System.IO.Directory.CreateTempSubdirectory("ShieldTactics").FullName;
            // The scene, ground and item prefabs are built once, before any job spawns characters
            // or loads the plug-in.
            World.Build();
            switch (command)
            {
                case "load": return Jobs.Load();
                case "guard": return Jobs.Guard();
                case "cover": return Jobs.Cover();
                case "bash": return Jobs.BashJob();
                case "clash": return Jobs.Clash();
                case "compat": return Jobs.Compat();
                default: Console.WriteLine("unknown command " + command); return 2;
            }
        }
    }

    public static partial class Jobs
    {
        /// <summary>
        /// Loads the plug-in and fails with 1 when it disabled itself. It prints the config layout,
        /// the patch count, the add-on check and the BashPose component. Then a guarding player is
        /// kept alive while the plug-in object is destroyed, so the second half shows what was left
        /// behind.
        /// </summary>
        public static int Load()
        {
            Plugin plugin = World.LoadPlugin();
            if (!plugin.enabled) { Console.WriteLine("Patching failed: the plug-in disabled itself."); return 1; }
            Console.WriteLine("Config file: " + plugin.Config.ConfigFilePath);
            // Sections are sorted ordinally, so names beginning "1 -", "2 -" and so on print in
            // the order of their leading digits.
            foreach (var section in plugin.Config.Keys.GroupBy(k => k.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                Console.WriteLine($"[{section.Key}] " + string.Join(", ", section.Select(k => k.Key)));
            Console.WriteLine("2 - Shield Bash MaxTargets = " + Plugin.BashMaxTargets.Value + ", Cooldown = " + Plugin.BashCooldown.Value);
            Console.WriteLine("Patched methods: " + Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id)));
            Console.WriteLine("ShieldBash detected: " + Plugin.ShieldBashLoaded);
            // The bool cast on a Unity object is an existence check: true when the component is
            // present.
            Console.WriteLine("BashPose added: " + (bool)plugin.GetComponent<Bashing.BashPose>());
            Console.WriteLine("-- A player guards with tower shield and spear (block + Left Click):");
            // keep: true with 15 frames leaves the player in its guard with block held, so its
            // components and flag can be inspected before and after the unload.
            Player player = Thrust("ShieldWoodTower", true, 15);
            Console.WriteLine($"Before unload: GuardPose {(bool)player.GetComponent<GuardPose>()}, ClashAgent {(bool)player.GetComponent<ShieldClash.ClashAgent>()}, guard flag in ZDO: {Flag(player)}");
            // Destroying the plug-in's game object is the unload; the lines after it print what is
            // still patched and still attached.
            UnityEngine.Object.Destroy(plugin.gameObject);
            Console.WriteLine("After unload: patched methods of " + Plugin.Id + ": " + Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id)));
            Console.WriteLine($"After unload: GuardPose {(bool)player.GetComponent<GuardPose>()}, ClashAgent {(bool)player.GetComponent<ShieldClash.ClashAgent>()}, ClashPose {(bool)player.GetComponent<ShieldClash.ClashPose>()}");
            Console.WriteLine("After unload: guard flag in ZDO: " + Flag(player));
            return 0;
        }
    }
}
