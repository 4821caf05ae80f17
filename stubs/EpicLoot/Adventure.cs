// Stand-in for Epic Loot's adventure feature: making an item drop for an item id, as its merchants
// and bounties do.
using UnityEngine;

namespace EpicLoot.Adventure.Feature
{
    public partial class AdventureFeature
    {
        /// <summary>
        /// An inactive copy of the game's item prefab with that name, its network view left
        /// uninitialised; null when the game has no such item.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static ItemDrop CreateItemDrop(string prefabName)
        {
            GameObject prefab = ObjectDB.instance != null && !string.IsNullOrEmpty(prefabName) ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop prefabDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (prefabDrop == null)
            {
                return null;
            }

            bool previousDisableInit = ZNetView.m_forceDisableInit;
            ItemDrop itemDrop;
            try
            {
                ZNetView.m_forceDisableInit = true;
                itemDrop = Object.Instantiate(prefabDrop);
            }
            finally
            {
                ZNetView.m_forceDisableInit = previousDisableInit;
            }

            if (itemDrop == null)
            {
                return null;
            }

            if (ReferenceEquals(itemDrop.m_itemData, prefabDrop.m_itemData))
            {
                itemDrop.m_itemData = prefabDrop.m_itemData.Clone();
            }

            itemDrop.m_itemData.m_dropPrefab = prefab;
            itemDrop.gameObject.SetActive(false);
            return itemDrop;
        }
    }
}
