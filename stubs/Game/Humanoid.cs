// Stand-in for the game's Humanoid, a character with an inventory, equipment and attacks (only the members the plugins use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public ItemDrop m_unarmedWeapon;

    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_trinketItem;
    protected Attack m_currentAttack;
    protected Attack m_previousAttack;
    protected Animator m_animator;
    protected bool m_currentAttackIsSecondary;
    protected float m_blockTimer = 9999f;
    protected bool m_blocking;

    public partial class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    // The item in the right hand, else the left one (a bow), else bare fists.
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null)
        {
            return m_rightItem;
        }
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield)
        {
            return m_leftItem;
        }
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    private ItemDrop.ItemData GetRightItem()
    {
        return m_rightItem;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_helmetItem
            || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem);
    }

    // Puts the item into the slot of its type; the item that held the slot comes off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // In this stub, triggerEquipEffects is only passed on to UnequipItem, and nothing visible
        // happens on equip. The game plays the item's equip effects when it is true.
        if (item == null || IsItemEquiped(item))
        {
            return false;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, triggerEquipEffects);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, triggerEquipEffects);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, triggerEquipEffects);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, triggerEquipEffects);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, triggerEquipEffects);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                UnequipItem(m_trinketItem, triggerEquipEffects);
                m_trinketItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        return true;
    }

    /// <summary>
    /// triggerEquipEffects is ignored in this stub. The game plays the item's unequip effects when
    /// it is true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        if (this is Player player)
        {
            player.ResetLoadedWeapon(item);
        }
    }

    // Holsters the weapons: the items in both hands come off.
    public void HideHandItems()
    {
        // The game remembers the hidden hand items so they can be drawn again later. This stub
        // only unequips them and keeps no record of what was held.
        UnequipItem(m_rightItem);
        UnequipItem(m_leftItem);
    }

    // Starts the current weapon's attack (or its secondary one) and lands it at once.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead())
        {
            return false;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null)
        {
            return false;
        }
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack)?.Clone();
        if (attack == null || !attack.Start(this, weapon))
        {
            return false;
        }
        attack.ContinueChain(m_previousAttack);
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        attack.Trigger();
        return true;
    }

    public bool InAttack()
    {
        return m_currentAttack != null && !m_currentAttack.IsDone();
    }

    // The shield in the left hand blocks, else the weapon.
    protected ItemDrop.ItemData GetCurrentBlocker()
    {
        return m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_leftItem : GetCurrentWeapon();
    }

    public bool IsBlocking()
    {
        return m_blocking;
    }

    public void SetBlocking(bool blocking)
    {
        if (blocking && !m_blocking)
        {
            m_blockTimer = 0f;
        }
        m_blocking = blocking;
    }

    // A raised shield (or weapon) takes the hit: its block power is taken off the damage, and stamina pays for it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        // The game blocks only hits that come from in front of the character. This stub never
        // looks at hit.m_dir, so a raised blocker stops hits from any side.
        if (!m_blocking || !hit.m_blockable || blocker == null)
        {
            return false;
        }
        float power = blocker.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking));
        if (m_blockTimer < 0.25f)
        {
            power *= blocker.m_shared.m_timedBlockBonus;
        }
        float total = hit.GetTotalBlockableDamage();
        if (total > 0f)
        {
            UseStamina(Mathf.Min(total, power));
            hit.m_damage.Modify(Mathf.Max(0f, total - power) / total);
        }
        if (blocker.m_shared.m_useDurability)
        {
            blocker.m_durability = Mathf.Max(0f, blocker.m_durability - blocker.m_shared.m_useDurabilityDrain);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual float GetAttackDrawPercentage()
    {
        return m_currentAttack != null ? m_currentAttack.GetDrawPercentage() : 0f;
    }

    // Items that wear while held (torches) lose durability over time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        if (item == null || !item.m_shared.m_useDurability)
        {
            return;
        }
        item.m_durability = Mathf.Max(0f, item.m_durability - item.m_shared.m_useDurabilityDrain * dt);
        if (item.m_durability <= 0f)
        {
            UnequipItem(item, false);
        }
    }

    protected override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        m_blockTimer += dt;
        if (m_currentAttack != null)
        {
            // The animator's speed makes the swing pass faster or slower.
            m_currentAttack.Update(dt * (m_animator != null ? m_animator.speed : 1f));
        }
        if (m_currentAttack != null && m_currentAttack.IsDone())
        {
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
        }
        DrainEquipedItemDurability(m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch ? m_leftItem : null, dt);
    }
}
