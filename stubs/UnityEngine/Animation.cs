// Stand-in for UnityEngine's animation and rendering types: a humanoid Animator that maps bones,
// plays one clip state at a time (normalized time, tag, clip events sent to the character), a
// HumanPoseHandler whose muscles turn bones about their local axes, and mesh renderer data.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }

    public class AnimationEvent
    {
        public string functionName;
        public float time;
    }

    public class AnimationClip : Object
    {
        public float length = 1f;
        public AnimationEvent[] events = Array.Empty<AnimationEvent>();
    }

    /// <summary>The states of a controller: each has a name, a tag and the clip it plays.</summary>
    public class RuntimeAnimatorController : Object
    {
        public readonly List<(string state, string tag, AnimationClip clip)> States = new List<(string, string, AnimationClip)>();
        public AnimationClip[] animationClips => States.ConvertAll(s => s.clip).ToArray();
    }

    public class Avatar : Object
    {
        public bool isValid = true, isHuman = true;
    }

    public struct AnimatorStateInfo
    {
        internal int tagHash;
        public float normalizedTime, length;
        public bool IsTag(string tag) => tagHash == tag.GetHashCode();
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip;
        public float weight;
    }

    public class Animator : Behaviour
    {
        public Avatar avatar;
        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f;
        public AnimatorUpdateMode updateMode;
        /// <summary>The avatar's bone map, filled by whoever builds the skeleton.</summary>
        public readonly Dictionary<HumanBodyBones, Transform> Bones = new Dictionary<HumanBodyBones, Transform>();
        private string stateTag = "";
        private AnimationClip clip;
        private float stateTime;

        public bool isHuman => avatar && avatar.isHuman;
        public Transform GetBoneTransform(HumanBodyBones bone) => Bones.TryGetValue(bone, out Transform t) ? t : null;

        /// <summary>Starts the controller state of that name at once (no cross-fade); unknown names are ignored.</summary>
        public void Play(string state)
        {
            if (runtimeAnimatorController == null) return;
            foreach (var s in runtimeAnimatorController.States)
                if (s.state == state) { stateTag = s.tag; clip = s.clip; stateTime = 0f; return; }
        }

        /// <summary>
        /// Always false, and GetNextAnimatorStateInfo always gives an empty tag: this stub has no
        /// cross-fades, while Unity reports true and fills in the next state during a transition.
        /// </summary>
        public bool IsInTransition(int layer) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new AnimatorStateInfo
        { tagHash = stateTag.GetHashCode(), normalizedTime = clip ? stateTime / clip.length : 0f, length = clip ? clip.length : 0f };
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => new AnimatorStateInfo { tagHash = "".GetHashCode() };
        public void GetCurrentAnimatorClipInfo(int layer, List<AnimatorClipInfo> clips)
        { clips.Clear(); if (clip) clips.Add(new AnimatorClipInfo { clip = clip, weight = 1f }); }
        public void GetNextAnimatorClipInfo(int layer, List<AnimatorClipInfo> clips) => clips.Clear();

        /// <summary>Advances the playing clip, sends the events it passes, and falls back to idle at its end.</summary>
        internal void Advance(float dt)
        {
            if (!clip) return;
            float before = stateTime;
            stateTime += dt * speed;
            AnimationClip playing = clip;
            foreach (AnimationEvent e in playing.events)
                if (before < e.time && stateTime >= e.time) Send(e.functionName);
            // At the clip's end this stub drops to no clip and an empty tag. In Unity, a state
            // with no outgoing transition stays current, and its normalized time runs past 1.
            if (clip == playing && stateTime >= playing.length) { clip = null; stateTag = ""; stateTime = 0f; }
        }

        private void Send(string function)
        {
            // Unity sends a clip event only to the components on the Animator's own GameObject and
            // calls the function on each of them. This stub also climbs the parents, stops at the
            // first match and calls only parameterless methods.
            for (Transform t = transform; t != null; t = t.parent)
                foreach (Component c in t.gameObject.GetComponents<Component>())
                    for (Type type = c.GetType(); type != null; type = type.BaseType)
                    {
                        MethodInfo m = type.GetMethod(function, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (m != null) { m.Invoke(c, null); return; }
                    }
        }

        internal static void AdvanceAll(float dt)
        {
            foreach (Animator a in FindObjectsByType<Animator>(FindObjectsSortMode.None)) if (a.enabled) a.Advance(dt);
        }
    }

    public struct HumanPose
    {
        /// <summary>
        /// Only muscles are held here. Unity's HumanPose also holds bodyPosition and bodyRotation,
        /// which this stub lacks.
        /// </summary>
        public float[] muscles;
    }

    /// <summary>
    /// The muscle table: each muscle turns one bone about one of its local axes, from -1 to 1 over
    /// a fixed range of degrees.
    /// </summary>
    public static class HumanTrait
    {
        /// <summary>
        /// Only the hand and finger muscles are built, 22 a side and 44 in all, where Unity has 95.
        /// So MuscleCount, MuscleName and the muscle indices differ from Unity's.
        /// </summary>
        internal static readonly List<(string name, HumanBodyBones bone, Vector3 axis)> Muscles = Build();
        /// <summary>
        /// One range serves every muscle here, while in Unity each muscle has its own range of
        /// degrees, set in the avatar.
        /// </summary>
        internal const float Range = 60f;
        public static int MuscleCount => Muscles.Count;
        public static string[] MuscleName => Muscles.ConvertAll(m => m.name).ToArray();

        private static List<(string, HumanBodyBones, Vector3)> Build()
        {
            var list = new List<(string, HumanBodyBones, Vector3)>();
            foreach (string side in new[] { "Left", "Right" })
            {
                HumanBodyBones hand = side == "Left" ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand;
                list.Add(($"{side} Hand Down-Up", hand, Vector3.forward));
                list.Add(($"{side} Hand In-Out", hand, Vector3.up));
                string[] fingers = { "Thumb", "Index", "Middle", "Ring", "Little" };
                for (int f = 0; f < fingers.Length; f++)
                {
                    HumanBodyBones first = (side == "Left" ? HumanBodyBones.LeftThumbProximal : HumanBodyBones.RightThumbProximal) + f * 3;
                    list.Add(($"{side}Hand.{fingers[f]}.1 Stretched", first, Vector3.right));
                    list.Add(($"{side}Hand.{fingers[f]}.Spread", first, Vector3.up));
                    list.Add(($"{side}Hand.{fingers[f]}.2 Stretched", first + 1, Vector3.right));
                    list.Add(($"{side}Hand.{fingers[f]}.3 Stretched", first + 2, Vector3.right));
                }
            }
            return list;
        }
    }

    public sealed class HumanPoseHandler : IDisposable
    {
        private readonly Avatar avatar;
        private readonly Animator animator;
        private readonly Dictionary<Transform, Quaternion> rest = new Dictionary<Transform, Quaternion>();

        public HumanPoseHandler(Avatar avatar, Transform root)
        {
            this.avatar = avatar;
            animator = root.GetComponentInChildren<Animator>(true);
            foreach (var m in HumanTrait.Muscles)
            {
                Transform bone = animator ? animator.GetBoneTransform(m.bone) : null;
                if (bone != null && !rest.ContainsKey(bone)) rest[bone] = bone.localRotation;
            }
        }

        private Transform Bone(HumanBodyBones b) => animator ? animator.GetBoneTransform(b) : null;

        /// <summary>Reads each muscle as the bone's turn about its axis, against the pose when the handler was made.</summary>
        public void GetHumanPose(ref HumanPose pose)
        {
            if (!avatar || !avatar.isValid) throw new InvalidOperationException("invalid avatar");
            pose.muscles ??= new float[HumanTrait.MuscleCount];
            var muscles = HumanTrait.Muscles;
            for (int i = 0; i < muscles.Count; i++)
            {
                Transform bone = Bone(muscles[i].bone);
                if (bone == null) { pose.muscles[i] = 0f; continue; }
                Vector3 axis = muscles[i].axis;
                Quaternion turn = Quaternion.Inverse(rest[bone]) * bone.localRotation;
                float radians;
                if (i + 1 < muscles.Count && muscles[i + 1].bone == muscles[i].bone)
                {
                    // The first of a bone's two muscles turns before the second, which leaves the
                    // second axis alone: the first angle is the one that carries that axis where it lies.
                    Vector3 second = muscles[i + 1].axis, carried = turn * second;
                    radians = MathF.Atan2(Vector3.Dot(axis, Vector3.Cross(second, carried)), Vector3.Dot(second, carried));
                }
                else
                {
                    if (i > 0 && muscles[i - 1].bone == muscles[i].bone)
                        turn = Quaternion.AngleAxis(-pose.muscles[i - 1] * HumanTrait.Range, muscles[i - 1].axis) * turn;
                    float along = Vector3.Dot(new Vector3(turn.x, turn.y, turn.z), axis), w = turn.w;
                    radians = 2f * MathF.Atan2(w < 0f ? -along : along, MathF.Abs(w));
                }
                pose.muscles[i] = radians * Mathf.Rad2Deg / HumanTrait.Range;
            }
        }

        /// <summary>Writes the bones: each bone's rest rotation turned by its muscles.</summary>
        public void SetHumanPose(ref HumanPose pose)
        {
            if (!avatar || !avatar.isValid) throw new InvalidOperationException("invalid avatar");
            var turned = new Dictionary<Transform, Quaternion>(rest);
            for (int i = 0; i < HumanTrait.Muscles.Count && i < pose.muscles.Length; i++)
            {
                Transform bone = Bone(HumanTrait.Muscles[i].bone);
                if (bone == null) continue;
                turned[bone] = turned[bone] * Quaternion.AngleAxis(pose.muscles[i] * HumanTrait.Range, HumanTrait.Muscles[i].axis);
            }
            foreach (var kv in turned) kv.Key.localRotation = kv.Value;
        }

        public void Dispose() { }
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshRenderer : Component
    {
        public bool enabled = true;
    }
}
