/*
 * Holds the torso bracing pose, the shared collision suspension between a clashing pair, and the
 * math that steers and paces the push. Bracing tilts the spine forward for a player and backward
 * for a held character, spread evenly over the spine bones. Collision suspension is
 * reference-counted per collider pair, so several sessions between the same two colliders share
 * one suspension and the earlier ignore state comes back only after the last release. The drive
 * helpers turn an axis and distance into a capped velocity, limit the turn rate and count how long
 * stepping has been blocked.
 */
using System;
using UnityEngine;

namespace ShieldTactics.ShieldClash
{
    internal static class ClashBrace
    {
        internal static void Apply(Transform root, Transform[] spine, Transform shieldShoulder, float blend, float entry, float forward, float side, bool player)
        {
            if (spine.Length == 0) return;
            // A player leans forward 9° plus up to 13° more from input and entry; a held character
            // leans back 11° plus up to 10° more.
            float tilt = (player ? 9f + forward * 8f + entry * 5f : -11f - forward * 5f - entry * 5f) * blend;
            for (int i = 0; i < spine.Length; i++) spine[i].rotation = Quaternion.AngleAxis(tilt / spine.Length, root.right) * spine[i].rotation;
            // Sideways input rolls only the first spine bone, up to 7° at full blend.
            spine[0].rotation = Quaternion.AngleAxis(-side * 7f * blend, root.forward) * spine[0].rotation;
            // The shield shoulder moves forward 7.5 to 15.5 cm for the player only.
            if (player && shieldShoulder != null) shieldShoulder.position += root.forward * ((0.075f + 0.045f * entry + 0.035f * forward) * blend);
        }
    }

    internal sealed class ClashCollisionPair : IDisposable
    {
        sealed class Pair { internal CapsuleCollider A, B; internal bool PreviouslyIgnored; internal int Users; }
        static readonly System.Collections.Generic.Dictionary<long, Pair> Pairs = new System.Collections.Generic.Dictionary<long, Pair>();
        readonly long key; bool disposed;
        ClashCollisionPair(long key) { this.key = key; }

        internal static ClashCollisionPair Acquire(Character first, Character second)
        {
            CapsuleCollider a = ClashModule.Capsule(first), b = ClashModule.Capsule(second);
            if (!a || !b) return null;
            int low = Math.Min(a.GetInstanceID(), b.GetInstanceID()), high = Math.Max(a.GetInstanceID(), b.GetInstanceID());
            // The lower instance id goes in the high 32 bits, so the key is the same whichever
            // character is passed first.
            long id = ((long)(uint)low << 32) | (uint)high;
            Pair pair;
            if (!Pairs.TryGetValue(id, out pair))
            {
                // The earlier ignore state is recorded only for the first user of the pair.
                pair = new Pair { A = a, B = b, PreviouslyIgnored = Physics.GetIgnoreCollision(a, b) };
                Pairs.Add(id, pair);
                Physics.IgnoreCollision(a, b, true);
            }
            pair.Users++;
            return new ClashCollisionPair(id);
        }

        public void Dispose()
        {
            if (disposed) return; disposed = true;
            Pair pair;
            // Repeated Dispose calls are ignored; the earlier ignore state comes back only when
            // the last user releases the pair.
            if (!Pairs.TryGetValue(key, out pair) || --pair.Users > 0) return;
            Pairs.Remove(key);
            if (pair.A && pair.B) Physics.IgnoreCollision(pair.A, pair.B, pair.PreviouslyIgnored);
        }
    }

    internal static class ClashDrive
    {
        /// <summary>
        /// While driving, only the vertical part of a force is kept, since the horizontal velocity
        /// is set directly.
        /// </summary>
        internal static Vector3 NativeForce(Vector3 force, bool driving) { return driving ? new Vector3(0f, force.y, 0f) : force; }

        internal static float Speed(float setting, float resistance)
        {
            // Speed falls with the square root of resistance, floored at 0.65.
            return setting / (float)Math.Sqrt(Math.Max(0.65, resistance));
        }

        internal static Vector3 Limit(Vector3 value, float maximum)
        {
            return value.magnitude > maximum ? value.normalized * maximum : value;
        }

        internal static Vector3 Follow(Vector3 carrierVelocity, Vector3 positionError, float speed)
        {
            if (positionError.sqrMagnitude < 0.0001f) positionError = Vector3.zero;
            // Each metre of position error adds 14 m/s before the 2.2 times speed cap.
            return Limit(carrierVelocity + positionError * 14f, speed * 2.2f);
        }

        internal static bool ValidAxis(Vector3 value)
        {
            // Needs a flat, roughly unit vector: y under 0.01 and squared length between 0.8 and
            // 1.2.
            return ClashRules.Finite(value.x) && ClashRules.Finite(value.y) && ClashRules.Finite(value.z) && Math.Abs(value.y) < 0.01f && value.sqrMagnitude > 0.8f && value.sqrMagnitude < 1.2f;
        }

        internal static Vector3 Steer(Vector3 previous, Vector3 wanted, float dt)
        {
            if (!ValidAxis(wanted)) return previous;
            // Turns at most 160° per second, with dt capped at 0.1 s, so a frame turns 16° at
            // most; e.g. dt 0.02 allows 3.2°.
            float angle = Vector3.SignedAngle(previous, wanted, Vector3.up), limit = 160f * Math.Max(0f, Math.Min(0.1f, dt));
            return (Quaternion.AngleAxis(Math.Max(-limit, Math.Min(limit, angle)), Vector3.up) * previous).normalized;
        }

        internal static Vector3 Orbit(Vector3 previous, Vector3 current, float distance, float dt)
        {
            // Tangential velocity from turning the axis at a fixed distance; a near-zero dt gives
            // zero.
            return dt > 0.0001f ? (current - previous) * (distance / dt) : Vector3.zero;
        }

        internal static bool ObstructionTimedOut(bool blocked, float dt, ref float elapsed)
        {
            elapsed = blocked ? elapsed + dt : 0f;
            // Any free frame resets the count; 0.55 s of blocked frames in a row times out.
            return elapsed >= 0.55f;
        }

        internal static Vector3 Approach(Vector3 previous, Vector3 wanted, float dt)
        {
            float amount = (float)(1.0 - Math.Exp(-24f * Math.Max(0f, dt)));
            return previous + (wanted - previous) * amount;
        }

        internal static float Pace(Vector3 error, Vector3 direction)
        {
            if (direction.sqrMagnitude < 0.001f) return 1f;
            // toward is how far the target lags behind its slot along the direction of travel;
            // with no direction there is no braking.
            float toward = -Vector3.Dot(error, direction.normalized);
            float brake = Math.Max(0f, Math.Min(1f, (toward - 0.18f) / 0.55f));
            // Braking starts at 0.18 m and is full at 0.73 m, easing smoothly down to 0.3 of the
            // speed; toward 0.455 gives brake 0.5 and a factor of 0.65.
            return 1f - 0.7f * brake * brake * (3f - 2f * brake);
        }
    }
}
