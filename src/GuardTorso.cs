/*
 * Stores the spine and shoulder rotations relative to the character root and writes them back, so
 * the held torso turns with the root instead of staying fixed in world space.
 */
using UnityEngine;

namespace ShieldTactics
{
    // Hold the spine and both shoulders at their captured root-relative
    // rotations as one rigid frame.
    internal sealed class GuardTorso
    {
        private readonly Transform[] bones;
        private readonly Quaternion[] frame;

        internal GuardTorso(Transform[] bones)
        {
            this.bones = bones;
            frame = new Quaternion[bones.Length];
        }

        internal void Capture(Transform root)
        {
            Quaternion rootFromWorld = Quaternion.Inverse(root.rotation);
            for (int index = 0; index < bones.Length; index++)
            {
                // World rotation with the root's rotation removed.
                frame[index] = rootFromWorld * bones[index].rotation;
            }
        }

        internal void Apply(Transform root)
        {
            for (int index = 0; index < bones.Length; index++)
            {
                bones[index].rotation = root.rotation * frame[index];
            }
        }

        // Push the last bone, the right shoulder, forward with the main hand.
        internal void DriveRight(Transform root, float distance)
        {
            // Moving the shoulder's position carries every child bone, and so the whole right arm,
            // along with it.
            bones[bones.Length - 1].position += root.forward * distance;
        }
    }
}
