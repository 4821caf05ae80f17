// Stand-in for Epic Loot's player extensions: the player's equipped magic items and sets, the
// set bonuses met by the equipped piece count, effect totals and the abilities those effects give.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EpicLoot.Abilities;
using EpicLoot.LegendarySystem;

namespace EpicLoot
{
    public static partial class PlayerExtensions
    {
        private static readonly ConditionalWeakTable<Player, Dictionary<string, Ability>> Abilities =
            new ConditionalWeakTable<Player, Dictionary<string, Ability>>();

        public static List<ItemDrop.ItemData> GetEquippedItems(this Player player)
        {
            List<ItemDrop.ItemData> result = new List<ItemDrop.ItemData>();
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null)
            {
                return result;
            }

            foreach (ItemDrop.ItemData item in inventory.GetEquippedItems())
            {
                if (item != null)
                {
                    result.Add(item);
                }
            }

            return result;
        }

        /// <summary>The sets that at least one equipped magic item belongs to.</summary>
        public static HashSet<LegendarySetInfo> GetEquippedSets(this Player player)
        {
            HashSet<LegendarySetInfo> sets = new HashSet<LegendarySetInfo>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (ItemDrop.ItemData item in player.GetEquippedItems())
            {
                MagicItem magicItem = item.GetMagicItem();
                if (magicItem == null || string.IsNullOrEmpty(magicItem.SetID) || !seen.Add(magicItem.SetID))
                {
                    continue;
                }

                if (UniqueLegendaryHelper.TryGetLegendarySetInfo(magicItem.SetID, out LegendarySetInfo setInfo, out _) && setInfo != null)
                {
                    sets.Add(setInfo);
                }
            }

            return sets;
        }

        /// <summary>Equipped items of the set: magic pieces with that set id and mundane pieces with that set name.</summary>
        public static List<ItemDrop.ItemData> GetEquippedSetPieces(this Player player, string setName)
        {
            List<ItemDrop.ItemData> result = player.GetMagicEquippedSetPieces(setName);
            foreach (ItemDrop.ItemData item in player.GetEquippedMundaneSetPieces(setName))
            {
                if (!result.Contains(item))
                {
                    result.Add(item);
                }
            }

            return result;
        }

        public static List<ItemDrop.ItemData> GetMagicEquippedSetPieces(this Player player, string setName)
        {
            List<ItemDrop.ItemData> result = new List<ItemDrop.ItemData>();
            if (string.IsNullOrEmpty(setName))
            {
                return result;
            }

            foreach (ItemDrop.ItemData item in player.GetEquippedItems())
            {
                MagicItem magicItem = item.GetMagicItem();
                if (magicItem != null && string.Equals(magicItem.SetID, setName, StringComparison.Ordinal))
                {
                    result.Add(item);
                }
            }

            return result;
        }

        internal static List<ItemDrop.ItemData> GetEquippedMundaneSetPieces(this Player player, string setName)
        {
            List<ItemDrop.ItemData> result = new List<ItemDrop.ItemData>();
            if (string.IsNullOrEmpty(setName))
            {
                return result;
            }

            foreach (ItemDrop.ItemData item in player.GetEquippedItems())
            {
                if (item.m_shared != null && item.m_shared.m_setName == setName)
                {
                    result.Add(item);
                }
            }

            return result;
        }

