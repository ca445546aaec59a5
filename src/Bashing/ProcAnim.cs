/*
 * Small helpers for procedural posing: reporting whether an animator runs in the physics loop,
 * rotating a bone about a world axis, and finding bones through the humanoid map or by name.
 */
using UnityEngine;

namespace ShieldTactics.Bashing
{
    public static class ProcAnim
    {
        /// <summary>
        /// A missing animator counts as not physics-driven, so BashPose poses it in LateUpdate.
        /// </summary>
        public static bool UpdatesInPhysics(Animator a) { return a != null && a.updateMode == AnimatorUpdateMode.AnimatePhysics; }
        public static bool UpdatesInPhysics(GameObject root) { return root != null && UpdatesInPhysics(root.GetComponentInChildren<Animator>()); }

        public static void Rotate(Transform bone, Vector3 worldAxis, float degrees)
        {
            if (bone == null || Mathf.Abs(degrees) < .0001f || worldAxis.sqrMagnitude < 1e-8f) return;
            // Premultiplying applies the turn in world space, so successive calls stack around
            // world axes.
            bone.rotation = Quaternion.AngleAxis(degrees, worldAxis.normalized) * bone.rotation;
        }

        // Humanoid haritasi varsa kullan, yoksa verilen adlarla tara. Bulunamazsa null dondur; uydurmaktansa sessiz kal.
        public static Transform FindBone(GameObject root, HumanBodyBones human, params string[] names)
        {
            if (root == null) return null;
            Animator a = root.GetComponentInChildren<Animator>();
            if (a != null && a.isHuman) { Transform h = a.GetBoneTransform(human); if (h != null) return h; }
            return FindByName(root, names);
        }

        public static Transform FindByName(GameObject root, params string[] names)
        {
            if (root == null || names == null) return null;
            // Inactive children are included.
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            // Names are tried in the order given, so an earlier name wins; among bones sharing a
            // name, the first in hierarchy order is returned.
            foreach (string name in names)
                foreach (Transform t in all)
                    if (string.Equals(t.name, name, System.StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }
    }
}
