// CoverWorld is called by CoverSystem, CoverGeometry, ShieldBash and ShieldBashCompatibility; only its
// signatures are here so the plug-in builds. Its behaviour (issue 8: wear, planting stability,
// activation, hover text, intersection and hit absorption) is not written yet.
using System.Collections.Generic;
using UnityEngine;
namespace ShieldTactics.MobileCover
{
    internal sealed class CoverWorld : MonoBehaviour
    {
        internal static readonly List<CoverWorld> Instances = new List<CoverWorld>();
        internal bool Standing => false;
        internal static void MigrateWear(ItemDrop drop) { }
        internal static float PlantingStability(ItemDrop.ItemData item, out float stability) { stability = 0; return 0; }
        internal static void Activate(ItemDrop drop, CoverPlacement.Deployment plan) { }
        internal static void PreserveItem(ItemDrop drop, ItemDrop.ItemData item) { }
        internal string Hover() => "";
        internal bool Intersects(Vector3 from, Vector3 to, out Vector3 point, out float length) { point = default; length = 0; return false; }
        internal void Absorb(HitData hit, string token, Vector3 point) { }
    }
}
