/*
 * With a tower shield and spear in guard, makes a separately loaded bash add-on give way to the
 * spear, and cancels bash pushes when cover stands between player and target. Install finds the
 * add-on's static methods, its Active getter and its BashKey setting by reflection, throws if any
 * is missing or returns the wrong type, then registers Harmony prefixes on them. Around each bash
 * hit, the hit prefix creates a CoverStrikeScope from the player's center. The push prefix reads
 * CoverStrikeScope.Current for its origin, and the finalizer disposes the scope whether or not the
 * hit throws.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using ShieldTactics.ShieldClash;
using ShieldTactics.MobileCover;
using UnityEngine;

namespace ShieldTactics
{
  /// <summary>Shares the right mouse button between ShieldBash and the spear thrust.</summary>
  internal static class ShieldBashCompatibility
  {
    internal const string PluginId = "sysarel.ShieldBash";

    /// <summary>
    /// Bound to the add-on's Active getter by Install and null until then, so IsBashActive reads
    /// false when the add-on is absent.
    /// </summary>
    private static Func<bool> bashActive;
    /// <summary>
    /// Read on every call, so a change to the add-on's key setting applies at once; the spear only
    /// takes precedence while this key is Mouse1.
    /// </summary>
    private static BepInEx.Configuration.ConfigEntry<KeyCode> bashKey;

    internal static bool IsBashActive => bashActive?.Invoke() ?? false;

    internal static void Install(Harmony harmony, ManualLogSource log)
    {
      // An absent add-on returns quietly, with nothing patched and bashActive left null.
      if (!Chainloader.PluginInfos.TryGetValue(PluginId, out PluginInfo plugin)) return;
      Type type = plugin.Instance.GetType().Assembly.GetType("ShieldBash.Bash");
      var canStart = type?.GetMethod("CanStart", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Player) }, null);
      var blocks = type?.GetMethod("BlockVanillaAttack", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Humanoid), typeof(bool) }, null);
      var active = type?.GetProperty("Active", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetGetMethod(true);
      bashKey = plugin.Instance.GetType().GetField("BashKey", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as BepInEx.Configuration.ConfigEntry<KeyCode>;
      // These checks throw before the first patch is applied.
      if (canStart == null || canStart.ReturnType != typeof(bool) || blocks == null || blocks.ReturnType != typeof(bool) ||
        active == null || bashKey == null)
        throw new InvalidOperationException("ShieldBash API changed; compatibility patch could not be applied.");

      var hit = type.GetMethod("DoHit", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Player) }, null);
      var push = type.GetMethod("Push", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
        new[] { typeof(Player), typeof(Character), typeof(Vector3) }, null);
      if (hit == null || push == null) throw new InvalidOperationException("ShieldBash cover collision API changed.");
      // CreateDelegate throws unless the getter returns exactly bool.
      bashActive = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), active);
      harmony.Patch(canStart, prefix: new HarmonyMethod(typeof(ShieldBashCompatibility), nameof(CanStartPrefix)));
      harmony.Patch(blocks, prefix: new HarmonyMethod(typeof(ShieldBashCompatibility), nameof(BlockAttackPrefix)));
      harmony.Patch(hit, prefix: new HarmonyMethod(typeof(ShieldBashCompatibility), nameof(BashHitPrefix)),
        finalizer: new HarmonyMethod(typeof(ShieldBashCompatibility), nameof(BashHitFinalizer)));
      harmony.Patch(push, prefix: new HarmonyMethod(typeof(ShieldBashCompatibility), nameof(BashPushPrefix)));
      log.LogInfo("ShieldBash compatibility: block + Left Click with tower shield + spear is reserved for the spear thrust.");
    }

    /// <summary>
    /// False for any Humanoid that is not a Player; otherwise needs the mod enabled, Owner and
    /// VisualBlockAllowed to accept the player, and the right and left items to pass Matches.
    /// </summary>
    private static bool PreferSpear(Humanoid humanoid) =>
      Plugin.Enabled.Value && humanoid is Player player && GuardCombat.Owner(player) &&
      GuardCombat.VisualBlockAllowed(player) &&
      GuardCombat.Matches(GuardCombat.RightItem(player), GuardCombat.LeftItem(player));

    /// <summary>
    /// Returning false skips the add-on's CanStart and hands back __result. A clash reservation
    /// always vetoes the bash; otherwise the veto needs the key to be Mouse1 and PreferSpear to
    /// hold, so a bash bound to Mouse4 is left to the original.
    /// </summary>
    private static bool CanStartPrefix(Player __0, ref bool __result)
    {
      if (ClashModule.Reserved(__0)) { __result = false; return false; }
      if (bashKey.Value != KeyCode.Mouse1 || !PreferSpear(__0)) return true;
      __result = false;
      return false;
    }

    /// <summary>
    /// A clash reservation forces __result true without running the original. Otherwise, when
    /// BypassBashBlock accepts the bool argument, the spear preference, the shared key and current
    /// bash activity, __result becomes false instead of the add-on's answer.
    /// </summary>
    private static bool BlockAttackPrefix(Humanoid __0, bool __1, ref bool __result)
    {
      if (ClashModule.Reserved(__0)) { __result = true; return false; }
      bool sharedSecondaryKey = bashKey.Value == KeyCode.Mouse1;
      if (!GuardRules.BypassBashBlock(__1, PreferSpear(__0), sharedSecondaryKey, IsBashActive))
        return true;
      __result = false;
      return false;
    }

    /// <summary>
    /// __state is null when the player is gone or no cover world exists, leaving the finalizer
    /// nothing to dispose.
    /// </summary>
    private static void BashHitPrefix(Player __0, out CoverStrikeScope __state) =>
      __state = __0 && CoverWorld.Instances.Count > 0 ? new(__0.GetCenterPoint()) : null;

    /// <summary>
    /// Harmony runs finalizers even when DoHit throws; returning __exception unchanged lets any
    /// exception keep propagating.
    /// </summary>
    private static Exception BashHitFinalizer(Exception __exception, CoverStrikeScope __state)
    { __state?.Dispose(); return __exception; }

    /// <summary>
    /// Returns false, skipping the push, when any live cover world intersects the segment from the
    /// strike origin to the target's center. With no current scope or a destroyed target, the
    /// original push runs.
    /// </summary>
    private static bool BashPushPrefix(Player __0, Character __1)
    {
      var strike = CoverStrikeScope.Current;
      if (strike == null || !__1) return true;
      foreach (var world in CoverWorld.Instances)
        if (world && world.Intersects(strike.Origin, __1.GetCenterPoint(), out _, out _)) return false;
      return true;
    }
  }
}
