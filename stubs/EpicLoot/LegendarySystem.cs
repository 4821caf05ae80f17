// Stand-in for Epic Loot's legendary system: unique legendary and mythic items and their sets,
// read from Epic Loot's own baseconfig/legendaries.json, and the lookups on them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace EpicLoot.LegendarySystem
{
    public class GuaranteedMagicEffect
    {
        public string Type;
        public MagicItemEffectDefinition.ValueDef Values;
    }

    public partial class LegendaryInfo
    {
        public string ID;
        public string Name;
        public MagicItemEffectRequirements Requirements;
        public List<GuaranteedMagicEffect> GuaranteedMagicEffects = new List<GuaranteedMagicEffect>();
        public int GuaranteedEffectCount;
        public float SelectionWeight = 1f;
        public bool IsSetItem;
    }

    public partial class LegendarySetInfo
    {
        public string ID;
        public string Name;
        public List<string> LegendaryIDs = new List<string>();
        public List<SetBonusInfo> SetBonuses = new List<SetBonusInfo>();
    }

    public partial class SetBonusInfo
    {
        public int Count;
        public GuaranteedMagicEffect Effect;
    }

    public static partial class UniqueLegendaryHelper
    {
        private static readonly Dictionary<string, LegendaryInfo> Items = new Dictionary<string, LegendaryInfo>();
        private static readonly Dictionary<string, ItemRarity> ItemRarities = new Dictionary<string, ItemRarity>();
        private static readonly Dictionary<string, LegendarySetInfo> Sets = new Dictionary<string, LegendarySetInfo>();
        private static readonly Dictionary<string, ItemRarity> SetRarities = new Dictionary<string, ItemRarity>();
        private static readonly List<string> ItemOrder = new List<string>();
        private static readonly List<string> SetOrder = new List<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryGetLegendaryInfo(string legendaryID, out LegendaryInfo legendaryInfo)
        {
            EpicLoot.EnsureLoaded();
            legendaryInfo = null;
            return !string.IsNullOrEmpty(legendaryID) && Items.TryGetValue(legendaryID, out legendaryInfo);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryGetLegendarySetInfo(string setID, out LegendarySetInfo legendarySetInfo, out ItemRarity rarity)
        {
            EpicLoot.EnsureLoaded();
            legendarySetInfo = null;
            rarity = ItemRarity.Legendary;
            if (string.IsNullOrEmpty(setID) || !Sets.TryGetValue(setID, out legendarySetInfo))
            {
                return false;
            }

            rarity = SetRarities[setID];
            return true;
        }

        /// <summary>The id of the set that lists this legendary, or null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetSetForLegendaryItem(LegendaryInfo legendary)
        {
            EpicLoot.EnsureLoaded();
            if (legendary == null || string.IsNullOrEmpty(legendary.ID))
            {
                return null;
            }

            foreach (string setId in SetOrder)
            {
                LegendarySetInfo set = Sets[setId];
                if (set.LegendaryIDs != null && set.LegendaryIDs.Contains(legendary.ID))
                {
                    return set.ID;
                }
            }

            return null;
        }

        /// <summary>The value range of the legendary's guaranteed effect of this type, or null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MagicItemEffectDefinition.ValueDef GetLegendaryEffectValues(string legendaryID, string effectType)
        {
            if (!TryGetLegendaryInfo(legendaryID, out LegendaryInfo info) || info == null || info.GuaranteedMagicEffects == null)
            {
                return null;
            }

            foreach (GuaranteedMagicEffect effect in info.GuaranteedMagicEffects)
            {
                if (effect != null && string.Equals(effect.Type, effectType, StringComparison.OrdinalIgnoreCase))
                {
                    return effect.Values;
                }
            }

            return null;
        }

        public static bool TryGetLegendaryRarity(string legendaryID, out ItemRarity rarity)
        {
            EpicLoot.EnsureLoaded();
            rarity = ItemRarity.Legendary;
            return !string.IsNullOrEmpty(legendaryID) && ItemRarities.TryGetValue(legendaryID, out rarity);
        }

        /// <summary>Epic Loot's own legendaries of this rarity that fit the base item.</summary>
        public static List<LegendaryInfo> GetAvailableLegendaries(ItemRarity rarity, ItemDrop.ItemData baseItem, MagicItem magicItem)
        {
            EpicLoot.EnsureLoaded();
            List<LegendaryInfo> result = new List<LegendaryInfo>();
            foreach (string id in ItemOrder)
            {
                LegendaryInfo info = Items[id];
                if (ItemRarities[id] != rarity)
                {
                    continue;
                }

                if (info.Requirements == null || info.Requirements.CheckRequirements(baseItem, magicItem, null, true))
                {
                    result.Add(info);
                }
            }

            return result;
        }

        /// <summary>Epic Loot's own sets, in file order, with their rarity.</summary>
        public static List<KeyValuePair<ItemRarity, LegendarySetInfo>> GetLegendarySets()
        {
            EpicLoot.EnsureLoaded();
            List<KeyValuePair<ItemRarity, LegendarySetInfo>> result = new List<KeyValuePair<ItemRarity, LegendarySetInfo>>();
            foreach (string id in SetOrder)
            {
                result.Add(new KeyValuePair<ItemRarity, LegendarySetInfo>(SetRarities[id], Sets[id]));
            }

            return result;
        }

        /// <summary>Reads the Legendary and Mythic sections, the tiers Epic Loot itself knows.</summary>
        internal static void Load(string path)
        {
            Items.Clear();
            ItemRarities.Clear();
            Sets.Clear();
            SetRarities.Clear();
            ItemOrder.Clear();
            SetOrder.Clear();
            if (!File.Exists(path))
            {
                return;
            }

            LegendaryFile file = JsonConvert.DeserializeObject<LegendaryFile>(File.ReadAllText(path));
            if (file == null)
            {
                return;
            }

            Add(ItemRarity.Legendary, file.LegendaryItems, file.LegendarySets);
            Add(ItemRarity.Mythic, file.MythicItems, file.MythicSets);
        }

        private static void Add(ItemRarity rarity, List<LegendaryInfo> items, List<LegendarySetInfo> sets)
        {
            if (items != null)
            {
                foreach (LegendaryInfo info in items)
                {
                    if (info == null || string.IsNullOrEmpty(info.ID) || Items.ContainsKey(info.ID))
                    {
                        continue;
                    }

                    Items[info.ID] = info;
                    ItemRarities[info.ID] = rarity;
                    ItemOrder.Add(info.ID);
                }
            }

            if (sets != null)
            {
                foreach (LegendarySetInfo set in sets)
                {
                    if (set == null || string.IsNullOrEmpty(set.ID) || Sets.ContainsKey(set.ID))
                    {
                        continue;
                    }

                    Sets[set.ID] = set;
                    SetRarities[set.ID] = rarity;
                    SetOrder.Add(set.ID);
                }
            }
        }

        private class LegendaryFile
        {
            public List<LegendaryInfo> LegendaryItems;
            public List<LegendarySetInfo> LegendarySets;
            public List<LegendaryInfo> MythicItems;
            public List<LegendarySetInfo> MythicSets;
        }
    }
}
