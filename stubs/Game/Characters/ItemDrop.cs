// Stand-in for the game (not the real game): an item lying in the world (ItemDrop) and the item data
// it carries (ItemData with its per-prefab SharedData).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    // Every live drop in the scene, in creation order.
    private static List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;
    private bool m_isPiece;
    private float m_spawnTime;

    private void Awake()
    {
        // A clone shares the prefab's ItemData by reference until it gets its own copy here.
        m_itemData = m_itemData != null ? m_itemData.Clone() : new ItemData();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    internal static List<ItemDrop> Instances
    {
        get
        {
            s_instances.RemoveAll(d => d == null);
            return s_instances;
        }
    }

    // A drop made into a piece stays where it is put and is not picked up by walking over it.
    public void MakePiece(bool destroyOldPiece = false)
    {
        m_isPiece = true;
    }

    public bool IsPiece()
    {
        return m_isPiece;
    }

    // Whether this client may take the drop now; autoPickupDelay also asks that the drop has lain
    // for half a second.
    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (this == null) return false;
        if (m_nview != null && !m_nview.IsValid()) return false;
        if (autoPickupDelay && Time.time - m_spawnTime < 0.5f) return false;
        return true;
    }

    public string GetHoverText()
    {
        return GetHoverName() + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
    }

    private string GetHoverName()
    {
        return m_itemData.m_shared.m_name;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        return Pickup(user);
    }

    public bool UseItem(Humanoid user, ItemData item)
    {
        return false;
    }

    // Moves as much of the stack as fits into the user's inventory; the drop is removed once empty.
    internal bool Pickup(Humanoid user)
    {
        if (!CanPickup(false) || user == null || user.GetInventory() == null) return false;
        Inventory inv = user.GetInventory();
        int before = m_itemData.m_stack;
        int added = inv.AddItemPartly(m_itemData);
        if (added <= 0)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_noroom");
            return false;
        }
        user.Message(MessageHud.MessageType.TopLeft, "$msg_added " + m_itemData.m_shared.m_name, added);
        if (added >= before) RemoveFromWorld();
        return true;
    }

    internal void RemoveFromWorld()
    {
        s_instances.Remove(this);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }

    // Puts a copy of the item, with the given amount, into the world as a new drop of its prefab.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        GameObject go = Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    public class ItemData
    {
        public enum ItemType
        {
            Material,
            Consumable,
            OneHandedWeapon,
            TwoHandedWeapon,
            Tool,
            Trophy,
            Misc
        }

        public enum AiTarget
        {
            Enemy
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone()
        {
            // The shared data belongs to the prefab and stays shared between copies.
            return (ItemData)MemberwiseClone();
        }

        // The icon of the item's variant.
        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public float GetMaxDurability()
        {
            return GetMaxDurability(m_quality);
        }

        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public float GetWeight(int stackOverride = -1)
        {
            return m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        }

        public bool IsEquipable()
        {
            return EquipSlot(m_shared.m_itemType) != Humanoid.Slot.None;
        }

        public bool IsWeapon()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                    return true;
                default:
                    return false;
            }
        }

        public bool HavePrimaryAttack()
        {
            return m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);
        }

        public bool HaveSecondaryAttack()
        {
            return m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);
        }

        // Which equipment slot an item type goes in.
        internal static Humanoid.Slot EquipSlot(ItemType type)
        {
            switch (type)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.Tool:
                    return Humanoid.Slot.Right;
                default: return Humanoid.Slot.None;
            }
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_maxQuality = 1;
            public int m_variants;
            public bool m_questItem;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public float m_durabilityDrain;
            public bool m_canBeReparied = true;
            public float m_equipDuration;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public StatusEffect m_consumeStatusEffect;
            public PieceTable m_buildPieces;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public HitData.DamageTypes m_damages;
            public int m_toolTier;
            public AiTarget m_aiTargetType;
            public float m_aiAttackRange = 2f;
            public ItemDrop m_appendToolTip;
            public GameObject m_spawnOnHitTerrain;
            public EffectList m_destroyEffect = new EffectList();
        }
    }
}
