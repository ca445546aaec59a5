/*
 * Harmony patches hook the humanoid attack start, fixed update, player awake and attack trigger,
 * acting only on players. The attack-start prefix decides whether a guarded attack applies and
 * hands that decision to its postfix through __state. The fixed-update postfix writes the guard
 * flag to the networked object each tick while GuardCombat.Owner holds.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ShieldTactics;

internal sealed class GuardTicket
{
    internal Attack Attack;
    internal ItemDrop.ItemData Weapon;
    internal ItemDrop.ItemData Shield;
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
internal static class StartAttackPatch
{
    private static void Prefix(Humanoid __instance, bool secondaryAttack, out bool __state)
    {
        // True only when the plugin is enabled, the humanoid is a player, and GuardRules.CanStart
        // accepts ownership, blocking, the secondary flag and whether right and left items match.
        __state = Plugin.Enabled.Value && __instance is Player
            && GuardRules.CanStart(GuardCombat.Owner(__instance), __instance.IsBlocking(), secondaryAttack,
                GuardCombat.Matches(GuardCombat.RightItem(__instance), GuardCombat.LeftItem(__instance)));
        // The pose is prepared before the original StartAttack runs.
        if (__state)
            __instance.GetComponent<GuardPose>()?.PrepareAttack();
    }

    private static void Postfix(Humanoid __instance, bool __result, bool __state)
    {
        // Receives the original method's result together with the prefix's decision.
        GuardCombat.FinishStart(__instance, __result, __state);
    }
}

[HarmonyPatch(typeof(Humanoid), "CustomFixedUpdate")]
internal static class SyncGuardPatch
{
    private static void Postfix(Humanoid __instance)
    {
        if (!(__instance is Player) || !GuardCombat.Owner(__instance)) return;
        // The flag is true only while the guard is active and the player is blocking, so it drops
        // as soon as either stops.
        GuardCombat.View(__instance).GetZDO().Set(GuardCombat.GuardHash,
            GuardCombat.Active(__instance) && __instance.IsBlocking());
    }
}

[HarmonyPatch(typeof(Player), "Awake")]
internal static class PlayerPosePatch
{
    private static void Postfix(Player __instance)
    {
        // Skips adding when a GuardPose already exists, so a repeated Awake cannot stack
        // components.
        if (!__instance.GetComponent<GuardPose>()) __instance.gameObject.AddComponent<GuardPose>();
    }
}

[HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
internal static class ImpactPosePatch
{
    private static void Prefix(Humanoid __instance)
    {
        if (!(__instance is Player) || !Plugin.Enabled.Value) return;
        __instance.GetComponent<GuardPose>()?.NotifyImpact();
    }
}
