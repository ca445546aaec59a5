/*
 * Holds yes/no rules for which shields count as tower shields and when a spear guard may start,
 * continue or skip the bash block. It also patches Humanoid.IsBlocking so its attack check goes
 * through GuardCombat.AttackBreaksBlock.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ShieldTactics
{
    internal static class GuardRules
    {
        /// <summary>
        /// Built-in tower shield prefab names, matched case-sensitively.
        /// </summary>
        private static readonly HashSet<string> Towers = new HashSet<string>(StringComparer.Ordinal)
        {
            "ShieldWoodTower", "ShieldBoneTower", "ShieldIronTower", "ShieldSerpentscale",
            "ShieldBlackmetalTower", "ShieldFlametalTower", "ShieldGoldTower"
        };

        /// <summary>
        /// Checks the built-in set, then a comma-separated extra list with items trimmed, e.g.
        /// "ShieldA, ShieldB" accepts ShieldB; a null or empty prefab is never a tower.
        /// </summary>
        internal static bool IsTower(string prefab, string additional)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return false;
            }
            if (Towers.Contains(prefab))
            {
                return true;
            }
            if (string.IsNullOrWhiteSpace(additional))
            {
                return false;
            }
            foreach (string item in additional.Split(','))
            {
                if (string.Equals(item.Trim(), prefab, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool CanStart(bool owner, bool blocking, bool secondary, bool matchingEquipment)
        {
            return owner && blocking && !secondary && matchingEquipment;
        }

        /// <summary>
        /// Every condition must hold; a different attack, weapon or shield, an aborted or finished
        /// attack, or death ends the block.
        /// </summary>
        internal static bool KeepBlock(bool sameAttack, bool done, bool aborted, bool sameWeapon,
            bool sameShield, bool matchingEquipment, bool alive)
        {
            return sameAttack && !done && !aborted && sameWeapon && sameShield
                && matchingEquipment && alive;
        }

        // A primary attack skips the bash block while the spear guard shares
        // its mouse button, unless a bash is actually active.
        internal static bool BypassBashBlock(bool secondary, bool spearGuard, bool sharedMouseButton,
            bool bashActive)
        {
            return !secondary && spearGuard && sharedMouseButton && !bashActive;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "IsBlocking")]
    internal static class IsBlockingPatch
    {
        /// <summary>
        /// Swaps each call to Character.InAttack for a static call to AttackBreaksBlock. The
        /// instance already on the stack for InAttack becomes its argument, which is why the opcode
        /// becomes Call. A count other than one throws, so the patch fails instead of applying
        /// partly.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> result = new List<CodeInstruction>(instructions);
            MethodInfo original = typeof(Character).GetMethod("InAttack");
            MethodInfo replacement = typeof(GuardCombat).GetMethod("AttackBreaksBlock",
                BindingFlags.Static | BindingFlags.NonPublic);
            int replacements = 0;
            foreach (CodeInstruction instruction in result)
            {
                if (instruction.Calls(original))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    replacements++;
                }
            }
            if (replacements != 1)
            {
                throw new InvalidOperationException(
                    "Humanoid.IsBlocking InAttack target count differs from expected: " + replacements);
            }
            return result;
        }
    }
}
