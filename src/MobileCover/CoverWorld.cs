/*
 * The planted shield: a component on the dropped tower shield whose ZDO CoverWorld.Activate has
 * marked. Its stability, capacity, loss rates and pose live in that ZDO; its wear record and
 * durability live on the dropped item, so picking it up keeps them. Hits that cross its shape
 * (the shield's prism profile, or the measured box) are absorbed by the owner; other clients hand
 * them on through CoverKeys.HitRpc, and CoverKeys.FxRpc shows the block effect everywhere.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ShieldTactics.MobileCover
{
    internal sealed class CoverWorld : MonoBehaviour
    {
        internal static readonly List<CoverWorld> Instances = new List<CoverWorld>();
        private ItemDrop drop;
        private ZNetView view;
        private Vector3[] vertices;
        private int[] triangles;

        private ZDO Zdo => view && view.IsValid() ? view.GetZDO() : null;
        internal bool Standing => Zdo != null && Zdo.GetInt(CoverKeys.State) == CoverRules.Standing;
        private static long Now => ZNet.instance.GetTime().Ticks;

        private void Awake()
        {
            drop = GetComponent<ItemDrop>();
            view = GetComponent<ZNetView>();
            view.Register<string, Vector3, float>(CoverKeys.HitRpc, (sender, token, point, damage) => Apply(token, point, damage));
            view.Register<Vector3>(CoverKeys.FxRpc, (sender, point) =>
                drop.m_itemData.m_shared.m_blockEffect?.Create(point, Quaternion.identity));
            Instances.Add(this);
        }

        private void OnDestroy() { Instances.Remove(this); }

        /// <summary>Holds the stored pose.</summary>
        private void Update()
        {
            ZDO zdo = Zdo;
            if (zdo == null) return;
            transform.SetPositionAndRotation(zdo.GetVec3(CoverKeys.Position, transform.position), zdo.GetQuaternion(CoverKeys.Rotation, transform.rotation));
        }

        /// <summary>A planted drop whose item lacks a wear record gets one from its stored stability.</summary>
        internal static void MigrateWear(ItemDrop drop)
        {
            ZNetView view = drop ? drop.GetComponent<ZNetView>() : null;
            if (!CoverModule.Marked(drop) || !view.IsOwner() || drop.m_itemData.m_customData.ContainsKey(CoverKeys.Wear)) return;
            drop.m_itemData.m_customData[CoverKeys.Wear] = CoverRules.RecordWear(view.GetZDO().GetFloat(CoverKeys.Stability), Now);
            drop.Save();
        }

        /// <summary>Returns the item's current stability from its wear record, and its capacity.</summary>
        internal static float PlantingStability(ItemDrop.ItemData item, out float capacity)
        {
            capacity = CoverRules.Capacity(item.m_shared.m_blockPower, item.m_durability, item.GetMaxDurability(), CoverModule.CapacityMultiplier.Value);
            item.m_customData.TryGetValue(CoverKeys.Wear, out string wear);
            return CoverRules.CurrentStability(capacity, wear, Now, capacity);
        }

        /// <summary>
        /// Stands the drop so its measured box is upright on the contact point, facing the plan's
        /// direction, and writes the cover state into its ZDO.
        /// </summary>
        internal static void Activate(ItemDrop drop, CoverPlacement.Deployment plan)
        {
            ZDO zdo = drop.GetComponent<ZNetView>().GetZDO();
            Quaternion rotation = plan.Rotation * plan.Shape.Alignment;
            Vector3 position = plan.Position + Vector3.up * (plan.Shape.Size.y * 0.5f) - rotation * plan.Shape.Center;
            float stability = PlantingStability(drop.m_itemData, out float capacity);
            zdo.Set(CoverKeys.State, CoverRules.Standing);
            zdo.Set(CoverKeys.Stability, stability);
            zdo.Set(CoverKeys.Capacity, capacity);
            zdo.Set(CoverKeys.StabilityRate, CoverModule.StabilityLoss.Value);
            zdo.Set(CoverKeys.DurabilityRate, CoverModule.DurabilityLoss.Value);
            zdo.Set(CoverKeys.Position, position);
            zdo.Set(CoverKeys.Rotation, rotation);
            zdo.Set(CoverKeys.Alignment, plan.Shape.Alignment);
            zdo.Set(CoverKeys.SourceCenter, plan.Shape.Center);
            zdo.Set(CoverKeys.Size, plan.Shape.Size);
            drop.transform.SetPositionAndRotation(position, rotation);
            drop.m_autoPickup = false;
            drop.m_autoDestroy = false;
            CoverModule.Watch(drop);
        }

        /// <summary>Puts the item that left the inventory on the drop and keeps the drop from despawning.</summary>
        internal static void PreserveItem(ItemDrop drop, ItemDrop.ItemData item)
        {
            drop.m_itemData = item;
            drop.m_autoDestroy = false;
            drop.Save();
        }

        private float Stability()
        {
            ZDO zdo = Zdo;
            drop.m_itemData.m_customData.TryGetValue(CoverKeys.Wear, out string wear);
            return CoverRules.CurrentStability(zdo.GetFloat(CoverKeys.Capacity), wear, Now, zdo.GetFloat(CoverKeys.Stability));
        }

        internal string Hover()
        {
            string stability = Mathf.FloorToInt(Stability()) + "/" + Mathf.FloorToInt(Zdo.GetFloat(CoverKeys.Capacity));
            return drop.m_itemData.m_shared.m_name + (Standing
                ? L.S("\nPlanted cover, Stability " + stability + "\n[E] Pick up", "\nDikili siper, Stability " + stability + "\n[E] Geri al")
                : L.S("\nFallen cover\n[E] Pick up", "\nDevrilmiş siper\n[E] Geri al"));
        }

        /// <summary>
        /// Where the segment first meets the cover's solid (its start when it begins inside), while
        /// the cover occludes: standing, or standing when the current strike began.
        /// </summary>
        internal bool Intersects(Vector3 from, Vector3 to, out Vector3 point, out float length)
        {
            point = default; length = 0f;
            ZDO zdo = Zdo;
            CoverStrikeScope strike = CoverStrikeScope.Current;
            if (zdo == null || !CoverRules.Occludes(zdo.GetInt(CoverKeys.State), strike != null && strike.HadStanding(this))) return false;
            if (vertices == null) Solid(zdo).Build(out vertices, out triangles);
            Vector3 a = transform.InverseTransformPoint(from), d = transform.InverseTransformPoint(to) - a;
            float nearest = float.PositiveInfinity;
            int crossings = 0;
            for (int i = 0; i < triangles.Length; i += 3)
            {
                // Moller-Trumbore: t is the fraction along the segment where it meets the triangle.
                Vector3 p0 = vertices[triangles[i]], e1 = vertices[triangles[i + 1]] - p0, e2 = vertices[triangles[i + 2]] - p0;
                Vector3 h = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, h);
                if (Mathf.Abs(det) < 1e-9f) continue;
                Vector3 s = a - p0;
                float u = Vector3.Dot(s, h) / det;
                Vector3 q = Vector3.Cross(s, e1);
                float v = Vector3.Dot(d, q) / det, t = Vector3.Dot(e2, q) / det;
                if (u < 0f || v < 0f || u + v > 1f || t < 0f) continue;
                crossings++;
                if (t <= 1f && t < nearest) nearest = t;
            }
            // An odd number of crossings along the whole ray means the segment starts inside.
            if (crossings % 2 == 1) nearest = 0f;
            if (float.IsPositiveInfinity(nearest)) return false;
            point = from + (to - from) * nearest;
            length = Vector3.Distance(from, point);
            return true;
        }

        /// <summary>The shield's prism profile, or else the measured box as a four-sided prism, in the drop's space.</summary>
        private CoverPrism Solid(ZDO zdo)
        {
            CoverPrism prism = CoverProfiles.Get(drop.m_itemData.m_dropPrefab ? drop.m_itemData.m_dropPrefab.name : null);
            if (prism != null) return prism;
            Vector3 size = zdo.GetVec3(CoverKeys.Size, Vector3.one), center = zdo.GetVec3(CoverKeys.SourceCenter, Vector3.zero);
            Quaternion back = Quaternion.Inverse(zdo.GetQuaternion(CoverKeys.Alignment, Quaternion.identity));
            var outline = new Vector3[4];
            for (int i = 0; i < 4; i++)
                outline[i] = center + back * new Vector3(size.x * (i == 1 || i == 2 ? 0.5f : -0.5f), size.y * (i < 2 ? -0.5f : 0.5f), 0f);
            return new CoverPrism(outline, back * Vector3.forward, size.z);
        }

        /// <summary>Owners take the hit; other clients send it to the owner.</summary>
        internal void Absorb(HitData hit, string token, Vector3 point)
        {
            if (view.IsOwner()) Apply(token, point, hit.GetTotalDamage());
            else view.InvokeRPC(CoverKeys.HitRpc, token, point, hit.GetTotalDamage());
        }

        /// <summary>
        /// A token seen before is ignored; otherwise CoverRules.Hit lowers stability and the item's
        /// durability, the wear record is updated, and at zero the cover falls.
        /// </summary>
        private void Apply(string token, Vector3 point, float damage)
        {
            ZDO zdo = Zdo;
            if (zdo == null || !view.IsOwner()) return;
            var history = new HitReplayWindow(zdo.GetString(CoverKeys.History));
            if (!history.Remember(token)) return;
            zdo.Set(CoverKeys.History, history.Save());
            ItemDrop.ItemData item = drop.m_itemData;
            CoverRules.HitResult result = CoverRules.Hit(Stability(), item.m_durability, damage,
                zdo.GetFloat(CoverKeys.StabilityRate), zdo.GetFloat(CoverKeys.DurabilityRate));
            zdo.Set(CoverKeys.Stability, result.Stability);
            item.m_durability = result.Durability;
            item.m_customData[CoverKeys.Wear] = CoverRules.RecordWear(result.Stability, Now);
            if (result.Falls) zdo.Set(CoverKeys.State, CoverRules.Fallen);
            drop.Save();
            view.InvokeRPC(ZRoutedRpc.Everybody, CoverKeys.FxRpc, point);
        }
    }
}
