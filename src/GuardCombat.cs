/*
 * Decides when a player's one-handed spear attack behind a tower shield may keep the block up,
 * plus a small English or Turkish text picker. FinishStart records a ticket of the started attack,
 * weapon and shield for the owning player and publishes the guarded flag; Active later compares
 * the live state against that ticket, and AttackBreaksBlock uses Active so such attacks keep
 * blocking.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using ShieldTactics.MobileCover;
using ShieldTactics.ShieldClash;

namespace ShieldTactics
{
    internal static class L
    {
        /// <summary>
        /// Evaluated on each call, so a language switch applies at once; false while Localization
        /// is not yet created.
        /// </summary>
        internal static bool Turkish => Localization.instance != null
            && Localization.instance.GetSelectedLanguage() == "Turkish";

        internal static string S(string en, string tr) => Turkish ? tr : en;
    }

    internal static class GuardCombat
    {
        internal static readonly int GuardHash = "Garravia.ShieldTactics.guarded".GetStableHashCode();
        /// <summary>
        /// Weak keys: an entry never keeps its Humanoid alive and disappears with it.
        /// </summary>
        private static readonly ConditionalWeakTable<Humanoid, GuardTicket> Tickets = new ConditionalWeakTable<Humanoid, GuardTicket>();
        internal static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        internal static readonly AccessTools.FieldRef<Humanoid, VisEquipment> Equipment = AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
        internal static readonly AccessTools.FieldRef<Character, ZNetView> View = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Character, bool> BlockHeld = AccessTools.FieldRefAccess<Character, bool>("m_blocking");
        private static readonly AccessTools.FieldRef<Attack, bool> Done = AccessTools.FieldRefAccess<Attack, bool>("m_attackDone");
        private static readonly AccessTools.FieldRef<Attack, bool> Aborted = AccessTools.FieldRefAccess<Attack, bool>("m_abortAttack");
        /// <summary>
        /// False when not attacking; otherwise true, except for a Player whose guarded spear attack
        /// still passes Active, so a guarded thrust keeps the block while a normal swing breaks it.
        /// </summary>
        internal static bool AttackBreaksBlock(Character character)
        {
            if (!character.InAttack())
                return false;
            return !(character is Humanoid humanoid && Active(humanoid));
        }

        /// <summary>
        /// A leftover m_currentAttack that is already done or aborted counts as not live.
        /// </summary>
        internal static bool HasLiveAttack(Humanoid humanoid)
        {
            Attack attack = CurrentAttack(humanoid);
            return attack != null && !Done(attack) && !Aborted(attack);
        }

        /// <summary>
        /// Needs a one-handed Spears weapon whose attack has an animation and is Horizontal or
        /// Vertical, plus a shield with a drop prefab; GuardRules.IsTower then judges the prefab
        /// name. A null weapon or shield gives false.
        /// </summary>
        internal static bool Matches(ItemDrop.ItemData weapon, ItemDrop.ItemData shield)
        {
            ItemDrop.ItemData.SharedData spear = weapon?.m_shared;
            ItemDrop.ItemData.SharedData guard = shield?.m_shared;
            Attack attack = spear?.m_attack;
            if (spear == null || guard == null || spear.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon
                || spear.m_skillType != Skills.SkillType.Spears || attack == null
                || string.IsNullOrEmpty(attack.m_attackAnimation)
                || attack.m_attackType != Attack.AttackType.Horizontal && attack.m_attackType != Attack.AttackType.Vertical
                || guard.m_itemType != ItemDrop.ItemData.ItemType.Shield || !shield.m_dropPrefab)
                return false;
            return GuardRules.IsTower(shield.m_dropPrefab.name, Plugin.ExtraTowers.Value);
        }

        internal static bool Owner(Humanoid humanoid)
        {
            ZNetView view = View(humanoid);
            return view && view.IsValid() && view.IsOwner();
        }

        /// <summary>
        /// Owned players use the raw held-block flag minus dodge, placing, encumbrance, minor
        /// actions, stagger and death; remote players fall back to IsBlocking.
        /// </summary>
        internal static bool VisualBlockAllowed(Player player)
        {
            if (!Owner(player))
                return player.IsBlocking();
            return BlockHeld(player) && !player.InDodge() && !player.InPlaceMode() && !player.IsEncumbered()
                && !player.InMinorAction() && !player.IsStaggering() && !player.IsDead();
        }

        /// <summary>
        /// Each live value is compared to the ticket from FinishStart and GuardRules.KeepBlock
        /// combines them, so a new attack, a swapped weapon or shield, or death is passed in as
        /// false.
        /// </summary>
        internal static bool Active(Humanoid humanoid)
        {
            return Plugin.Enabled.Value && humanoid is Player && Owner(humanoid)
                && Tickets.TryGetValue(humanoid, out var saved) && saved.Attack != null
                && GuardRules.KeepBlock(
                    CurrentAttack(humanoid) == saved.Attack, Done(saved.Attack), Aborted(saved.Attack),
                    RightItem(humanoid) == saved.Weapon, LeftItem(humanoid) == saved.Shield,
                    Matches(saved.Weapon, saved.Shield), !humanoid.IsDead());
        }

        internal static void FinishStart(Humanoid humanoid, bool successful, bool guarded)
        {
            if (!successful || !(humanoid is Player) || !Owner(humanoid))
                return;
            // Removed first because ConditionalWeakTable.Add throws on an existing key, and so an
            // unguarded attack drops the previous ticket.
            Tickets.Remove(humanoid);
            if (guarded)
            {
                Tickets.Add(humanoid, new GuardTicket { Attack = CurrentAttack(humanoid), Weapon = RightItem(humanoid), Shield = LeftItem(humanoid) });
                GuardPose pose = humanoid.GetComponent<GuardPose>();
                // Uses the pose's side and height for this attack, or 0.45 and 1.15 when the
                // player has no GuardPose.
                CurrentAttack(humanoid).m_attackOffset = pose ? pose.AttackSide : 0.45f;
                CurrentAttack(humanoid).m_attackHeight = pose ? pose.AttackHeight : 1.15f;
                pose?.BeginAttack();
            }
            else
                humanoid.GetComponent<GuardPose>()?.CancelAttack();
            // Written in both cases, so an unguarded start clears an earlier true.
            View(humanoid).GetZDO().Set(GuardHash, guarded);
        }
    }
}
