// Stand-in for Epic Loot's item data extensions: the magic item kept in the item's custom data,
// item and set names, set pieces and the item tooltip with its set part.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using EpicLoot.LegendarySystem;
using Newtonsoft.Json;
using UnityEngine;

namespace EpicLoot
{
    public static partial class ItemDataExtensions
    {
        /// <summary>The key of the magic item's JSON in the item's custom data.</summary>
        public const string MagicItemDataKey = "randyknapp.mods.epicloot#EpicLoot.MagicItem";

        private static readonly ConditionalWeakTable<ItemDrop.ItemData, CachedMagicItem> Cache =
            new ConditionalWeakTable<ItemDrop.ItemData, CachedMagicItem>();

        public static bool IsMagic(this ItemDrop.ItemData itemData, out MagicItem magicItem)
        {
            magicItem = itemData.GetMagicItem();
            return magicItem != null;
        }

        /// <summary>The magic item saved on this item, or null for a plain item.</summary>
        public static MagicItem GetMagicItem(this ItemDrop.ItemData itemData)
        {
            string json = null;
            if (itemData == null || itemData.m_customData == null || !itemData.m_customData.TryGetValue(MagicItemDataKey, out json) || string.IsNullOrEmpty(json))
            {
                return null;
            }

            if (Cache.TryGetValue(itemData, out CachedMagicItem cached) && string.Equals(cached.Json, json, StringComparison.Ordinal))
            {
                return cached.MagicItem;
            }

            MagicItem magicItem = JsonConvert.DeserializeObject<MagicItem>(json);
            Cache.AddOrUpdate(itemData, new CachedMagicItem { Json = json, MagicItem = magicItem });
            return magicItem;
        }

        /// <summary>Stores the magic item on the item; null makes the item plain again.</summary>
        public static void SaveMagicItem(this ItemDrop.ItemData itemData, MagicItem magicItem)
        {
            if (itemData == null)
            {
                return;
            }

            if (itemData.m_customData == null)
            {
                itemData.m_customData = new Dictionary<string, string>();
            }

            if (magicItem == null)
            {
                itemData.m_customData.Remove(MagicItemDataKey);
                Cache.Remove(itemData);
                return;
            }

            string json = JsonConvert.SerializeObject(magicItem);
            itemData.m_customData[MagicItemDataKey] = json;
            Cache.AddOrUpdate(itemData, new CachedMagicItem { Json = json, MagicItem = magicItem });
        }

        /// <summary>A unique item's name, else the type name override or the base item's name.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetDisplayName(this ItemDrop.ItemData itemData)
        {
            if (itemData == null)
            {
                return string.Empty;
            }

            string baseName = itemData.m_shared != null ? itemData.m_shared.m_name : string.Empty;
            MagicItem magicItem = itemData.GetMagicItem();
            if (magicItem != null)
            {
                if (!string.IsNullOrEmpty(magicItem.DisplayName))
                {
                    return EpicLoot.Localize(magicItem.DisplayName);
                }

                if (!string.IsNullOrEmpty(magicItem.TypeNameOverride))
                {
                    return EpicLoot.Localize(magicItem.TypeNameOverride);
                }
            }

            return EpicLoot.Localize(baseName);
        }

        /// <summary>The item's set: the magic item's set, else its legendary's set, else the mundane set name.</summary>
        public static string GetSetID(this ItemDrop.ItemData itemData, out bool isMundane)
        {
            isMundane = false;
            if (itemData == null)
            {
                return null;
            }

            MagicItem magicItem = itemData.GetMagicItem();
            if (magicItem != null)
            {
                if (!string.IsNullOrEmpty(magicItem.SetID))
                {
                    return magicItem.SetID;
                }

                if (UniqueLegendaryHelper.TryGetLegendaryInfo(magicItem.LegendaryID, out LegendaryInfo info) && info != null)
                {
                    string setId = UniqueLegendaryHelper.GetSetForLegendaryItem(info);
                    if (!string.IsNullOrEmpty(setId))
                    {
                        return setId;
                    }
                }
            }

            if (itemData.m_shared != null && !string.IsNullOrEmpty(itemData.m_shared.m_setName))
            {
                isMundane = true;
                return itemData.m_shared.m_setName;
            }

            return null;
        }

        public static string GetSetDisplayName(this ItemDrop.ItemData itemData, bool isMundane)
        {
            if (itemData == null)
            {
                return string.Empty;
            }

            if (isMundane)
            {
                return itemData.m_shared != null ? itemData.m_shared.m_setName : string.Empty;
            }

            string setId = itemData.GetSetID(out _);
            if (UniqueLegendaryHelper.TryGetLegendarySetInfo(setId, out LegendarySetInfo setInfo, out _) && setInfo != null && !string.IsNullOrEmpty(setInfo.Name))
            {
                return EpicLoot.Localize(setInfo.Name);
            }

            return setId ?? string.Empty;
        }

        /// <summary>The set's piece ids (legendary ids), or for a mundane set the pieces' shared names.</summary>
        public static List<string> GetSetPieces(string setName, bool isMundane)
        {
            if (isMundane)
            {
                return GetMundaneSetPieces(setName);
            }

            List<string> pieces = new List<string>();
            if (UniqueLegendaryHelper.TryGetLegendarySetInfo(setName, out LegendarySetInfo setInfo, out _) && setInfo != null && setInfo.LegendaryIDs != null)
            {
                pieces.AddRange(setInfo.LegendaryIDs);
            }

            return pieces;
        }

