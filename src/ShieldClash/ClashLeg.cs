/*
 * A three-bone leg chain that remembers its local rotations from construction: Relax blends back
 * toward them, Dangle bends knee and foot around the root's right axis, and Plant rotates the
 * chain so the foot reaches a world target with a chosen rotation.
 */
using UnityEngine;

namespace ShieldTactics.ShieldClash
{
    internal sealed class ClashLeg
    {
        internal readonly Transform Upper, Lower, Foot;
        private readonly Quaternion upperFrame, lowerFrame, footFrame;
        internal ClashLeg(Transform upper, Transform lower, Transform foot)
        {
            Upper = upper; Lower = lower; Foot = foot;
            upperFrame = upper.localRotation; lowerFrame = lower.localRotation; footFrame = foot.localRotation;
        }
        internal void Relax(float weight)
        {
            Upper.localRotation = Quaternion.Slerp(Upper.localRotation, upperFrame, weight);
            Lower.localRotation = Quaternion.Slerp(Lower.localRotation, lowerFrame, weight);
            Foot.localRotation = Quaternion.Slerp(Foot.localRotation, footFrame, weight);
        }
        internal void Dangle(Transform root, float weight)
        {
            Quaternion before = Foot.rotation;
            // 12 degrees at the knee and 8 at the foot at full weight; the foot starts from its
            // rotation before the knee turned, so the knee bend does not carry into it.
            Lower.rotation = Quaternion.AngleAxis(12f * weight, root.right) * Lower.rotation;
            Foot.rotation = Quaternion.AngleAxis(8f * weight, root.right) * before;
        }
        internal void Plant(Vector3 target, Quaternion rotation, Transform root)
        {
            Vector3 a = Upper.position, b = Lower.position, c = Foot.position;
            float thigh = Vector3.Distance(a, b), shin = Vector3.Distance(b, c);
            Vector3 axis = (target - a).normalized;
            // Bends toward the knee's current side; a nearly straight leg falls back to the root's
            // forward.
            Vector3 bend = Vector3.ProjectOnPlane(b - a, axis).normalized;
            if (bend.sqrMagnitude < 0.01f) bend = Vector3.ProjectOnPlane(root.forward, axis).normalized;
            ThrustMotion.Solve(thigh, shin, (target - a).magnitude, out double footDistance, out double kneeAlong, out double kneeOffset);
            Vector3 kneeTarget = a + axis * (float)kneeAlong + bend * (float)kneeOffset;
            Vector3 footTarget = a + axis * (float)footDistance;
            // Upper turns first, which moves Lower and Foot, so the next line reads their updated
            // positions.
            Upper.rotation = Quaternion.FromToRotation(b - a, kneeTarget - a) * Upper.rotation;
            Lower.rotation = Quaternion.FromToRotation(Foot.position - Lower.position, footTarget - Lower.position) * Lower.rotation;
            // The foot takes the requested world rotation last so the leg rotations do not alter
            // it.
            Foot.rotation = rotation;
        }
    }
}
