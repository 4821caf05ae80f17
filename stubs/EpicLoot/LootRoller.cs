// Stand-in for Epic Loot's loot roller: loot tables from baseconfig/loottables.json, the chain a
// creature's death takes (tables -> drop -> resolved drop -> magic item of a rarity), effect and
// socket counts per rarity, effect rolls, the legendary cheats and spawning the drops.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using EpicLoot.LegendarySystem;
using Newtonsoft.Json;
using UnityEngine;
using Random = UnityEngine.Random;

namespace EpicLoot
{
    /// <summary>One entry of a loot table: an item (or item set) name, its weight and rarity weights.</summary>
    public partial class LootDrop
    {
        public string Item;
        public float Weight = 1f;
        /// <summary>Weights per rarity in ItemRarity order (Magic .. Ancient); null or all zero drops a plain item.</summary>
        public float[] Rarity;

        public LootDrop Clone()
        {
            return new LootDrop
            {
                Item = Item,
                Weight = Weight,
                Rarity = Rarity != null ? (float[])Rarity.Clone() : null
            };
        }

        public bool IsMagic()
        {
            if (Rarity == null)
            {
                return false;
            }

            foreach (float weight in Rarity)
            {
                if (weight > 0f)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>The loot of one object: how many drops (count, weight pairs) and what each may be.</summary>
    public partial class LootTable
    {
        public string Object;
        public List<float[]> Drops = new List<float[]>();
        public List<LootDrop> Loot = new List<LootDrop>();
    }

    /// <summary>A named group of drops a loot table entry can point at by name.</summary>
    public class LootItemSet
    {
        public string Name;
        public List<LootDrop> Loot = new List<LootDrop>();
    }

    public static partial class LootRoller
    {
        /// <summary>When set to a legendary id, the next magic item rolled is that legendary.</summary>
        public static string CheatForceLegendary;
        /// <summary>As CheatForceLegendary for a mythic id; it wins when both are set.</summary>
        public static string CheatForceMythic;

        private static readonly List<LootTable> LootTables = new List<LootTable>();
        private static readonly Dictionary<string, LootItemSet> ItemSets = new Dictionary<string, LootItemSet>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<ItemRarity, List<float[]>> EffectsPerRarity = new Dictionary<ItemRarity, List<float[]>>();
        private static readonly Dictionary<ItemRarity, List<float[]>> SocketsPerRarity = new Dictionary<ItemRarity, List<float[]>>();

        /// <summary>The loot tables for an object name (case-insensitive, "(Clone)" ignored).</summary>
        public static List<LootTable> GetLootTables(string objectName)
        {
            EpicLoot.EnsureLoaded();
            List<LootTable> result = new List<LootTable>();
            string name = StripClone(objectName);
            foreach (LootTable table in LootTables)
            {
                if (string.Equals(table.Object, name, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(table);
                }
            }

            return result;
        }

        /// <summary>What a creature's death does: rolls its loot tables and spawns the drops at dropPoint.</summary>
        public static List<GameObject> RollLootTableAndSpawnObjects(string objectName, int level, Vector3 dropPoint)
        {
            return RollLootTableInternal(GetLootTables(objectName), level, StripClone(objectName), dropPoint, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<GameObject> RollLootTableInternal(IEnumerable<LootTable> lootTables, int level, string objectName, Vector3 dropPoint, bool initializeObject)
        {
            List<GameObject> result = new List<GameObject>();
            if (lootTables == null)
            {
                return result;
            }

            foreach (LootTable lootTable in lootTables)
            {
                List<GameObject> drops = RollLootTableInternal(lootTable, level, objectName, dropPoint, initializeObject);
                if (drops != null)
                {
                    result.AddRange(drops);
                }
            }

            return result;
        }

        /// <summary>
        /// Rolls how many drops the table gives, picks each drop by weight, resolves it, spawns its
        /// item and, for a magic drop, rolls and saves the magic item. A higher creature level and
        /// the local player's Luck effect raise the luck factor.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<GameObject> RollLootTableInternal(LootTable lootTable, int level, string objectName, Vector3 dropPoint, bool initializeObject)
        {
            List<GameObject> result = new List<GameObject>();
            if (lootTable == null || lootTable.Loot == null || lootTable.Loot.Count == 0)
            {
                return result;
            }

            float luckFactor = GetLuckFactor(level);
            int dropCount = RollCount(lootTable.Drops, 0f, 0);
            for (int i = 0; i < dropCount; i++)
            {
                LootDrop lootDrop = PickWeighted(lootTable.Loot);
                if (lootDrop == null)
                {
                    continue;
                }

                LootDrop resolved = ResolveLootDrop(lootDrop, luckFactor, true);
                GameObject prefab = resolved != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(resolved.Item) : null;
                if (prefab == null)
                {
                    continue;
                }

                GameObject spawned = SpawnLootForDrop(prefab, dropPoint, initializeObject);
                ItemDrop itemDrop = spawned != null ? spawned.GetComponent<ItemDrop>() : null;
                if (itemDrop == null)
                {
                    continue;
                }

                if (resolved.IsMagic())
                {
                    MagicItem magicItem = RollMagicItem(resolved, itemDrop.m_itemData, luckFactor, 1f);
                    if (magicItem != null)
                    {
                        itemDrop.m_itemData.SaveMagicItem(magicItem);
                    }
                }

                result.Add(spawned);
            }

            return result;
        }

        /// <summary>
        /// Turns a table entry into a concrete drop: an item set name becomes one of its items, and
        /// the rarity weights are shifted toward the higher rarities by the luck factor. With
        /// rollRarity the rarity is also decided here, leaving weight only on the rolled one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LootDrop ResolveLootDrop(LootDrop lootDrop, float luckFactor, bool rollRarity)
        {
            if (lootDrop == null)
            {
                return null;
            }

            LootDrop resolved = lootDrop.Clone();
            for (int depth = 0; depth < 8 && !string.IsNullOrEmpty(resolved.Item) && ItemSets.TryGetValue(resolved.Item, out LootItemSet itemSet); depth++)
            {
                LootDrop picked = PickWeighted(itemSet.Loot);
                if (picked == null)
                {
                    return null;
                }

                float[] outerRarity = resolved.Rarity;
                resolved = picked.Clone();
                if (!resolved.IsMagic() && outerRarity != null)
                {
                    resolved.Rarity = (float[])outerRarity.Clone();
                }
            }

            if (resolved.Rarity != null && luckFactor > 0f)
            {
                for (int index = 1; index < resolved.Rarity.Length; index++)
                {
                    resolved.Rarity[index] *= 1f + luckFactor * index;
                }
            }

            if (rollRarity && resolved.IsMagic())
            {
                ItemRarity rarity = RollRarity(resolved.Rarity);
                float[] single = new float[Enum.GetValues(typeof(ItemRarity)).Length];
                single[(int)rarity] = 1f;
                resolved.Rarity = single;
            }

            return resolved;
        }

        /// <summary>Rolls the drop's rarity from its weights, then a magic item of that rarity; null for a plain drop.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MagicItem RollMagicItem(LootDrop lootDrop, ItemDrop.ItemData baseItem, float luckFactor, float powerlevelMod)
        {
            if (lootDrop == null || !lootDrop.IsMagic())
            {
                return null;
            }

            return RollMagicItem(RollRarity(lootDrop.Rarity), baseItem, luckFactor, powerlevelMod);
        }

        /// <summary>
        /// A magic item of the rarity for the base item. A cheat id Epic Loot knows (mythic first)
        /// whose requirements the base item meets gives that legendary at its own rarity. Legendary
        /// and Mythic rolls pick a fitting unique item when there is one. Luck makes more effects
        /// likelier; powerlevelMod scales the rolled values.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MagicItem RollMagicItem(ItemRarity rarity, ItemDrop.ItemData baseItem, float luckFactor, float powerlevelMod)
        {
            if (baseItem == null)
            {
                return null;
            }

            MagicItem forced = RollCheatItem(CheatForceMythic, baseItem, luckFactor, powerlevelMod) ?? RollCheatItem(CheatForceLegendary, baseItem, luckFactor, powerlevelMod);
            if (forced != null)
            {
                return forced;
            }

            MagicItem magicItem = new MagicItem { Rarity = rarity, SocketCount = RollSocketCountPerRarity(rarity) };
            if (rarity == ItemRarity.Legendary || rarity == ItemRarity.Mythic)
            {
                LegendaryInfo legendary = PickLegendary(UniqueLegendaryHelper.GetAvailableLegendaries(rarity, baseItem, magicItem));
                if (legendary != null)
                {
                    return BuildLegendary(legendary, rarity, baseItem, magicItem, luckFactor, powerlevelMod);
                }
            }

            int effectCount = RollEffectCountPerRarity(rarity, luckFactor);
            List<MagicItemEffectDefinition> available = MagicItemEffectDefinitions.GetAvailableEffects(baseItem, magicItem);
            magicItem.Effects.AddRange(RollEffects(available, rarity, effectCount, powerlevelMod));
            return magicItem;
        }

        public static int RollEffectCountPerRarity(ItemRarity rarity)
        {
            return RollEffectCountPerRarity(rarity, 0f);
        }

        public static int RollEffectCountPerRarity(ItemRarity rarity, float luckFactor)
        {
            EpicLoot.EnsureLoaded();
            return EffectsPerRarity.TryGetValue(rarity, out List<float[]> counts) ? RollCount(counts, luckFactor, 1) : 1;
        }

        public static int RollSocketCountPerRarity(ItemRarity rarity)
        {
            EpicLoot.EnsureLoaded();
            return SocketsPerRarity.TryGetValue(rarity, out List<float[]> counts) ? RollCount(counts, 0f, 0) : 0;
        }

        /// <summary>
        /// One effect of the definition: a value in the range (the given one, else the definition's
        /// for the rarity) on its increment steps, times powerLevelMod; 1 for an effect without values.
        /// </summary>
        public static MagicItemEffect RollEffect(MagicItemEffectDefinition effectDef, ItemRarity itemRarity, MagicItemEffectDefinition.ValueDef valuesOverride, float powerLevelMod)
        {
            if (effectDef == null)
            {
                return null;
            }

            MagicItemEffectDefinition.ValueDef values = valuesOverride ?? effectDef.GetValuesForRarity(itemRarity);
            if (values == null)
            {
                return new MagicItemEffect(effectDef.Type, 1f);
            }

            float min = Mathf.Min(values.MinValue, values.MaxValue);
            float max = Mathf.Max(values.MinValue, values.MaxValue);
            float value;
            if (values.Increment > 0f)
            {
                int steps = Mathf.FloorToInt((max - min) / values.Increment + 0.0001f);
                value = min + Random.Range(0, steps + 1) * values.Increment;
            }
            else
            {
                value = Random.Range(min, max);
            }

            value *= powerLevelMod;
            if (values.Increment > 0f)
            {
                value = Mathf.Round(value / values.Increment) * values.Increment;
            }

            return new MagicItemEffect(effectDef.Type, (float)Math.Round(value, 4));
        }

        /// <summary>Picks up to count different effects by selection weight, skipping ones exclusive with an earlier pick.</summary>
        public static List<MagicItemEffect> RollEffects(List<MagicItemEffectDefinition> availableEffects, ItemRarity itemRarity, int count, float powerLevelMod = 1f)
        {
            List<MagicItemEffect> result = new List<MagicItemEffect>();
            if (availableEffects == null)
            {
                return result;
            }

            List<MagicItemEffectDefinition> pool = new List<MagicItemEffectDefinition>(availableEffects);
            while (result.Count < count && pool.Count > 0)
            {
                float total = 0f;
                foreach (MagicItemEffectDefinition definition in pool)
                {
                    total += Mathf.Max(0f, definition.SelectionWeight);
                }

                MagicItemEffectDefinition picked = pool[pool.Count - 1];
                float roll = Random.Range(0f, total);
                foreach (MagicItemEffectDefinition definition in pool)
                {
                    roll -= Mathf.Max(0f, definition.SelectionWeight);
                    if (roll <= 0f && definition.SelectionWeight > 0f)
                    {
                        picked = definition;
                        break;
                    }
                }

                pool.Remove(picked);
                pool.RemoveAll(x => x.Type == picked.Type || IsExclusive(x, picked));
                MagicItemEffect effect = RollEffect(picked, itemRarity, null, powerLevelMod);
                if (effect != null)
                {
                    result.Add(effect);
                }
            }

            return result;
        }

        /// <summary>Makes a copy of the item prefab at the drop point; without initializeObject its network view stays uninitialised.</summary>
        public static GameObject SpawnLootForDrop(GameObject itemPrefab, Vector3 dropPoint, bool initializeObject)
        {
            if (itemPrefab == null)
            {
                return null;
            }

            Vector2 offset = Random.insideUnitCircle * 0.5f;
            Vector3 position = new Vector3(dropPoint.x + offset.x, dropPoint.y + 0.5f, dropPoint.z + offset.y);
            bool previousDisableInit = ZNetView.m_forceDisableInit;
            try
            {
                if (!initializeObject)
                {
                    ZNetView.m_forceDisableInit = true;
                }

                GameObject spawned = UnityEngine.Object.Instantiate(itemPrefab, position, Quaternion.identity);
                ItemDrop spawnedDrop = spawned != null ? spawned.GetComponent<ItemDrop>() : null;
                ItemDrop prefabDrop = itemPrefab.GetComponent<ItemDrop>();
                if (spawnedDrop != null && prefabDrop != null && ReferenceEquals(spawnedDrop.m_itemData, prefabDrop.m_itemData))
                {
                    // The copy must not share its item data with the prefab, or a magic item saved
                    // on the drop would end up on every later copy.
                    spawnedDrop.m_itemData = prefabDrop.m_itemData.Clone();
                }

                if (spawnedDrop != null && spawnedDrop.m_itemData != null)
                {
                    spawnedDrop.m_itemData.m_dropPrefab = itemPrefab;
                }

                return spawned;
            }
            finally
            {
                ZNetView.m_forceDisableInit = previousDisableInit;
            }
        }

        internal static void Load(string path)
        {
            LootTables.Clear();
            ItemSets.Clear();
            EffectsPerRarity.Clear();
            SocketsPerRarity.Clear();
            if (!File.Exists(path))
            {
                return;
            }

            LootFile file = JsonConvert.DeserializeObject<LootFile>(File.ReadAllText(path));
            if (file == null)
            {
                return;
            }

            if (file.LootTables != null)
            {
                LootTables.AddRange(file.LootTables.FindAll(x => x != null && !string.IsNullOrEmpty(x.Object)));
            }

            if (file.ItemSets != null)
            {
                foreach (LootItemSet itemSet in file.ItemSets)
                {
                    if (itemSet != null && !string.IsNullOrEmpty(itemSet.Name))
                    {
                        ItemSets[itemSet.Name] = itemSet;
                    }
                }
            }

            CopyCounts(file.EffectsPerRarity, EffectsPerRarity);
            CopyCounts(file.SocketsPerRarity, SocketsPerRarity);
        }

        private static void CopyCounts(Dictionary<ItemRarity, List<float[]>> source, Dictionary<ItemRarity, List<float[]>> target)
        {
            if (source == null)
            {
                return;
            }

            foreach (KeyValuePair<ItemRarity, List<float[]>> entry in source)
            {
                target[entry.Key] = entry.Value;
            }
        }

        private static MagicItem RollCheatItem(string legendaryId, ItemDrop.ItemData baseItem, float luckFactor, float powerlevelMod)
        {
            if (string.IsNullOrEmpty(legendaryId) ||
                !UniqueLegendaryHelper.TryGetLegendaryRarity(legendaryId, out ItemRarity rarity) ||
                !UniqueLegendaryHelper.TryGetLegendaryInfo(legendaryId, out LegendaryInfo info) || info == null)
            {
                return null;
            }

            MagicItem magicItem = new MagicItem { Rarity = rarity, SocketCount = RollSocketCountPerRarity(rarity) };
            if (info.Requirements != null && !info.Requirements.CheckRequirements(baseItem, magicItem, null, true))
            {
                return null;
            }

            return BuildLegendary(info, rarity, baseItem, magicItem, luckFactor, powerlevelMod);
        }

        private static MagicItem BuildLegendary(LegendaryInfo legendary, ItemRarity rarity, ItemDrop.ItemData baseItem, MagicItem magicItem, float luckFactor, float powerlevelMod)
        {
            magicItem.LegendaryID = legendary.ID;
            magicItem.DisplayName = legendary.Name;
            magicItem.SetID = UniqueLegendaryHelper.GetSetForLegendaryItem(legendary);
            if (legendary.GuaranteedMagicEffects != null)
            {
                foreach (GuaranteedMagicEffect guaranteed in legendary.GuaranteedMagicEffects)
                {
                    MagicItemEffectDefinition definition = guaranteed != null ? MagicItemEffectDefinitions.Get(guaranteed.Type) : null;
                    if (definition == null || !definition.CheckRequirements(baseItem, magicItem, true))
                    {
                        continue;
                    }

                    MagicItemEffectDefinition.ValueDef values = UniqueLegendaryHelper.GetLegendaryEffectValues(legendary.ID, guaranteed.Type) ?? guaranteed.Values;
                    MagicItemEffect effect = RollEffect(definition, rarity, values, powerlevelMod);
                    if (effect != null)
                    {
                        magicItem.Effects.Add(effect);
                    }
                }
            }

            int target = legendary.GuaranteedEffectCount > 0 ? legendary.GuaranteedEffectCount : RollEffectCountPerRarity(rarity, luckFactor);
            int missing = target - magicItem.Effects.Count;
            if (missing > 0)
            {
                magicItem.Effects.AddRange(RollEffects(MagicItemEffectDefinitions.GetAvailableEffects(baseItem, magicItem), rarity, missing, powerlevelMod));
            }

            return magicItem;
        }

        private static LegendaryInfo PickLegendary(List<LegendaryInfo> legendaries)
        {
            if (legendaries == null || legendaries.Count == 0)
            {
                return null;
            }

            float total = 0f;
            foreach (LegendaryInfo info in legendaries)
            {
                total += info.SelectionWeight > 0f ? info.SelectionWeight : 1f;
            }

            float roll = Random.Range(0f, total);
            foreach (LegendaryInfo info in legendaries)
            {
                roll -= info.SelectionWeight > 0f ? info.SelectionWeight : 1f;
                if (roll <= 0f)
                {
                    return info;
                }
            }

            return legendaries[legendaries.Count - 1];
        }

        private static bool IsExclusive(MagicItemEffectDefinition candidate, MagicItemEffectDefinition picked)
        {
            return (candidate.Requirements != null && candidate.Requirements.ExclusiveEffectTypes != null && candidate.Requirements.ExclusiveEffectTypes.Contains(picked.Type)) ||
                   (picked.Requirements != null && picked.Requirements.ExclusiveEffectTypes != null && picked.Requirements.ExclusiveEffectTypes.Contains(candidate.Type));
        }

        /// <summary>The local player's Luck effect (percent) plus a tenth for each level above 1.</summary>
        private static float GetLuckFactor(int level)
        {
            float luck = Mathf.Max(0, level - 1) * 0.1f;
            if (Player.m_localPlayer != null)
            {
                luck += Player.m_localPlayer.GetTotalActiveMagicEffectValue(MagicEffectType.Luck, 0.01f, null);
            }

            return luck;
        }

        private static ItemRarity RollRarity(float[] weights)
        {
            int count = Math.Min(weights.Length, Enum.GetValues(typeof(ItemRarity)).Length);
            float total = 0f;
            for (int index = 0; index < count; index++)
            {
                total += Mathf.Max(0f, weights[index]);
            }

            float roll = Random.Range(0f, total);
            int last = 0;
            for (int index = 0; index < count; index++)
            {
                if (weights[index] <= 0f)
                {
                    continue;
                }

                last = index;
                roll -= weights[index];
                if (roll <= 0f)
                {
                    return (ItemRarity)index;
                }
            }

            return (ItemRarity)last;
        }

        /// <summary>Rolls a count from (count, weight) pairs; luck raises the weight of the larger counts.</summary>
        private static int RollCount(List<float[]> counts, float luckFactor, int fallback)
        {
            if (counts == null || counts.Count == 0)
            {
                return fallback;
            }

            float total = 0f;
            List<float> weights = new List<float>();
            foreach (float[] pair in counts)
            {
                float weight = pair != null && pair.Length > 1 ? Mathf.Max(0f, pair[1]) * (1f + luckFactor * Mathf.Max(0f, pair[0])) : 0f;
                weights.Add(weight);
                total += weight;
            }

            if (total <= 0f)
            {
                return fallback;
            }

            float roll = Random.Range(0f, total);
            for (int index = 0; index < counts.Count; index++)
            {
                if (weights[index] <= 0f)
                {
                    continue;
                }

                roll -= weights[index];
                if (roll <= 0f)
                {
                    return Mathf.RoundToInt(counts[index][0]);
                }
            }

            return Mathf.RoundToInt(counts[counts.Count - 1][0]);
        }

        private static LootDrop PickWeighted(List<LootDrop> drops)
        {
            if (drops == null || drops.Count == 0)
            {
                return null;
            }

            float total = 0f;
            foreach (LootDrop drop in drops)
            {
                total += drop != null ? Mathf.Max(0f, drop.Weight) : 0f;
            }

            if (total <= 0f)
            {
                return null;
            }

            float roll = Random.Range(0f, total);
            LootDrop last = null;
            foreach (LootDrop drop in drops)
            {
                if (drop == null || drop.Weight <= 0f)
                {
                    continue;
                }

                last = drop;
                roll -= drop.Weight;
                if (roll <= 0f)
                {
                    return drop;
                }
            }

            return last;
        }

        private static string StripClone(string objectName)
        {
            if (string.IsNullOrEmpty(objectName))
            {
                return objectName;
            }

            return objectName.EndsWith("(Clone)", StringComparison.Ordinal) ? objectName.Substring(0, objectName.Length - "(Clone)".Length).Trim() : objectName;
        }

        private class LootFile
        {
            public Dictionary<ItemRarity, List<float[]>> EffectsPerRarity;
            public Dictionary<ItemRarity, List<float[]>> SocketsPerRarity;
            public List<LootItemSet> ItemSets;
            public List<LootTable> LootTables;
        }
    }
}
