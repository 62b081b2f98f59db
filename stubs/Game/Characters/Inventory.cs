// Stand-in for the game (not the real game): an item grid (Inventory) that really adds, stacks,
// removes, moves and counts items, each item in one grid slot.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    // Called after every change of the contents.
    public Action m_onChanged;

    internal Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public List<ItemDrop.ItemData> GetAllItemsInGridOrder()
    {
        List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>(m_inventory);
        list.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
        return list;
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        return m_inventory.FindAll(i => i.m_equipped);
    }

    // Items that use durability and are below their maximum.
    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability()) worn.Add(item);
    }

    public int NrOfItems()
    {
        return m_inventory.Count;
    }

    public int GetEmptySlots()
    {
        return m_width * m_height - m_inventory.Count;
    }

    public float GetTotalWeight()
    {
        float total = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) total += item.GetWeight();
        return total;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    // The first item with this name token.
    public ItemDrop.ItemData GetItem(string name)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) return item;
        return null;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    // Counts by name token; quality -1 counts every quality.
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) n += item.m_stack;
        return n;
    }

    // How many more of the item fit on the stacks already present.
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_stack < item.m_shared.m_maxStackSize && item.m_worldLevel == (int)worldLevel)
                n += item.m_shared.m_maxStackSize - item.m_stack;
        return n;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return Room(item) >= stack;
    }

    private int Room(ItemDrop.ItemData item)
    {
        int room = GetEmptySlots() * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData other in m_inventory)
            if (Stacks(other, item)) room += other.m_shared.m_maxStackSize - other.m_stack;
        return room;
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel
            && a.m_stack < a.m_shared.m_maxStackSize;
    }

    // Adds the whole item, topping up existing stacks first; nothing is added when it does not all fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        AddItemPartly(item);
        return true;
    }

    // Adds a new item made from a prefab, amount of it.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_equipped = false;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item) ? item : null;
    }

    // Puts the item in a given free cell, or stacks it onto the item there.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount <= 0) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (!Stacks(there, item) || there.m_shared.m_maxStackSize - there.m_stack < amount) return false;
            there.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_equipped = false;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        Changed();
        return true;
    }

    // Adds as much of the item's stack as fits and returns how many went in. The item object itself
    // takes a slot when its whole stack goes into a new slot.
    internal int AddItemPartly(ItemDrop.ItemData item)
    {
        int total = item.m_stack;
        int left = total;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (left <= 0) break;
            if (other == item || !Stacks(other, item)) continue;
            int n = Math.Min(left, other.m_shared.m_maxStackSize - other.m_stack);
            other.m_stack += n;
            left -= n;
        }
        bool whole = left == total;
        while (left > 0 && FindEmptySlot(out Vector2i slot))
        {
            int n = Math.Min(left, item.m_shared.m_maxStackSize);
            ItemDrop.ItemData placed = whole && n == left ? item : item.Clone();
            placed.m_stack = n;
            placed.m_gridPos = slot;
            placed.m_equipped = false;
            m_inventory.Add(placed);
            left -= n;
        }
        int added = total - left;
        if (!m_inventory.Contains(item)) item.m_stack = left;
        if (added > 0) Changed();
        return added;
    }

    private bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null)
                {
                    slot = new Vector2i(x, y);
                    return true;
                }
        slot = new Vector2i(0, 0);
        return false;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount <= 0) return false;
        amount = Math.Min(amount, item.m_stack);
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    // Removes amount of the named item, lowest quality stacks first.
    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        List<ItemDrop.ItemData> matches = m_inventory.FindAll(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality));
        matches.Sort((a, b) => a.m_quality.CompareTo(b.m_quality));
        foreach (ItemDrop.ItemData item in matches)
        {
            if (amount <= 0) break;
            int n = Math.Min(amount, item.m_stack);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    // Moves amount of an item from another inventory into this one, at a cell, or anywhere when x
    // and y are negative. Returns false when nothing moved.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || !fromInventory.ContainsItem(item) || amount <= 0) return false;
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData moving = item.Clone();
        moving.m_stack = amount;
        moving.m_equipped = false;
        int moved;
        if (x >= 0 && y >= 0) moved = AddItem(moving, amount, x, y) ? amount : 0;
        else moved = AddItemPartly(moving);
        if (moved <= 0) return false;
        fromInventory.RemoveItem(item, moved);
        return true;
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        MoveItemToThis(fromInventory, item, item.m_stack, -1, -1);
    }

    internal void Changed()
    {
        m_onChanged?.Invoke();
    }
}
