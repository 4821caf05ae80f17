using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using EpicLoot;
using EpicLoot.LegendarySystem;
using Newtonsoft.Json;
using UnityEngine;

namespace Lorvirix.EpicLootRaritySets
{
    /// <summary>
    /// Boss set drops. Rules come from EpicLoot/bosssetdrops.json under the config folder, one per
    /// boss: the rarity and set item IDs it drops, the chance for each magic drop of that rarity to
    /// become one of them, and how many set drops each kill guarantees. The loot patches bracket a
    /// kill's loot tables with EnterLootTable/ExitLootTable; the list overload of
    /// RollLootTableInternal calls the single one, so nested tables of the same object share one
    /// context and the guaranteed drops are settled once, at the outermost level.
    /// </summary>
    internal static class BossSetDropController
    {
        private sealed class BossDropRule
        {
            public string Boss;
            public string Rarity;
            public List<string> SetItemIds;
            public float Chance;
            public int GuaranteedDrops;

            [JsonIgnore]
            internal ItemRarity ParsedRarity;
        }

        private sealed class BossDropFile
        {
            public List<BossDropRule> BossDrops;
        }

        private sealed class LootContext
        {
            internal string ObjectName;
            internal BossDropRule Rule;
            internal int Depth;
            internal int SetDrops;

            internal int OwedDrops => Rule == null ? 0 : Rule.GuaranteedDrops - SetDrops;
        }

        private static readonly Dictionary<string, BossDropRule> Rules = new Dictionary<string, BossDropRule>(StringComparer.OrdinalIgnoreCase);
        private static readonly Stack<LootContext> Contexts = new Stack<LootContext>();
        private static readonly Stack<LootDrop> LootDrops = new Stack<LootDrop>();
        private static readonly Stack<LootDrop> ResolveLootDrops = new Stack<LootDrop>();
        /// <summary>Resolved drops turned into a guaranteed set drop; rolling one of them always gives a set item.</summary>
        private static readonly HashSet<LootDrop> ForcedDrops = new HashSet<LootDrop>();

        private static LootContext Current => Contexts.Count > 0 ? Contexts.Peek() : null;

        private static BossDropRule ActiveRule => Current != null ? Current.Rule : null;

        /// <summary>Reads the rules; a missing file means no rules, and a broken one is logged and skipped.</summary>
        internal static void Load()
        {
            Rules.Clear();
            string path = Path.Combine(Paths.ConfigPath, "EpicLoot", "bosssetdrops.json");
            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                BossDropFile file = JsonConvert.DeserializeObject<BossDropFile>(File.ReadAllText(path));
                foreach (BossDropRule rule in file?.BossDrops ?? new List<BossDropRule>())
                {
                    if (rule == null || string.IsNullOrEmpty(rule.Boss))
                    {
                        continue;
                    }

                    if (!Enum.TryParse(rule.Rarity, true, out rule.ParsedRarity))
                    {
                        EpicLootRaritySetsPlugin.Log.LogWarning($"bosssetdrops.json: unknown rarity {rule.Rarity} for boss {rule.Boss}; rule skipped.");
                        continue;
                    }

                    rule.SetItemIds = rule.SetItemIds ?? new List<string>();
                    Rules[NormalizeObjectName(rule.Boss)] = rule;
                }

                EpicLootRaritySetsPlugin.Log.LogInfo($"Loaded boss set drop rules: {Rules.Count}");
            }
            catch (Exception ex)
            {
                EpicLootRaritySetsPlugin.Log.LogError($"Failed to load boss set drop file {path}: {ex}");
            }
        }

        internal static void EnterLootTable(string objectName, int level)
        {
            string name = NormalizeObjectName(objectName);
            LootContext context = Current;
            if (context == null || !string.Equals(context.ObjectName, name, StringComparison.OrdinalIgnoreCase))
            {
                // EnableNaturalDrops also switches the boss rules: with it off no rule is active.
                context = new LootContext { ObjectName = name };
                context.Rule = EpicLootRaritySetsPlugin.EnableNaturalDrops.Value && name != null && Rules.TryGetValue(name, out BossDropRule rule) ? rule : null;
            }

            context.Depth++;
            Contexts.Push(context);
        }

        internal static void ExitLootTable()
        {
            if (Contexts.Count == 0)
            {
                return;
            }

            Contexts.Pop().Depth--;
            if (Contexts.Count == 0)
            {
                ForcedDrops.Clear();
            }
        }

        internal static bool HasActiveBossRule()
        {
            return ActiveRule != null;
        }

