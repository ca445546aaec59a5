/*
 * Overlays a spear-and-tower-shield guard pose on a player's skeleton after animation has run each
 * frame. LateUpdate first undoes the previous frame's overlay. It then binds bones through Bind,
 * checks the held items through EquipmentReady and stores a ready pose through Capture. Finally it
 * drives the torso, arms, fingers and spear mount through ApplyMotion, using the extension and aim
 * of a ThrustClock that follows the attack animation. Every written bone is wrapped in a
 * PoseJoint, which saves the animated value before the write and puts it back at the start of the
 * next Update and LateUpdate. BeginAttack, NotifyImpact, CancelAttack and PrepareAttack let
 * outside code start, mark and drop a thrust, while AttackSide and AttackHeight expose the
 * captured lane.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ShieldTactics
{
    /// <summary>
    /// The high execution order makes this LateUpdate run after behaviours with lower order values,
    /// so the overlay is written over their changes to the same bones.
    /// </summary>
    [DefaultExecutionOrder(11000)]
    public sealed class GuardPose : MonoBehaviour
    {
        /// <summary>
        /// Accessors into private game fields: the character's animator, the live right and left
        /// item instances, and the item hashes that observers resolve into remote equipment.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Animator>
            AnimatorOf = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject>
            RightVisual = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject>
            LeftVisual = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, int>
            RightHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_rightItem");
        private static readonly AccessTools.FieldRef<VisEquipment, int>
            LeftHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_leftItem");

        private Player player;
        private Animator animator;
        private GameObject visual;
        private GameObject weapon;
        private GameObject shield;
        private GuardArm right;
        private GuardArm left;
        /// <summary>
        /// Holds Spine, Spine1, Spine2, the left shoulder and the right shoulder in that order;
        /// GuardTorso.DriveRight moves the last entry, so the order must not change.
        /// </summary>
        private Transform[] torso;
        private Transform[] fingers;
        /// <summary>
        /// Finger local rotations forced on every posed frame, matched to fingers by index.
        /// </summary>
        private Quaternion[] fingerFrame;
        private GuardTorso torsoPose;
        /// <summary>
        /// Every bone the overlay writes except the spear, which has its own weaponJoint.
        /// </summary>
        private PoseJoint[] joints;
        private PoseJoint weaponJoint;
        private Quaternion readyWeaponRotation;
        private readonly List<AnimatorClipInfo> clips = new List<AnimatorClipInfo>();
        /// <summary>
        /// Hit fraction per clip, filled lazily by AnimationProgress so each clip's events are
        /// scanned only once.
        /// </summary>
        private readonly Dictionary<AnimationClip, float> hitTimes =
            new Dictionary<AnimationClip, float>();
        /// <summary>
        /// hitPhase is the hit point as a fraction of the clip length; impactAt stays -1 until
        /// NotifyImpact stamps the current attack.
        /// </summary>
        private float hitPhase = 0.5f, impactAt = -1f;
        private Quaternion mountInHand;
        private readonly ThrustClock clock = new ThrustClock();
        /// <summary>
        /// Default clip length in seconds, kept until Bind finds the Javelin Stab clip.
        /// </summary>
        private float primaryLength = 0.6f;
        private Vector3 readyWeaponPosition, readyHand;
        private Vector3 shaftInWeapon, shaftInHand, socketInHand;
        /// <summary>
        /// measured means the spear axis is known for the current weapon, and captured means a
        /// ready pose is stored. holding means the thrust pose is active, and anchored means the
        /// stored ready pose is reused instead of being recaptured every frame. warned means Fail
        /// has already logged.
        /// </summary>
        private bool captured, measured, holding, anchored, warned;
        /// <summary>
        /// sourceSide and thrustSide are the hand's root-space x at rest and at full opening; phase
        /// mirrors the clock.
        /// </summary>
        private float phase, sourceSide, thrustSide;
        /// <summary>
        /// Last resolved hashes, so observers look up ObjectDB only when the visual item changes.
        /// </summary>
        private int lastRightHash, lastLeftHash;
        private ItemDrop.ItemData remoteWeapon, remoteShield;
        private string weaponPrefab;
        private SpearGrip grip;
        private float shieldEdge, shieldBack, shieldFront;
        private bool loggedImpact;
        /// <summary>
        /// Counts debug contact logs; it is never reset, so at most three are written per
        /// component.
        /// </summary>
        private int impactSamples;

        private void Awake()
        {
            player = GetComponent<Player>();
        }

        private void Update()
        {
            // Undo the overlay before the animator and other scripts run this frame.
            Restore();
        }

        /// <summary>
        /// Restore comes first so bones are not left in the overlay; clearing the flags makes a
        /// re-enabled component recapture.
        /// </summary>
        private void OnDisable()
        {
            Restore();
            captured = holding = anchored = false;
        }

        private void OnDestroy()
        {
            Restore();
        }

        /// <summary>
        /// Logs only the first failure in this component's life and always returns false, so
        /// callers can return it directly.
        /// </summary>
        private bool Fail(string reason)
        {
            if (!warned)
            {
                Plugin.ModLog?.LogWarning("Tower spear pose could not be applied: " + reason);
                warned = true;
            }
            return false;
        }

        /// <summary>
        /// Returns true at once when the visual is unchanged and both hands still exist. On a new
        /// visual it undoes the old overlay and then rebuilds the arms, torso, fingers, grip
        /// calibration, stab timing and joint list. Any missing piece returns through Fail with
        /// visual still null, so binding is tried again on the next call.
        /// </summary>
        private bool Bind()
        {
            GameObject next = player.GetVisual();
            if (!next)
            {
                return false;
            }
            if (ReferenceEquals(visual, next) && right != null && right.Hand && left != null && left.Hand)
            {
                return true;
            }
            // Writes on the old bones must be undone before the joints that track them are
            // replaced.
            Restore();
            visual = null;
            animator = AnimatorOf(player);
            if (!animator)
            {
                return Fail("character animator not found");
            }
            // Humanoid rigs use Unity's bone mapping; other rigs fall back to the fixed armature
            // paths.
            Transform rightUpper = Bone(HumanBodyBones.RightUpperArm,
                "Armature/Hips/Spine/Spine1/Spine2/RightShoulder/RightArm");
            Transform rightLower = Bone(HumanBodyBones.RightLowerArm,
                "Armature/Hips/Spine/Spine1/Spine2/RightShoulder/RightArm/RightForeArm");
            Transform rightHand = Bone(HumanBodyBones.RightHand,
                "Armature/Hips/Spine/Spine1/Spine2/RightShoulder/RightArm/RightForeArm/RightHand");
            Transform leftUpper = Bone(HumanBodyBones.LeftUpperArm,
                "Armature/Hips/Spine/Spine1/Spine2/LeftShoulder/LeftArm");
            Transform leftLower = Bone(HumanBodyBones.LeftLowerArm,
                "Armature/Hips/Spine/Spine1/Spine2/LeftShoulder/LeftArm/LeftForeArm");
            Transform leftHand = Bone(HumanBodyBones.LeftHand,
                "Armature/Hips/Spine/Spine1/Spine2/LeftShoulder/LeftArm/LeftForeArm/LeftHand");
            torso = new[] {
                Standard("Armature/Hips/Spine"),
                Standard("Armature/Hips/Spine/Spine1"),
                Standard("Armature/Hips/Spine/Spine1/Spine2"),
                Standard("Armature/Hips/Spine/Spine1/Spine2/LeftShoulder"),
                Standard("Armature/Hips/Spine/Spine1/Spine2/RightShoulder") };
            foreach (Transform bone in torso)
            {
                if (!bone)
                {
                    return Fail("body bone chain missing");
                }
            }
            if (!rightUpper || !rightLower || !rightHand || !leftUpper || !leftLower || !leftHand
                || rightHand.parent != rightLower || leftHand.parent != leftLower)
            {
                return Fail("standard player arm/grip chain not found");
            }
            right = new GuardArm(rightUpper, rightLower, rightHand);
            left = new GuardArm(leftUpper, leftLower, leftHand);
            // Keeps descendants whose names begin with their hand's name, e.g. under RightHand a
            // bone named RightHandIndex1 is kept.
            var visibleFingers = new List<Transform>();
            foreach (Transform hand in new[] { rightHand, leftHand })
            {
                foreach (Transform candidate in hand.GetComponentsInChildren<Transform>(true))
                {
                    // Skip equipment attach points that share the hand's name prefix.
                    if (candidate != hand && candidate.name.StartsWith(hand.name, StringComparison.Ordinal)
                        && !candidate.name.EndsWith("_Attach", StringComparison.Ordinal))
                    {
                        visibleFingers.Add(candidate);
                    }
                }
            }
            fingers = visibleFingers.ToArray();
            // A calibration exception becomes a logged failure instead of propagating to Bind's
            // caller.
            try
            {
                grip = SpearGrip.Calibrate(animator, rightHand, fingers);
            }
            catch (Exception exception)
            {
                return Fail("hand calibration: " + exception.Message);
            }
            if (grip == null)
            {
                return Fail("standard humanoid hand calibration not found");
            }
            right.SetGrip(grip.NeutralWrist, grip.Palm);
            if (GuardCombat.Owner(player))
            {
                Plugin.ModLog?.LogInfo(string.Format(
                    "Tower spear grip calibrated: fingerBones={0}, palmDir={1:F0}",
                    grip.Fingers.Count, grip.Palm.z));
            }
            // Takes the clip length and its first Hit or OnAttackTrigger event as a fraction of
            // it, e.g. an event at 0.3 s in a 0.6 s clip gives hitPhase 0.5; without that clip or
            // event the defaults stay.
            foreach (AnimationClip clip in animator.runtimeAnimatorController.animationClips)
            {
                if (clip.name == "Javelin Stab")
                {
                    primaryLength = clip.length;
                    foreach (AnimationEvent evt in clip.events)
                    {
                        if (evt.functionName == "Hit" || evt.functionName == "OnAttackTrigger")
                        {
                            hitPhase = evt.time / clip.length;
                            break;
                        }
                    }
                    break;
                }
            }
            var allBones = new List<Transform>(torso)
                { rightUpper, rightLower, rightHand, leftUpper, leftLower, leftHand };
            allBones.AddRange(fingers);
            joints = allBones.ConvertAll(b => new PoseJoint(b)).ToArray();
            torsoPose = new GuardTorso(torso);
            fingerFrame = new Quaternion[fingers.Length];
            // Clearing weapon and shield makes EquipmentReady rebuild the spear joint, and the
            // cleared flags force a new measurement and capture on the new skeleton.
            captured = measured = holding = anchored = false;
            weapon = shield = null;
            visual = next;
            return true;

            Transform Standard(string path)
            {
                return next.transform.Find(path);
            }

            Transform Bone(HumanBodyBones humanoid, string path)
            {
                if (!animator.isHuman)
                {
                    return Standard(path);
                }
                return animator.GetBoneTransform(humanoid);
            }
        }

        /// <summary>
        /// Maps an item hash to its prefab's item data; a zero hash, no ObjectDB, no prefab or no
        /// ItemDrop gives null.
        /// </summary>
        private static ItemDrop.ItemData Resolve(int hash)
        {
            if (!ObjectDB.instance || hash == 0)
            {
                return null;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            if (!prefab)
            {
                return null;
            }
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            return drop != null ? drop.m_itemData : null;
        }

        /// <summary>
        /// True when both hands hold active item instances, the spear hangs under the bound right
        /// hand and GuardCombat.Matches accepts the pair. The owner reads its own item data; other
        /// clients resolve the hashes stored on VisEquipment.
        /// </summary>
        private bool EquipmentReady()
        {
            VisEquipment equipment = GuardCombat.Equipment(player);
            if (!equipment)
            {
                return false;
            }
            GameObject rightItem = RightVisual(equipment);
            GameObject leftItem = LeftVisual(equipment);
            if (!rightItem || !leftItem || !rightItem.activeInHierarchy || !leftItem.activeInHierarchy)
            {
                return false;
            }
            // A swapped item instance invalidates the measurement and ready pose, and the old
            // weapon's overlay is undone before its joint is replaced.
            if (!ReferenceEquals(weapon, rightItem) || !ReferenceEquals(shield, leftItem))
            {
                weaponJoint?.Restore();
                weapon = rightItem;
                shield = leftItem;
                measured = captured = holding = anchored = false;
                weaponJoint = new PoseJoint(weapon.transform);
            }
            if (!weapon.transform.parent || !weapon.transform.IsChildOf(right.Hand))
            {
                return Fail("spear is not attached to the hand");
            }
            ItemDrop.ItemData rightData, leftData;
            if (GuardCombat.Owner(player))
            {
                rightData = GuardCombat.RightItem(player);
                weaponPrefab = rightData != null && rightData.m_dropPrefab ? rightData.m_dropPrefab.name : null;
                leftData = GuardCombat.LeftItem(player);
            }
            else
            {
                int rightHash = RightHash(equipment), leftHash = LeftHash(equipment);
                // A null result is looked up again on every call even with an unchanged hash, so a
                // failed lookup can still succeed later.
                if (rightHash != lastRightHash || remoteWeapon == null)
                {
                    remoteWeapon = Resolve(rightHash);
                    lastRightHash = rightHash;
                }
                if (leftHash != lastLeftHash || remoteShield == null)
                {
                    remoteShield = Resolve(leftHash);
                    lastLeftHash = leftHash;
                }
                weaponPrefab = remoteWeapon?.m_dropPrefab ? remoteWeapon.m_dropPrefab.name : null;
                rightData = remoteWeapon;
                leftData = remoteShield;
            }
            return GuardCombat.Matches(rightData, leftData);
        }

        /// <summary>
        /// Finds the shaft direction in the weapon's local space. The mesh with the largest
        /// bounding dimension counts as the shaft, and its longest local axis gives the direction.
        /// A longest dimension under 0.3 mesh units fails. On a tie the later axis wins, e.g. equal
        /// x and y extents with a smaller z pick y.
        /// </summary>
        private bool MeasureSpear()
        {
            MeshFilter shaft = null;
            float longest = 0f;
            foreach (MeshFilter filter in weapon.GetComponentsInChildren<MeshFilter>())
            {
                if (!filter.sharedMesh)
                {
                    continue;
                }
                Vector3 size = filter.sharedMesh.bounds.size;
                float extent = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                if (extent > longest)
                {
                    longest = extent;
                    shaft = filter;
                }
            }
            if (!shaft || longest < 0.3f)
            {
                return Fail("spear long axis could not be measured");
            }
            Vector3 local = shaft.sharedMesh.bounds.size;
            Vector3 axis = local.x > local.y && local.x > local.z ? Vector3.right
                : local.y > local.z ? Vector3.up : Vector3.forward;
            axis = shaft.transform.TransformDirection(axis).normalized;
            Vector3 weaponAxis = weapon.transform.InverseTransformDirection(axis);
            // Known prefabs use their calibrated tip direction; for any other
            // mesh the tip points away from the hand.
            if (SpearTip.KnownSign(weaponPrefab) != 0 && Mathf.Abs(weaponAxis.z) > 0.7f)
            {
                // Reached only when the measured shaft has more than 0.7 of its unit length along
                // the weapon's local z.
                axis = weapon.transform.TransformDirection(SpearTip.CalibratedAxis(weaponPrefab, weaponAxis));
            }
            else if (Vector3.Dot(axis, shaft.transform.TransformPoint(shaft.sharedMesh.bounds.center)
                    - weapon.transform.parent.position) < 0f)
            {
                // A negative dot product means the mesh centre lies behind the hand socket, the
                // weapon's parent, along the axis.
                axis = -axis;
            }
            shaftInWeapon = weapon.transform.InverseTransformDirection(axis);
            measured = true;
            return true;
        }

        /// <summary>
        /// Stores the ready pose from the bones as currently animated: the torso frame, the finger
        /// rotations, the arm state, the hand guard point, the spear's local mount and its shaft in
        /// hand space. It then measures the shield and sets the hand's resting and thrust sides.
        /// ApplyMotion reads all of these values, so it must not run until this has returned true.
        /// </summary>
        private bool Capture()
        {
            if (!measured && !MeasureSpear())
            {
                return false;
            }
            Transform root = player.transform;
            torsoPose.Capture(root);
            for (int index = 0; index < fingers.Length; index++)
            {
                Quaternion calculated;
                // Calibrated finger rotations win; fingers missing from the calibration keep their
                // animated rotation.
                fingerFrame[index] = grip.Fingers.TryGetValue(fingers[index], out calculated)
                    ? calculated : fingers[index].localRotation;
            }
            right.Capture(root);
            left.Capture(root);
            readyHand = right.GuardPoint(root);
            readyWeaponRotation = weapon.transform.localRotation;
            readyWeaponPosition = weapon.transform.localPosition;
            shaftInHand = right.Hand.InverseTransformDirection(weapon.transform.TransformDirection(shaftInWeapon));
            Transform thumb = null, pinky = null;
            foreach (Transform finger in fingers)
            {
                if (!finger.IsChildOf(right.Hand))
                {
                    continue;
                }
                if (finger.name.EndsWith("Thumb1", StringComparison.Ordinal))
                {
                    thumb = finger;
                }
                if (finger.name.EndsWith("Pinky1", StringComparison.Ordinal))
                {
                    pinky = finger;
                }
            }
            if (thumb && pinky)
            {
                // Turn the mounted spear so its shaft runs along the underhand
                // wrap axis that the thumb, pinky and palm define.
                Vector3 thumbSide = right.Hand.InverseTransformDirection(thumb.position - pinky.position);
                Vector3 wrapAxis = SpearGripGeometry.UnderhandAxis(thumbSide, grip.Palm);
                Vector3 shaftInParent = weapon.transform.parent.InverseTransformDirection(
                    weapon.transform.TransformDirection(shaftInWeapon));
                Quaternion alignsWithPalm = Quaternion.FromToRotation(shaftInParent,
                    weapon.transform.parent.InverseTransformDirection(right.Hand.TransformDirection(wrapAxis)));
                // alignsWithPalm is expressed in the parent's space, so applying it to both the
                // local rotation and the local position turns the spear about the parent's origin.
                readyWeaponRotation = alignsWithPalm * readyWeaponRotation;
                readyWeaponPosition = alignsWithPalm * readyWeaponPosition;
                shaftInHand = wrapAxis;
            }
            Transform parent = weapon.transform.parent;
            socketInHand = right.Hand.InverseTransformPoint(parent.TransformPoint(readyWeaponPosition));
            // The parent's rotation relative to the hand, given to SpearGripGeometry.AtSocket on
            // every posed frame.
            mountInHand = Quaternion.Inverse(right.Hand.rotation) * parent.rotation;
            shieldEdge = ShieldEdge();
            // Keep the ready hand near enough to the shield edge that the
            // thrust lane starts clear of the shield.
            readyHand.x = Mathf.Max(readyHand.x,
                shieldEdge + SpearLane.Clearance - 0.08f);
            // E.g. shieldEdge 0.50 lifts a ready hand at 0.30 to 0.465 and gives thrustSide 0.545,
            // so the hand opens 0.08 sideways at full opening. shieldEdge is never below 0.32, so
            // thrustSide is never below 0.365.
            sourceSide = readyHand.x;
            thrustSide = Mathf.Max(sourceSide, shieldEdge + SpearLane.Clearance);
            captured = true;
            return true;
        }

        /// <summary>
        /// Stores a ready pose ahead of an attack if none exists, so AttackSide and AttackHeight
        /// report the captured lane instead of their defaults.
        /// </summary>
        internal void PrepareAttack()
        {
            if (!captured && Bind() && EquipmentReady())
            {
                Capture();
            }
        }

        /// <summary>
        /// holding is passed to the clock before it is set, telling it whether a thrust was already
        /// held. anchored then keeps LateUpdate on the captured ready pose.
        /// </summary>
        internal void BeginAttack()
        {
            clock.Reset(primaryLength, hitPhase, holding);
            holding = anchored = true;
            phase = 0f;
            impactAt = -1f;
            loggedImpact = false;
        }

        /// <summary>
        /// Only the first impact of a held thrust counts; later calls are ignored until BeginAttack
        /// clears impactAt.
        /// </summary>
        internal void NotifyImpact()
        {
            if (!holding || impactAt >= 0f)
            {
                return;
            }
            impactAt = Time.time;
            clock.Impact();
            phase = clock.Phase;
        }

        /// <summary>
        /// Clearing captured forces a fresh Capture from the animated pose on the next frame.
        /// </summary>
        internal void CancelAttack()
        {
            holding = captured = anchored = false;
        }

        /// <summary>
        /// Root-space x of the thrust lane, or 0.45 before a ready pose exists.
        /// </summary>
        internal float AttackSide
        {
            get { return captured ? thrustSide : 0.45f; }
        }

        /// <summary>
        /// Equals the hand target at full aim, where ApplyMotion lifts readyHand.y by 0.03; it is
        /// 1.3 before a ready pose exists.
        /// </summary>
        internal float AttackHeight
        {
            get { return captured ? readyHand.y + ThrustMotion.HandRise : 1.3f; }
        }

        /// <summary>
        /// Reports normalized progress through the attack-tagged state on layer 0 and the hit
        /// fraction of its dominant clip, or false outside such a state. While blending into an
        /// attack, the incoming state is read, so the thrust follows it from the start of the
        /// transition.
        /// </summary>
        private bool AnimationProgress(out float progress, out float hit)
        {
            progress = hit = 0f;
            const int layer = 0;
            bool transitioning = animator.IsInTransition(layer)
                && animator.GetNextAnimatorStateInfo(layer).IsTag("attack");
            AnimatorStateInfo state = transitioning
                ? animator.GetNextAnimatorStateInfo(layer)
                : animator.GetCurrentAnimatorStateInfo(layer);
            if (!state.IsTag("attack"))
            {
                return false;
            }
            clips.Clear();
            if (transitioning)
            {
                animator.GetNextAnimatorClipInfo(layer, clips);
            }
            else
            {
                animator.GetCurrentAnimatorClipInfo(layer, clips);
            }
            AnimationClip clip = null;
            float best = -1f;
            // The clip with the highest blend weight decides the timing.
            foreach (AnimatorClipInfo candidate in clips)
            {
                if (candidate.weight > best)
                {
                    clip = candidate.clip;
                    best = candidate.weight;
                }
            }
            if (!clip || clip.length < 0.01f)
            {
                return false;
            }
            if (!hitTimes.TryGetValue(clip, out hit))
            {
                // Clips without a hit event fall back to mid-stroke.
                hit = 0.5f;
                foreach (AnimationEvent evt in clip.events)
                {
                    if (evt.functionName == "Hit" || evt.functionName == "OnAttackTrigger")
                    {
                        hit = evt.time / clip.length;
                        break;
                    }
                }
                hitTimes.Add(clip, hit);
            }
            // normalizedTime passes 1 once a state plays past its end, so it is clamped to 0..1.
            progress = Mathf.Clamp01(state.normalizedTime);
            return true;
        }

        // Measure the equipped shield's visuals to find the edge and depth
        // the spear lane must clear.
        private float ShieldEdge()
        {
            // The returned edge starts at 0.32 and never falls below it. Each corner is mapped
            // into the player root's space, where x is sideways and z is depth.
            float edge = 0.32f;
            shieldBack = float.PositiveInfinity;
            shieldFront = float.NegativeInfinity;
            foreach (MeshRenderer renderer in shield.GetComponentsInChildren<MeshRenderer>())
            {
                if (!renderer.enabled)
                {
                    continue;
                }
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh)
                {
                    continue;
                }
                Bounds bounds = filter.sharedMesh.bounds;
                // Bits 0, 1 and 2 of corner pick the sign on x, y and z, e.g. corner 5 is (+x, -y,
                // +z), covering all eight box corners.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                        (corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f));
                    Vector3 actor = player.transform.InverseTransformPoint(
                        renderer.transform.TransformPoint(point));
                    edge = Mathf.Max(edge, actor.x);
                    shieldBack = Mathf.Min(shieldBack, actor.z);
                    shieldFront = Mathf.Max(shieldFront, actor.z);
                }
            }
            if (float.IsPositiveInfinity(shieldBack))
            {
                // No enabled shield mesh: fall back to a typical depth.
                shieldBack = 0.20f;
                shieldFront = 0.40f;
            }
            return edge;
        }

        /// <summary>
        /// Brackets the spear mount in the same Save and Record pair as the bones so Restore can
        /// undo it; the turn pivots about the parent origin, as in Capture.
        /// </summary>
        private void ApplyGrip(Quaternion turn)
        {
            weaponJoint.Save();
            weapon.transform.localRotation = turn * readyWeaponRotation;
            weapon.transform.localPosition = turn * readyWeaponPosition;
            weaponJoint.Record();
        }

        /// <summary>
        /// Saves every joint, holds the captured torso, pins the left arm and pushes the right
        /// shoulder. It then solves the right arm toward a target built from readyHand, fixes the
        /// fingers and turns the spear. With extension 1 and aim 1, the shoulder moves 0.08 forward
        /// and the hand target moves 0.24 forward and 0.03 up.
        /// </summary>
        private void ApplyMotion(float extension, float aim)
        {
            foreach (PoseJoint joint in joints)
            {
                joint.Save();
            }
            Transform root = player.transform;
            torsoPose.Apply(root);
            // The left arm is pinned after the torso frame is restored and before the right
            // shoulder moves.
            left.Pin(root);
            torsoPose.DriveRight(root, ThrustMotion.ShoulderTravel * extension);
            Vector3 target = readyHand;
            // Open the hand sideways past the shield edge as the aim rises.
            float opening = SpearLane.Opening(aim);
            target.x += (thrustSide - sourceSide) * opening;
            // Push the hand forward with the extension and lift it with the aim.
            target.z += ThrustMotion.HandTravel * extension;
            target.y += ThrustMotion.HandRise * aim;
            // Turn the grip toward the thrust axis, then solve the arm so the
            // weapon socket follows the turned mount.
            Vector3 bend = Quaternion.AngleAxis(ThrustMotion.PitchDegrees * aim, Vector3.right) * Vector3.up;
            Vector3 thrustAxis = SpearGripGeometry.ThrustAxis(shaftInHand, aim);
            Quaternion turn = SpearGripGeometry.AtSocket(shaftInHand, thrustAxis, mountInHand);
            // Recomputed with this frame's turn, because the solve must place the turned socket
            // and not the captured one.
            socketInHand = right.Hand.InverseTransformPoint(
                weapon.transform.parent.TransformPoint(turn * readyWeaponPosition));
            SpearLane.Solve(right, root, target, bend, thrustAxis, socketInHand,
                shieldEdge, opening, Time.deltaTime, shieldBack, shieldFront);
            // Fingers are set after the solve, so the grip shape stays fixed whatever the arm
            // does.
            for (int index = 0; index < fingers.Length; index++)
            {
                fingers[index].localRotation = fingerFrame[index];
            }
            foreach (PoseJoint joint in joints)
            {
                joint.Record();
            }
            // The spear is turned after the joints are recorded, because it is tracked by its own
            // PoseJoint.
            ApplyGrip(turn);
            // Contact diagnostics run once per attack after an impact, only on the owner, for at
            // most three attacks per component.
            if (Plugin.DebugLog.Value && impactAt >= 0f && !loggedImpact
                && impactSamples < 3 && GuardCombat.Owner(player))
            {
                loggedImpact = true;
                impactSamples++;
                float tipForward = Vector3.Dot(
                    weapon.transform.TransformDirection(shaftInWeapon).normalized, root.forward);
                float twist = Quaternion.Angle(right.Hand.localRotation, grip.NeutralWrist);
                float handForward = root.InverseTransformPoint(right.Hand.position).z - readyHand.z;
                float gap = SpearLane.Gap(root.InverseTransformPoint(weapon.transform.position),
                    root.InverseTransformDirection(weapon.transform.TransformDirection(shaftInWeapon)),
                    shieldEdge, shieldBack, shieldFront);
                float elbowDrop = root.InverseTransformPoint(right.Lower.position).y
                    - root.InverseTransformPoint(right.Upper.position).y;
                Plugin.ModLog?.LogInfo(string.Format(
                    "Tower spear contact: phase={0:F3}, tipForward={1:F3}, wrist={2:F1}deg, "
                    + "handForward={3:F3}m, shieldGap={4:F3}m, elbowVsShoulder={5:F3}m",
                    phase, tipForward, twist, handForward, gap, elbowDrop));
            }
        }

        private void ApplyReady()
        {
            ApplyMotion(0f, 0f);
        }

        /// <summary>
        /// Any failed precondition drops every state flag. Guarding starts a hold, and the clock
        /// advances while attacking, guarding or recovering. After release the hold ends once the
        /// clock is complete. Without a hold, an attacking player is left to the animation and any
        /// other player gets the ready pose.
        /// </summary>
        private void LateUpdate()
        {
            // Undo last frame's overlay before reading the animated pose.
            Restore();
            if (!player || Plugin.Enabled == null || !Plugin.Enabled.Value || player.IsDead())
            {
                captured = holding = anchored = false;
                return;
            }
            ZNetView view = GuardCombat.View(player);
            if (!view || !view.IsValid() || !Bind() || !EquipmentReady())
            {
                captured = holding = anchored = false;
                return;
            }
            if (!GuardCombat.VisualBlockAllowed(player))
            {
                captured = holding = anchored = false;
                return;
            }
            bool attacking = player.InAttack();
            bool owner = view.IsOwner();
            // Observers read the guard state from the owner's ZDO flag.
            bool guarding = owner ? GuardCombat.Active(player)
                : view.GetZDO().GetBool(GuardCombat.GuardHash, false);
            // Guarding alone starts a hold, even with no attack playing.
            if (guarding && !holding)
            {
                BeginAttack();
            }
            if (holding)
            {
                // A failed capture skips posing for this frame and leaves the animated pose.
                if (!captured && !Capture())
                {
                    return;
                }
                if (attacking || guarding || clock.Recovering)
                {
                    // Advance the thrust clock, synced to the attack animation
                    // while one plays.
                    float animationProgress;
                    float animationHit;
                    bool inSync = AnimationProgress(out animationProgress, out animationHit);
                    if (inSync)
                    {
                        hitPhase = animationHit;
                    }
                    clock.Step(Time.deltaTime, animator.speed, inSync, animationProgress);
                    phase = clock.Phase;
                }
                // Release is called on every frame in which neither guard nor attack is active;
                // the hold ends only once the clock reports Complete.
                if (!guarding && !attacking)
                {
                    clock.Release();
                    if (clock.Complete)
                    {
                        holding = false;
                    }
                }
                if (holding)
                {
                    ApplyMotion(clock.Extension, clock.Aim);
                    return;
                }
            }
            if (attacking)
            {
                return;
            }
            // Once anchored, the earlier ready pose is reused; before that, Capture reruns every
            // frame, so the ready pose follows the current animation.
            if ((anchored && captured) || Capture())
            {
                ApplyReady();
            }
        }

        /// <summary>
        /// Calling this twice in one frame does nothing more, because each joint clears its applied
        /// flag.
        /// </summary>
        private void Restore()
        {
            if (joints != null)
            {
                foreach (PoseJoint joint in joints)
                {
                    joint.Restore();
                }
            }
            weaponJoint?.Restore();
        }

        /// <summary>
        /// Save stores the animated local pose and Record stores what the overlay wrote. Restore
        /// brings back the animated value only while the bone still holds the written one.
        /// </summary>
        private sealed class PoseJoint
        {
            private readonly Transform bone;
            private Quaternion beforeRotation, writtenRotation;
            private Vector3 beforePosition, writtenPosition;
            private bool applied;

            internal PoseJoint(Transform bone)
            {
                this.bone = bone;
            }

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
                    // Preserve an upstream animator change made after this
                    // frame's pose; otherwise undo exactly this overlay.
                    if (Quaternion.Angle(bone.localRotation, writtenRotation) < 0.05f)
                    {
                        bone.localRotation = beforeRotation;
                    }
                    // The rotation check allows 0.05 degrees and the position check 0.0001 units
                    // (1e-8 squared); each is restored independently.
                    if ((bone.localPosition - writtenPosition).sqrMagnitude < 0.00000001f)
                    {
                        bone.localPosition = beforePosition;
                    }
                }
                // applied is cleared even when nothing was put back, so a later Restore does
                // nothing until the next Record.
                applied = false;
            }
        }
    }
}
