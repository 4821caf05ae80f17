// Stand-in for Epic Loot's magic effect definitions: what each effect type is called, which
// items and rarities it may go on, and its value range per rarity, read from baseconfig data.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace EpicLoot
{
    /// <summary>
    /// Which items something may go on: item type, skill, item name (prefab or shared name) and
    /// rarity, plus effects it may not share an item with. Used by effect definitions and by
    /// legendary items.
    /// </summary>
    public class MagicItemEffectRequirements
    {
        /// <summary>Never rolled at random; only placed on purpose (guaranteed effects, set bonuses).</summary>
        public bool NoRoll;
        public List<string> AllowedItemTypes = new List<string>();
        public List<string> ExcludedItemTypes = new List<string>();
        public List<string> AllowedSkillTypes = new List<string>();
        public List<string> ExcludedSkillTypes = new List<string>();
        public List<string> AllowedItemNames = new List<string>();
        public List<string> ExcludedItemNames = new List<string>();
        public List<ItemRarity> AllowedRarities = new List<ItemRarity>();
        public List<ItemRarity> ExcludedRarities = new List<ItemRarity>();
        public List<string> ExclusiveEffectTypes = new List<string>();

        /// <summary>
        /// magicEffectType, when given, may not already be on the magic item; isGuaranteed lets a
        /// NoRoll entry through because it is being placed on purpose.
        /// </summary>
        public bool CheckRequirements(ItemDrop.ItemData itemData, MagicItem magicItem, string magicEffectType, bool isGuaranteed)
        {
            if (itemData == null || itemData.m_shared == null)
            {
                return false;
            }

            if (NoRoll && !isGuaranteed)
            {
                return false;
            }

            string itemType = itemData.m_shared.m_itemType.ToString();
            if (!Passes(AllowedItemTypes, ExcludedItemTypes, itemType))
            {
                return false;
            }

            string skillType = itemData.m_shared.m_skillType.ToString();
            if (!Passes(AllowedSkillTypes, ExcludedSkillTypes, skillType))
            {
                return false;
            }

            string prefabName = itemData.m_dropPrefab != null ? itemData.m_dropPrefab.name : null;
            string sharedName = itemData.m_shared.m_name;
            if (!PassesName(prefabName, sharedName))
            {
                return false;
            }

            if (magicItem != null)
            {
                if (AllowedRarities != null && AllowedRarities.Count > 0 && !AllowedRarities.Contains(magicItem.Rarity))
                {
                    return false;
                }

                if (ExcludedRarities != null && ExcludedRarities.Contains(magicItem.Rarity))
                {
                    return false;
                }

                if (!string.IsNullOrEmpty(magicEffectType) && magicItem.HasEffect(magicEffectType))
                {
                    return false;
                }

                if (ExclusiveEffectTypes != null)
                {
                    foreach (string exclusive in ExclusiveEffectTypes)
                    {
                        if (magicItem.HasEffect(exclusive))
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        private static bool Passes(List<string> allowed, List<string> excluded, string value)
        {
            if (allowed != null && allowed.Count > 0 && !Contains(allowed, value))
            {
                return false;
            }

            return excluded == null || !Contains(excluded, value);
        }

        private bool PassesName(string prefabName, string sharedName)
        {
            if (AllowedItemNames != null && AllowedItemNames.Count > 0 && !Contains(AllowedItemNames, prefabName) && !Contains(AllowedItemNames, sharedName))
            {
                return false;
            }

            return ExcludedItemNames == null || (!Contains(ExcludedItemNames, prefabName) && !Contains(ExcludedItemNames, sharedName));
        }

        private static bool Contains(List<string> values, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            foreach (string entry in values)
            {
                if (string.Equals(entry, value, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }

    public partial class MagicItemEffectDefinition
    {
        public partial class ValueDef
        {
            public float MinValue;
            public float MaxValue;
            public float Increment;
        }

        public string Type;
        /// <summary>Text shown for the effect; {0} is replaced by the value. May be a $ localization key.</summary>
        public string DisplayText;
        public MagicItemEffectRequirements Requirements = new MagicItemEffectRequirements();
        /// <summary>Value range per rarity; an effect without any ranges is a plain flag (value 1).</summary>
        public Dictionary<ItemRarity, ValueDef> ValuesPerRarity = new Dictionary<ItemRarity, ValueDef>();
        public float SelectionWeight = 1f;
        /// <summary>The ability (baseconfig/abilities.json) a player with this effect active has.</summary>
        public string Ability;

        public bool HasRarityValues()
        {
            return ValuesPerRarity != null && ValuesPerRarity.Count > 0;
        }

        public ValueDef GetValuesForRarity(ItemRarity rarity)
        {
            if (ValuesPerRarity == null)
            {
                return null;
            }

            return ValuesPerRarity.TryGetValue(rarity, out ValueDef values) ? values : null;
        }

        /// <summary>
        /// The effect fits the item when its requirements pass and, for a random roll, it has a value
        /// range for the magic item's rarity (or no ranges at all).
        /// </summary>
        public bool CheckRequirements(ItemDrop.ItemData itemData, MagicItem magicItem, bool isGuaranteed)
        {
            if (Requirements != null && !Requirements.CheckRequirements(itemData, magicItem, Type, isGuaranteed))
            {
                return false;
            }

            if (Requirements == null && (itemData == null || (magicItem != null && magicItem.HasEffect(Type))))
            {
                return false;
            }

            if (!isGuaranteed && magicItem != null && HasRarityValues() && GetValuesForRarity(magicItem.Rarity) == null)
            {
                return false;
            }

            return true;
        }
    }

    public static partial class MagicItemEffectDefinitions
    {
        private static readonly Dictionary<string, MagicItemEffectDefinition> AllDefinitions =
            new Dictionary<string, MagicItemEffectDefinition>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<MagicItemEffectDefinition> Ordered = new List<MagicItemEffectDefinition>();

        public static MagicItemEffectDefinition Get(string type)
        {
            EpicLoot.EnsureLoaded();
            if (string.IsNullOrEmpty(type))
            {
                return null;
            }

            return AllDefinitions.TryGetValue(type, out MagicItemEffectDefinition definition) ? definition : null;
        }

        /// <summary>Every definition that may be rolled at random onto this item as it is now.</summary>
        public static List<MagicItemEffectDefinition> GetAvailableEffects(ItemDrop.ItemData itemData, MagicItem magicItem)
        {
            EpicLoot.EnsureLoaded();
            List<MagicItemEffectDefinition> result = new List<MagicItemEffectDefinition>();
            foreach (MagicItemEffectDefinition definition in Ordered)
            {
                if (definition.CheckRequirements(itemData, magicItem, false))
                {
                    result.Add(definition);
                }
            }

            return result;
        }

        internal static void Load(string path)
        {
            AllDefinitions.Clear();
            Ordered.Clear();
            if (!File.Exists(path))
            {
                return;
            }

            EffectFile file = JsonConvert.DeserializeObject<EffectFile>(File.ReadAllText(path));
            if (file == null || file.MagicItemEffects == null)
            {
                return;
            }

            foreach (MagicItemEffectDefinition definition in file.MagicItemEffects)
            {
                if (definition == null || string.IsNullOrEmpty(definition.Type) || AllDefinitions.ContainsKey(definition.Type))
                {
                    continue;
                }

                AllDefinitions[definition.Type] = definition;
                Ordered.Add(definition);
            }
        }

        private class EffectFile
        {
            public List<MagicItemEffectDefinition> MagicItemEffects;
        }
    }
}
