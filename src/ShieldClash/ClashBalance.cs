/*
 * Adds hip and leg pose offsets for a clash, scaled by a blend weight and by push effort. A held
 * character is lifted slightly while its legs relax and dangle; a pushing player's hips drop and
 * lean forward while both feet are put back where they stood before the shift.
 */
using System;
using UnityEngine;

namespace ShieldTactics.ShieldClash
{
    internal static class ClashBalance
    {
        internal static float Lift(float effort, float resistance)
        {
            // Resistance is floored at 0.65 and the lift capped at 0.10 m; full effort at
            // resistance 1 gives 0.08 m.
            return Math.Min(0.10f, 0.08f * Math.Max(0f, Math.Min(1f, effort)) / (float)Math.Sqrt(Math.Max(0.65f, resistance)));
        }

        internal static float Approach(float current, float target, float dt)
        {
            // Frame-rate independent smoothing; at dt 0.05 it covers about half the gap.
            return current + (target - current) * (float)(1.0 - Math.Exp(-14f * Math.Max(0f, dt)));
        }

        internal static void Apply(Transform root, Transform hips, ClashLeg[] legs, float weight, float effort, float resistance, bool player)
        {
            if (hips == null || legs.Length != 2) return;
            if (!player)
            {
                hips.position += Vector3.up * (Lift(effort, resistance) * weight);
                for (int i = 0; i < legs.Length; i++) { legs[i].Relax(weight * effort); legs[i].Dangle(root, weight * effort); }
                return;
            }
            ClashLeg back = legs[0], front = legs[1];
            // Foot positions and rotations are read before the hips move, so Plant can put them
            // back.
            Vector3 backFoot = back.Foot.position, frontFoot = front.Foot.position;
            Quaternion backRotation = back.Foot.rotation, frontRotation = front.Foot.rotation;
            hips.position += (root.up * (-0.025f - 0.020f * effort) + root.forward * (0.025f * effort)) * weight;
            back.Plant(backFoot, backRotation, root);
            front.Plant(frontFoot, frontRotation, root);
        }
    }
}
