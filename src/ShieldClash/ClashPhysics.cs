/*
 * Flat-plane geometry for the clash, built from each character's scaled capsule: Contact decides
 * whether an enemy stands close in front of the player with clear line of sight, and CanStep
 * sweeps a slightly slimmer capsule along a proposed move to check that no wall or third character
 * blocks it and that level ground lies under the destination.
 */
using HarmonyLib;
using UnityEngine;

namespace ShieldTactics.ShieldClash
{
    internal static class ClashPhysics
    {
        /// <summary>
        /// Rebuilt on each access; covers terrain, build pieces and static geometry but not
        /// characters.
        /// </summary>
        private static int Solids => LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
        internal static Vector3 Flat(Vector3 v) { return Vector3.ProjectOnPlane(v, Vector3.up); }
        internal static float Height(Character c)
        {
            CapsuleCollider cap = ClashModule.Capsule(c);
            // Never shorter than the capsule's diameter.
            return Mathf.Max(cap.height * Mathf.Abs(cap.transform.lossyScale.y), Radius(c) * 2f);
        }
        internal static float Radius(Character c)
        {
            CapsuleCollider cap = ClashModule.Capsule(c);
            Vector3 scale = cap.transform.lossyScale;
            return cap.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        }

        internal static bool Contact(Character enemy, Player player, out Vector3 axis, out float distance)
        {
            Vector3 delta = Flat(enemy.transform.position - player.transform.position);
            distance = delta.magnitude;
            axis = delta.normalized;
            // Reach is both radii plus 0.45 m; radii 0.5 and 0.4 give 1.35 m.
            float limit = Radius(enemy) + Radius(player) + 0.45f;
            Vector3 forward = Flat(player.GetLookDir()).normalized;
            // A dot of 0.75 keeps the enemy within about 41 degrees of the look direction, and
            // feet may differ in height by at most 0.55 m.
            return distance > 0.3f && distance <= limit && Vector3.Dot(axis, forward) >= 0.75f &&
                Mathf.Abs(enemy.transform.position.y - player.transform.position.y) <= 0.55f &&
                !Physics.Linecast(player.GetCenterPoint(), enemy.GetCenterPoint(), Solids,
                    QueryTriggerInteraction.Ignore);
        }

        internal static bool CanStep(Character character, Character partner, Vector3 delta)
        {
            if (delta.sqrMagnitude < 0.000001f) return true;
            // Shrunk by 8% with a 0.15 m floor, and the bottom sphere is lifted 0.09 m above the
            // feet.
            float radius = Mathf.Max(0.15f, Radius(character) * 0.92f);
            float height = Mathf.Max(radius * 2f + 0.1f, Height(character));
            CapsuleCollider own = ClashModule.Capsule(character);
            Vector3 feet = own.transform.TransformPoint(own.center) -
                Vector3.up * (Height(character) * 0.5f);
            Vector3 a = feet + Vector3.up * (radius + 0.09f);
            Vector3 b = feet + Vector3.up * (height - radius);
            int solids = Solids | LayerMask.GetMask("character", "character_net");
            foreach (RaycastHit hit in Physics.CapsuleCastAll(a, b, radius, delta.normalized,
                delta.magnitude + 0.045f, solids, QueryTriggerInteraction.Ignore))
            {
                Character other = hit.collider.GetComponentInParent<Character>();
                // Hits on the mover, its partner, or surfaces facing mostly up (normal y above
                // 0.6) do not block.
                if (other != character && other != partner && hit.normal.y <= 0.6f) return false;
            }
            RaycastHit ground;
            // The ray starts 0.5 m above the destination feet and reaches 0.45 m below them.
            if (!Physics.Raycast(feet + delta + Vector3.up * 0.5f, Vector3.down,
                out ground, 0.95f, Solids, QueryTriggerInteraction.Ignore)) return false;
            // Ground must be near level (normal y at least 0.8) and within 0.35 m of the current
            // foot height, which rejects ledges and tall steps.
            return ground.normal.y >= 0.8f && Mathf.Abs(ground.point.y - feet.y) <= 0.35f;
        }
    }
}
