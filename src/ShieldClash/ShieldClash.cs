/*
 * Keeps one short-lived clash lease tied to a peer and token, and reroutes the single AddForce
 * call inside Character.UpdateWalking. Begin claims the lease, Refresh extends it while it is
 * live, and End clears it. A rolling history of 64 peer:token keys refuses any pair that has
 * already begun. The transpiler swaps that AddForce call for AddWalkingForce, which asks
 * ClashMotionScope.Current whether it drives the body and passes the force through
 * ClashDrive.NativeForce before applying it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace ShieldTactics.ShieldClash
{
    internal sealed class ClashLease
    {
        /// <summary>
        /// Seconds a lease stays live after Begin or Refresh; with now = 10.0, Live holds through
        /// 10.9.
        /// </summary>
        internal const double Lifetime = .9;
        private double until;
        private readonly Queue<string> recent = new Queue<string>();
        private readonly HashSet<string> seen = new HashSet<string>();
        internal long Peer { get; private set; }
        internal string Token { get; private set; }
        internal bool Live(double now) { return Token != null && now <= until; }
        internal bool Begin(long peer, string token, double now)
        {
            if (!FiniteTime(now) || !Guid.TryParseExact(token, "N", out _)) return false;
            // While a lease is live, only the same peer and token succeed, and they neither touch
            // the history nor extend the expiry; any other pair is refused until the lease
            // expires.
            if (Live(now)) return Peer == peer && Token == token;
            var key = peer.ToString() + ":" + token;
            // A pair seen before is refused even after its lease has ended, for as long as its key
            // is among the last 64 remembered.
            if (!seen.Add(key)) return false;
            recent.Enqueue(key);
            // The 65th distinct key pushes out the oldest one, which can then begin again.
            if (recent.Count > 64) seen.Remove(recent.Dequeue());
            Peer = peer; Token = token; until = now + Lifetime; return true;
        }
        internal bool Refresh(long peer, string token, double now)
        {
            if (!FiniteTime(now) || !Live(now) || Peer != peer || Token != token) return false;
            until = now + Lifetime; return true;
        }
        /// <summary>
        /// Unlike Live, this ignores expiry, so it still matches an expired lease until End is
        /// called.
        /// </summary>
        internal bool Matches(long peer, string token) { return Token != null && Peer == peer && Token == token; }
        internal void End() { Peer = 0; Token = null; until = 0; }
        private static bool FiniteTime(double now) { return ClashRules.Finite(now) && now >= 0; }
    }

    [HarmonyPatch(typeof(Character), "UpdateWalking")]
    internal static class ClashWalkingPatch
    {
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>(instructions);
            var add = typeof(Rigidbody).GetMethod("AddForce", new Type[] { typeof(Vector3), typeof(ForceMode) });
            var replacement = typeof(ClashWalkingPatch).GetMethod("AddWalkingForce", BindingFlags.NonPublic | BindingFlags.Static);
            int count = 0;
            foreach (var instruction in list)
            {
                // Instructions are edited in place, so any labels and exception blocks attached to
                // them stay intact; callvirt becomes call because the replacement is static and
                // takes the body as its first stack argument.
                if (!instruction.Calls(add)) continue;
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                count++;
            }
            // Zero or several matches mean the game method no longer has the expected shape;
            // throwing makes Harmony fail the patch instead of leaving the force path partly
            // rerouted.
            if (count != 1) throw new InvalidOperationException("ShieldClash UpdateWalking kuvvet hedefi degisti: " + count);
            return list;
        }
        private static void AddWalkingForce(Rigidbody body, Vector3 force, ForceMode mode)
        {
            var scope = ClashMotionScope.Current;
            bool drives = scope != null && scope.Drives(body);
            body.AddForce(ClashDrive.NativeForce(force, drives), mode);
        }
    }
}
