// Stand-in for Valheim's Character, Humanoid and Player: health and death, damage with blocking,
// status effects, factions and taming, movement, equipment slots, stamina, eitr, skills, the
// current crafting station and on-screen messages (printed). Own code written from the plug-in's
// calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        PlainsMonsters,
        MistlandsMonsters,
        Boss,
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = string.Empty;
    public Faction m_faction = Faction.AnimalsVeg;

    /// <summary>Health of a level 1 character of this kind.</summary>
    public float m_health = 10f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 5f;

    protected ZNetView m_nview;
    protected SEMan m_seman;

    /// <summary>The health this character was created with, before its level scales it.</summary>
    private float m_baseHP;
    private float m_maxHealth;
    private float m_currentHealth;
    private int m_level = 1;
    private bool m_tamed;
    private bool m_dead;
    private bool m_run;
    private Vector3 m_moveDir;
    private float m_staggerUntil;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        m_baseHP = m_health;
        m_maxHealth = m_baseHP * m_level;
        m_currentHealth = m_maxHealth;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        if (!m_dead)
        {
            UpdateMovement(dt);
        }

        m_seman.Update(dt);
    }

    /// <summary>Every live character (a copy, so callers may damage or destroy while iterating).</summary>
    public static List<Character> GetAllCharacters()
    {
        s_characters.RemoveAll(character => character == null);
        return new List<Character>(s_characters);
    }

    public Faction GetFaction() => m_faction;

    public string GetHoverName() => m_name;

    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    public SEMan GetSEMan() => m_seman;

    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;

    public int GetLevel() => m_level;

    /// <summary>Sets the level; health scales with it and the character is healed to the new maximum.</summary>
    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        m_maxHealth = m_baseHP * m_level;
        m_currentHealth = m_maxHealth;
    }

    public float GetHealth() => m_currentHealth;

    public float GetMaxHealth() => m_maxHealth;

    public void SetMaxHealth(float health)
    {
        m_maxHealth = Mathf.Max(0f, health);
        m_currentHealth = Mathf.Min(m_currentHealth, m_maxHealth);
    }

    public void SetHealth(float health)
    {
        if (m_dead)
        {
            return;
        }

        m_currentHealth = Mathf.Clamp(health, 0f, m_maxHealth);
        if (m_currentHealth <= 0f)
        {
            Die();
        }
    }

    public void Heal(float hp, bool showText = true)
    {
        if (m_dead || hp <= 0f)
        {
            return;
        }

        // showText is ignored in this stub, while Valheim shows the healed amount as floating text
        // over the character.
        m_currentHealth = Mathf.Min(m_maxHealth, m_currentHealth + hp);
    }

    public bool IsDead() => m_dead;

    public bool IsTamed() => m_tamed;

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
    }

    /// <summary>
    /// A hit: the current blocker takes off its block power, then the rest of the damage (armor is
    /// not counted) comes off health; at zero health the character dies.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_dead)
        {
            return;
        }

        // The hit is applied on the spot in this stub; in Valheim, Damage sends it by network call
        // to the character's owner, where damage modifiers such as resistances and weaknesses also
        // change it.
        if (hit.m_blockable)
        {
            BlockAttack(hit);
        }

        float damage = hit.GetTotalDamage();
        if (damage <= 0f)
        {
            return;
        }

        OnDamaged(hit, damage);
        m_currentHealth -= damage;
        if (m_currentHealth <= 0f)
        {
            Die();
        }
    }

    /// <summary>Reduces the hit when the character blocks; true when it blocked.</summary>
    protected virtual bool BlockAttack(HitData hit) => false;

    /// <summary>Runs for every hit that takes health, before the health is taken.</summary>
    protected virtual void OnDamaged(HitData hit, float damage)
    {
    }

    protected virtual float GetSkillFactor(Skills.SkillType skillType) => 0f;

    /// <summary>A dead creature is removed from the world (through the network scene when it is networked).</summary>
    protected virtual void OnDeath()
    {
        if (ZNetScene.instance != null && m_nview != null && m_nview.GetZDO() != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void Die()
    {
        m_currentHealth = 0f;
        m_dead = true;
        m_moveDir = Vector3.zero;
        OnDeath();
    }

    public void Stagger(Vector3 forceDirection)
    {
        // This stub ignores forceDirection and always staggers for one second; in Valheim the
        // force direction turns the character, and staggering lasts while the stagger animation
        // plays.
        StopMovement();
        m_staggerUntil = Time.time + 1f;
    }

    public bool IsStaggering() => Time.time < m_staggerUntil;

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    public void SetRun(bool run)
    {
        m_run = run;
    }

    public void StopMovement()
    {
        m_moveDir = Vector3.zero;
    }

    public void StopMovementXZ()
    {
        m_moveDir = new Vector3(0f, m_moveDir.y, 0f);
    }

    private void UpdateMovement(float dt)
    {
        if (m_moveDir.sqrMagnitude <= 0.0001f || IsStaggering())
        {
            return;
        }

        float speed = m_run ? m_runSpeed : m_walkSpeed;
        m_seman.ModifySpeed(speed, ref speed);
        Vector3 step = Vector3.ProjectOnPlane(m_moveDir, Vector3.up);
        if (step.sqrMagnitude > 1f)
        {
            step.Normalize();
        }

        // This stub sets the position directly, with no physics or collision, whereas Valheim
        // moves characters through their rigidbody.
        transform.position = transform.position + step * Mathf.Max(0f, speed) * dt;
    }
}

public partial class Humanoid : Character
{
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected bool m_blocking;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory(8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Puts an item from the inventory in the slot its type belongs to: armour slots, the right
    /// hand for one-handed weapons, the left for shields, both hands for two-handed weapons.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item.m_shared == null || !m_inventory.ContainsItem(item) || IsDead())
        {
            return false;
        }

        if (IsItemEquiped(item))
        {
            return true;
        }

        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, false);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, false);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, false);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, false);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, false);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false);
                if (m_leftItem != null && IsTwoHanded(m_leftItem))
                {
                    UnequipItem(m_leftItem, false);
                }

                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (m_rightItem != null && IsTwoHanded(m_rightItem))
                {
                    UnequipItem(m_rightItem, false);
                }

                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            default:
                return false;
        }

        // triggerEquipEffects is ignored and nothing visible changes in this stub; Valheim plays
        // the item's equip effects and updates the worn equipment on the model.
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }

        if (m_rightItem == item)
        {
            m_rightItem = null;
        }

        if (m_leftItem == item)
        {
            m_leftItem = null;
        }

        if (m_chestItem == item)
        {
            m_chestItem = null;
        }

        if (m_legItem == item)
        {
            m_legItem = null;
        }

        if (m_helmetItem == item)
        {
            m_helmetItem = null;
        }

        if (m_shoulderItem == item)
        {
            m_shoulderItem = null;
        }

        if (m_utilityItem == item)
        {
            m_utilityItem = null;
        }

        item.m_equipped = false;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item
            || m_helmetItem == item || m_shoulderItem == item || m_utilityItem == item);

    /// <summary>The weapon in hand: the right hand's, else a left-hand bow.</summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }

        if (m_leftItem != null && m_leftItem.IsWeapon())
        {
            return m_leftItem;
        }

        return null;
    }

    /// <summary>What blocks: the left hand's item (a shield), else the right hand's weapon.</summary>
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? m_rightItem;

    public bool IsBlocking() => m_blocking && !IsDead() && GetCurrentBlocker() != null;

    protected override bool BlockAttack(HitData hit)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (!IsBlocking() || blocker == null)
        {
            return false;
        }

        // Blocking in this stub costs no stamina and has no parry, unlike Valheim, where each
        // block costs stamina and a block raised just before the hit multiplies the block power.
        float blockPower = blocker.GetBlockPower(blocker.m_quality, GetSkillFactor(Skills.SkillType.Blocking));
        float total = hit.GetTotalDamage();
        if (total > 0f)
        {
            hit.m_damage.Modify(Mathf.Max(0f, total - blockPower) / total);
        }

        return true;
    }

    /// <summary>Worn armour pieces (helmet, chest, legs, cape).</summary>
    protected IEnumerable<ItemDrop.ItemData> GetArmorItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem })
        {
            if (item != null)
            {
                yield return item;
            }
        }
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item) =>
        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
        || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
        || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;

    /// <summary>Durability a worn armour piece loses each time the player is hit.</summary>
    public const float ArmorDurabilityLossPerHit = 1f;

    public float m_maxStamina = 100f;
    public float m_maxEitr = 100f;
    public float m_eitrRegen = 2f;
    public float m_regenDelay = 1f;

    /// <summary>
    /// Nothing in this stub spends or regenerates stamina, so it keeps its starting value; in
    /// Valheim running, attacking and blocking spend stamina, and it regenerates over time.
    /// </summary>
    private float m_stamina;
    private float m_eitr;
    private float m_eitrRegenTimer;
    private Skills m_skills;
    private CraftingStation m_currentStation;
    private Dictionary<string, string> m_knownTexts;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        m_stamina = m_maxStamina;
        // Eitr starts at a fixed maximum in this stub; in Valheim maximum eitr comes from eaten
        // food and is zero without such food.
        m_eitr = m_maxEitr;
        m_knownTexts = new Dictionary<string, string>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    /// <summary>Reads the local player's controls (block, WASD), regenerates eitr, moves.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Update()
    {
        float dt = Time.deltaTime;
        if (this == m_localPlayer && !IsDead())
        {
            m_blocking = ZInput.GetButton("Block") && GetCurrentBlocker() != null;
            UpdateMoveInput();
        }

        UpdateRegen(dt);
        base.Update();
    }

    private void UpdateMoveInput()
    {
        Vector3 direction = Vector3.zero;
        if (Input.GetKey(KeyCode.W))
        {
            direction = direction + transform.forward;
        }

        if (Input.GetKey(KeyCode.S))
        {
            direction = direction - transform.forward;
        }

        if (Input.GetKey(KeyCode.D))
        {
            direction = direction + transform.right;
        }

        if (Input.GetKey(KeyCode.A))
        {
            direction = direction - transform.right;
        }

        SetMoveDir(direction);
        SetRun(Input.GetKey(KeyCode.LeftShift));
    }

    private void UpdateRegen(float dt)
    {
        m_eitrRegenTimer -= dt;
        if (m_eitrRegenTimer <= 0f)
        {
            m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * dt);
        }
    }

    protected override void OnDamaged(HitData hit, float damage)
    {
        foreach (ItemDrop.ItemData item in GetArmorItems())
        {
            if (item.m_shared.m_useDurability)
            {
                item.m_durability = Mathf.Max(0f, item.m_durability - ArmorDurabilityLossPerHit);
            }
        }
    }

    /// <summary>The player stays in the world when it dies.</summary>
    protected override void OnDeath()
    {
        m_blocking = false;
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }

    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;

    public float GetStamina() => m_stamina;

    public float GetMaxStamina() => m_maxStamina;

    public float GetEitr() => m_eitr;

    public float GetMaxEitr() => m_maxEitr;

    public bool HaveEitr(float amount = 0f) => amount <= 0f ? m_eitr > 0f : m_eitr >= amount;

    public void UseEitr(float v)
    {
        if (v <= 0f)
        {
            return;
        }

        m_eitr = Mathf.Max(0f, m_eitr - v);
        m_eitrRegenTimer = m_regenDelay;
    }

    public void AddEitr(float v)
    {
        m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);
    }

    public Skills GetSkills() => m_skills;

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills != null)
        {
            m_skills.RaiseSkill(skill, value);
        }
    }

    protected override float GetSkillFactor(Skills.SkillType skillType) => m_skills != null ? m_skills.GetSkillFactor(skillType) : 0f;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation != null ? m_currentStation : null;

    public void SetCraftingStation(CraftingStation station)
    {
        m_currentStation = station;
    }

    /// <summary>The stand-in world has no placement cheat, PvP or teleports.</summary>
    public bool NoCostCheat() => false;

    public bool IsPVPEnabled() => false;

    public bool IsTeleporting() => false;

    public void AddKnownText(string label, string text)
    {
        m_knownTexts[label] = text;
    }

    public List<KeyValuePair<string, string>> GetKnownTexts() => new List<KeyValuePair<string, string>>(m_knownTexts);

    /// <summary>Shows a message to the local player; the stand-in prints it as "[Message] text".</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        if (this != m_localPlayer || string.IsNullOrEmpty(msg))
        {
            return;
        }

        string text = Localization.instance != null ? Localization.instance.Localize(msg) : msg;
        if (amount > 0)
        {
            text += " x" + amount;
        }

        Console.WriteLine("[Message] " + text);
    }
}
