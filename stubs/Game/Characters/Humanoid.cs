// Stand-in for the game (not the real game): a character with an inventory, equipment slots and
// weapon attacks (Humanoid).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps a character's grid inventory and a one-slot equipment map whose items must stay in that
/// inventory, and runs at most one attack at a time, ticking it each frame and using a built-in
/// punch when nothing is held.
/// </summary>
public class Humanoid : Character
{
    // Where an equipped item sits.
    internal enum Slot
    {
        None,
        Right
    }

    internal int m_inventoryWidth = 8;
    internal int m_inventoryHeight = 4;

    protected Inventory m_inventory;
    private readonly Dictionary<Slot, ItemDrop.ItemData> m_equipped = new Dictionary<Slot, ItemDrop.ItemData>();
    private Attack m_currentAttack;
    private ItemDrop.ItemData m_unarmedWeapon;
    protected GameObject m_hovering;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory(m_inventoryWidth, m_inventoryHeight);
        m_inventory.m_onChanged = OnInventoryChanged;
        m_equipped.Clear();
        m_currentAttack = null;
        m_unarmedWeapon = new ItemDrop.ItemData();
        m_unarmedWeapon.m_shared.m_name = "unarmed";
        m_unarmedWeapon.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        m_unarmedWeapon.m_shared.m_attack.m_attackAnimation = "punch";
        m_unarmedWeapon.m_shared.m_attack.m_attackStamina = 5f;
        m_unarmedWeapon.m_shared.m_secondaryAttack = null;
        m_unarmedWeapon.m_shared.m_damages.m_blunt = 5f;
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public GameObject GetHoverObject()
    {
        return m_hovering;
    }

    protected override void UpdateCharacter(float dt)
    {
        base.UpdateCharacter(dt);
        if (m_currentAttack != null)
        {
            m_currentAttack.Update(dt);
            if (m_currentAttack.IsDone()) m_currentAttack = null;
        }
        // Tools that wear while worn lose their durability per second.
        foreach (ItemDrop.ItemData item in m_equipped.Values)
            if (item.m_shared.m_useDurability && item.m_shared.m_durabilityDrain > 0f)
                item.m_durability = Mathf.Max(0f, item.m_durability - item.m_shared.m_durabilityDrain * Game.m_durabilityRate * dt);
    }

    // Items that left the inventory are no longer worn.
    private void OnInventoryChanged()
    {
        List<Slot> gone = new List<Slot>();
        foreach (KeyValuePair<Slot, ItemDrop.ItemData> e in m_equipped)
            if (!m_inventory.ContainsItem(e.Value)) gone.Add(e.Key);
        foreach (Slot s in gone)
        {
            ItemDrop.ItemData item = m_equipped[s];
            m_equipped.Remove(s);
            item.m_equipped = false;
            OnEquipmentChanged();
        }
    }

    internal ItemDrop.ItemData GetRightItem()
    {
        return m_equipped.TryGetValue(Slot.Right, out ItemDrop.ItemData i) ? i : null;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        return GetRightItem() ?? m_unarmedWeapon;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && m_equipped.ContainsValue(item);
    }

    // Puts an inventory item in its slot, taking off what was there.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item) || IsDead()) return false;
        if (IsItemEquiped(item)) return true;
        Slot slot = ItemDrop.ItemData.EquipSlot(item.m_shared.m_itemType);
        if (slot == Slot.None) return false;
        if (item.m_shared.m_useDurability && item.m_durability <= 0f) return false;
        if (m_equipped.TryGetValue(slot, out ItemDrop.ItemData old)) UnequipItem(old, triggerEquipEffects);
        m_equipped[slot] = item;
        item.m_equipped = true;
        OnEquipmentChanged();
        return true;
    }

    internal void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        Slot found = Slot.None;
        foreach (KeyValuePair<Slot, ItemDrop.ItemData> e in m_equipped)
            if (e.Value == item) found = e.Key;
        if (found == Slot.None) return;
        m_equipped.Remove(found);
        item.m_equipped = false;
        OnEquipmentChanged();
    }

    internal void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_equipped.Values)) UnequipItem(item, false);
    }

    protected virtual void OnEquipmentChanged()
    {
    }

    // Uses an item from an inventory: eats a consumable, or puts on or takes off equipment.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (ConsumeItem(inventory, item)) inventory.RemoveItem(item, 1);
            return;
        }
        if (inventory != m_inventory || !item.IsEquipable()) return;
        ToggleEquipped(item);
    }

    protected virtual void ToggleEquipped(ItemDrop.ItemData item)
    {
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    protected virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        return false;
    }

    // Drops amount of an item in front of the character; false when it cannot be dropped.
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null || item == null || amount <= 0 || !inventory.ContainsItem(item)) return false;
        if (item.m_shared.m_questItem) return false;
        amount = Mathf.Min(amount, item.m_stack);
        if (IsItemEquiped(item)) UnequipItem(item);
        Vector3 at = transform.position + transform.forward * 0.5f + Vector3.up;
        ItemDrop drop = ItemDrop.DropItem(item, amount, at, transform.rotation);
        if (drop == null) return false;
        inventory.RemoveItem(item, amount);
        Message(MessageHud.MessageType.TopLeft, "$msg_dropped " + item.m_shared.m_name, amount);
        return true;
    }

    // Plays the interact animation toward the thing used.
    protected void DoInteractAnimation(GameObject target)
    {
        if (target != null)
        {
            Vector3 to = target.transform.position - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(to.normalized);
        }
        ZSyncAnimation zanim = GetComponent<ZSyncAnimation>();
        if (zanim != null) zanim.SetTrigger("interact");
    }

    public override bool InAttack()
    {
        return m_currentAttack != null;
    }

    // Starts a swing of the current weapon toward where the character looks.
    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || InDodge() || IsDead() || IsAttached() || IsTeleporting()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        if (weapon.m_shared.m_useDurability && weapon.m_durability <= 0f) return false;
        if (secondaryAttack ? !weapon.HaveSecondaryAttack() : !weapon.HavePrimaryAttack()) return false;
        Attack template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        FaceLookDirection();
        Attack attack = template.Clone();
        if (!attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        return true;
    }
}
