/*
 * Holds the clash settings and the shared checks the other clash classes call: whether a player is
 * ready to clash with a round shield, whether a creature may be clashed, whether a character is
 * reserved by its ClashAgent, and whether the local activation key should be swallowed. Reflection
 * accessors expose private game fields and Player.TakeInput. Configure must run before any check,
 * because the checks read the entries' values.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ShieldTactics.ShieldClash
{
    internal static class ClashModule
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> ContactFeedback;
        internal static ConfigEntry<float> CostMultiplier;
        internal static ConfigEntry<float> CriticalFraction;
        internal static ConfigEntry<float> Speed;
        internal static ConfigEntry<KeyboardShortcut> ActivationKey;
        internal static ConfigEntry<float> MaxHeight;
        internal static ConfigEntry<float> MaxMass;

        internal static void Configure(ConfigFile config)
        {
            Enabled = config.Bind("4 - Shield Clash", "Enabled", true,
                "Round shield: block + ActivationKey locks shields with a close enemy so you can push and pull it. Bucklers and tower shields are not supported.");
            ActivationKey = config.Bind("4 - Shield Clash", "ActivationKey", new KeyboardShortcut(KeyCode.Q),
                "Press once while blocking with a round shield. Releasing block ends the clash without penalty.");
            // Ranged entries clamp user values; the stated 12/20/22/24 costs are ClashRules.Cost
            // at resistance 1.
            CostMultiplier = Number(config, "StaminaCostMultiplier", 1f, 0.1f, 5f, "Multiplier for the base stamina costs (hold/forward/back/side = 12/20/22/24 per second against a level 1 Draugr).");
            CriticalFraction = Number(config, "CriticalStaminaFraction", 0.15f, 0.05f, 0.5f, "When stamina falls to this fraction of maximum, the clash breaks and you are staggered.");
            Speed = Number(config, "DriveSpeed", 2.6f, 0.8f, 4f, "Push/pull speed during a clash (m/s), reduced for heavier enemies.");
            ContactFeedback = config.Bind("4 - Shield Clash", "ContactFeedback", true,
                "Shield impact effect and a short camera shake when the clash locks.");
            MaxHeight = Number(config, "MaxTargetHeight", 2.7f, 1f, 3f, "Tallest enemy (capsule height, m) that can be clashed.");
            MaxMass = Number(config, "MaxTargetMass", 150f, 40f, 250f, "Heaviest enemy (rigidbody mass) that can be clashed.");
        }
        private static ConfigEntry<float> Number(ConfigFile c, string key, float value, float min, float max, string description)
        {
            return c.Bind("4 - Shield Clash", key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
        }

        /// <summary>
        /// Reads the item hash the visible equipment shows in the left hand, used for players whose
        /// inventory is not local.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> LeftHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_leftItem");
        internal static readonly Func<Player, bool> TakeInput =
            AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));

        internal static bool Round(Player player)
        {
            VisEquipment visual = GuardCombat.Equipment(player);
            ItemDrop.ItemData shield;
            // The owner checks the real inventory item; other clients resolve the displayed
            // left-hand hash to its prefab's item data.
            if (GuardCombat.Owner(player)) shield = GuardCombat.LeftItem(player);
            else
            {
                GameObject prefab = visual && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(LeftHash(visual)) : null;
                shield = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
            }
            ItemDrop.ItemData.SharedData shared = shield?.m_shared;
            // Durability counts only for the owner, so a broken shield makes Round false for its
            // owner; the final answer rests on the drop prefab's name.
            if (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Shield &&
                (!GuardCombat.Owner(player) || !shared.m_useDurability || shield.m_durability > 0f) &&
                shield.m_dropPrefab) return ClashRules.IsRound(shield.m_dropPrefab.name);
            return false;
        }

        internal static readonly AccessTools.FieldRef<Character, Rigidbody> Body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        internal static readonly AccessTools.FieldRef<Character, CapsuleCollider> Capsule = AccessTools.FieldRefAccess<Character, CapsuleCollider>("m_collider");

        /// <summary>
        /// With localInput the player must also be taking input and no shield bash may be running.
        /// </summary>
        internal static bool Ready(Player p, bool localInput = false)
        {
            return p && Enabled.Value && Round(p) && p.IsBlocking() &&
                !p.IsDead() && !p.IsStaggering() && !p.InAttack() && !GuardCombat.HasLiveAttack(p) &&
                !p.InDodge() && !p.InMinorAction() && !p.InPlaceMode() && !p.IsAttached() && !p.IsSwimming() &&
                !p.IsDebugFlying() && p.IsOnGround() && p.CanMove() &&
                (!localInput || (TakeInput(p) && !ShieldBashCompatibility.IsBashActive));
        }

        internal static bool Eligible(Character enemy, Player player)
        {
            Humanoid h = enemy as Humanoid;
            if (h == null || enemy is Player) return false;
            MonsterAI ai = enemy.GetComponent<MonsterAI>();
            // Only awake, grounded, hostile, non-boss, untamed monster humanoids that are not
            // attacking, staggered, flying or swimming qualify.
            if (!ai || ai.IsSleeping() || enemy.IsDead() || enemy.IsBoss() || enemy.IsTamed() || enemy.IsFlying() ||
                enemy.IsSwimming() || enemy.IsStaggering() || enemy.InAttack() || GuardCombat.HasLiveAttack(h) || !enemy.IsOnGround() ||
                !BaseAI.IsEnemy(enemy, player)) return false;
            Rigidbody body = Body(enemy);
            CapsuleCollider capsule = Capsule(enemy);
            // Capsule direction 1 is the Y axis, so only upright capsules pass; mass and height
            // then go through the configured limits.
            return body && capsule && capsule.direction == 1 &&
                ClashRules.FitsBody(body.mass, ClashPhysics.Height(enemy), MaxMass.Value, MaxHeight.Value);
        }

        internal static bool Reserved(Humanoid h)
        {
            // False for null or when the character has no agent.
            if (!h) return false;
            ClashAgent a = h.GetComponent<ClashAgent>();
            return a && a.Reserved;
        }

        internal static bool ConsumesShortcut(Player player)
        {
            // Only the local player's pressed shortcut is considered.
            if (!player || player != Player.m_localPlayer || ActivationKey == null || !ActivationKey.Value.IsPressed()) return false;
            ClashAgent agent = player.GetComponent<ClashAgent>();
            bool ready = Ready(player, true);
            // Without an agent readiness alone decides; otherwise the agent weighs the held key
            // against readiness.
            return !agent ? ready : agent.ConsumesShortcut(true, ready);
        }

        internal static void Ensure(Character c)
        {
            // Adds at most one agent per character.
            if (c && !c.GetComponent<ClashAgent>()) c.gameObject.AddComponent<ClashAgent>();
        }
    }
}
