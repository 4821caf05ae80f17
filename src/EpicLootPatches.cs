/*
 * Extends EpicLoot through Harmony patches in three areas: repairing worn magic and set gear,
 * answering EpicLoot's legendary and set lookups from RaritySetRegistry, and steering loot rolls
 * toward set items. Repair checks flow from the InventoryGui CanRepair and HaveRepairableItems
 * postfixes into EpicLootRepairController. That controller only widens a false answer to true.
 * Lookup and tooltip patches consult the registry first and keep EpicLoot's own result when the
 * registry has nothing. Loot-table patches open BossSetDropController context in prefixes and
 * close it in finalizers, so the context stays balanced even when a roll throws. Within that
 * context, RollMagicItem forces, swaps or records set items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Lorvirix.EpicLootRaritySets
{
    /// <summary>
    /// Decides whether the local player may repair an item that the standard rules reject, using
    /// the player's current crafting station and the item's recipe; it reads only the game's
    /// singletons and holds no fields.
    /// </summary>
    internal static class EpicLootRepairController
    {
        /// <summary>
        /// Checks run in this order: candidate item, local player, cost cheat, then station. When a
        /// recipe is found, the station must match it or the item's world level must be low enough,
        /// and the station must meet the recipe level. Without a recipe, any usable repair station
        /// of level 1 or more is accepted.
        /// </summary>
        internal static bool CanRepairMagicItem(ItemDrop.ItemData item)
        {
            if (!IsRepairCandidate(item, out _))
            {
                return false;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return false;
            }

            // The no-cost cheat allows repair even with no station nearby.
            if (player.NoCostCheat())
            {
                return true;
            }

            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null || !station.m_canRepair)
            {
                return false;
            }

            Recipe recipe = FindRepairRecipe(item);
            if (recipe != null)
            {
                return CanUseRecipeStation(item, station, recipe);
            }

            // This fallback applies only when none of the four recipe lookups found anything.
            return station.CheckUsable(player, false) && station.GetLevel() >= 1;
        }

        /// <summary>
        /// Scans only worn items and returns on the first repairable one; a missing player or
        /// inventory, or an empty list, gives false.
        /// </summary>
        internal static bool HaveRepairableMagicItems()
        {
            Player player = Player.m_localPlayer;
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null)
            {
                return false;
            }

            List<ItemDrop.ItemData> wornItems = new List<ItemDrop.ItemData>();
            inventory.GetWornItems(wornItems);
            foreach (ItemDrop.ItemData item in wornItems)
            {
                if (CanRepairMagicItem(item))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True only for a damaged item that yields a magic item. Items failing the normal
        /// durability and repairable flags still pass if they are durable set items.
        /// IsDurableMagicSetItem rejects a null item, so the item is never null at the durability
        /// read below.
        /// </summary>
        private static bool IsRepairCandidate(ItemDrop.ItemData item, out EpicLoot.MagicItem magicItem)
        {
            magicItem = null;
            if (item == null || item.m_shared == null || !item.m_shared.m_useDurability || !item.m_shared.m_canBeReparied)
            {
                if (!IsDurableMagicSetItem(item, out magicItem))
                {
                    return false;
                }
            }

            // The 0.01 margin treats nearly full items as full: with a maximum of 200, durability
            // 199.995 is not a candidate, while 199.98 is.
            float maxDurability = item.GetMaxDurability();
            if (maxDurability <= 0.0f || item.m_durability >= maxDurability - 0.01f)
            {
                return false;
            }

            try
            {
                // Reuses the magic item already read by the set check, so GetMagicItem runs at
                // most once on that path. Any exception it throws counts as not a candidate.
                magicItem = magicItem ?? item.GetMagicItem();
                return magicItem != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike the normal path, this ignores the repairable flag. It needs only durability plus
        /// a magic item that either carries a SetID or is a registry legendary flagged as a set
        /// item.
        /// </summary>
        private static bool IsDurableMagicSetItem(ItemDrop.ItemData item, out EpicLoot.MagicItem magicItem)
        {
            magicItem = null;
            if (item == null || item.m_shared == null || !item.m_shared.m_useDurability)
            {
                return false;
            }

            try
            {
                magicItem = item.GetMagicItem();
            }
            catch
            {
                return false;
            }

            if (magicItem == null)
            {
                return false;
            }

            return !string.IsNullOrEmpty(magicItem.SetID) || IsKnownRaritySetItem(magicItem);
        }

        private static bool IsKnownRaritySetItem(EpicLoot.MagicItem magicItem)
        {
            if (magicItem == null || string.IsNullOrEmpty(magicItem.LegendaryID))
            {
                return false;
            }

            EpicLoot.LegendarySystem.LegendaryInfo info;
            return RaritySetRegistry.TryGetInfo(magicItem.LegendaryID, out info) && info != null && info.IsSetItem;
        }

        /// <summary>
        /// Tries four lookups in order and returns the first hit: the item itself, its drop
        /// prefab's item data, a recipe whose product has the same shared name, and a recipe whose
        /// product prefab name matches ignoring case. Null sends the caller to its station-level
        /// fallback.
        /// </summary>
        private static Recipe FindRepairRecipe(ItemDrop.ItemData item)
        {
            if (ObjectDB.instance == null || item == null)
            {
                return null;
            }

            Recipe recipe = ObjectDB.instance.GetRecipe(item);
            if (recipe != null)
            {
                return recipe;
            }

            ItemDrop itemDrop = item.m_dropPrefab != null ? item.m_dropPrefab.GetComponent<ItemDrop>() : null;
            if (itemDrop != null && itemDrop.m_itemData != null)
            {
                recipe = ObjectDB.instance.GetRecipe(itemDrop.m_itemData);
                if (recipe != null)
                {
                    return recipe;
                }

                if (itemDrop.m_itemData.m_shared != null)
                {
                    recipe = FindRecipeBySharedName(itemDrop.m_itemData.m_shared.m_name);
                    if (recipe != null)
                    {
                        return recipe;
                    }
                }
            }

            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            return FindRecipeByPrefabName(prefabName);
        }

        /// <summary>
        /// Uses an ordinal, case-sensitive match on the shared name; the first matching recipe in
        /// ObjectDB order wins, and incomplete entries are skipped.
        /// </summary>
        private static Recipe FindRecipeBySharedName(string sharedName)
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_recipes == null || string.IsNullOrEmpty(sharedName))
            {
                return null;
            }

            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData == null || recipe.m_item.m_itemData.m_shared == null)
                {
                    continue;
                }

                if (string.Equals(recipe.m_item.m_itemData.m_shared.m_name, sharedName, StringComparison.Ordinal))
                {
                    return recipe;
                }
            }

            return null;
        }

        /// <summary>
        /// Performs the same scan as the shared-name search but compares the product's prefab
        /// object name ignoring case.
        /// </summary>
        private static Recipe FindRecipeByPrefabName(string prefabName)
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_recipes == null || string.IsNullOrEmpty(prefabName))
            {
                return null;
            }

            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe == null || recipe.m_item == null || recipe.m_item.gameObject == null)
                {
                    continue;
                }

                if (string.Equals(recipe.m_item.gameObject.name, prefabName, StringComparison.OrdinalIgnoreCase))
                {
                    return recipe;
                }
            }

            return null;
        }

        /// <summary>
        /// The station must be usable by the local player. A station matching neither the recipe's
        /// repair station nor its crafting station rejects the item only when the item's
        /// m_worldLevel is at or above the game's current level. Items from lower levels may use
        /// any repair station. The station level must reach the recipe minimum, clamped so a
        /// negative minimum acts as 0.
        /// </summary>
        private static bool CanUseRecipeStation(ItemDrop.ItemData item, CraftingStation station, Recipe recipe)
        {
            if (station == null || recipe == null || !station.CheckUsable(Player.m_localPlayer, false))
            {
                return false;
            }

            bool stationMatches =
                (recipe.m_repairStation != null && string.Equals(recipe.m_repairStation.m_name, station.m_name, StringComparison.Ordinal)) ||
                (recipe.m_craftingStation != null && string.Equals(recipe.m_craftingStation.m_name, station.m_name, StringComparison.Ordinal));

            if (!stationMatches && item.m_worldLevel >= Game.m_worldLevel)
            {
                return false;
            }

            return station.GetLevel() >= Mathf.Max(0, recipe.m_minStationLevel);
        }
    }

    /// <summary>
    /// Runs after higher-priority postfixes and only changes false to true. An item already allowed
    /// stays repairable, and no item is ever made unrepairable here.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "CanRepair", new Type[] { typeof(ItemDrop.ItemData) })]
    internal static class InventoryGuiCanRepairMagicItemPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ItemDrop.ItemData item, ref bool __result)
        {
            if (__result)
            {
                return;
            }

            __result = EpicLootRepairController.CanRepairMagicItem(item);
        }
    }

    /// <summary>
    /// Applies the same widen-only rule to the check that decides whether any repair is offered at
    /// all.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "HaveRepairableItems")]
    internal static class InventoryGuiHaveRepairableMagicItemsPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ref bool __result)
        {
            if (__result)
            {
                return;
            }

            __result = EpicLootRepairController.HaveRepairableMagicItems();
        }
    }

    /// <summary>
    /// A registry entry replaces whatever EpicLoot found for the same ID, so registry IDs take
    /// precedence over built-in ones; unknown IDs keep the original answer.
    /// </summary>
    [HarmonyPatch(typeof(EpicLoot.LegendarySystem.UniqueLegendaryHelper), "TryGetLegendaryInfo")]
    internal static class TryGetLegendaryInfoPatch
    {
        private static void Postfix(string legendaryID, ref EpicLoot.LegendarySystem.LegendaryInfo legendaryInfo, ref bool __result)
        {
            EpicLoot.LegendarySystem.LegendaryInfo customInfo;
            if (RaritySetRegistry.TryGetInfo(legendaryID, out customInfo))
            {
                legendaryInfo = customInfo;
                __result = true;
            }
        }
    }

    /// <summary>
    /// Supplies set info and rarity for registry sets, overriding the original lookup in the same
    /// way.
    /// </summary>
    [HarmonyPatch(typeof(EpicLoot.LegendarySystem.UniqueLegendaryHelper), "TryGetLegendarySetInfo")]
    internal static class TryGetLegendarySetInfoPatch
    {
        private static void Postfix(string setID, ref EpicLoot.LegendarySystem.LegendarySetInfo legendarySetInfo, ref EpicLoot.ItemRarity rarity, ref bool __result)
        {
            EpicLoot.LegendarySystem.LegendarySetInfo customInfo;
            EpicLoot.ItemRarity customRarity;
            if (RaritySetRegistry.TryGetSetInfo(setID, out customInfo, out customRarity))
            {
                legendarySetInfo = customInfo;
                rarity = customRarity;
                __result = true;
            }
        }
    }

    /// <summary>
    /// A non-empty registry set ID overrides EpicLoot's answer; an empty or null one leaves it
    /// unchanged.
    /// </summary>
    [HarmonyPatch(typeof(EpicLoot.LegendarySystem.UniqueLegendaryHelper), "GetSetForLegendaryItem")]
    internal static class GetSetForLegendaryItemPatch
    {
        private static void Postfix(EpicLoot.LegendarySystem.LegendaryInfo legendary, ref string __result)
        {
            string customSetID = RaritySetRegistry.GetSetForItem(legendary);
            if (!string.IsNullOrEmpty(customSetID))
            {
                __result = customSetID;
            }
        }
    }

    /// <summary>
    /// Only fills gaps: a value EpicLoot already found is kept, and the registry is consulted only
    /// when the result is null.
    /// </summary>
    [HarmonyPatch(typeof(EpicLoot.LegendarySystem.UniqueLegendaryHelper), "GetLegendaryEffectValues")]
    internal static class GetLegendaryEffectValuesPatch
    {
        private static void Postfix(string legendaryID, string effectType, ref EpicLoot.MagicItemEffectDefinition.ValueDef __result)
        {
            if (__result != null)
            {
                return;
            }

            EpicLoot.MagicItemEffectDefinition.ValueDef valueDef;
            if (RaritySetRegistry.TryGetEffectValues(legendaryID, effectType, out valueDef))
            {
                __result = valueDef;
            }
        }
    }

    /// <summary>
    /// Every display name EpicLoot builds passes through the localizer, which receives the original
    /// text so it can return it unchanged or replace it.
    /// </summary>
    [HarmonyPatch(typeof(EpicLoot.ItemDataExtensions), "GetDisplayName")]
    internal static class RaritySetItemDisplayNameLocalizationPatch
    {
        private static void Postfix(ItemDrop.ItemData itemData, ref string __result)
        {
            __result = RaritySetLocalization.LocalizeItemDisplayName(itemData, __result);
        }
    }

    /// <summary>
    /// When the registry can build the effect list for this player and effect type, the original
    /// method is skipped; otherwise EpicLoot computes the list as usual.
    /// </summary>
    [HarmonyPatch(typeof(PlayerExtensions), "GetAllActiveSetMagicEffects")]
    internal static class GetAllActiveSetMagicEffectsPatch
    {
        private static bool Prefix(Player player, string effectType, ref List<EpicLoot.MagicItemEffect> __result)
        {
            List<EpicLoot.MagicItemEffect> effects;
            if (RaritySetRegistry.TryBuildActiveSetMagicEffects(player, effectType, out effects))
            {
                __result = effects;
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Replaces EpicLoot's set tooltip for registry sets with one that uses localized names and
    /// lists bonuses by piece count; the target is resolved by exact signature at patch time.
    /// </summary>
    [HarmonyPatch]
    internal static class RaritySetTooltipValuesPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(
                typeof(EpicLoot.ItemDataExtensions),
                "GetSetTooltip",
                new Type[] { typeof(ItemDrop.ItemData), typeof(string), typeof(int), typeof(bool) });
        }

        /// <summary>
        /// Mundane sets, null items, empty IDs and sets unknown to the registry go to the original.
        /// If building throws, a warning is logged and the original runs, so a tooltip is still
        /// produced.
        /// </summary>
        private static bool Prefix(ItemDrop.ItemData item, string setID, int setSize, bool isMundane, ref string __result)
        {
            if (isMundane || item == null || string.IsNullOrEmpty(setID))
            {
                return true;
            }

            EpicLoot.LegendarySystem.LegendarySetInfo setInfo;
            EpicLoot.ItemRarity rarity;
            if (!RaritySetRegistry.TryGetSetInfo(setID, out setInfo, out rarity) || setInfo == null)
            {
                return true;
            }

            try
            {
                __result = BuildTooltip(item, setID, setSize, setInfo);
                return false;
            }
            catch (Exception ex)
            {
                EpicLootRaritySetsPlugin.Log.LogWarning("Could not build rarity set tooltip for " + setID + ": " + ex.GetBaseException().Message);
                return true;
            }
        }

        /// <summary>
        /// The header shows equipped over required count, followed by each piece in white if
        /// equipped or grey if not, then the bonuses. Example: setSize 0 with five listed pieces
        /// and two equipped yields "(2/5)". The equipped list falls back to empty when there is no
        /// local player or the call returns null.
        /// </summary>
        private static string BuildTooltip(ItemDrop.ItemData item, string setID, int setSize, EpicLoot.LegendarySystem.LegendarySetInfo setInfo)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            List<string> setPieces = EpicLoot.ItemDataExtensions.GetSetPieces(setID, false) ?? new List<string>();
            List<ItemDrop.ItemData> equippedPieces =
                Player.m_localPlayer != null ? Player.m_localPlayer.GetEquippedSetPieces(setID) : new List<ItemDrop.ItemData>();
            if (equippedPieces == null)
            {
                equippedPieces = new List<ItemDrop.ItemData>();
            }

            string setName = RaritySetLocalization.GetSetDisplayName(setID, item.GetSetDisplayName(false));
            int requiredSetCount = setSize > 0 ? setSize : setPieces.Count;
            sb.Append("\n\n<color=");
            sb.Append(EpicLoot.EpicLoot.GetSetItemColor());
            sb.Append("> $mod_epicloot_set: ");
            sb.AppendFormat("{0} ({1}/{2}):</color>", setName, equippedPieces.Count, requiredSetCount);

            foreach (string setPiece in setPieces)
            {
                string color = equippedPieces.IsSetItemEquipped(setPiece, false) ? "white" : "#808080ff";
                sb.Append("\n  <color=");
                sb.Append(color);
                sb.Append(">");
                sb.Append(GetSetItemDisplayName(setPiece));
                sb.Append("</color>");
            }

            if (setInfo.SetBonuses != null)
            {
                // Bonuses are sorted by required count, ascending. Null entries get int.MaxValue
                // so they sort last, and AppendSetBonus skips them.
                foreach (var bonus in setInfo.SetBonuses.OrderBy(x => x != null ? x.Count : int.MaxValue))
                {
                    AppendSetBonus(sb, bonus, equippedPieces.Count);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes one bonus line, skipping incomplete bonuses and effect types with no definition.
        /// The value shown is the effect's MinValue, or 0 when it has no values. Example: a bonus
        /// with Count 3 is drawn in the set colour with three pieces equipped and in grey with two.
        /// </summary>
        private static void AppendSetBonus(System.Text.StringBuilder sb, EpicLoot.LegendarySystem.SetBonusInfo bonus, int equippedPieceCount)
        {
            if (sb == null || bonus == null || bonus.Effect == null || string.IsNullOrEmpty(bonus.Effect.Type))
            {
                return;
            }

            EpicLoot.MagicItemEffectDefinition effectDefinition = EpicLoot.MagicItemEffectDefinitions.Get(bonus.Effect.Type);
            if (effectDefinition == null)
            {
                return;
            }

            float effectValue = bonus.Effect.Values != null ? bonus.Effect.Values.MinValue : 0f;
            string effectText = EpicLoot.MagicItem.GetEffectText(effectDefinition, effectValue);
            string color = equippedPieceCount >= bonus.Count ? EpicLoot.EpicLoot.GetSetItemColor() : "#808080ff";
            sb.Append("\n<color=");
            sb.Append(color);
            sb.Append(">(");
            sb.Append(bonus.Count);
            sb.Append(") ‣ ");
            sb.Append(effectText);
            sb.Append("</color>");
        }

        /// <summary>
        /// Uses the legendary's Name when the lookup finds a non-empty one; otherwise the raw piece
        /// ID is handed to the localizer as its fallback text.
        /// </summary>
        private static string GetSetItemDisplayName(string setItemName)
        {
            EpicLoot.LegendarySystem.LegendaryInfo info;
            if (EpicLoot.LegendarySystem.UniqueLegendaryHelper.TryGetLegendaryInfo(setItemName, out info) && info != null && !string.IsNullOrEmpty(info.Name))
            {
                return RaritySetLocalization.LocalizeSetPieceDisplayName(setItemName, info.Name);
            }

            return RaritySetLocalization.LocalizeSetPieceDisplayName(setItemName, setItemName);
        }
    }

    /// <summary>
    /// Always replaces the original. It collects the shared names of items whose m_setName equals
    /// setName exactly, first from ObjectDB items, then from ZNetScene prefabs. Names are
    /// deduplicated ignoring case, so an item found in both sources appears once, at its ObjectDB
    /// position. A missing singleton simply contributes nothing.
    /// </summary>
    [HarmonyPatch(typeof(EpicLoot.ItemDataExtensions), "GetMundaneSetPieces")]
    internal static class GetMundaneSetPiecesPatch
    {
        private static bool Prefix(string setName, ref List<string> __result)
        {
            __result = new List<string>();
            HashSet<string> added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (ObjectDB.instance != null && ObjectDB.instance.m_items != null)
            {
                foreach (GameObject item in ObjectDB.instance.m_items)
                {
                    AddSetPiece(item, setName, __result, added);
                }
            }

            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    AddSetPiece(prefab, setName, __result, added);
                }
            }

            return false;
        }

        /// <summary>
        /// Skips objects without item data, items in other sets, and empty or already added names.
        /// The list and the set are updated together, so the order follows first sighting.
        /// </summary>
        private static void AddSetPiece(GameObject item, string setName, List<string> pieces, HashSet<string> added)
        {
            if (item == null)
            {
                return;
            }

            ItemDrop itemDrop = item.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
            {
                return;
            }

            ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
            if (shared.m_setName != setName || string.IsNullOrEmpty(shared.m_name) || added.Contains(shared.m_name))
            {
                return;
            }

            pieces.Add(shared.m_name);
            added.Add(shared.m_name);
        }
    }

    /// <summary>
    /// Finds the target EpicLoot adventure method by type name at patch time, so nothing here
    /// references that type directly; the result is null when the type cannot be found.
    /// </summary>
    [HarmonyPatch]
    internal static class AdventureFeatureCreateItemDropPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            Type adventureFeatureType = AccessTools.TypeByName("EpicLoot.Adventure.Feature.AdventureFeature");
            if (adventureFeatureType != null)
            {
                return AccessTools.Method(adventureFeatureType, "CreateItemDrop", new Type[] { typeof(string) });
            }

            return null;
        }

        /// <summary>
        /// Only steps in when EpicLoot could not create the drop, letting the registry build a set
        /// item for that prefab name.
        /// </summary>
        private static void Postfix(string prefabName, ref ItemDrop __result)
        {
            if (__result != null)
            {
                return;
            }

            ItemDrop customItemDrop;
            if (RaritySetRegistry.TryCreateAdventureItemDrop(prefabName, out customItemDrop))
            {
                __result = customItemDrop;
                EpicLootRaritySetsPlugin.Log.LogInfo("Created adventure set item " + prefabName + ".");
            }
        }
    }

    /// <summary>
    /// The prefix opens a boss-drop context for this table and level, the postfix may add
    /// guaranteed set drops to the result, and the finalizer closes the context. Finalizers run
    /// whether or not the roll throws, so each enter is matched by one exit.
    /// </summary>
    [HarmonyPatch(typeof(EpicLoot.LootRoller), "RollLootTableInternal", new Type[] { typeof(IEnumerable<EpicLoot.LootTable>), typeof(int), typeof(string), typeof(Vector3), typeof(bool) })]
    internal static class RollLootTableInternalListPatch
    {
        private static void Prefix(int level, string objectName)
        {
            BossSetDropController.EnterLootTable(objectName, level);
        }

        private static void Postfix(ref List<GameObject> __result, Vector3 dropPoint, bool initializeObject)
        {
            BossSetDropController.EnsureGuaranteedSetDrops(ref __result, dropPoint, initializeObject);
        }

        private static void Finalizer()
        {
            BossSetDropController.ExitLootTable();
        }
    }

    /// <summary>
    /// Applies the same bracket to the single-table overload, so both entry points feed the same
    /// controller calls.
    /// </summary>
    [HarmonyPatch(typeof(EpicLoot.LootRoller), "RollLootTableInternal", new Type[] { typeof(EpicLoot.LootTable), typeof(int), typeof(string), typeof(Vector3), typeof(bool) })]
    internal static class RollLootTableInternalSinglePatch
    {
        private static void Prefix(int level, string objectName)
        {
            BossSetDropController.EnterLootTable(objectName, level);
        }

        private static void Postfix(ref List<GameObject> __result, Vector3 dropPoint, bool initializeObject)
        {
            BossSetDropController.EnsureGuaranteedSetDrops(ref __result, dropPoint, initializeObject);
        }

        private static void Finalizer()
        {
            BossSetDropController.ExitLootTable();
        }
    }

    /// <summary>
    /// Makes the current LootDrop visible to the controller while this RollMagicItem overload runs;
    /// the finalizer pops it even when the call fails.
    /// </summary>
    [HarmonyPatch(typeof(EpicLoot.LootRoller), "RollMagicItem", new Type[] { typeof(EpicLoot.LootDrop), typeof(ItemDrop.ItemData), typeof(float), typeof(float) })]
    internal static class RollMagicItemFromLootDropPatch
    {
        private static void Prefix(EpicLoot.LootDrop lootDrop)
        {
            BossSetDropController.PushLootDrop(lootDrop);
        }

        private static void Finalizer()
        {
            BossSetDropController.PopLootDrop();
        }
    }

    /// <summary>
    /// Pushes the drop being resolved and lets the controller force the resolved drop afterwards.
    /// The pop runs in the finalizer, so each push is matched by one pop.
    /// </summary>
    [HarmonyPatch(typeof(EpicLoot.LootRoller), "ResolveLootDrop", new Type[] { typeof(EpicLoot.LootDrop), typeof(float), typeof(bool) })]
    internal static class BossSetResolveLootDropPatch
    {
        private static void Prefix(EpicLoot.LootDrop lootDrop)
        {
            BossSetDropController.PushResolveLootDrop(lootDrop);
        }

        private static void Postfix(ref EpicLoot.LootDrop __result)
        {
            BossSetDropController.ForceResolvedBossLootDrop(__result);
        }

        private static void Finalizer()
        {
            BossSetDropController.PopResolveLootDrop();
        }
    }

    [HarmonyPatch(typeof(EpicLoot.LootRoller), "RollMagicItem", new Type[] { typeof(EpicLoot.ItemRarity), typeof(ItemDrop.ItemData), typeof(float), typeof(float) })]
    internal static class RollMagicItemPatch
    {
        // A forced Mythic or Legendary cheat ID that the registry can build replaces the roll
        // entirely and skips the original; otherwise EpicLoot rolls normally.
        private static bool Prefix(EpicLoot.ItemRarity rarity, ItemDrop.ItemData baseItem, float powerlevelMod, ref EpicLoot.MagicItem __result)
        {
            string forcedCustomItemId = GetForcedCustomItemId();
            if (string.IsNullOrEmpty(forcedCustomItemId))
            {
                return true;
            }

            EpicLoot.MagicItem forcedItem;
            if (!RaritySetRegistry.TryBuildForcedMagicItem(forcedCustomItemId, baseItem, powerlevelMod, out forcedItem))
            {
                return true;
            }

            __result = forcedItem;
            EpicLootRaritySetsPlugin.Log.LogInfo("Forced rarity set item " + forcedCustomItemId + " as " + forcedItem.Rarity + ".");
            return false;
        }

        // Post-processes a normal roll and does nothing unless natural drops are enabled. Under an
        // active boss rule, a set item is rolled at the boss chance, and qualifying results are
        // recorded even when the chance misses. Without a boss rule, only plain items below
        // Legendary may become set items, at the base item's boss chance or else the registry's
        // per-rarity chance.
        private static void Postfix(EpicLoot.ItemRarity rarity, ItemDrop.ItemData baseItem, float powerlevelMod, ref EpicLoot.MagicItem __result)
        {
            if (!EpicLootRaritySetsPlugin.EnableNaturalDrops.Value || __result == null)
            {
                return;
            }

            bool hasBossRule = BossSetDropController.HasActiveBossRule();
            float bossChance;
            if (hasBossRule)
            {
                // When there is no boss chance for this base item, the result is left untouched
                // and nothing is recorded.
                if (!BossSetDropController.TryGetBossSetDropChance(baseItem, out bossChance))
                {
                    return;
                }

                // A miss still records the drop if the item EpicLoot rolled already counts as an
                // allowed boss set drop.
                if (bossChance <= 0.0f || Random.Range(0.0f, 1.0f) >= bossChance)
                {
                    if (BossSetDropController.IsAllowedBossSetDrop(__result))
                    {
                        BossSetDropController.RecordSetDrop();
                    }
                    return;
                }

                EpicLoot.MagicItem bossResult;
                if (BossSetDropController.TryRollBossSetItem(baseItem, __result, rarity, powerlevelMod, out bossResult))
                {
                    __result = bossResult;
                    BossSetDropController.RecordSetDrop();
                }
                else if (BossSetDropController.IsAllowedBossSetDrop(__result))
                {
                    BossSetDropController.RecordSetDrop();
                }

                return;
            }

            // No boss rule is active from here on; Legendary and Mythic rolls are left as EpicLoot
            // made them.
            if (!hasBossRule && (rarity == EpicLoot.ItemRarity.Legendary || rarity == EpicLoot.ItemRarity.Mythic))
            {
                return;
            }

            // Items that are already legendary or already belong to a set are kept as rolled.
            if (!hasBossRule && (!string.IsNullOrEmpty(__result.LegendaryID) || !string.IsNullOrEmpty(__result.SetID)))
            {
                return;
            }

            float chance;
            if (!BossSetDropController.TryGetBossSetDropChance(baseItem, out chance))
            {
                chance = RaritySetRegistry.GetDropChance(rarity);
            }

            // Example: with chance 0.05, a draw of 0.3 leaves the item as rolled, while a draw of
            // 0.02 tries a set roll. A chance of 0 or less never rolls.
            if (chance <= 0.0f || Random.Range(0.0f, 1.0f) >= chance)
            {
                return;
            }

            EpicLoot.MagicItem result;
            if (RaritySetRegistry.TryRollSetItem(rarity, baseItem, __result, powerlevelMod, out result))
            {
                __result = result;
                // Only a result that actually carries a SetID is recorded, since the registry may
                // return an item without one.
                if (!string.IsNullOrEmpty(result.SetID))
                {
                    BossSetDropController.RecordSetDrop();
                }
            }
        }

        // The Mythic cheat takes precedence over the Legendary one; the result is null when
        // neither is set.
        private static string GetForcedCustomItemId()
        {
            if (!string.IsNullOrEmpty(EpicLoot.LootRoller.CheatForceMythic))
            {
                return EpicLoot.LootRoller.CheatForceMythic;
            }

            if (!string.IsNullOrEmpty(EpicLoot.LootRoller.CheatForceLegendary))
            {
                return EpicLoot.LootRoller.CheatForceLegendary;
            }

            return null;
        }
    }
}
