/*
 * Harmony hooks that wire the clash into the game: every character gets a ClashAgent on Awake, the
 * player's agent reads input before each Update, a reserved character loses attack, jump, dodge
 * and run controls, a server-locked monster skips its AI update, damage breaks the clash, and
 * UpdateMotion runs inside a ClashMotionScope that caps speeds while the agent drives the body.
 * ClashKeys names the shared ZDO keys and RPCs.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ShieldTactics.ShieldClash
{
    internal static class ClashKeys
    {
        /// <summary>
        /// Stable hashes so every peer derives the same ZDO key.
        /// </summary>
        internal static readonly int Token = "Garravia.ShieldTactics.clash.token".GetStableHashCode();
        internal static readonly int Effort = "Garravia.ShieldTactics.clash.effort".GetStableHashCode();
        private const string Prefix = "Garravia.ShieldTactics.clash.";
        internal const string Start = "ST_ClashStart", Reply = "ST_ClashReply", Pulse = "ST_ClashPulse", End = "ST_ClashEnd";
        internal const string Partner = Prefix + "partner";
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class ClashAwakePatch
    {
        private static void Postfix(Character __instance) { ClashModule.Ensure(__instance); }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class ClashInputPatch
    {
        private static void Prefix(Player __instance) { __instance.GetComponent<ClashAgent>()?.InputTick(); }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class ClashControlsPatch
    {
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack,
            ref bool secondaryAttackHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            // Swallowing the shortcut stops autorun; once reserved, every action toggle is cleared
            // while the movement direction passes through unchanged.
            if (ClashModule.ConsumesShortcut(__instance)) autoRun = false;
            if (!ClashModule.Reserved(__instance)) return;
            attack = attackHold = secondaryAttack = secondaryAttackHold = jump = crouch = run = autoRun = dodge = false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class ClashAttackPatch
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            // Skipping the original with a false result refuses the attack.
            if (!ClashModule.Reserved(__instance)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class ClashAIPatch
    {
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            ClashAgent a = __instance.GetComponent<ClashAgent>();
            // Returning false skips UpdateAI entirely while the agent holds the server lock.
            if (!a || !a.ServerLocked) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class ClashHitPatch
    {
        /// <summary>
        /// Non-player characters break on any positive damage before it is applied; players record
        /// health here and break in Postfix only if health actually fell, so a fully blocked hit
        /// keeps the clash.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit, out float __state)
        {
            __state = __instance.GetHealth();
            if (!(__instance is Player) && hit != null && hit.GetTotalDamage() > 0f) __instance.GetComponent<ClashAgent>()?.BreakFromHit();
        }
        private static void Postfix(Character __instance, float __state)
        {
            if (__instance is Player && __instance.GetHealth() < __state - 0.001f) __instance.GetComponent<ClashAgent>()?.BreakFromHit();
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class ClashMotionPatch
    {
        private static void Prefix(Character __instance, float dt, out ClashMotionScope __state)
        {
            __state = null;
            ClashAgent agent = __instance.GetComponent<ClashAgent>();
            // Motion reports whether the agent drives this frame and the speed cap; the scope
            // applies the cap during the original UpdateMotion, Postfix applies the drive, and
            // Finalizer always disposes the scope, even when UpdateMotion throws.
            if (!agent || !agent.Motion(dt, out float maximum)) return;
            agent.BeginDrive();
            __state = new ClashMotionScope(__instance, maximum);
        }
        private static void Postfix(Character __instance, float dt, ClashMotionScope __state)
        {
            if (__state != null) __instance.GetComponent<ClashAgent>()?.ApplyDrive(dt);
        }
        private static Exception Finalizer(Exception __exception, ClashMotionScope __state) { __state?.Dispose(); return __exception; }
    }

    internal sealed class ClashMotionScope : IDisposable
    {
        /// <summary>
        /// Per-thread stack of active scopes; each scope remembers the previous one and puts it
        /// back on Dispose.
        /// </summary>
        [ThreadStatic] internal static ClashMotionScope Current;
        private readonly ClashMotionScope previous;
        private readonly Character character;
        private readonly float speed, walkSpeed, runSpeed;
        private readonly bool run, walk;
        private static readonly AccessTools.FieldRef<Character, bool> Run = AccessTools.FieldRefAccess<Character, bool>("m_run");
        private static readonly AccessTools.FieldRef<Character, bool> Walk = AccessTools.FieldRefAccess<Character, bool>("m_walk");
        internal ClashMotionScope(Character c, float maximum)
        {
            previous = Current; character = c;
            speed = c.m_speed; walkSpeed = c.m_walkSpeed; runSpeed = c.m_runSpeed;
            run = Run(c); walk = Walk(c);
            // Caps only lower speeds: m_speed 5 with maximum 2.6 becomes 2.6, while 2.0 stays 2.0;
            // run and walk flags are cleared for the scope.
            c.m_speed = Mathf.Min(c.m_speed, maximum); c.m_walkSpeed = Mathf.Min(c.m_walkSpeed, maximum); c.m_runSpeed = Mathf.Min(c.m_runSpeed, maximum);
            Run(c) = Walk(c) = false; Current = this;
        }
        public void Dispose()
        {
            Current = previous;
            // A destroyed character only pops the stack.
            if (!character) return;
            character.m_speed = speed; character.m_walkSpeed = walkSpeed; character.m_runSpeed = runSpeed;
            Run(character) = run; Walk(character) = walk;
        }
        /// <summary>
        /// True only for this character's rigidbody while it is reserved.
        /// </summary>
        internal bool Drives(Rigidbody body) { return character && ClashModule.Body(character) == body && ClashModule.Reserved(character as Humanoid); }
    }
}