        /// <summary>The shared names of the game's items whose set name is setName.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<string> GetMundaneSetPieces(string setName)
        {
            List<string> pieces = new List<string>();
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null || string.IsNullOrEmpty(setName))
            {
                return pieces;
            }

            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop itemDrop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
                {
                    continue;
                }

                ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
                if (shared.m_setName == setName && !pieces.Contains(shared.m_name))
                {
                    pieces.Add(shared.m_name);
                }
            }

            return pieces;
        }

        /// <summary>Whether one of the items is that set piece (legendary id, or shared name for mundane sets).</summary>
        public static bool IsSetItemEquipped(this List<ItemDrop.ItemData> equippedItems, string setItemName, bool isMundane)
        {
            if (equippedItems == null || string.IsNullOrEmpty(setItemName))
            {
                return false;
            }

            foreach (ItemDrop.ItemData item in equippedItems)
            {
                if (item == null)
                {
                    continue;
                }

                if (isMundane)
                {
                    if (item.m_shared != null && item.m_shared.m_name == setItemName)
                    {
                        return true;
                    }

                    continue;
                }

                MagicItem magicItem = item.GetMagicItem();
                if (magicItem != null && string.Equals(magicItem.LegendaryID, setItemName, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The whole tooltip Epic Loot shows for an item: name, magic part and set part.</summary>
        public static string GetTooltip(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            MagicItem magicItem = item.GetMagicItem();
            string color = magicItem != null ? magicItem.GetColorString() : "#ffffff";
            sb.Append("<color=");
            sb.Append(color);
            sb.Append(">");
            sb.Append(item.GetDisplayName());
            sb.Append("</color>");
            if (magicItem != null)
            {
                sb.Append("\n");
                sb.Append(magicItem.GetTooltip());
            }

            string setId = item.GetSetID(out bool isMundane);
            if (!string.IsNullOrEmpty(setId))
            {
                int setSize = isMundane ? item.m_shared.m_setSize : GetSetPieces(setId, false).Count;
                sb.Append(GetSetTooltip(item, setId, setSize, isMundane));
            }

            return EpicLoot.Localize(sb.ToString());
        }

        /// <summary>
        /// The set part of the tooltip: a header with equipped over needed pieces, one line per
        /// piece (white when worn, grey when not) and, for magic sets, the bonuses by piece count.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetSetTooltip(ItemDrop.ItemData item, string setID, int setSize, bool isMundane)
        {
            StringBuilder sb = new StringBuilder();
            List<string> pieces = GetSetPieces(setID, isMundane);
            List<ItemDrop.ItemData> equipped = Player.m_localPlayer != null
                ? (isMundane ? Player.m_localPlayer.GetEquippedMundaneSetPieces(setID) : Player.m_localPlayer.GetMagicEquippedSetPieces(setID))
                : new List<ItemDrop.ItemData>();
            int needed = setSize > 0 ? setSize : pieces.Count;
            sb.Append("\n\n<color=");
            sb.Append(EpicLoot.GetSetItemColor());
            sb.Append("> $mod_epicloot_set: ");
            sb.Append(item.GetSetDisplayName(isMundane));
            sb.Append(" (");
            sb.Append(equipped.Count);
            sb.Append("/");
            sb.Append(needed);
            sb.Append("):</color>");

            foreach (string piece in pieces)
            {
                sb.Append("\n  <color=");
                sb.Append(equipped.IsSetItemEquipped(piece, isMundane) ? "white" : "#808080ff");
                sb.Append(">");
                sb.Append(GetPieceDisplayName(piece, isMundane));
                sb.Append("</color>");
            }

            if (!isMundane && UniqueLegendaryHelper.TryGetLegendarySetInfo(setID, out LegendarySetInfo setInfo, out _) && setInfo != null && setInfo.SetBonuses != null)
            {
                List<SetBonusInfo> bonuses = new List<SetBonusInfo>(setInfo.SetBonuses);
                bonuses.RemoveAll(x => x == null || x.Effect == null);
                bonuses.Sort((a, b) => a.Count.CompareTo(b.Count));
                foreach (SetBonusInfo bonus in bonuses)
                {
                    MagicItemEffectDefinition definition = MagicItemEffectDefinitions.Get(bonus.Effect.Type);
                    if (definition == null)
                    {
                        continue;
                    }

                    float value = bonus.Effect.Values != null ? bonus.Effect.Values.MinValue : 1f;
                    sb.Append("\n<color=");
                    sb.Append(equipped.Count >= bonus.Count ? EpicLoot.GetSetItemColor() : "#808080ff");
                    sb.Append(">(");
                    sb.Append(bonus.Count);
                    sb.Append(") ‣ ");
                    sb.Append(MagicItem.GetEffectText(definition, value));
                    sb.Append("</color>");
                }
            }

            return sb.ToString();
        }

        private static string GetPieceDisplayName(string piece, bool isMundane)
        {
            if (!isMundane && UniqueLegendaryHelper.TryGetLegendaryInfo(piece, out LegendaryInfo info) && info != null && !string.IsNullOrEmpty(info.Name))
            {
                return EpicLoot.Localize(info.Name);
            }

            return EpicLoot.Localize(piece);
        }

        private class CachedMagicItem
        {
            public string Json;
            public MagicItem MagicItem;
        }
    }
}