        /// <summary>
        /// The active rule's chance (1 for a drop forced to be a guaranteed set drop) when one of
        /// the rule's set items fits the base item; false without a rule or a fitting item.
        /// </summary>
        internal static bool TryGetBossSetDropChance(ItemDrop.ItemData baseItem, out float chance)
        {
            chance = 0f;
            BossDropRule rule = ActiveRule;
            if (rule == null || baseItem == null || !HasFittingSetItem(rule, baseItem))
            {
                return false;
            }

            bool forced = LootDrops.Count > 0 && ForcedDrops.Contains(LootDrops.Peek());
            chance = forced ? 1f : rule.Chance;
            return true;
        }

        internal static bool TryRollBossSetItem(ItemDrop.ItemData baseItem, MagicItem originalMagicItem, ItemRarity rarity, float powerLevelMod, out MagicItem result)
        {
            result = null;
            BossDropRule rule = ActiveRule;
            return rule != null && RaritySetRegistry.TryRollSetItemFromIds(rarity, rule.SetItemIds, baseItem, originalMagicItem, powerLevelMod, out result);
        }

        internal static bool IsAllowedBossSetDrop(MagicItem magicItem)
        {
            BossDropRule rule = ActiveRule;
            return rule != null
                && magicItem != null
                && !string.IsNullOrEmpty(magicItem.LegendaryID)
                && rule.SetItemIds.Exists(id => string.Equals(id, magicItem.LegendaryID, StringComparison.OrdinalIgnoreCase));
        }

        internal static void RecordSetDrop()
        {
            if (Current != null)
            {
                Current.SetDrops++;
            }
        }

        /// <summary>At the outermost level of a boss kill, spawns the guaranteed set drops the rolls did not give.</summary>
        internal static void EnsureGuaranteedSetDrops(ref List<GameObject> result, Vector3 dropPoint, bool initializeObject)
        {
            LootContext context = Current;
            if (context == null || context.Rule == null || context.Depth != 1)
            {
                return;
            }

            while (context.OwedDrops > 0)
            {
                if (!RaritySetRegistry.TrySpawnSetItemDropFromIds(context.Rule.ParsedRarity, context.Rule.SetItemIds, dropPoint, initializeObject, out GameObject drop))
                {
                    EpicLootRaritySetsPlugin.Log.LogWarning($"Could not spawn a guaranteed {context.Rule.ParsedRarity} set drop for {context.Rule.Boss}.");
                    return;
                }

                if (result == null)
                {
                    result = new List<GameObject>();
                }

                result.Add(drop);
                context.SetDrops++;
            }
        }

        internal static void PushLootDrop(LootDrop lootDrop)
        {
            LootDrops.Push(lootDrop);
        }

        internal static void PopLootDrop()
        {
            if (LootDrops.Count > 0)
            {
                LootDrops.Pop();
            }
        }

        internal static void PushResolveLootDrop(LootDrop lootDrop)
        {
            ResolveLootDrops.Push(lootDrop);
        }

        internal static void PopResolveLootDrop()
        {
            if (ResolveLootDrops.Count > 0)
            {
                ResolveLootDrops.Pop();
            }
        }

        /// <summary>
        /// While a boss kill still owes set drops, turns the drop being resolved into one: the
        /// rule's rarity and a base item that fits one of the rule's set items (the drop's own item
        /// when it fits).
        /// </summary>
        internal static void ForceResolvedBossLootDrop(LootDrop resolved)
        {
            LootContext context = Current;
            if (resolved == null || ResolveLootDrops.Count == 0 || context == null || context.OwedDrops <= 0)
            {
                return;
            }

            BossDropRule rule = context.Rule;
            if (!RaritySetRegistry.TrySelectSetBaseItemFromIds(rule.ParsedRarity, rule.SetItemIds, resolved.Item, out string baseItemName))
            {
                return;
            }

            float[] rarity = new float[Enum.GetValues(typeof(ItemRarity)).Length];
            rarity[(int)rule.ParsedRarity] = 1f;
            resolved.Rarity = rarity;
            resolved.Item = baseItemName;
            ForcedDrops.Add(resolved);
        }

        private static bool HasFittingSetItem(BossDropRule rule, ItemDrop.ItemData baseItem)
        {
            foreach (string itemId in rule.SetItemIds)
            {
                if (!RaritySetRegistry.TryGetInfo(itemId, out LegendaryInfo info) || info == null || !info.IsSetItem)
                {
                    continue;
                }

                MagicItem requirementItem = new MagicItem { Rarity = rule.ParsedRarity };
                if (info.Requirements == null || info.Requirements.CheckRequirements(baseItem, requirementItem, null, true))
                {
                    return true;
                }
            }

            return false;
        }

        private static string NormalizeObjectName(string objectName)
        {
            if (string.IsNullOrEmpty(objectName))
            {
                return null;
            }

            string name = objectName.Trim();
            if (name.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - "(Clone)".Length).Trim();
            }

            return name;
        }
    }
}
