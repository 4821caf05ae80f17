/*
 * Zeroes the blood slash ability's damage while the Fenrir bridge is executing and leaves it
 * untouched otherwise, patching whichever GetDamage overloads exist.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Lorvirix.EpicLootRaritySets
{
    [HarmonyPatch]
    internal static class NorseBloodSlashDamageSuppressionPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the whole patch when the ability type is absent.
        /// </summary>
        private static bool Prepare()
        {
            return NorseDemigodsSuppression.FindNorseType("NorseDemigods.Abilities.AbilityBloodSlash") != null;
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            var ability = NorseDemigodsSuppression.FindNorseType("NorseDemigods.Abilities.AbilityBloodSlash");
            if (ability == null) yield break;

            // Either overload may be missing, so zero, one or two methods get patched.
            var parameterlessGetDamage = AccessTools.Method(ability, "GetDamage", Type.EmptyTypes);
            if (parameterlessGetDamage != null) yield return parameterlessGetDamage;

            var legacyGetDamage = AccessTools.Method(ability, "GetDamage", new[] { typeof(float) });
            if (legacyGetDamage != null) yield return legacyGetDamage;
        }

        private static bool Prefix(ref float __result)
        {
            // True lets the original GetDamage compute damage.
            if (!NorseFenrirBloodSlashBridge.IsBridgeExecuting) return true;

            // Returning false skips the original, so this zero is the result.
            __result = 0f;
            return false;
        }
    }
}
