using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lorvirix.EpicLootRaritySets
{
    /// <summary>
    /// Scales class pets: a registered pet gets its max health at once, and from then on the
    /// damage hook scales the hits it deals and reduces the hits it takes.
    /// </summary>
    internal static class ClassPetScalingController
    {
        private sealed class PetScaling
        {
            internal float DamageMultiplier;
            internal float DamageTakenReduction;
        }

        private static readonly Dictionary<Character, PetScaling> Pets = new Dictionary<Character, PetScaling>();

        internal static void Register(GameObject pet, float maxHealth, float damageMultiplier, float damageTakenReduction)
        {
            Character character = GetCharacter(pet);
            if (character == null)
            {
                return;
            }

            RemoveDestroyed();
            if (maxHealth > 0f)
            {
                character.SetMaxHealth(maxHealth);
                character.SetHealth(maxHealth);
            }

            Pets[character] = new PetScaling
            {
                DamageMultiplier = Mathf.Max(0f, damageMultiplier),
                DamageTakenReduction = Mathf.Clamp01(damageTakenReduction)
            };
        }

        internal static void Unregister(GameObject pet)
        {
            Character character = GetCharacter(pet);
            if (character != null)
            {
                Pets.Remove(character);
            }

            RemoveDestroyed();
        }

        /// <summary>Scales a hit dealt by a registered pet by its damage multiplier.</summary>
        internal static void ModifyOutgoingDamage(HitData hit)
        {
            Character attacker = hit != null ? hit.GetAttacker() : null;
            if (attacker != null && Pets.TryGetValue(attacker, out PetScaling scaling))
            {
                hit.m_damage.Modify(scaling.DamageMultiplier);
            }
        }

        /// <summary>Reduces a hit taken by a registered pet by its damage-taken reduction.</summary>
        internal static void ModifyIncomingDamage(Character target, HitData hit)
        {
            if (target != null && hit != null && Pets.TryGetValue(target, out PetScaling scaling))
            {
                hit.m_damage.Modify(1f - scaling.DamageTakenReduction);
            }
        }

        private static Character GetCharacter(GameObject pet)
        {
            return pet != null ? pet.GetComponent<Character>() ?? pet.GetComponentInChildren<Character>() : null;
        }

        private static void RemoveDestroyed()
        {
            foreach (Character character in Pets.Keys.Where(x => x == null).ToList())
            {
                Pets.Remove(character);
            }
        }
    }
}
