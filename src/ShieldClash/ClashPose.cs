/*
 * Bends a character's spine, left shoulder, hips and legs into a braced pose on top of the
 * animation while a clash is active, and undoes exactly its own writes before they can pile up.
 * Bind finds the bones once per visual, from the humanoid avatar or by bone names, and wraps every
 * bone it may touch in a Joint. Each LateUpdate restores, asks the agent for the clash pair,
 * blends a weight in or out, reads replicated effort and sideways motion, then lets ClashBalance
 * and ClashBrace write the pose between Save and Record.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ShieldTactics.ShieldClash
{
    /// <summary>
    /// The high execution order runs LateUpdate after ordinary scripts, so the offsets sit on the
    /// finished animated pose.
    /// </summary>
    [DefaultExecutionOrder(11500)]
    public sealed class ClashPose : MonoBehaviour
    {
        private Character character;
        private ClashAgent agent;
        private GameObject visual;
        private Transform[] spine;
        private Transform shoulder;
        private Transform hips;
        /// <summary>
        /// Empty until Bind finds feet, so loops over it do nothing.
        /// </summary>
        private ClashLeg[] legs = new ClashLeg[0];
        private Joint[] joints;
        private float weight;
        private float enteredAt;
        private float effort;
        private float side;
        private bool captureLegs;
        private bool wasActive;
        private bool warned;

        /// <summary>
        /// Remembers a bone's local pose before and after the clash writes so the writes can be
        /// undone without discarding later changes.
        /// </summary>
        private sealed class Joint
        {
            private readonly Transform bone;
            private Quaternion beforeRotation;
            private Quaternion writtenRotation;
            private Vector3 beforePosition;
            private Vector3 writtenPosition;
            private bool applied;
            internal Joint(Transform bone) { this.bone = bone; }
            internal void Save()
            {
                beforeRotation = bone.localRotation;
                beforePosition = bone.localPosition;
            }
            internal void Record()
            {
                writtenRotation = bone.localRotation;
                writtenPosition = bone.localPosition;
                applied = true;
            }
            internal void Restore()
            {
                if (applied && bone)
                {
                    // Reverts only if the bone still holds the written value; if the animator or
                    // another script has moved it since, that newer value is kept.
                    if (Quaternion.Angle(bone.localRotation, writtenRotation) < 0.05f) bone.localRotation = beforeRotation;
                    if ((bone.localPosition - writtenPosition).sqrMagnitude < 0.00000001f) bone.localPosition = beforePosition;
                }
                applied = false;
            }
        }

        private static readonly AccessTools.FieldRef<Character, Animator> AnimatorOf =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        private void Awake() { character = GetComponent<Character>(); agent = GetComponent<ClashAgent>(); }
        /// <summary>
        /// Undoing in Update as well means scripts running in Update see the bones without last
        /// frame's offsets.
        /// </summary>
        private void Update() { Restore(); }
        /// <summary>
        /// Resets blending and forces the leg rest pose to be recaptured after re-enabling.
        /// </summary>
        private void OnDisable() { Restore(); weight = effort = side = 0f; wasActive = false; captureLegs = true; }
        private void OnDestroy() { Restore(); }

        private bool Bind()
        {
            GameObject current = character.GetVisual();
            if (!current) return false;
            // Cached bones are reused while the visual object is unchanged.
            if (current == visual && joints != null) return spine.Length > 0;
            // A new visual means new bones, so the old ones are restored before being forgotten.
            Restore();
            visual = current;
            Animator animator = AnimatorOf(character);
            System.Collections.Generic.List<Transform> owned =
                new System.Collections.Generic.List<Transform>();
            shoulder = null;
            if (animator && animator.isHuman)
            {
                foreach (HumanBodyBones bone in new[] { HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest })
                {
                    Transform candidate = animator.GetBoneTransform(bone);
                    if (candidate && !owned.Contains(candidate)) owned.Add(candidate);
                }
                shoulder = animator.GetBoneTransform(HumanBodyBones.LeftShoulder);
            }
            else
            {
                // Name search ignores case, underscores and spaces, keeps the first three spine
                // bones in hierarchy order and the last shoulder match.
                foreach (Transform entry in current.GetComponentsInChildren<Transform>(true))
                {
                    string name = entry.name.ToLowerInvariant().Replace("_", "").Replace(" ", "");
                    if (name.Contains("spine") && owned.Count < 3) owned.Add(entry);
                    if (name.EndsWith("leftshoulder", StringComparison.Ordinal) ||
                        name == "lclavicle" || name.EndsWith("claviclel", StringComparison.Ordinal))
                        shoulder = entry;
                }
            }
            spine = owned.ToArray();
            // The shoulder is tracked for restoring but is not bent as part of the spine.
            if (shoulder && !owned.Contains(shoulder)) owned.Add(shoulder);
            Transform[] footBones = new Transform[2];
            hips = animator && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Hips) : null;
            if (animator && animator.isHuman)
            {
                footBones[0] = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
                footBones[1] = animator.GetBoneTransform(HumanBodyBones.RightFoot);
            }
            else
            {
                foreach (Transform entry in current.GetComponentsInChildren<Transform>(true))
                {
                    string name = entry.name.ToLowerInvariant().Replace("_", "");
                    if (name == "leftfoot" || name == "lfoot") footBones[0] = entry;
                    if (name == "rightfoot" || name == "rfoot") footBones[1] = entry;
                }
            }
            var joinedLegs = new System.Collections.Generic.List<ClashLeg>();
            foreach (Transform foot in footBones)
            {
                // A leg is the foot, its parent and its grandparent; a foot without two ancestors
                // is skipped.
                if (!foot || !foot.parent || !foot.parent.parent) continue;
                ClashLeg leg = new ClashLeg(foot.parent.parent, foot.parent, foot);
                joinedLegs.Add(leg);
                foreach (Transform candidate in new[] { leg.Upper, leg.Lower, leg.Foot })
                    if (!owned.Contains(candidate)) owned.Add(candidate);
            }
            legs = joinedLegs.ToArray();
            if (!hips && legs.Length == 2)
            {
                // Without a humanoid Hips bone, use the common ancestor of the
                // two leg roots below the visual root.
                for (Transform ancestor = legs[0].Upper.parent;
                    ancestor && ancestor != current.transform; ancestor = ancestor.parent)
                    if (legs[1].Upper.IsChildOf(ancestor)) { hips = ancestor; break; }
            }
            if (hips && !owned.Contains(hips)) owned.Add(hips);
            captureLegs = true;
            // One Joint per bone the pose can write: spine, shoulder, leg chains and hips.
            joints = owned.ConvertAll(bone => new Joint(bone)).ToArray();
            // Warns once per component when no spine bone exists; without one the pose never
            // applies.
            if (spine.Length == 0 && !warned) { Plugin.ModLog?.LogWarning("ShieldClash contact pose: body bone not found: " + character.name); warned = true; }
            return spine.Length > 0;
        }

        private void LateUpdate()
        {
            Restore();
            if (!character || !agent || !Bind()) return;
            // Authoritative picks whose transform and ZDO drive effort and motion: this
            // character's own when true, the partner's otherwise; the other one's body supplies
            // uplift.
            bool active = agent.PosePair(out Character target, out bool authoritative);
            if (active && !wasActive) { enteredAt = Time.time; captureLegs = true; }
            wasActive = active;
            // Weight reaches 1 in 0.1 s on entry and falls to 0 in 0.125 s after the clash ends.
            weight = Mathf.MoveTowards(weight, active ? 1f : 0f, Time.deltaTime * (active ? 10f : 8f));
            if (weight <= 0f) return;
            if (captureLegs)
            {
                // Rebuilding each leg snapshots its current, already restored local rotations as
                // the rest frame.
                for (int i = 0; i < legs.Length; i++)
                    legs[i] = new ClashLeg(legs[i].Upper, legs[i].Lower, legs[i].Foot);
                captureLegs = false;
            }
            // An impact pulse that decays fast: 1 at entry, about 0.17 after 0.1 s, and zero when
            // inactive.
            float effectWeight = active ? Mathf.Exp(-(Time.time - enteredAt) * 18f) : 0f;
            Character owner = authoritative ? character : target;
            ZNetView view = owner ? GuardCombat.View(owner) : null;
            // Effort comes from the owner's ZDO, clamped to 0..1; it is 0 when inactive or the
            // view is invalid.
            float replicated = active && view && view.IsValid() ? Mathf.Clamp01(view.GetZDO().GetFloat(ClashKeys.Effort, 0f)) : 0f;
            effort = ClashBalance.Approach(effort, replicated, Time.deltaTime);
            Vector3 motion = owner ? owner.transform.InverseTransformDirection(owner.GetVelocity()) : Vector3.zero;
            // Sideways velocity in the owner's frame over the drive speed (at least 0.8): 1.3 m/s
            // at 2.6 gives 0.5, clamped to -1..1.
            side = ClashBalance.Approach(side, active ? Mathf.Clamp(motion.x / Mathf.Max(0.8f, ClashModule.Speed.Value), -1f, 1f) : 0f, Time.deltaTime);
            Character bodyOwner = authoritative ? target : character;
            Rigidbody body = bodyOwner ? ClashModule.Body(bodyOwner) : null;
            // Uplift is the other body's resistance, between 0.65 and 2.5, or 1 without one.
            float uplift = bodyOwner && body ? (float)ClashRules.Resistance(body.mass, ClashPhysics.Height(bodyOwner), bodyOwner.GetLevel()) : 1f;
            // Save captures the animated pose and Record captures what was written, so the next
            // Restore can tell the two apart.
            foreach (Joint joint in joints) joint.Save();
            ClashBalance.Apply(character.transform, hips, legs, weight, effort, uplift, authoritative);
            ClashBrace.Apply(character.transform, spine, shoulder, weight, effectWeight, effort, side, authoritative);
            foreach (Joint joint in joints) joint.Record();
        }

        private void Restore()
        {
            if (joints != null) foreach (Joint joint in joints) joint.Restore();
        }
    }
}
