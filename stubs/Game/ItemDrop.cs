// Stand-in for the game's ItemDrop component and its ItemData/SharedData (only the members the plugins use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null)
        {
            m_itemData.m_dropPrefab = gameObject;
        }
    }

    // A copy made by Instantiate gets its own item data, shared data and attacks.
    internal override void CopySerializedData()
    {
        m_itemData = m_itemData.Clone();
        m_itemData.m_shared = m_itemData.m_shared.Clone();
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize);
    }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        // The autoPickupDelay argument is ignored here, so a freshly spawned drop can be taken at
        // once. The game refuses pickup for a short moment after a drop appears.
        return m_itemData != null && m_itemData.m_stack > 0;
    }

    public bool InTar()
    {
        // This always returns false here. The game's drop reports whether it is floating in tar.
        return false;
    }

    public static void OnCreateNew(ItemDrop item, bool fromDrop)
    {
        item.m_itemData.m_durability = item.m_itemData.GetMaxDurability();
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = item.m_dropPrefab != null
            ? Object.Instantiate(item.m_dropPrefab, position, rotation)
            : new GameObject(item.m_shared.m_name);
        ItemDrop drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        go.transform.position = position;
        return drop;
    }

    // Stand-in helper for the world objects: drops amount of an item prefab at a point, in full stacks.
    internal static void SpawnItems(GameObject prefab, int amount, Vector3 position)
    {
        ItemDrop template = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        while (template != null && amount > 0)
        {
            ItemDrop drop = Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<ItemDrop>();
            OnCreateNew(drop, false);
            drop.SetStack(amount);
            amount -= drop.m_itemData.m_stack;
        }
    }

    // Stand-in helper: drops one of each prefab in a drop list.
    internal static void SpawnItems(List<GameObject> prefabs, Vector3 position)
    {
        foreach (GameObject prefab in prefabs)
        {
            SpawnItems(prefab, 1, position);
        }
    }

    public partial class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16,
            Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23,
            Trinket = 24
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public float GetWeight(int stackOverride = -1)
        {
            return m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        }

        public float GetMaxDurability()
        {
            return GetMaxDurability(m_quality);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public float GetArmor()
        {
            return GetArmor(m_quality, m_worldLevel);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetArmor(int quality, float worldLevel)
        {
            // The worldLevel argument is ignored here. The game adds extra armour per world level
            // on top of the quality bonus.
            return m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        }

        public float GetBlockPower(float skillFactor)
        {
            return GetBlockPower(m_quality, skillFactor);
        }

        // The block power grows with quality, and by up to half again with the blocking skill.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBlockPower(int quality, float skillFactor)
        {
            float power = m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
            return power + power * skillFactor * 0.5f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDrawStaminaDrain()
        {
            // This returns the shared value unchanged here. The game lowers the draw drain as the
            // weapon's skill rises.
            return m_shared.m_drawStaminaDrain;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeaponLoadingTime()
        {
            // This returns the shared reload time unchanged here. The game shortens the loading
            // time as the weapon's skill rises.
            return m_shared.m_reloadTime;
        }

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft
                || t == ItemType.Bow || t == ItemType.Torch;
        }

        public Sprite GetIcon()
        {
            return m_shared.m_icons != null && m_shared.m_icons.Length > 0
                ? m_shared.m_icons[Mathf.Min(m_variant, m_shared.m_icons.Length - 1)]
                : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1)
        {
            // Only a plain English summary is built here. The game's tooltip is localized and
            // lists many more stats, such as damage, quality and crafter.
            string text = m_shared.m_description ?? "";
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            if (m_shared.m_maxStackSize > 1)
            {
                text += "\nStack: " + stack + "/" + m_shared.m_maxStackSize;
            }
            text += "\nWeight: " + GetWeight(stack).ToString("0.0");
            if (m_shared.m_useDurability)
            {
                text += "\nDurability: " + m_durability.ToString("0") + "/" + GetMaxDurability().ToString("0");
            }
            if (m_shared.m_armor > 0f)
            {
                text += "\nArmor: " + GetArmor().ToString("0");
            }
            return text;
        }

        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_movementModifier;
            public bool m_iceShoes;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_drawStaminaDrain;
            public float m_reloadTime;
            public float m_aiAttackInterval = 2f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public StatusEffect m_consumeStatusEffect;
            public float m_upgradeChance;
            public float m_breakChance;
            public float m_maxAdrenaline;
            public int m_value;

            internal SharedData Clone()
            {
                SharedData copy = (SharedData)MemberwiseClone();
                copy.m_attack = m_attack.Clone();
                copy.m_secondaryAttack = m_secondaryAttack.Clone();
                return copy;
            }
        }
    }
}
