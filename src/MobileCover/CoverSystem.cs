/*
 * Lets a local player who is blocking with a tower shield plant it as a persistent world object.
 * Player.Update runs Tick, which checks the deploy key, the player's state and the shield's
 * condition, then TryFind measures the shield and probes the ground and obstacles. Deploy drops
 * the item while a thread-static Pending plan is set: the DropItem patch moves the spawn to the
 * planned pose, and the drop is captured either from its Awake/Load or from DropItem's result
 * before CoverWorld.Activate runs. A nonzero State int in the drop's ZDO marks it as planted;
 * marked drops skip SlowUpdate, show CoverWorld's hover text and get CoverWorld attached by Watch.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ShieldTactics.MobileCover
{
    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    internal static class CoverItemAwakePatch
    {
        /// <summary>
        /// Every new drop passes through here; TrackCreatedDrop only acts while a plant is in
        /// progress.
        /// </summary>
        static void Postfix(ItemDrop __instance)
        {
            CoverPlacement.TrackCreatedDrop(__instance);
            CoverModule.Watch(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "Load")]
    internal static class CoverItemLoadPatch
    {
        static void Postfix(ItemDrop __instance)
        {
            CoverPlacement.TrackCreatedDrop(__instance);
            // Wear migration runs before Watch, so CoverWorld is attached to a drop whose stored
            // data has already been migrated.
            CoverWorld.MigrateWear(__instance);
            CoverModule.Watch(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "SlowUpdate")]
    internal static class CoverItemLifetimePatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the original SlowUpdate, but only for planted
        /// shields.
        /// </summary>
        static bool Prefix(ItemDrop __instance)
        {
            return !CoverModule.Marked(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "GetHoverText")]
    internal static class CoverItemHoverPatch
    {
        /// <summary>
        /// The hover text is replaced only when the drop is planted and already carries CoverWorld.
        /// </summary>
        static void Postfix(ItemDrop __instance, ref string __result)
        {
            var cover = __instance.GetComponent<CoverWorld>();
            if (cover && CoverModule.Marked(__instance))
                __result = cover.Hover();
        }
    }

    internal static class CoverKeys
    {
        /// <summary>
        /// ZDO keys are the stable hash of the prefixed name; Wear and the two RPC names stay
        /// strings.
        /// </summary>
        const string Prefix = "Garravia.ShieldTactics.cover.";
        internal const string Wear = Prefix + "wear";
        internal const string HitRpc = "ST_CoverHit";
        internal const string FxRpc = "ST_CoverFx";
        internal static readonly int State = (Prefix + "state").GetStableHashCode();
        internal static readonly int Stability = (Prefix + "stability").GetStableHashCode();
        internal static readonly int Capacity = (Prefix + "capacity").GetStableHashCode();
        internal static readonly int StabilityRate = (Prefix + "stabilityRate").GetStableHashCode();
        internal static readonly int DurabilityRate = (Prefix + "durabilityRate").GetStableHashCode();
        internal static readonly int Position = (Prefix + "position").GetStableHashCode();
        internal static readonly int Rotation = (Prefix + "rotation").GetStableHashCode();
        internal static readonly int History = (Prefix + "history").GetStableHashCode();
        internal static readonly int Alignment = (Prefix + "alignment").GetStableHashCode();
        internal static readonly int SourceCenter = (Prefix + "sourceCenter").GetStableHashCode();
        internal static readonly int Size = (Prefix + "size").GetStableHashCode();
    }

    internal static class CoverModule
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> DeployKey;
        internal static ConfigEntry<float> CapacityMultiplier;
        internal static ConfigEntry<float> StabilityLoss;
        internal static ConfigEntry<float> DurabilityLoss;
        internal static ConfigEntry<float> MaxSlope;
        /// <summary>
        /// Bound once to the non-public Player.TakeInput, so each call in Tick skips a reflection
        /// lookup.
        /// </summary>
        static readonly Func<Player, bool> TakeInput = AccessTools.MethodDelegate<Func<Player, bool>>(
            AccessTools.Method(typeof(Player), "TakeInput"));
        /// <summary>
        /// consumedFrame and consumedKey reserve the deploy key against Interact; nextDeploy is the
        /// cooldown deadline.
        /// </summary>
        static int consumedFrame = -1;
        static KeyCode consumedKey = KeyCode.None;
        static float nextDeploy;

        /// <summary>
        /// True on the frame a deploy press was taken and for as long as that key stays held. A
        /// press on frame 100 held until frame 130 blocks Interact through frame 130; Tick clears
        /// consumedKey on release.
        /// </summary>
        internal static bool UseReserved
        {
            get
            {
                return consumedFrame == Time.frameCount || (consumedKey != KeyCode.None && ZInput.GetKey(consumedKey));
            }
        }

        internal static void Configure(ConfigFile config)
        {
            Enabled = config.Bind("3 - Mobile Cover", "Enabled", true,
                "Tower shield: block + DeployKey plants the shield in the ground as physical cover. Off only stops new placements; placed shields can still be picked up.");
            DeployKey = config.Bind("3 - Mobile Cover", "DeployKey", new KeyboardShortcut(KeyCode.E),
                "While blocking with a tower shield, press this to plant it. Without blocking the key works as normal (use / pick up).");
            CapacityMultiplier = Number(config, "CapacityMultiplier", 3f, 0.5f, 10f,
                "Cover Stability at full durability = block armor x this value.");
            StabilityLoss = Number(config, "StabilityDamageFactor", 0.5f, 0.01f, 5f,
                "Fraction of each blocked hit's raw damage removed from Stability.");
            DurabilityLoss = Number(config, "DurabilityDamageFactor", 0.05f, 0.001f, 1f,
                "Fraction of each blocked hit's raw damage removed from the shield's real durability.");
            MaxSlope = Number(config, "MaxGroundSlope", 25f, 0f, 40f,
                "Steepest ground the shield can be planted on (degrees).");
        }

        static ConfigEntry<float> Number(ConfigFile config, string key, float value, float min, float max, string help)
        {
            return config.Bind("3 - Mobile Cover", key, value, new ConfigDescription(
                help, new AcceptableValueRange<float>(min, max)));
        }

        /// <summary>
        /// Requires a shield-type item with a drop prefab; the tower test itself is
        /// GuardRules.IsTower on the prefab name and the ExtraTowers setting.
        /// </summary>
        internal static bool IsTower(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null
                && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                && item.m_dropPrefab
                && GuardRules.IsTower(item.m_dropPrefab.name, Plugin.ExtraTowers.Value);
        }

        /// <summary>
        /// An invalid or missing net view counts as not planted.
        /// </summary>
        internal static bool Marked(ItemDrop drop)
        {
            if (!drop) return false;
            var view = drop.GetComponent<ZNetView>();
            return view && view.IsValid() && view.GetZDO().GetInt(CoverKeys.State) != 0;
        }

        /// <summary>
        /// Returns early when CoverWorld already exists, so it is never added twice. A planted drop
        /// turns off auto-pickup and auto-destroy and gets CoverWorld; an unplanted tower drop gets
        /// a CoverWatch that polls for the marking.
        /// </summary>
        internal static void Watch(ItemDrop drop)
        {
            if (!drop || !IsTower(drop.m_itemData)) return;
            var view = drop.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || drop.GetComponent<CoverWorld>()) return;
            if (Marked(drop))
            {
                drop.m_autoPickup = false;
                drop.m_autoDestroy = false;
                drop.gameObject.AddComponent<CoverWorld>();
            }
            else if (!drop.GetComponent<CoverWatch>())
                drop.gameObject.AddComponent<CoverWatch>();
        }

        /// <summary>
        /// Only the local player who owns the guard logic is handled. The key is reserved before
        /// the cooldown and the validity checks, so even rejected presses keep Interact from
        /// firing.
        /// </summary>
        internal static void Tick(Player player)
        {
            if (!player || player != Player.m_localPlayer || !GuardCombat.Owner(player)) return;
            if (consumedKey != KeyCode.None && !ZInput.GetKey(consumedKey)) consumedKey = KeyCode.None;
            if (Enabled == null || !Enabled.Value || !TakeInput(player) || !DeployKey.Value.IsDown()) return;
            var item = GuardCombat.LeftItem(player);
            if (!player.IsBlocking() || !IsTower(item)) return;
            consumedFrame = Time.frameCount;
            consumedKey = DeployKey.Value.MainKey;
            // With a press at time 10.0 the next deploy is allowed at 10.4; a press at 10.2 is
            // still reserved but silently ignored.
            if (Time.time < nextDeploy) return;
            nextDeploy = Time.time + 0.4f;
            if (player.IsDead() || !player.IsBlocking() || player.InAttack() || GuardCombat.HasLiveAttack(player)
                || ShieldBashCompatibility.IsBashActive
                || player.InDodge() || player.InMinorAction() || player.IsStaggering() || player.IsAttached()
                || !player.IsOnGround())
            {
                Message(player, L.S("Stand on the ground and block to plant the shield.",
                    "Kalkanı dikmek için yerde durup blok yap."));
                return;
            }
            // The shield must use durability, have positive current and maximum durability, and be
            // a single item rather than a stack.
            if (!item.m_shared.m_useDurability || item.m_durability <= 0f || item.GetMaxDurability() <= 0f || item.m_stack != 1)
            {
                Message(player, L.S("This shield is broken; repair it first.", "Bu kalkan kırık; önce tamir et."));
                return;
            }
            float capacity;
            if (!CoverRules.CanPlant(CoverWorld.PlantingStability(item, out capacity), capacity))
            {
                Message(player, L.S("The shield needs a moment to recover Stability.", "Kalkanın Stability kazanması için biraz bekle."));
                return;
            }
            CoverPlacement.Deployment plan;
            string reason;
            if (!CoverPlacement.TryFind(player, item, out plan, out reason))
                Message(player, reason);
            else
                CoverPlacement.Deploy(player, item, plan);
        }

        internal static void Message(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text);
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class CoverInputPatch
    {
        static void Prefix(Player __instance) { CoverModule.Tick(__instance); }
    }

    [HarmonyPatch(typeof(Player), "Interact")]
    internal static class CoverUsePatch
    {
        static bool Prefix(Player __instance)
        {
            return __instance != Player.m_localPlayer || !CoverModule.UseReserved;
        }
    }

    /// <summary>
    /// Polls every 0.5 s. Once the drop's ZDO shows it as planted, Watch attaches CoverWorld, and
    /// then this component removes itself.
    /// </summary>
    public sealed class CoverWatch : MonoBehaviour
    {
        private ItemDrop drop;
        private float next;

        private void Awake() { drop = GetComponent<ItemDrop>(); }

        private void Update()
        {
            if (Time.time < next) return;
            next = Time.time + 0.5f;
            if (!CoverModule.Marked(drop)) return;
            CoverModule.Watch(drop);
            Destroy(this);
        }
    }

    internal static class CoverPlacement
    {
        /// <summary>
        /// ThreadStatic keeps the plan visible to the DropItem patches and TrackCreatedDrop only on
        /// the thread running Deploy.
        /// </summary>
        [ThreadStatic]
        internal static Deployment Pending;
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftVisual =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");

        internal sealed class Deployment
        {
            internal ItemDrop.ItemData Item;
            internal ItemDrop Dropped;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal CoverShape Shape;
            internal bool InFactory;
        }

        /// <summary>
        /// Accepts a drop only inside DropItem (InFactory), only if none has been captured yet,
        /// only with the same drop prefab and only within 0.05 m of the planned position.
        /// </summary>
        internal static void TrackCreatedDrop(ItemDrop drop)
        {
            var plan = Pending;
            if (plan == null || !plan.InFactory || plan.Dropped || !drop || !drop.m_itemData.m_dropPrefab
                || drop.m_itemData.m_dropPrefab != plan.Item.m_dropPrefab
                || Vector3.Distance(drop.transform.position, plan.Position) > 0.05f) return;
            plan.Dropped = drop;
        }

        internal static bool TryFind(Player player, ItemDrop.ItemData item, out Deployment plan, out string reason)
        {
            plan = null;
            reason = L.S("No free, flat ground for the shield here.", "Kalkan için uygun ve boş bir zemin yok.");
            // Flattening the look direction can give a zero vector when looking straight down;
            // normalized stays zero, fails the 0.1 check and falls back to the body's forward.
            var forward = Vector3.ProjectOnPlane(player.GetLookDir(), Vector3.up);
            forward = forward.normalized;
            if (forward.sqrMagnitude < 0.1f) forward = player.transform.forward;
            var equipment = GuardCombat.Equipment(player);
            CoverShape shape;
            if (!equipment || !CoverShape.TryMeasure(LeftVisual(equipment), forward, out shape)) {
                reason = L.S("The shield model is not ready yet.", "Kalkanın modeli henüz hazır değil.");
                return false;
            }
            var rotation = Quaternion.LookRotation(forward, Vector3.up);
            var probe = player.transform.position + forward * 1.15f;
            int mask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
            RaycastHit hit;
            // The probe sits 1.15 m ahead and casts from 1.4 m up over 3 m, finding ground from
            // 1.4 m above to 1.6 m below the player's height.
            if (!Physics.Raycast(probe + Vector3.up * 1.4f, Vector3.down, out hit, 3f, mask, QueryTriggerInteraction.Ignore)) return false;
            if (!Ground(hit) || Vector3.Angle(hit.normal, Vector3.up) > CoverModule.MaxSlope.Value) return false;
            if (Mathf.Abs(hit.point.y - player.transform.position.y) > 0.6f) return false;
            var planted = hit.point.y;
            // Side probes sit at ±42% of the shield's width, and each must be ground within the
            // slope limit and within 0.18 m of the centre hit. With width 1.0 and heights 10.0,
            // 10.05 and 9.95, planted becomes 10.05 and contact 10.065.
            foreach (var offset in new[] { -0.42f, 0.42f }) {
                RaycastHit side;
                if (!Physics.Raycast(hit.point + rotation * Vector3.right * (shape.Size.x * offset) + Vector3.up * 0.5f,
                        Vector3.down, out side, 1f, mask, QueryTriggerInteraction.Ignore)
                    || !Ground(side) || Vector3.Angle(side.normal, Vector3.up) > CoverModule.MaxSlope.Value
                    || Mathf.Abs(side.point.y - hit.point.y) > 0.18f)
                    return false;
                planted = Mathf.Max(planted, side.point.y);
            }
            var contact = new Vector3(hit.point.x, planted + 0.015f, hit.point.z);
            var center = contact + Vector3.up * (shape.Size.y * 0.5f);
            RaycastHit blocking;
            // Checks the line from chest height (0.9 m) to the shield centre; a hit on the ground
            // collider or within 0.05 m of the centre does not count.
            if (Physics.Linecast(player.transform.position + Vector3.up * 0.9f, center,
                    out blocking, mask, QueryTriggerInteraction.Ignore)
                && blocking.collider != hit.collider && Vector3.Distance(blocking.point, center) > 0.05f) {
                reason = L.S("A wall or obstacle is in the way.", "Önündeki duvar ya da engel kalkanı dikmeye izin vermiyor.");
                return false;
            }
            // The box is slightly smaller than the shield, with minimum half-extents, and also
            // covers characters; colliders whose top is at most 0.07 m above contact are ignored.
            var safety = new Vector3(shape.Size.x * 0.48f,
                Mathf.Max(0.1f, shape.Size.y * 0.5f - 0.08f), Mathf.Max(0.035f, shape.Size.z * 0.48f));
            foreach (var hitCollider in Physics.OverlapBox(center, safety, rotation, mask | LayerMask.GetMask("character", "character_net"), QueryTriggerInteraction.Ignore)) {
                if (hitCollider == hit.collider || hitCollider.bounds.max.y <= contact.y + 0.07f)
                    continue;
                reason = L.S("That spot is occupied.", "Kalkanın dikileceği yer dolu.");
                return false;
            }
            plan = new Deployment { Item = item, Position = contact, Rotation = rotation, Shape = shape };
            return true;
        }

        /// <summary>
        /// Characters, item drops and non-kinematic rigidbodies do not count as ground.
        /// </summary>
        static bool Ground(RaycastHit hit)
        {
            return hit.collider && !hit.collider.GetComponentInParent<Character>()
                && !hit.collider.GetComponentInParent<ItemDrop>()
                && (!hit.rigidbody || hit.rigidbody.isKinematic);
        }

        internal static void Deploy(Player player, ItemDrop.ItemData item, Deployment plan)
        {
            // Pending is restored in finally, so a nested or failed deploy never leaves a stale
            // plan behind.
            var previous = Pending;
            try
            {
                Pending = plan;
                player.GetComponent<GuardPose>()?.CancelAttack();
                // When the drop fails or none was captured, the shield is re-equipped if it is
                // still in the inventory.
                if (!player.DropItem(player.GetInventory(), item, 1) || !plan.Dropped)
                {
                    if (player.GetInventory().ContainsItem(item)) player.EquipItem(item);
                    CoverModule.Message(player, L.S("Could not plant the shield.", "Kalkan dikilemedi."));
                    return;
                }
                CoverWorld.Activate(plan.Dropped, plan);
                CoverModule.Message(player, L.S("Shield planted as cover. Press E on it to pick it up.",
                    "Kalkan siper olarak dikildi. Geri almak için E."));
            }
            catch (Exception exception)
            {
                var returned = player.GetInventory().ContainsItem(item);
                // CoverRules decides whether the item goes back into the inventory; otherwise a
                // captured drop whose item has left the inventory is preserved in the world.
                if (CoverRules.RestoreInventoryAfterFailure(returned, plan.Dropped != null)) {
                    if (!player.GetInventory().AddItem(item))
                        Plugin.ModLog.LogError("MobileCover: could not return the shield to the inventory after a failed drop.");
                } else if (plan.Dropped && !returned)
                    CoverWorld.PreserveItem(plan.Dropped, item);
                Plugin.ModLog.LogError("MobileCover placement error: " + exception);
                CoverModule.Message(player, L.S("Placement failed; check your inventory or the ground for the shield.",
                    "Dikme tamamlanamadı; kalkanı envanterde ya da yerde ara."));
            }
            finally { Pending = previous; }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "DropItem")]
    internal static class CoverDropCapturePatch
    {
        /// <summary>
        /// Redirects the spawn to the planned pose and sets InFactory, so the drop's own Awake/Load
        /// can be captured by TrackCreatedDrop.
        /// </summary>
        static void Prefix(ItemDrop.ItemData item, ref Vector3 position, ref Quaternion rotation)
        {
            var plan = CoverPlacement.Pending;
            if (plan == null || item != plan.Item) return;
            position = plan.Position;
            rotation = plan.Rotation;
            plan.InFactory = true;
        }

        /// <summary>
        /// Clears InFactory even when DropItem throws; returning __exception leaves the exception
        /// unchanged.
        /// </summary>
        static Exception Finalizer(ItemDrop.ItemData item, Exception __exception)
        {
            var plan = CoverPlacement.Pending;
            if (plan != null && item == plan.Item) plan.InFactory = false;
            return __exception;
        }

        /// <summary>
        /// Records the returned drop, replacing any drop captured earlier for the same plan.
        /// </summary>
        static void Postfix(ItemDrop.ItemData item, ItemDrop __result)
        {
            var plan = CoverPlacement.Pending;
            if (plan != null && item == plan.Item) plan.Dropped = __result;
        }
    }
}
