/*
 * Uses a Harmony prefix on Character.Damage so the Moonvein controller can adjust each hit before
 * the original method applies it.
 */
using HarmonyLib;

namespace Lorvirix.EpicLootRaritySets
{
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class MoonveinSummonedWolfDamagePatch
    {
        private static void Prefix(HitData hit)
        {
            MoonveinAbilityController.ModifySummonedWolfDamage(hit);
        }
    }
}
