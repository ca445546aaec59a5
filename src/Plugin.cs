/*
 * Loads the mod: binds the settings into the BepInEx config file, checks whether the separate
 * ShieldBash plugin is present, applies the Harmony patches in this assembly plus a compatibility
 * patch, and attaches the bash pose component. The static config entries and ModLog are read by
 * the rest of the mod, so Awake must run before any patched code uses them. If patching throws,
 * the patches are removed and the plugin turns itself off. OnDestroy removes the clash and guard
 * components, unpatches, and clears the synced guard flag on the players this client owns.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ShieldTactics.Bashing;
using ShieldTactics.MobileCover;
using ShieldTactics.ShieldClash;

namespace ShieldTactics
{
    /// <summary>
    /// The soft dependency lets the game start without ShieldBash, while ordering it before this
    /// plugin when present, which the Chainloader lookup in Awake relies on.
    /// </summary>
    [BepInPlugin(Id, Name, Version)]
    [BepInDependency(ShieldBashCompatibility.PluginId, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Id is both the plugin GUID and the Harmony instance id, so UnpatchAll(Id) removes only the
        /// patches made under it.
        /// </summary>
        internal const string Id = "Garravia.ShieldTactics";
        internal const string Name = "Shield Tactics";
        internal const string Version = "1.0.0";

        /// <summary>
        /// Master switch for the tower spear guard; GuardCombat.Active reads it on every check, so
        /// turning it off makes Active return false.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Kept as the raw comma separated text and passed unparsed to GuardRules.IsTower on each
        /// Matches call.
        /// </summary>
        internal static ConfigEntry<string> ExtraTowers;
        // Shield bash (absorbed from the former standalone ShieldBash mod).
        internal static ConfigEntry<bool> BashEnabled;
        internal static ConfigEntry<KeyCode> BashKey;
        internal static ConfigEntry<float> BashStamina;
        internal static ConfigEntry<float> BashCooldown;
        internal static ConfigEntry<float> BashRange;
        internal static ConfigEntry<float> BashAngle;
        internal static ConfigEntry<float> BashKnockback;
        internal static ConfigEntry<float> BashBluntRatio;
        internal static ConfigEntry<float> BashMinBlunt;
        internal static ConfigEntry<float> BashHitTime;
        internal static ConfigEntry<float> BashSkillDamage;
        internal static ConfigEntry<float> BashSkillPush;
        internal static ConfigEntry<float> BashSkillGain;
        internal static ConfigEntry<int> BashMaxTargets;
        internal static ConfigEntry<float> BashAnimDuration;
        internal static ConfigEntry<float> BashBodyTwist;
        internal static ConfigEntry<float> BashStrikeHeight;
        internal static ConfigEntry<float> BashWindupLow;
        internal static ConfigEntry<float> BashCross;
        internal static ConfigEntry<float> BashSweepLeft;
        internal static ConfigEntry<bool> ShowOthers;
        internal static ConfigEntry<bool> DebugLog;
        /// <summary>
        /// Set to the plugin's Logger first thing in Awake, so static classes can log.
        /// </summary>
        internal static ManualLogSource ModLog;
        // True when the separate ShieldBash mod is installed; our own
        // bash stays off then so bashes are never doubled.
        internal static bool ShieldBashLoaded;

        /// <summary>
        /// Stays null if Awake never created it, which is why OnDestroy uses ?. on it.
        /// </summary>
        private Harmony harmony;

        private void Awake()
        {
            ModLog = Logger;
            Enabled = Config.Bind("1 - Tower Spear", "Enabled", true,
                "Tower shield + one-handed spear: while blocking, Left Click thrusts the spear over the shield without lowering the block.");
            ExtraTowers = Config.Bind("1 - Tower Spear", "AdditionalTowerPrefabs", "",
                "Tower shields from other mods: comma separated exact prefab names. Only add real tower shields.");

            BashEnabled = Config.Bind("2 - Shield Bash", "Enabled", true,
                "Shield bash: while blocking with a shield, press BashKey. Turned off automatically if the separate ShieldBash mod is installed.");
            BashKey = Config.Bind("2 - Shield Bash", "BashKey", KeyCode.Mouse0,
                "Key for the shield bash while blocking. Default: Left Click.");
            BashStamina = Num("2 - Shield Bash", "Stamina", 15f, 0f, 60f,
                "Stamina cost of one bash. The bash is not performed if you don't have enough.");
            BashCooldown = Num("2 - Shield Bash", "Cooldown", 1.5f, 0.3f, 10f,
                "Minimum time between two bashes (seconds).");
            BashRange = Num("2 - Shield Bash", "Range", 2.2f, 1f, 5f,
                "Reach of the bash (meters). The enemy's own radius is added on top.");
            BashAngle = Num("2 - Shield Bash", "Angle", 55f, 10f, 120f,
                "Half angle of the cone in front of you that the bash hits (degrees).");
            BashKnockback = Num("2 - Shield Bash", "Knockback", 40f, 0f, 200f,
                "Knockback strength (goes through the game's own knockback calculation; big enemies move less).");
            BashBluntRatio = Num("2 - Shield Bash", "BluntDamageRatio", 0.25f, 0f, 2f,
                "Blunt damage = the shield's block power x this ratio (stronger shields hit harder).");
            BashMinBlunt = Num("2 - Shield Bash", "MinBluntDamage", 3f, 0f, 50f,
                "Minimum blunt damage, even with a weak shield.");
            // Bound directly because Num only handles floats; the int range keeps it between 1 and
            // 8.
            BashMaxTargets = Config.Bind("2 - Shield Bash", "MaxTargets", 3,
                new ConfigDescription("Maximum number of enemies one bash can hit.", new AcceptableValueRange<int>(1, 8)));
            BashHitTime = Num("2 - Shield Bash", "HitDelay", 0.3f, 0.05f, 1.5f,
                "Seconds after the key press when the bash connects (the moment the shield is highest).");
            BashSkillDamage = Num("2 - Shield Bash", "SkillDamageBonus", 1f, 0f, 5f,
                "At Blocking skill 100, blunt damage increases by this much (1 = double; scales linearly).");
            BashSkillPush = Num("2 - Shield Bash", "SkillKnockbackBonus", 0.75f, 0f, 5f,
                "At Blocking skill 100, knockback increases by this much (0.75 = x1.75).");
            BashSkillGain = Num("2 - Shield Bash", "SkillGain", 0.5f, 0f, 5f,
                "Blocking skill experience for each bash that hits an enemy (0 = none).");

            // Cover + clash binds happen in the module Configure calls below.
            CoverModule.Configure(Config);
            ClashModule.Configure(Config);

            BashAnimDuration = Num("5 - Bash Animation", "Duration", 0.75f, 0.3f, 2f,
                "Total length of the bash motion (seconds). The shield is at the top at HitDelay.");
            BashBodyTwist = Num("5 - Bash Animation", "BodyTwist", 35f, 0f, 90f,
                "Body rotation during the bash (degrees).");
            BashStrikeHeight = Num("5 - Bash Animation", "StrikeHeight", 0.35f, -0.3f, 1f,
                "How far above the shoulder the shield is at impact (fraction of arm length).");
            BashWindupLow = Num("5 - Bash Animation", "WindupLowness", 0.6f, 0f, 1f,
                "How far below the shoulder the shield drops while winding up (fraction of arm length).");
            BashCross = Num("5 - Bash Animation", "CrossAmount", 0.25f, -0.5f, 1f,
                "How far the shield crosses in front of the body at impact (fraction of arm length).");
            BashSweepLeft = Num("5 - Bash Animation", "SweepLeft", 0.7f, 0f, 1.5f,
                "How far the shield sweeps to the left after impact (fraction of arm length; 0 = no sweep).");
            ShowOthers = Config.Bind("6 - Multiplayer", "ShowOthers", true,
                "Show other players' shield bash motion (they need the mod too). Spear guard, cover and clash are always synced.");
            DebugLog = Config.Bind("99 - Debug", "DetailedLog", false,
                "Write bash hits and tower spear contact measurements to the log.");

            // Runs after all binds, so the bash settings are still written to the config file even
            // when ShieldBash takes over.
            ShieldBashLoaded = Chainloader.PluginInfos.ContainsKey(ShieldBashCompatibility.PluginId);
            if (ShieldBashLoaded)
                Logger.LogWarning("The separate ShieldBash mod is installed: Shield Tactics' own bash is off and ShieldBash handles it. Shield Tactics already includes the bash; you can remove ShieldBash.");

            harmony = new Harmony(Id);
            // A patch that throws part way leaves the earlier ones applied; UnpatchAll(Id) in the
            // catch removes every patch made under Id.
            try
            {
                harmony.PatchAll(typeof(Plugin).Assembly);
                ShieldBashCompatibility.Install(harmony, Logger);
            }
            catch (Exception ex)
            {
                harmony.UnpatchAll(Id);
                Logger.LogError("Shield Tactics could not patch this game version; the mod is disabled. " + ex);
                // Disables this component and returns early, so the bash pose component is never
                // added when patching failed.
                enabled = false;
                return;
            }
            gameObject.AddComponent<BashPose>();
            Logger.LogInfo("Shield Tactics 1.0.0 loaded: tower spear (block + Left Click), mobile cover (block + E), shield clash (round shield, block + Q), shield bash (block + Left Click).");
        }

        /// <summary>
        /// Binds a float with an AcceptableValueRange, so BepInEx clamps loaded and edited values
        /// into [min, max]; for example Cooldown defaults to 1.5 and is kept between 0.3 and 10.
        /// </summary>
        private ConfigEntry<float> Num(string section, string key, float value, float min, float max, string help)
            => Config.Bind(section, key, value, new ConfigDescription(help, new AcceptableValueRange<float>(min, max)));

        /// <summary>
        /// Removes the mod's runtime components and patches when the plugin object is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var agent in FindObjectsByType<ClashAgent>(FindObjectsSortMode.None))
                Destroy(agent);
            foreach (var pose in FindObjectsByType<ClashPose>(FindObjectsSortMode.None))
                Destroy(pose);
            harmony?.UnpatchAll(Id);
            foreach (var pose in FindObjectsByType<GuardPose>(FindObjectsSortMode.None))
                Destroy(pose);
            // Only players whose network view this client owns are written, matching the
            // owner-only writes in FinishStart; setting the flag to false leaves no stale guard
            // state in the synced data.
            foreach (var player in Player.GetAllPlayers())
                if (GuardCombat.Owner(player))
                    GuardCombat.View(player).GetZDO().Set(GuardCombat.GuardHash, false);
        }
    }
}