        /// <summary>
        /// The bonuses of the player's equipped sets whose piece count is reached; a null or empty
        /// effectType takes every type. A bonus without values counts 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<MagicItemEffect> GetAllActiveSetMagicEffects(this Player player, string effectType)
        {
            List<MagicItemEffect> result = new List<MagicItemEffect>();
            if (player == null)
            {
                return result;
            }

            foreach (LegendarySetInfo setInfo in player.GetEquippedSets())
            {
                if (setInfo.SetBonuses == null)
                {
                    continue;
                }

                int pieceCount = player.GetMagicEquippedSetPieces(setInfo.ID).Count;
                foreach (SetBonusInfo bonus in setInfo.SetBonuses)
                {
                    if (bonus == null || bonus.Effect == null || string.IsNullOrEmpty(bonus.Effect.Type) || pieceCount < bonus.Count)
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(effectType) && !string.Equals(bonus.Effect.Type, effectType, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    result.Add(new MagicItemEffect(bonus.Effect.Type, bonus.Effect.Values != null ? bonus.Effect.Values.MinValue : 1f));
                }
            }

            return result;
        }

        /// <summary>The effects of the equipped magic items (except ignoreThisItem) and the met set bonuses.</summary>
        public static List<MagicItemEffect> GetAllActiveMagicEffects(this Player player, string effectType = null, ItemDrop.ItemData ignoreThisItem = null)
        {
            List<MagicItemEffect> result = new List<MagicItemEffect>();
            if (player == null)
            {
                return result;
            }

            foreach (ItemDrop.ItemData item in player.GetEquippedItems())
            {
                if (item == ignoreThisItem)
                {
                    continue;
                }

                MagicItem magicItem = item.GetMagicItem();
                if (magicItem == null || magicItem.IsUnidentified)
                {
                    continue;
                }

                foreach (MagicItemEffect effect in magicItem.Effects)
                {
                    if (effect != null && (string.IsNullOrEmpty(effectType) || string.Equals(effect.EffectType, effectType, StringComparison.OrdinalIgnoreCase)))
                    {
                        result.Add(effect);
                    }
                }
            }

            List<MagicItemEffect> setEffects = GetAllActiveSetMagicEffects(player, effectType);
            if (setEffects != null)
            {
                result.AddRange(setEffects);
            }

            return result;
        }

        public static float GetTotalActiveMagicEffectValue(this Player player, string effectType, float scale, ItemDrop.ItemData ignoreThisItem)
        {
            float total = 0f;
            foreach (MagicItemEffect effect in player.GetAllActiveMagicEffects(effectType, ignoreThisItem))
            {
                total += effect.EffectValue;
            }

            return total * scale;
        }

        public static bool HasActiveMagicEffect(this Player player, string effectType, out float effectValue, float scale = 1f, ItemDrop.ItemData ignoreThisItem = null)
        {
            effectValue = 0f;
            if (player == null || string.IsNullOrEmpty(effectType))
            {
                return false;
            }

            List<MagicItemEffect> effects = player.GetAllActiveMagicEffects(effectType, ignoreThisItem);
            foreach (MagicItemEffect effect in effects)
            {
                effectValue += effect.EffectValue;
            }

            effectValue *= scale;
            return effects.Count > 0;
        }

        /// <summary>
        /// The ability with this id when one of the player's active effects gives it, else null.
        /// Each player keeps one Ability per id, so its cooldown outlives unequipping.
        /// </summary>
        public static Ability GetAbility(this Player player, string abilityId)
        {
            if (player == null || string.IsNullOrEmpty(abilityId))
            {
                return null;
            }

            bool granted = false;
            foreach (MagicItemEffect effect in player.GetAllActiveMagicEffects())
            {
                MagicItemEffectDefinition definition = MagicItemEffectDefinitions.Get(effect.EffectType);
                if (definition != null && string.Equals(definition.Ability, abilityId, StringComparison.OrdinalIgnoreCase))
                {
                    granted = true;
                    break;
                }
            }

            AbilityDefinition abilityDef = AbilityDefinitions.Get(abilityId);
            if (!granted || abilityDef == null)
            {
                return null;
            }

            Dictionary<string, Ability> abilities = Abilities.GetOrCreateValue(player);
            if (!abilities.TryGetValue(abilityDef.ID, out Ability ability))
            {
                ability = new Ability(player, abilityDef);
                abilities[abilityDef.ID] = ability;
            }

            return ability;
        }

        internal static void ClearAbilities()
        {
            Abilities.Clear();
        }
    }
}
