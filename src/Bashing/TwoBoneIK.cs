/*
 * Bends a shoulder, elbow and hand chain so the hand reaches toward a target, turning only the
 * upper and lower bones and blending from their starting rotations by weight.
 */
using UnityEngine;

namespace ShieldTactics.Bashing
{
    // Klasik iki-kemik IK: el bir hedefe, dirsek bir ipucu duzlemine taksilsin; omuz sabit kalsin.
    public static class TwoBoneIK
    {
        // weight 0..1: 1 ise hedefe tam takiliyoruz. 0 ise hicbir sey degistirilmez.
        // hint: dirsegin GITMEK ISTEDIGI yer (dunya pozisyonu).
        public static void Solve(Transform upper, Transform lower, Transform end, Vector3 target, Vector3 hint, float weight)
        {
            if (upper == null || lower == null || end == null || weight <= 0.0001f) return;

            Quaternion oUpper = upper.rotation, oLower = lower.rotation;
            Vector3 a = upper.position, b = lower.position, e = end.position;
            // Bone lengths come from the current pose on each call; a zero-length segment ends the
            // solve unchanged.
            float l1 = (b - a).magnitude, l2 = (e - b).magnitude;
            if (l1 < 1e-5f || l2 < 1e-5f) return;

            // The distance is held just short of full reach, so a target out of range gives an
            // almost straight arm and the triangle below stays valid.
            float d = Mathf.Clamp((target - a).magnitude, .001f, l1 + l2 - .001f);
            Vector3 toEnd = (e - a).normalized, toBend = (b - a).normalized, elbowToShoulder = (a - b).normalized, elbowToEnd = (e - b).normalized;
            Vector3 toTarget = (target - a).sqrMagnitude > 1e-10f ? (target - a).normalized : toEnd;

            float a0 = Mathf.Acos(Mathf.Clamp(Vector3.Dot(toEnd, toBend), -1f, 1f));        // omuz: el su an ne kadar uzak
            float b0 = Mathf.Acos(Mathf.Clamp(Vector3.Dot(elbowToShoulder, elbowToEnd), -1f, 1f));     // dirsek: el su an ne kadar acik
            float a1 = Mathf.Acos(Mathf.Clamp(Vector3.Dot(toEnd, toTarget), -1f, 1f));      // omuzun istenen degisimi
            // b1 is the shoulder's inner angle and c0 the elbow's, from the law of cosines on
            // sides l1, l2 and d; with l1 = l2 = d = 0.3, both are 60 degrees.
            float b1 = Mathf.Acos(Mathf.Clamp((l2 * l2 - l1 * l1 - d * d) / (-2f * l1 * d), -1f, 1f));
            float c0 = Mathf.Acos(Mathf.Clamp((d * d - l1 * l1 - l2 * l2) / (-2f * l1 * l2), -1f, 1f));

            // Dirsegin donecegi eksen: kol ile ipucunun duzlemi. Kol zaten dogruysa: eski duzlem.
            Vector3 normal = Vector3.Cross(e - a, hint - a);
            if (normal.sqrMagnitude < 1e-10f) normal = Vector3.Cross(e - a, b - a);
            // World up is the last fallback, for a straight arm whose hint also lies on its line.
            if (normal.sqrMagnitude < 1e-10f) normal = Vector3.Cross(e - a, Vector3.up);
            normal.Normalize();

            Vector3 planeNormal = Vector3.Cross(e - a, target - a);
            bool hasPlane = planeNormal.sqrMagnitude > 1e-10f;
            if (hasPlane) planeNormal.Normalize();

            // The elbow turns by the difference between its wanted and current inner angles.
            lower.rotation = Quaternion.AngleAxis((c0 - b0) * Mathf.Rad2Deg, normal) * lower.rotation;
            // Omuz: kolu dirsegi sabit tutarak hedefe yonlendir, sonra kol duzleminde donder.
            Quaternion shoulder = Quaternion.AngleAxis((b1 - a0) * Mathf.Rad2Deg, normal);
            Quaternion plane = hasPlane
                ? Quaternion.AngleAxis(a1 * Mathf.Rad2Deg, planeNormal)
                : Quaternion.identity;
            // The shoulder is rebuilt from its saved rotation: plane swings the arm toward the
            // target first, then shoulder opens it within the bend plane.
            upper.rotation = shoulder * plane * oUpper;

            // Below full weight, each bone slerps from its saved rotation, so weight 0.5 lands
            // halfway.
            if (weight < .9999f)
            {
                Quaternion nu = upper.rotation, nl = lower.rotation;
                upper.rotation = Quaternion.Slerp(oUpper, nu, weight);
                lower.rotation = Quaternion.Slerp(oLower, nl, weight);
            }
        }
    }
}
