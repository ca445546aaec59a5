/*
 * Layers per-frame bone rotations and positions on top of whatever the animator produced, one
 * instance per effect. Callers register bones with Add, call Begin before writing their pose and
 * End after writing, and call Restore to take that contribution back. Across these calls, each
 * bone keeps a base pose, the last pose written and a flag for whether a write is outstanding.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ShieldTactics.Bashing
{
    // Per-frame additive rotation layer. Each effect keeps its own base and
    // restores only the last rotation it wrote before writing this frame's contribution.
    public class BoneLayer
    {
        /// <summary>
        /// Null and already registered bones are ignored. The current pose becomes both the base
        /// and the last written pose, and with holdLength the current local position is kept as a
        /// rest position.
        /// </summary>
        public void Add(Transform bone, bool holdLength = false)
        {
            if (bone == null || _bones.Contains(bone)) return;
            _hold.Add(holdLength);
            _rest.Add(bone.localPosition);
            _bones.Add(bone);
            _base.Add(bone.localRotation);
            _written.Add(bone.localRotation);
            _basePos.Add(bone.localPosition);
            _writtenPos.Add(bone.localPosition);
            _has.Add(false);
        }

        public int Count { get { return _bones.Count; } }

        public void Clear()
        {
            _bones.Clear(); _base.Clear(); _written.Clear();
            _basePos.Clear(); _writtenPos.Clear(); _has.Clear();
            _hold.Clear(); _rest.Clear();
        }

        /// <summary>
        /// If a bone still shows exactly what this layer wrote last frame, nothing else touched it,
        /// so it is reverted to the base. If the animator overwrote it, the new pose becomes the
        /// base instead, which keeps the effect from piling up frame after frame.
        /// </summary>
        public void Begin()
        {
            for (var i = 0; i < _bones.Count; i++)
            {
                var bone = _bones[i];
                if (bone == null) continue;
                if (_has[i] && Same(bone.localRotation, _written[i])) bone.localRotation = _base[i];
                // The 1e-12 threshold on squared distance means positions within 1e-6 units count
                // as unchanged.
                if (_has[i] && (bone.localPosition - _writtenPos[i]).sqrMagnitude < 1e-12f) bone.localPosition = _basePos[i];
                _base[i] = bone.localRotation;
                _basePos[i] = bone.localPosition;
            }
            // Held bones are snapped back to the local position captured in Add, so chained edits
            // cannot stretch limb lengths over time.
            for (var i = 0; i < _bones.Count; i++)
                if (_hold[i] && _bones[i] != null) _bones[i].localPosition = _rest[i];
        }

        /// <summary>
        /// Records whatever the caller wrote between Begin and End, so the next Begin or Restore
        /// can recognize it.
        /// </summary>
        public void End()
        {
            for (var i = 0; i < _bones.Count; i++)
            {
                var bone = _bones[i];
                if (bone == null) continue;
                _written[i] = bone.localRotation;
                _writtenPos[i] = bone.localPosition;
                _has[i] = true;
            }
        }

        // Undoes this frame's contribution without disturbing unrelated animation or another
        // effect.
        public void Restore()
        {
            for (var i = 0; i < _bones.Count; i++)
            {
                var bone = _bones[i];
                if (bone == null || !_has[i]) continue;
                if (Same(bone.localRotation, _written[i])) bone.localRotation = _base[i];
                if ((bone.localPosition - _writtenPos[i]).sqrMagnitude < 1e-12f) bone.localPosition = _basePos[i];
                _has[i] = false;
            }
        }

        /// <summary>
        /// Uses the absolute dot product because q and -q are the same rotation.
        /// </summary>
        private static bool Same(Quaternion a, Quaternion b) { return Mathf.Abs(Quaternion.Dot(a, b)) > 0.999999f; }

        private readonly List<Transform> _bones = new List<Transform>();
        private readonly List<Quaternion> _base = new List<Quaternion>();
        private readonly List<Quaternion> _written = new List<Quaternion>();
        private readonly List<Vector3> _basePos = new List<Vector3>();
        private readonly List<Vector3> _writtenPos = new List<Vector3>();
        private readonly List<bool> _has = new List<bool>();
        private readonly List<bool> _hold = new List<bool>();
        private readonly List<Vector3> _rest = new List<Vector3>();
    }
}
