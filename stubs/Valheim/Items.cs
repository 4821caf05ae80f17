// Stand-in for Valheim's items and crafting: ItemDrop with its ItemData and SharedData,
// Inventory, ObjectDB (item prefabs and recipes), Recipe and CraftingStation. Own code written
// from the plug-in's calls: durability, block power, deflection force and damage per quality,
// worn (damaged) items, recipes found by the item's shared name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>An instance gets its own copy of the prefab's item data (the shared data stays shared).</summary>
    private void Awake()
    {
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
        {
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(ZNetView.GetPrefabName(gameObject));
        }
    }

    public partial class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Legs,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
            TwoHandedWeaponLeft,
        }

        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_worldLevel;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>A copy with its own custom data; the shared data is shared, as between all items of a kind.</summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsWeapon() =>
            m_shared.m_itemType == ItemType.OneHandedWeapon
            || m_shared.m_itemType == ItemType.Bow
            || m_shared.m_itemType == ItemType.TwoHandedWeapon
            || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft
            || m_shared.m_itemType == ItemType.Torch;

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        /// <summary>Block power at a quality, raised by up to half again with the blocking skill.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBlockPower(int quality, float skillFactor)
        {
            float power = m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
            return power * (1f + Mathf.Clamp01(skillFactor) * 0.5f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDeflectionForce(int quality) =>
            m_shared.m_deflectionForce + Mathf.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel;

        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            damage.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, m_quality - 1));
            return damage;
        }

        public partial class SharedData
        {
            public string m_name = string.Empty;
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public string m_setName = string.Empty;
            public int m_setSize;
        }
    }
}

public partial class Inventory
{
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    /// <summary>Adds an item when a slot is free.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item) || GetEmptySlots() <= 0)
        {
            return false;
        }

        m_inventory.Add(item);
        return true;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => item != null && m_inventory.Contains(item);

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(item => item.m_equipped).ToList();

    /// <summary>Items that use durability and have lost some.</summary>
    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability())
            {
                worn.Add(item);
            }
        }
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item != null && item.name == name);

    /// <summary>The recipe that makes an item with the same shared name.</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null)
        {
            return null;
        }

        return m_recipes.FirstOrDefault(recipe => recipe != null && recipe.m_item != null
            && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    }
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
}

public partial class CraftingStation : MonoBehaviour
{
    public string m_name = string.Empty;
    public bool m_canRepair = true;
    public float m_useDistance = 5f;

    /// <summary>The station's level (in the game it grows with extensions built next to it).</summary>
    private int m_level = 1;

    public int GetLevel() => m_level;

    /// <summary>Stand-in only: sets the station's level.</summary>
    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
    }

    /// <summary>Usable by a living player within reach.</summary>
    public bool CheckUsable(Player player, bool showMessage)
    {
        if (player == null || player.IsDead() || !isActiveAndEnabled)
        {
            return false;
        }

        if ((player.transform.position - transform.position).magnitude > m_useDistance)
        {
            if (showMessage)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_outofrange");
            }

            return false;
        }

        return true;
    }
}
