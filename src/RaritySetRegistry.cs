/*
 * Keeps an in-memory registry of set items and sets for each rarity tier and uses it to roll,
 * force or spawn set items and to work out active set bonuses. Load fills the registry from up to
 * two JSON files. Load must run before any other call, because every lookup reads the static
 * dictionaries it rebuilds, and ItemsByRarity has no keys until then. The rolling paths filter
 * candidates by rarity and requirements, pick one with RollWeighted, and pass it to
 * BuildMagicItem, which adds guaranteed effects before random ones. The spawn and adventure paths
 * also search the game's prefab databases for a base item that meets the chosen item's
 * requirements.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using EpicLoot;
using EpicLoot.LegendarySystem;
using Newtonsoft.Json;
using UnityEngine;

namespace Lorvirix.EpicLootRaritySets
{
    /// <summary>
    /// All state is static and shared by every caller, so a second Load call replaces what earlier
    /// calls built rather than adding to it.
    /// </summary>
    internal static class RaritySetRegistry
    {
        /// <summary>
        /// Load creates one ItemsByRarity list for each of these tiers, and the loaded-count log
        /// line indexes all six, so removing a tier here makes that log line throw.
        /// </summary>
        private static readonly ItemRarity[] SupportedRarities =
        {
            ItemRarity.Magic,
            ItemRarity.Rare,
            ItemRarity.Epic,
            ItemRarity.Legendary,
            ItemRarity.Mythic,
            ItemRarity.Ancient
        };

        /// <summary>
        /// Legendary and Mythic are left out, so sets of those tiers never reach the compendium
        /// listing, and the order here is the order the compendium yields rarities in.
        /// </summary>
        private static readonly ItemRarity[] EpicLootSetCompendiumRarities =
        {
            ItemRarity.Magic,
            ItemRarity.Rare,
            ItemRarity.Epic,
            ItemRarity.Ancient
        };

        /// <summary>
        /// Each list keeps the order in which items were read, so items from legendaries.json come
        /// before those from raritysets.json.
        /// </summary>
        private static readonly Dictionary<ItemRarity, List<LegendaryInfo>> ItemsByRarity = new Dictionary<ItemRarity, List<LegendaryInfo>>();
        /// <summary>
        /// Uses the default case-sensitive comparer, so lookups by item ID must match the case used
        /// in the JSON exactly.
        /// </summary>
        private static readonly Dictionary<string, LegendaryInfo> ItemById = new Dictionary<string, LegendaryInfo>();
        /// <summary>
        /// Always holds the same keys as ItemById and records the tier of the file section each
        /// item came from.
        /// </summary>
        private static readonly Dictionary<string, ItemRarity> ItemRarityById = new Dictionary<string, ItemRarity>();
        private static readonly Dictionary<string, LegendarySetInfo> SetById = new Dictionary<string, LegendarySetInfo>();
        /// <summary>
        /// Always holds the same keys as SetById, so TryGetSetInfo can index it directly after a
        /// successful SetById hit.
        /// </summary>
        private static readonly Dictionary<string, ItemRarity> SetRarityById = new Dictionary<string, ItemRarity>();
        /// <summary>
        /// Maps a piece's item ID to the ID of the set that lists it; if two sets list the same
        /// item, the set read later overwrites the entry.
        /// </summary>
        private static readonly Dictionary<string, string> SetIdByItemId = new Dictionary<string, string>();

        /// <summary>
        /// Ordered lists of preferred base prefab names for custom item IDs, searched
        /// case-insensitively; FindAdventureBaseItem tries these names in order before it falls
        /// back to scanning all prefabs.
        /// </summary>
        private static readonly Dictionary<string, string[]> AdventureBaseItemsByCustomId = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            // Hellsyng
            { "EpicHellsyngWitchfinderArbalest", new[] { "CrossbowArbalest" } },
            { "EpicHellsyngWidebrim", new[] { "HelmetCarapace", "HelmetPadded", "HelmetDrake" } },
            { "EpicHellsyngLongcoat", new[] { "ArmorCarapaceChest", "ArmorPaddedCuirass", "ArmorIronChest" } },
            { "EpicHellsyngBoots", new[] { "ArmorCarapaceLegs", "ArmorPaddedGreaves", "ArmorIronLegs" } },

            // Thor
            { "EpicThorReturningAxe", new[] { "AxeJotunBane", "AxeBlackMetal", "AxeIron" } },
            { "EpicThorStormHelm", new[] { "HelmetCarapace", "HelmetPadded", "HelmetDrake" } },
            { "EpicThorThunderHarness", new[] { "ArmorCarapaceChest", "ArmorPaddedCuirass", "ArmorIronChest" } },
            { "EpicThorStormstride", new[] { "ArmorCarapaceLegs", "ArmorPaddedGreaves", "ArmorIronLegs" } },

            // Floki
            { "EpicFlokiShipwrightHammer", new[] { "Hammer" } },
            { "EpicFlokiTarredHarness", new[] { "ArmorPaddedCuirass", "ArmorCarapaceChest", "ArmorIronChest" } },
            { "EpicFlokiDockstride", new[] { "ArmorPaddedGreaves", "ArmorCarapaceLegs", "ArmorIronLegs" } },
            { "EpicFlokiSailclothMantle", new[] { "CapeLox", "CapeFeather", "CapeWolf" } },

            // Shared custom item used by Hraesvelgr and Moonvein.
            { "EpicHraesvelgrLeatherQuiver", new[] { "LeatherQuiver" } },
            { "EpicMoonveinLeatherQuiver", new[] { "LeatherQuiver" } },
            { "HraesvelgrLeatherQuiver", new[] { "LeatherQuiver" } },
            { "MoonveinLeatherQuiver", new[] { "LeatherQuiver" } },
            { "MythicHraesvelgrLeatherQuiver", new[] { "LeatherQuiver" } },
            { "MythicMoonveinLeatherQuiver", new[] { "LeatherQuiver" } },
            { "AncientHraesvelgrLeatherQuiver", new[] { "LeatherQuiver" } },
            { "AncientMoonveinLeatherQuiver", new[] { "LeatherQuiver" } }
        };

        /// <summary>
        /// Clears and rebuilds all registry tables; the clearing comes first so a reload never
        /// keeps items or sets from an earlier load.
        /// </summary>
        internal static void Load()
        {
            ItemsByRarity.Clear();
            ItemById.Clear();
            ItemRarityById.Clear();
            SetById.Clear();
            SetRarityById.Clear();
            SetIdByItemId.Clear();
            // Every supported tier gets an empty list even when no file defines it, so later
            // ItemsByRarity[rarity] indexing on these tiers cannot throw.
            foreach (ItemRarity rarity in SupportedRarities)
            {
                ItemsByRarity[rarity] = new List<LegendaryInfo>();
            }

            // A null config entry counts as enabled, so Load still reads the file if it runs
            // before the plugin's config entries are bound.
            if (EpicLootRaritySetsPlugin.ReadLegendariesJson == null || EpicLootRaritySetsPlugin.ReadLegendariesJson.Value)
            {
                // Read first, so when an ID appears in both files, AddRarity keeps this file's
                // definition and warns about the later one.
                LoadFile(Path.Combine(Paths.ConfigPath, "EpicLoot", "baseconfig", "legendaries.json"));
            }

            if (EpicLootRaritySetsPlugin.ReadRaritySetsJson == null || EpicLootRaritySetsPlugin.ReadRaritySetsJson.Value)
            {
                LoadFile(Path.Combine(Paths.ConfigPath, "EpicLoot", "raritysets.json"));
            }

            EpicLootRaritySetsPlugin.Log.LogInfo($"Loaded rarity sets: Magic={ItemsByRarity[ItemRarity.Magic].Count}, Rare={ItemsByRarity[ItemRarity.Rare].Count}, Epic={ItemsByRarity[ItemRarity.Epic].Count}, Legendary={ItemsByRarity[ItemRarity.Legendary].Count}, Mythic={ItemsByRarity[ItemRarity.Mythic].Count}, Ancient={ItemsByRarity[ItemRarity.Ancient].Count}");
        }

        /// <summary>
        /// Null or empty IDs return false straight away, because Dictionary.TryGetValue throws on a
        /// null key.
        /// </summary>
        internal static bool TryGetInfo(string itemId, out LegendaryInfo info)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                info = null;
                return false;
            }

            return ItemById.TryGetValue(itemId, out info);
        }

        /// <summary>
        /// On failure the rarity out value is set to Magic only as a filler, so callers must check
        /// the return value before they trust it.
        /// </summary>
        internal static bool TryGetSetInfo(string setId, out LegendarySetInfo setInfo, out ItemRarity rarity)
        {
            if (string.IsNullOrEmpty(setId))
            {
                setInfo = null;
                rarity = ItemRarity.Magic;
                return false;
            }

            if (SetById.TryGetValue(setId, out setInfo))
            {
                rarity = SetRarityById[setId];
                return true;
            }

            rarity = ItemRarity.Magic;
            return false;
        }

        /// <summary>
        /// Returns null for items that no loaded set lists, including items whose ID is missing.
        /// </summary>
        internal static string GetSetForItem(LegendaryInfo info)
        {
            if (info == null || string.IsNullOrEmpty(info.ID))
            {
                return null;
            }

            return SetIdByItemId.TryGetValue(info.ID, out string setId) ? setId : null;
        }

        /// <summary>
        /// Lazily yields sets grouped by tier in the EpicLootSetCompendiumRarities order, sorted by
        /// set ID within each tier. For example, with sets RareB, MagicA and RareA it yields
        /// MagicA, then RareA, then RareB. The whole set table is scanned once per tier.
        /// </summary>
        internal static IEnumerable<KeyValuePair<ItemRarity, LegendarySetInfo>> GetEpicLootCompendiumSets()
        {
            foreach (ItemRarity rarity in EpicLootSetCompendiumRarities)
            {
                foreach (KeyValuePair<string, LegendarySetInfo> entry in SetById.OrderBy(x => x.Key))
                {
                    if (entry.Value == null)
                    {
                        continue;
                    }

                    if (!SetRarityById.TryGetValue(entry.Key, out ItemRarity setRarity) || setRarity != rarity)
                    {
                        continue;
                    }

                    yield return new KeyValuePair<ItemRarity, LegendarySetInfo>(rarity, entry.Value);
                }
            }
        }

        /// <summary>
        /// Returns the Values of the first guaranteed effect whose type matches exactly
        /// (case-sensitive); later effects of the same type are ignored.
        /// </summary>
        internal static bool TryGetEffectValues(string itemId, string effectType, out MagicItemEffectDefinition.ValueDef values)
        {
            values = null;
            if (!TryGetInfo(itemId, out LegendaryInfo info) || info.GuaranteedMagicEffects == null)
            {
                return false;
            }

            foreach (GuaranteedMagicEffect effect in info.GuaranteedMagicEffects)
            {
                if (effect != null && effect.Type == effectType && effect.Values != null)
                {
                    values = effect.Values;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the bonus effects for every set the player has equipped, but reports success only
        /// if at least one of those sets is registered here. When it returns false, effects stays
        /// null and the caller is left to handle the bonuses its own way.
        /// </summary>
        internal static bool TryBuildActiveSetMagicEffects(Player player, string effectType, out List<MagicItemEffect> effects)
        {
            effects = null;
            if (player == null)
            {
                return false;
            }

            // The sets come from the player's own equipment query, so they may include sets this
            // registry has never loaded.
            HashSet<LegendarySetInfo> equippedSets = player.GetEquippedSets();
            if (equippedSets == null || equippedSets.Count == 0)
            {
                return false;
            }

            bool usedRaritySet = false;
            List<MagicItemEffect> result = new List<MagicItemEffect>();
            foreach (LegendarySetInfo eligibleSet in equippedSets)
            {
                if (eligibleSet == null || string.IsNullOrEmpty(eligibleSet.ID))
                {
                    continue;
                }

                // A set with the same ID in this registry replaces the one the player reports;
                // other sets are kept as they are but still add their effects to the result.
                LegendarySetInfo activeSet = eligibleSet;
                if (TryGetSetInfo(eligibleSet.ID, out LegendarySetInfo raritySet, out _) && raritySet != null)
                {
                    activeSet = raritySet;
                    usedRaritySet = true;
                }

                // Pieces are counted by the active set's ID, so bonus thresholds are compared
                // against the number of equipped magic pieces of that set.
                int equippedPieceCount = player.GetMagicEquippedSetPieces(activeSet.ID).Count;
                AddActiveSetEffects(activeSet, equippedPieceCount, effectType, result);
            }

            if (!usedRaritySet)
            {
                return false;
            }

            effects = result;
            return true;
        }

        /// <summary>
        /// Appends one effect for each bonus whose piece threshold is met. For example, with
        /// bonuses at Count 2 and Count 4 and three pieces equipped, only the Count 2 bonus is
        /// added.
        /// </summary>
        private static void AddActiveSetEffects(LegendarySetInfo setInfo, int equippedPieceCount, string effectType, List<MagicItemEffect> effects)
        {
            if (setInfo == null || setInfo.SetBonuses == null || effects == null)
            {
                return;
            }

            foreach (SetBonusInfo bonus in setInfo.SetBonuses)
            {
                if (bonus == null || bonus.Effect == null || equippedPieceCount < bonus.Count)
                {
                    continue;
                }

                string type = bonus.Effect.Type;
                if (string.IsNullOrEmpty(type))
                {
                    continue;
                }

                // A null or empty effectType means no filter, so every met bonus is added;
                // otherwise only types matching case-insensitively are added.
                if (!string.IsNullOrEmpty(effectType) && !string.Equals(type, effectType, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Set bonuses use a fixed value rather than a rolled one: the definition's
                // MinValue, or 1 when the bonus lists no values.
                float value = bonus.Effect.Values == null ? 1f : bonus.Effect.Values.MinValue;
                effects.Add(new MagicItemEffect(type, value));
            }
        }

        /// <summary>
        /// Rolls a set item of the given tier that fits the base item and keeps the socket count,
        /// identification state and type name of the magic item being replaced.
        /// </summary>
        internal static bool TryRollSetItem(ItemRarity rarity, ItemDrop.ItemData baseItem, MagicItem originalMagicItem, float powerLevelMod, out MagicItem rolledMagicItem)
        {
            rolledMagicItem = null;
            // Tiers outside SupportedRarities have no key until Load runs, so ContainsKey is
            // checked before the list is indexed.
            if (!ItemsByRarity.ContainsKey(rarity) || ItemsByRarity[rarity].Count == 0)
            {
                return false;
            }

            // The original magic item goes into the requirement checks, so requirements that look
            // at the existing magic item are judged against it rather than against a fresh item of
            // this tier.
            List<LegendaryInfo> available = GetAvailableItems(rarity, baseItem, originalMagicItem, setItemsOnly: true);
            if (available.Count == 0)
            {
                return false;
            }

            LegendaryInfo selected = RollWeighted(available);
            if (selected == null)
            {
                return false;
            }

            rolledMagicItem = BuildMagicItem(rarity, baseItem, originalMagicItem, selected, powerLevelMod);
            return rolledMagicItem != null;
        }

        /// <summary>
        /// Builds a specific item by ID at the tier it was loaded under, not at a tier chosen by
        /// the caller, with no existing magic item to inherit from.
        /// </summary>
        internal static bool TryBuildForcedMagicItem(string itemId, ItemDrop.ItemData baseItem, float powerLevelMod, out MagicItem magicItem)
        {
            magicItem = null;
            if (!TryGetInfo(itemId, out LegendaryInfo info) || !ItemRarityById.TryGetValue(itemId, out ItemRarity rarity))
            {
                return false;
            }

            // A bare MagicItem with only the rarity set stands in for the item being made, so
            // requirements that test rarity can be checked before it exists.
            MagicItem requirementItem = new MagicItem { Rarity = rarity };
            // Leather-quiver custom items skip a failed requirement check and are built on
            // whatever base item was given.
            if (info.Requirements != null && !info.Requirements.CheckRequirements(baseItem, requirementItem, null, true) && !IsLeatherQuiverCustomItem(itemId))
            {
                return false;
            }

            magicItem = BuildMagicItem(rarity, baseItem, null, info, powerLevelMod);
            return magicItem != null;
        }

        /// <summary>
        /// A null or empty ID list means no filter and falls through to the normal roll; a list
        /// holding only null or empty IDs returns false instead of rolling from every item.
        /// </summary>
        internal static bool TryRollSetItemFromIds(ItemRarity rarity, List<string> itemIds, ItemDrop.ItemData baseItem, MagicItem originalMagicItem, float powerLevelMod, out MagicItem rolledMagicItem)
        {
            rolledMagicItem = null;
            if (itemIds == null || itemIds.Count == 0)
            {
                return TryRollSetItem(rarity, baseItem, originalMagicItem, powerLevelMod, out rolledMagicItem);
            }

            // Duplicate IDs and IDs that differ only in case collapse to one entry, so repeating
            // an ID in the list does not raise its chance to be picked.
            HashSet<string> allowedIds = new HashSet<string>(itemIds.Where(x => !string.IsNullOrEmpty(x)), StringComparer.OrdinalIgnoreCase);
            if (allowedIds.Count == 0)
            {
                return false;
            }

            List<LegendaryInfo> available = new List<LegendaryInfo>();
            foreach (string itemId in allowedIds)
            {
                // Each ID must name a loaded set item of exactly the requested tier. The ItemById
                // lookup is case-sensitive, so an ID listed in other casing is skipped.
                if (!ItemById.TryGetValue(itemId, out LegendaryInfo info) || !ItemRarityById.TryGetValue(itemId, out ItemRarity infoRarity) || infoRarity != rarity || info == null || !info.IsSetItem)
                {
                    continue;
                }

                MagicItem requirementItem = new MagicItem { Rarity = rarity };
                // Unlike TryRollSetItem, requirements are checked against a fresh item of this
                // tier, not the original magic item.
                if (info.Requirements == null || info.Requirements.CheckRequirements(baseItem, requirementItem, null, true) || IsLeatherQuiverCustomItem(itemId))
                {
                    available.Add(info);
                }
            }

            if (available.Count == 0)
            {
                return false;
            }

            LegendaryInfo selected = RollWeighted(available);
            if (selected == null)
            {
                return false;
            }

            rolledMagicItem = BuildMagicItem(rarity, baseItem, originalMagicItem, selected, powerLevelMod);
            return rolledMagicItem != null;
        }

        /// <summary>
        /// Picks a set item of the tier and returns only the prefab name of a base item that fits
        /// it; the item itself is not built.
        /// </summary>
        internal static bool TrySelectSetBaseItemFromIds(ItemRarity rarity, List<string> itemIds, string preferredBaseItemName, out string baseItemName)
        {
            baseItemName = null;
            if (itemIds == null || itemIds.Count == 0)
            {
                return TrySelectSetBaseItem(rarity, null, preferredBaseItemName, out baseItemName);
            }

            HashSet<string> allowedIds = new HashSet<string>(itemIds.Where(x => !string.IsNullOrEmpty(x)), StringComparer.OrdinalIgnoreCase);
            if (allowedIds.Count == 0)
            {
                return false;
            }

            return TrySelectSetBaseItem(rarity, allowedIds, preferredBaseItemName, out baseItemName);
        }

        /// <summary>
        /// Works in two passes. The first keeps set items that the preferred base prefab satisfies.
        /// The second runs only if the first found none, and keeps any set item for which some base
        /// prefab can be found. A null or unknown preferred name leaves the first pass empty, so
        /// the second pass always decides.
        /// </summary>
        private static bool TrySelectSetBaseItem(ItemRarity rarity, HashSet<string> allowedIds, string preferredBaseItemName, out string baseItemName)
        {
            baseItemName = null;
            if (!ItemsByRarity.TryGetValue(rarity, out List<LegendaryInfo> infos) || infos == null || infos.Count == 0)
            {
                return false;
            }

            List<LegendaryInfo> available = new List<LegendaryInfo>();
            ItemDrop preferred = GetItemDropFromObjectDB(preferredBaseItemName);
            foreach (LegendaryInfo info in infos)
            {
                if (info == null || !info.IsSetItem)
                {
                    continue;
                }

                if (allowedIds != null && !allowedIds.Contains(info.ID))
                {
                    continue;
                }

                // MatchesRequirements writes the prefab's own drop prefab onto the shared prefab
                // item data as a side effect of this check.
                if (preferred != null && MatchesRequirements(preferred, info, rarity))
                {
                    available.Add(info);
                }
            }

            if (available.Count == 0)
            {
                foreach (LegendaryInfo info in infos)
                {
                    if (info == null || !info.IsSetItem)
                    {
                        continue;
                    }

                    if (allowedIds != null && !allowedIds.Contains(info.ID))
                    {
                        continue;
                    }

                    // This may scan every ObjectDB and ZNetScene prefab for each candidate, so the
                    // fallback pass costs more than the first pass.
                    ItemDrop candidate = FindAdventureBaseItem(info.ID, info, rarity);
                    if (candidate != null)
                    {
                        available.Add(info);
                    }
                }
            }

            LegendaryInfo selected = available.Count > 0 ? RollWeighted(available) : null;
            if (selected == null)
            {
                return false;
            }

            // The preferred base is used only if it fits the item actually rolled; otherwise a
            // fresh search picks a base, which in the second pass always exists because the item
            // was admitted for having one.
            ItemDrop baseItem = preferred != null && MatchesRequirements(preferred, selected, rarity)
                ? preferred
                : FindAdventureBaseItem(selected.ID, selected, rarity);
            if (baseItem == null || baseItem.gameObject == null)
            {
                return false;
            }

            baseItemName = baseItem.gameObject.name;
            return !string.IsNullOrEmpty(baseItemName);
        }

        /// <summary>
        /// Creates an inactive ItemDrop clone named after the custom item ID, with a fully built
        /// magic item saved onto its item data. Power level is fixed at 1.
        /// </summary>
        internal static bool TryCreateAdventureItemDrop(string itemId, out ItemDrop itemDrop)
        {
            itemDrop = null;
            if (!TryGetInfo(itemId, out LegendaryInfo info) || !ItemRarityById.TryGetValue(itemId, out ItemRarity rarity))
            {
                return false;
            }

            ItemDrop baseDrop = FindAdventureBaseItem(itemId, info, rarity);
            if (baseDrop == null)
            {
                EpicLootRaritySetsPlugin.Log.LogWarning($"Could not find a base item for adventure set item {itemId}");
                return false;
            }

            // Prefab cloning can break Inventory.Add because the template has no runtime ZNetView.
            bool previousDisableInit = ZNetView.m_forceDisableInit;
            try
            {
                ZNetView.m_forceDisableInit = true;
                itemDrop = UnityEngine.Object.Instantiate(baseDrop);
            }
            finally
            {
                ZNetView.m_forceDisableInit = previousDisableInit;
            }

            if (itemDrop == null || itemDrop.m_itemData == null)
            {
                itemDrop = null;
                return false;
            }

            // Only the clone's object is renamed; the drop prefab points back at the real base
            // prefab rather than at the renamed clone.
            itemDrop.gameObject.name = itemId;
            itemDrop.m_itemData.m_dropPrefab = baseDrop.gameObject;

            // The magic item is built from the clone's item data, so effect requirements see the
            // real base item stats.
            MagicItem magicItem = BuildMagicItem(rarity, itemDrop.m_itemData, null, info, 1f);
            if (magicItem == null)
            {
                // While a network scene exists, destruction goes through it; otherwise the plain
                // engine destroy is used.
                if (ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(itemDrop.gameObject);
                }
                else
                {
                    UnityEngine.Object.Destroy(itemDrop.gameObject);
                }

                itemDrop = null;
                return false;
            }

            itemDrop.m_itemData.SaveMagicItem(magicItem);
            // The clone is left inactive, so it stays out of the running world until a caller
            // enables or uses it.
            itemDrop.gameObject.SetActive(false);
            return true;
        }

        /// <summary>
        /// Spawns a set item drop in the world at dropPoint, using the same ID-list rules as
        /// TryRollSetItemFromIds. No preferred base is passed, so the base is always found by
        /// search.
        /// </summary>
        internal static bool TrySpawnSetItemDropFromIds(ItemRarity rarity, List<string> itemIds, Vector3 dropPoint, bool initializeObject, out GameObject dropObject)
        {
            dropObject = null;
            HashSet<string> allowedIds = null;
            if (itemIds != null && itemIds.Count > 0)
            {
                allowedIds = new HashSet<string>(itemIds.Where(x => !string.IsNullOrEmpty(x)), StringComparer.OrdinalIgnoreCase);
                if (allowedIds.Count == 0)
                {
                    return false;
                }
            }

            if (!TrySelectSetItemAndBase(rarity, allowedIds, null, out LegendaryInfo selected, out ItemDrop baseDrop))
            {
                return false;
            }

            // Spawning goes through the loot roller's drop helper, and the result is checked for
            // an ItemDrop before any magic item is attached.
            GameObject spawned = EpicLoot.LootRoller.SpawnLootForDrop(baseDrop.gameObject, dropPoint, initializeObject);
            ItemDrop spawnedDrop = spawned != null ? spawned.GetComponent<ItemDrop>() : null;
            if (spawnedDrop == null || spawnedDrop.m_itemData == null)
            {
                DestroySpawnedDrop(spawned);
                return false;
            }

            // Done before BuildMagicItem so effect requirement checks on the spawned item data see
            // the base prefab.
            spawnedDrop.m_itemData.m_dropPrefab = baseDrop.gameObject;
            MagicItem magicItem = BuildMagicItem(rarity, spawnedDrop.m_itemData, null, selected, 1f);
            if (magicItem == null)
            {
                // A spawned object that cannot be turned into a set item is removed, so a failed
                // call leaves no plain base item on the ground.
                DestroySpawnedDrop(spawned);
                return false;
            }

            spawnedDrop.m_itemData.SaveMagicItem(magicItem);
            dropObject = spawned;
            return true;
        }

        /// <summary>
        /// Only Magic, Rare, Epic and Ancient have configured chances; Legendary, Mythic and any
        /// other tier get 0, so set drops are never rolled for them here.
        /// </summary>
        internal static float GetDropChance(ItemRarity rarity)
        {
            switch (rarity)
            {
                case ItemRarity.Magic:
                    return EpicLootRaritySetsPlugin.MagicSetDropChance.Value;
                case ItemRarity.Rare:
                    return EpicLootRaritySetsPlugin.RareSetDropChance.Value;
                case ItemRarity.Epic:
                    return EpicLootRaritySetsPlugin.EpicSetDropChance.Value;
                case ItemRarity.Ancient:
                    return EpicLootRaritySetsPlugin.AncientSetDropChance.Value;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Strips the first tier-word prefix that matches case-insensitively, for example MagicThor
        /// becomes Thor and ancienthellsyng becomes hellsyng. The prefix is kept when nothing
        /// follows it, so an ID that is exactly Epic comes back as Epic.
        /// </summary>
        internal static string GetBaseSetName(string setId)
        {
            if (string.IsNullOrEmpty(setId))
            {
                return null;
            }

            // Order matters only for IDs that start with more than one of these words; the first
            // match wins.
            string[] prefixes = { "Legendary", "Ancient", "Mythic", "Magic", "Rare", "Epic" };
            foreach (string prefix in prefixes)
            {
                if (setId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && setId.Length > prefix.Length)
                {
                    return setId.Substring(prefix.Length);
                }
            }

            return setId;
        }

        /// <summary>
        /// Returns the largest bonus threshold, for example 4 when bonuses exist at 2 and 4 pieces.
        /// A set whose bonuses all have non-positive counts falls back to its piece count.
        /// int.MaxValue means the set is unknown or has no pieces, so no equipped count can reach
        /// it.
        /// </summary>
        internal static int GetActivationPieceCount(string setId)
        {
            if (!TryGetSetInfo(setId, out LegendarySetInfo setInfo, out _) || setInfo == null)
            {
                return int.MaxValue;
            }

            int activationPieceCount = 0;
            if (setInfo.SetBonuses != null)
            {
                foreach (SetBonusInfo bonus in setInfo.SetBonuses)
                {
                    if (bonus == null)
                    {
                        continue;
                    }

                    if (bonus.Count > activationPieceCount)
                    {
                        activationPieceCount = bonus.Count;
                    }
                }
            }

            if (activationPieceCount > 0)
            {
                return activationPieceCount;
            }

            if (setInfo.LegendaryIDs == null || setInfo.LegendaryIDs.Count <= 0)
            {
                return int.MaxValue;
            }

            return setInfo.LegendaryIDs.Count;
        }

        /// <summary>
        /// Requires every non-weapon piece of the set to be equipped, while weapon pieces are
        /// optional. For example, a set of helmet, chest and axe is satisfied by the helmet and
        /// chest alone. A set made only of weapon pieces is satisfied by an empty equipped list.
        /// </summary>
        internal static bool HasRequiredClassActivationPieces(string setId, HashSet<string> equippedLegendaryIds)
        {
            if (equippedLegendaryIds == null || !TryGetSetInfo(setId, out LegendarySetInfo setInfo, out _) || setInfo == null || setInfo.LegendaryIDs == null || setInfo.LegendaryIDs.Count == 0)
            {
                return false;
            }

            bool hasWeaponPiece = false;
            foreach (string pieceId in setInfo.LegendaryIDs)
            {
                if (string.IsNullOrEmpty(pieceId))
                {
                    continue;
                }

                // The first missing non-weapon piece ends the check with false, even if later
                // pieces are weapons.
                if (IsWeaponSetPiece(pieceId))
                {
                    hasWeaponPiece = true;
                }
                else if (!equippedLegendaryIds.Contains(pieceId))
                {
                    return false;
                }
            }

            if (hasWeaponPiece)
            {
                return true;
            }

            // Reached only when no piece is a weapon, so here every listed piece must be in the
            // equipped set.
            foreach (string pieceId in setInfo.LegendaryIDs)
            {
                if (!string.IsNullOrEmpty(pieceId) && !equippedLegendaryIds.Contains(pieceId))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Decides in order. First, an allowed base name whose prefab is a weapon, or which itself
        /// reads like a weapon name, makes the piece a weapon. If allowed names exist but none
        /// qualifies, the answer is false. Only without allowed names do the item's display name
        /// and then its ID text decide. IDs that are not registered go straight to the ID text
        /// check.
        /// </summary>
        private static bool IsWeaponSetPiece(string itemId)
        {
            if (TryGetInfo(itemId, out LegendaryInfo info) && info != null)
            {
                bool hasAllowedNames = false;
                foreach (string allowedName in GetAllowedItemNames(info))
                {
                    if (string.IsNullOrEmpty(allowedName))
                    {
                        continue;
                    }

                    hasAllowedNames = true;
                    ItemDrop candidate = GetItemDropFromObjectDB(allowedName);
                    if (candidate != null && IsWeaponItem(candidate.m_itemData))
                    {
                        return true;
                    }

                    if (LooksLikeWeaponName(allowedName))
                    {
                        return true;
                    }
                }

                if (hasAllowedNames)
                {
                    return false;
                }

                if (LooksLikeWeaponName(info.Name))
                {
                    return true;
                }
            }

            return LooksLikeWeaponName(itemId);
        }

        /// <summary>
        /// Reads the requirement object's AllowedItemNames by reflection, trying a field first and
        /// then a property, so it works whichever of the two the requirement type declares. Yields
        /// nothing when neither exists or the value is not enumerable. Null entries are skipped and
        /// the rest are turned into strings.
        /// </summary>
        private static IEnumerable<string> GetAllowedItemNames(LegendaryInfo info)
        {
            if (info == null || info.Requirements == null)
            {
                yield break;
            }

            object requirements = info.Requirements;
            Type type = requirements.GetType();
            object value = null;

            FieldInfo field = type.GetField("AllowedItemNames", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                value = field.GetValue(requirements);
            }
            else
            {
                PropertyInfo property = type.GetProperty("AllowedItemNames", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null)
                {
                    value = property.GetValue(requirements, null);
                }
            }

            if (!(value is IEnumerable values))
            {
                yield break;
            }

            foreach (object item in values)
            {
                if (item != null)
                {
                    yield return item.ToString();
                }
            }
        }

        /// <summary>
        /// Judges by the names of the item type and skill enum values. Any armour-like type is
        /// rejected first, then any skill other than None or Blocking counts as a weapon, and last
        /// the type name is checked for Weapon or Bow.
        /// </summary>
        private static bool IsWeaponItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            string type = item.m_shared.m_itemType.ToString();
            if (type.IndexOf("Shield", StringComparison.OrdinalIgnoreCase) >= 0 ||
                type.IndexOf("Armor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                type.IndexOf("Helmet", StringComparison.OrdinalIgnoreCase) >= 0 ||
                type.IndexOf("Chest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                type.IndexOf("Legs", StringComparison.OrdinalIgnoreCase) >= 0 ||
                type.IndexOf("Shoulder", StringComparison.OrdinalIgnoreCase) >= 0 ||
                type.IndexOf("Utility", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            string skill = item.m_shared.m_skillType.ToString();
            if (!string.Equals(skill, "None", StringComparison.OrdinalIgnoreCase) && !string.Equals(skill, "Blocking", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return type.IndexOf("Weapon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   type.IndexOf("Bow", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Name-based guess used when prefab data cannot decide. Shield names are rejected unless
        /// they contain StaffShield, which then matches the Staff hint. For example, AxeJotunBane
        /// matches Axe, and TowerShield is rejected.
        /// </summary>
        private static bool LooksLikeWeaponName(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            // The && binds tighter than ||, so the StaffShield exception applies only to the
            // general Shield test; TowerShield and Buckler are rejected whatever else the name
            // contains.
            if (value.IndexOf("TowerShield", StringComparison.OrdinalIgnoreCase) >= 0 ||
                value.IndexOf("Buckler", StringComparison.OrdinalIgnoreCase) >= 0 ||
                value.IndexOf("Shield", StringComparison.OrdinalIgnoreCase) >= 0 && value.IndexOf("StaffShield", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }

            // Matched as case-insensitive substrings, so any name containing Hammer or Axe counts,
            // for example a plain Hammer base.
            string[] weaponHints =
            {
                "Sword", "Blade", "Axe", "Bow", "Crossbow", "Arbalest", "Knife", "Dagger",
                "Staff", "Spear", "Atgeir", "Mace", "Club", "Hammer", "THSword", "BattleAxe",
                "Moonbow", "Bloodstaff", "Runeblade", "Nightblade", "Oathblade"
            };
            foreach (string hint in weaponHints)
            {
                if (value.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A missing file is skipped silently. Any read or parse error is logged and stops that
        /// file, but tiers already added from it stay loaded.
        /// </summary>
        private static void LoadFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                string json = File.ReadAllText(path);
                RaritySetFile file = JsonConvert.DeserializeObject<RaritySetFile>(json);
                if (file == null)
                {
                    return;
                }

                // Tiers are added from Magic up to Ancient, so a set's unknown-item warning can
                // fire for items that belong to a higher tier of the same file and have not been
                // read yet.
                AddRarity(ItemRarity.Magic, file.MagicItems, file.MagicSets, path);
                AddRarity(ItemRarity.Rare, file.RareItems, file.RareSets, path);
                AddRarity(ItemRarity.Epic, file.EpicItems, file.EpicSets, path);
                AddRarity(ItemRarity.Legendary, file.LegendaryItems, file.LegendarySets, path);
                AddRarity(ItemRarity.Mythic, file.MythicItems, file.MythicSets, path);
                AddRarity(ItemRarity.Ancient, file.AncientItems, file.AncientSets, path);
            }
            catch (Exception ex)
            {
                EpicLootRaritySetsPlugin.Log.LogError($"Failed to load rarity set file {path}: {ex}");
            }
        }

        /// <summary>
        /// Adds a tier's items before its sets. Duplicate item or set IDs keep the first definition
        /// seen across both files and log a warning; null entries and entries without IDs are
        /// dropped silently.
        /// </summary>
        private static void AddRarity(ItemRarity rarity, List<LegendaryInfo> items, List<LegendarySetInfo> sets, string source)
        {
            if (items != null)
            {
                foreach (LegendaryInfo info in items)
                {
                    if (info == null || string.IsNullOrEmpty(info.ID))
                    {
                        continue;
                    }

                    if (ItemById.ContainsKey(info.ID))
                    {
                        EpicLootRaritySetsPlugin.Log.LogWarning($"{Path.GetFileName(source)}: duplicate rarity item ID {info.ID}; keeping the first definition.");
                        continue;
                    }

                    ItemsByRarity[rarity].Add(info);
                    ItemById[info.ID] = info;
                    ItemRarityById[info.ID] = rarity;
                }
            }

            if (sets != null)
            {
                foreach (LegendarySetInfo setInfo in sets)
                {
                    if (setInfo == null || string.IsNullOrEmpty(setInfo.ID))
                    {
                        continue;
                    }

                    if (SetById.ContainsKey(setInfo.ID))
                    {
                        EpicLootRaritySetsPlugin.Log.LogWarning($"{Path.GetFileName(source)}: duplicate rarity set ID {setInfo.ID}; keeping the first definition.");
                        continue;
                    }

                    SetById[setInfo.ID] = setInfo;
                    SetRarityById[setInfo.ID] = rarity;
                    if (setInfo.LegendaryIDs != null)
                    {
                        foreach (string legendaryId in setInfo.LegendaryIDs)
                        {
                            if (string.IsNullOrEmpty(legendaryId))
                            {
                                continue;
                            }

                            // The check only sees items already loaded, and the mapping is stored
                            // anyway, so a set can point at items that are never defined.
                            if (!ItemById.ContainsKey(legendaryId))
                            {
                                EpicLootRaritySetsPlugin.Log.LogWarning($"{Path.GetFileName(source)}: set {setInfo.ID} references unknown item {legendaryId}");
                            }

                            SetIdByItemId[legendaryId] = setInfo.ID;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty list for a tier with no entry; items without requirements are always
        /// included.
        /// </summary>
        private static List<LegendaryInfo> GetAvailableItems(ItemRarity rarity, ItemDrop.ItemData baseItem, MagicItem magicItem, bool setItemsOnly)
        {
            List<LegendaryInfo> available = new List<LegendaryInfo>();
            if (!ItemsByRarity.TryGetValue(rarity, out List<LegendaryInfo> infos))
            {
                return available;
            }

            foreach (LegendaryInfo info in infos)
            {
                if (info == null || (setItemsOnly && !info.IsSetItem))
                {
                    continue;
                }

                if (info.Requirements == null || info.Requirements.CheckRequirements(baseItem, magicItem, null, true))
                {
                    available.Add(info);
                }
            }

            return available;
        }

        /// <summary>
        /// Searches in three stages and returns the first hit: the preferred names for this ID in
        /// table order, then every ObjectDB item, then every network prefab. Both scans sort by
        /// prefab name so that the same base is chosen on every run.
        /// </summary>
        private static ItemDrop FindAdventureBaseItem(string itemId, LegendaryInfo info, ItemRarity rarity)
        {
            if (AdventureBaseItemsByCustomId.TryGetValue(itemId, out string[] preferredNames))
            {
                foreach (string preferredName in preferredNames)
                {
                    ItemDrop candidate = GetItemDropFromObjectDB(preferredName);
                    // Leather-quiver custom items accept any existing preferred prefab even when
                    // the requirements reject it.
                    if (MatchesRequirements(candidate, info, rarity) || IsLeatherQuiverCustomItem(itemId) && candidate != null)
                    {
                        return candidate;
                    }
                }
            }

            if (ObjectDB.instance != null && ObjectDB.instance.m_items != null)
            {
                foreach (GameObject item in ObjectDB.instance.m_items.OrderBy(x => x != null ? x.name : string.Empty))
                {
                    if (item == null)
                    {
                        continue;
                    }

                    ItemDrop candidate = item.GetComponent<ItemDrop>();
                    if (MatchesRequirements(candidate, info, rarity))
                    {
                        return candidate;
                    }
                }
            }

            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs.OrderBy(x => x != null ? x.name : string.Empty))
                {
                    if (prefab == null)
                    {
                        continue;
                    }

                    ItemDrop candidate = prefab.GetComponent<ItemDrop>();
                    if (MatchesRequirements(candidate, info, rarity))
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Tries an exact ObjectDB lookup, then an exact network-scene lookup, then a
        /// case-insensitive scan of network prefabs. Returns null if nothing matches or the prefab
        /// has no ItemDrop.
        /// </summary>
        private static ItemDrop GetItemDropFromObjectDB(string itemName)
        {
            if (string.IsNullOrEmpty(itemName))
            {
                return null;
            }

            GameObject itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemName) : null;
            if (itemPrefab == null && ZNetScene.instance != null)
            {
                itemPrefab = ZNetScene.instance.GetPrefab(itemName);
            }

            if (itemPrefab == null && ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
            {
                itemPrefab = ZNetScene.instance.m_prefabs.FirstOrDefault(prefab =>
                    prefab != null && string.Equals(prefab.name, itemName, StringComparison.OrdinalIgnoreCase));
            }

            return itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
        }

        /// <summary>
        /// Both conditions are needed: for example, EpicMoonveinLeatherQuiver qualifies, but a
        /// plain LeatherQuiver ID does not, since it is not a key in the table.
        /// </summary>
        private static bool IsLeatherQuiverCustomItem(string itemId)
        {
            return !string.IsNullOrEmpty(itemId) &&
                   itemId.IndexOf("LeatherQuiver", StringComparison.OrdinalIgnoreCase) >= 0 &&
                   AdventureBaseItemsByCustomId.ContainsKey(itemId);
        }

        /// <summary>
        /// Same two-pass selection as TrySelectSetBaseItem, but returns the chosen item and its
        /// base ItemDrop instead of only the base prefab name.
        /// </summary>
        private static bool TrySelectSetItemAndBase(ItemRarity rarity, HashSet<string> allowedIds, string preferredBaseItemName, out LegendaryInfo selected, out ItemDrop baseDrop)
        {
            selected = null;
            baseDrop = null;
            if (!ItemsByRarity.TryGetValue(rarity, out List<LegendaryInfo> infos) || infos == null || infos.Count == 0)
            {
                return false;
            }

            List<LegendaryInfo> available = new List<LegendaryInfo>();
            ItemDrop preferred = GetItemDropFromObjectDB(preferredBaseItemName);
            foreach (LegendaryInfo info in infos)
            {
                if (info == null || !info.IsSetItem)
                {
                    continue;
                }

                if (allowedIds != null && !allowedIds.Contains(info.ID))
                {
                    continue;
                }

                if (preferred != null && MatchesRequirements(preferred, info, rarity))
                {
                    available.Add(info);
                }
            }

            if (available.Count == 0)
            {
                foreach (LegendaryInfo info in infos)
                {
                    if (info == null || !info.IsSetItem)
                    {
                        continue;
                    }

                    if (allowedIds != null && !allowedIds.Contains(info.ID))
                    {
                        continue;
                    }

                    ItemDrop candidate = FindAdventureBaseItem(info.ID, info, rarity);
                    if (candidate != null)
                    {
                        available.Add(info);
                    }
                }
            }

            selected = available.Count > 0 ? RollWeighted(available) : null;
            if (selected == null)
            {
                return false;
            }

            // The preferred base wins only if it fits the rolled item; otherwise the search result
            // is used, and a null result makes the whole call fail.
            baseDrop = preferred != null && MatchesRequirements(preferred, selected, rarity)
                ? preferred
                : FindAdventureBaseItem(selected.ID, selected, rarity);
            return baseDrop != null && baseDrop.gameObject != null;
        }

        /// <summary>
        /// Mirrors the destruction in TryCreateAdventureItemDrop: the network scene is used while
        /// it exists, the plain engine destroy otherwise, and null is ignored.
        /// </summary>
        private static void DestroySpawnedDrop(GameObject dropObject)
        {
            if (dropObject == null)
            {
                return;
            }

            if (ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(dropObject);
            }
            else
            {
                UnityEngine.Object.Destroy(dropObject);
            }
        }

        /// <summary>
        /// Sets the prefab's drop prefab on its shared item data before the check, so name-based
        /// requirements can read it. That write stays on the prefab even when the check fails.
        /// </summary>
        private static bool MatchesRequirements(ItemDrop candidate, LegendaryInfo info, ItemRarity rarity)
        {
            if (candidate == null || candidate.m_itemData == null || candidate.m_itemData.m_shared == null)
            {
                return false;
            }

            candidate.m_itemData.m_dropPrefab = candidate.gameObject;
            if (info.Requirements == null)
            {
                return true;
            }

            // A bare MagicItem carrying only the tier lets rarity-based requirements be checked
            // without a real magic item.
            MagicItem requirementItem = new MagicItem { Rarity = rarity };
            return info.Requirements.CheckRequirements(candidate.m_itemData, requirementItem, null, true);
        }

        /// <summary>
        /// Picks with probability proportional to weight. For example, with weights 2, 1 and 1 the
        /// total is 4, and a roll of 2.5 drops to 0.5 after the first item and to -0.5 after the
        /// second, so the second item is chosen. Callers only pass non-empty lists.
        /// </summary>
        private static LegendaryInfo RollWeighted(List<LegendaryInfo> available)
        {
            float totalWeight = 0f;
            foreach (LegendaryInfo info in available)
            {
                totalWeight += GetWeight(info);
            }

            if (totalWeight <= 0f)
            {
                return available[UnityEngine.Random.Range(0, available.Count)];
            }

            float roll = UnityEngine.Random.Range(0f, totalWeight);
            foreach (LegendaryInfo info in available)
            {
                roll -= GetWeight(info);
                if (roll <= 0f)
                {
                    return info;
                }
            }

            // Covers rounding, where the roll can stay slightly above zero after the last
            // subtraction.
            return available[available.Count - 1];
        }

        /// <summary>
        /// Any weight that is not positive counts as 1, so such items stay selectable and every
        /// weight in the sum is positive.
        /// </summary>
        private static float GetWeight(LegendaryInfo info)
        {
            return info.SelectionWeight > 0f ? info.SelectionWeight : 1f;
        }

        /// <summary>
        /// The new item inherits socket count, identification state and type name override from the
        /// original magic item when there is one, and otherwise rolls sockets for the tier. SetID
        /// is filled only for set items, and is still null when no loaded set lists the item.
        /// </summary>
        private static MagicItem BuildMagicItem(ItemRarity rarity, ItemDrop.ItemData baseItem, MagicItem originalMagicItem, LegendaryInfo selected, float powerLevelMod)
        {
            MagicItem item = new MagicItem
            {
                Rarity = rarity,
                SocketCount = originalMagicItem != null ? originalMagicItem.SocketCount : LootRoller.RollSocketCountPerRarity(rarity),
                IsUnidentified = originalMagicItem != null && originalMagicItem.IsUnidentified,
                TypeNameOverride = originalMagicItem != null ? originalMagicItem.TypeNameOverride : null,
                LegendaryID = selected.ID,
                DisplayName = selected.Name,
                SetID = selected.IsSetItem ? GetSetForItem(selected) : null
            };

            // The target count is the item's guaranteed count if positive, else the original
            // item's effect count, else a rolled count. For example, with no guaranteed count,
            // three original effects and two guaranteed effects, one random effect is added.
            int targetEffectCount = selected.GuaranteedEffectCount > 0
                ? selected.GuaranteedEffectCount
                : (originalMagicItem != null ? originalMagicItem.Effects.Count : LootRoller.RollEffectCountPerRarity(rarity));

            // Guaranteed effects go first, so FillRandomEffects subtracts them from the target and
            // picks random effects against an item that already holds them.
            AddGuaranteedEffects(item, rarity, baseItem, selected, powerLevelMod);
            FillRandomEffects(item, rarity, baseItem, targetEffectCount, powerLevelMod);
            return item;
        }

        private static void AddGuaranteedEffects(MagicItem magicItem, ItemRarity rarity, ItemDrop.ItemData baseItem, LegendaryInfo selected, float powerLevelMod)
        {
            if (selected.GuaranteedMagicEffects == null)
            {
                return;
            }

            foreach (GuaranteedMagicEffect guaranteed in selected.GuaranteedMagicEffects)
            {
                if (guaranteed == null || string.IsNullOrEmpty(guaranteed.Type))
                {
                    continue;
                }

                MagicItemEffectDefinition definition = MagicItemEffectDefinitions.Get(guaranteed.Type);
                if (definition == null)
                {
                    EpicLootRaritySetsPlugin.Log.LogWarning($"Unknown guaranteed effect {guaranteed.Type} on {selected.ID}");
                    continue;
                }

                // Each check receives the item with the effects added so far, so an earlier
                // guaranteed effect can make a later one fail its requirements.
                if (!definition.CheckRequirements(baseItem, magicItem, true))
                {
                    EpicLootRaritySetsPlugin.Log.LogWarning($"Guaranteed effect {guaranteed.Type} does not fit item {selected.ID}");
                    continue;
                }

                // The guaranteed entry's own value range is passed to the roll, and the result is
                // scaled by powerLevelMod.
                MagicItemEffect effect = LootRoller.RollEffect(definition, rarity, guaranteed.Values, powerLevelMod);
                if (effect != null)
                {
                    magicItem.Effects.Add(effect);
                }
            }
        }

        /// <summary>
        /// Adds only the shortfall. If the guaranteed effects already meet or exceed the target,
        /// nothing is added and nothing is removed.
        /// </summary>
        private static void FillRandomEffects(MagicItem magicItem, ItemRarity rarity, ItemDrop.ItemData baseItem, int targetEffectCount, float powerLevelMod)
        {
            int effectCountToRoll = targetEffectCount - magicItem.Effects.Count;
            if (effectCountToRoll <= 0)
            {
                return;
            }

            // Available effects are worked out against the item with its guaranteed effects in
            // place, so the random ones must fit alongside them.
            List<MagicItemEffectDefinition> availableEffects = MagicItemEffectDefinitions.GetAvailableEffects(baseItem, magicItem);
            if (availableEffects == null || availableEffects.Count == 0)
            {
                return;
            }

            List<MagicItemEffect> rolledEffects = LootRoller.RollEffects(availableEffects, rarity, effectCountToRoll);
            if (rolledEffects != null)
            {
                magicItem.Effects.AddRange(rolledEffects);
            }
        }

        /// <summary>
        /// Json.NET maps JSON keys onto these field names, and a missing section stays null, which
        /// AddRarity treats as empty.
        /// </summary>
        private class RaritySetFile
        {
            public List<LegendaryInfo> MagicItems;
            public List<LegendarySetInfo> MagicSets;
            public List<LegendaryInfo> RareItems;
            public List<LegendarySetInfo> RareSets;
            public List<LegendaryInfo> EpicItems;
            public List<LegendarySetInfo> EpicSets;
            public List<LegendaryInfo> LegendaryItems;
            public List<LegendarySetInfo> LegendarySets;
            public List<LegendaryInfo> MythicItems;
            public List<LegendarySetInfo> MythicSets;
            public List<LegendaryInfo> AncientItems;
            public List<LegendarySetInfo> AncientSets;
        }
    }
}
