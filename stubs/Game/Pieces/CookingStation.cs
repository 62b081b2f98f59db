// Stand-in for the game (not the real game): a cooking station (spit, grill, oven): its slots are kept in its ZDO as
// one comma-separated string of item prefab hashes (s_slots, 0 = empty) with each slot's cooking time under
// "slotTime<i>". While it has heat (its own fuel, or a burning fire under it) a raw item turns into its cooked item
// after m_cookTime, and a cooked one left as long again turns into the overcooked item.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CookingStation : MonoBehaviour, Interactable, Hoverable, ISwitchOwner
{
    public enum Status { NotDone, Done, Burnt }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "Cooking station";
    public Switch m_addFoodSwitch;
    public Switch m_addFuelSwitch;
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    // What a cooked item becomes when left on too long; null: it stays cooked.
    internal ItemDrop m_overCookedItem;
    // Seconds one unit of fuel lasts while something cooks.
    internal float m_secPerFuel = 60f;
    // Without fuel of its own it needs a burning fire this near.
    internal float m_fireCheckRadius = 1.5f;

    private ZNetView m_nview;

    private void Update()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (zdo == null || !m_nview.IsOwner()) return;
        int[] slots = ReadSlots();
        bool cooking = false;
        if (HaveHeat())
        {
            float dt = Time.deltaTime;
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] == 0) continue;
                cooking = true;
                float t = zdo.GetFloat("slotTime" + i, 0f) + dt;
                ItemDrop item = PrefabOf(slots[i]);
                ItemConversion raw = ConversionFrom(item);
                ItemConversion cooked = ConversionTo(item);
                if (raw != null && t >= raw.m_cookTime)
                {
                    slots[i] = Hash(raw.m_to);
                    t = 0f;
                }
                else if (raw == null && cooked != null && m_overCookedItem != null && t >= cooked.m_cookTime)
                {
                    slots[i] = Hash(m_overCookedItem);
                    t = 0f;
                }
                zdo.Set("slotTime" + i, t);
            }
            WriteSlots(slots);
            if (cooking && m_useFuel)
                zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, zdo.GetFloat(ZDOVars.s_fuel, 0f) - dt / m_secPerFuel));
        }
    }

    private bool HaveHeat()
    {
        if (m_useFuel) return m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f;
        return Fireplace.BurningNear(transform.position, m_fireCheckRadius);
    }

    private static int Hash(ItemDrop prefab)
    {
        return prefab != null ? prefab.gameObject.name.GetStableHashCode() : 0;
    }

    // The item prefab behind a slot hash, among the station's own conversions.
    private ItemDrop PrefabOf(int hash)
    {
        if (hash == 0) return null;
        foreach (ItemConversion c in m_conversion)
        {
            if (c == null) continue;
            if (Hash(c.m_from) == hash) return c.m_from;
            if (Hash(c.m_to) == hash) return c.m_to;
        }
        return Hash(m_overCookedItem) == hash ? m_overCookedItem : null;
    }

    private ItemConversion ConversionFrom(ItemDrop item)
    {
        if (item == null) return null;
        foreach (ItemConversion c in m_conversion)
            if (c != null && c.m_from == item) return c;
        return null;
    }

    private ItemConversion ConversionTo(ItemDrop item)
    {
        if (item == null) return null;
        foreach (ItemConversion c in m_conversion)
            if (c != null && c.m_to == item) return c;
        return null;
    }

    private ItemConversion ConversionFor(ItemDrop.ItemData item)
    {
        foreach (ItemConversion c in m_conversion)
            if (c != null && StationSupport.Is(item, c.m_from)) return c;
        return null;
    }

    private int[] ReadSlots()
    {
        int[] slots = new int[m_slots.Length];
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        string data = zdo != null ? zdo.GetString(ZDOVars.s_slots, "") : "";
        if (string.IsNullOrEmpty(data)) return slots;
        string[] parts = data.Split(',');
        for (int i = 0; i < slots.Length && i < parts.Length; i++)
            int.TryParse(parts[i], out slots[i]);
        return slots;
    }

    private void WriteSlots(int[] slots)
    {
        string data = string.Join(",", Array.ConvertAll(slots, delegate (int h) { return h.ToString(System.Globalization.CultureInfo.InvariantCulture); }));
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetString(ZDOVars.s_slots, "") != data) zdo.Set(ZDOVars.s_slots, data);
    }

    // What is in a slot: the item's prefab name ("" when empty), how long it has cooked, its state and how long it
    // takes in its current state.
    private void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out float cookTime)
    {
        itemName = "";
        cookedTime = 0f;
        status = Status.NotDone;
        cookTime = 0f;
        int[] slots = ReadSlots();
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (zdo == null || slot < 0 || slot >= slots.Length || slots[slot] == 0) return;
        ItemDrop item = PrefabOf(slots[slot]);
        itemName = item != null ? item.gameObject.name : "";
        cookedTime = zdo.GetFloat("slotTime" + slot, 0f);
        ItemConversion raw = ConversionFrom(item);
        ItemConversion cooked = ConversionTo(item);
        if (raw != null)
        {
            status = Status.NotDone;
            cookTime = raw.m_cookTime;
        }
        else if (cooked != null)
        {
            status = Status.Done;
            cookTime = cooked.m_cookTime;
        }
        else
        {
            status = Status.Burnt;
        }
    }

    private bool IsDone(int hash)
    {
        ItemDrop item = PrefabOf(hash);
        return hash != 0 && ConversionFrom(item) == null;
    }

    // Whether a slot holds something cooked (or overcooked) to take.
    private bool HaveDoneItem()
    {
        foreach (int h in ReadSlots())
            if (IsDone(h)) return true;
        return false;
    }

    // The first empty slot, -1 when all are taken.
    private int GetFreeSlot()
    {
        int[] slots = ReadSlots();
        for (int i = 0; i < slots.Length; i++)
            if (slots[i] == 0) return i;
        return -1;
    }

    // Takes out the first finished item; with none, puts in the first raw item from the inventory.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || StationSupport.Zdo(this, ref m_nview) == null) return false;
        if (HaveDoneItem()) return TakeDone(user);
        Inventory inv = user.GetInventory();
        if (inv != null)
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
                if (ConversionFor(item) != null) return UseItem(user, item);
        user.Message(MessageHud.MessageType.Center, "$msg_nocookitems");
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || StationSupport.Zdo(this, ref m_nview) == null) return false;
        ItemConversion conv = ConversionFor(item);
        if (conv == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantcookthis");
            return false;
        }
        int free = GetFreeSlot();
        if (free < 0)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_nocookroom");
            return false;
        }
        if (!StationSupport.Own(m_nview) || !StationSupport.TakeOne(user, item)) return false;
        int[] slots = ReadSlots();
        slots[free] = Hash(conv.m_from);
        m_nview.GetZDO().Set("slotTime" + free, 0f);
        WriteSlots(slots);
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        return true;
    }

    private bool TakeDone(Humanoid user)
    {
        if (!StationSupport.Own(m_nview)) return false;
        int[] slots = ReadSlots();
        for (int i = 0; i < slots.Length; i++)
        {
            if (!IsDone(slots[i])) continue;
            ItemDrop item = PrefabOf(slots[i]);
            slots[i] = 0;
            m_nview.GetZDO().Set("slotTime" + i, 0f);
            WriteSlots(slots);
            Transform at = m_slots[i];
            StationSupport.Give(user, item, 1, at != null ? at.position : transform.position);
            return true;
        }
        return false;
    }

    bool ISwitchOwner.OnSwitchUse(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (StationSupport.Zdo(this, ref m_nview) == null) return false;
        if (sw == m_addFuelSwitch) return m_useFuel && StationSupport.AddFuel(user, item, m_fuelItem, m_nview, m_maxFuel);
        if (sw == m_addFoodSwitch) return item != null ? UseItem(user, item) : Interact(user, false, false);
        return false;
    }

    string ISwitchOwner.OnSwitchHover(Switch sw)
    {
        if (sw == m_addFuelSwitch)
            return m_name + " fuel " + Mathf.CeilToInt(m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f) + "/" + m_maxFuel;
        return GetHoverText();
    }

    public string GetHoverText()
    {
        int used = 0;
        foreach (int h in ReadSlots()) if (h != 0) used++;
        return m_name + " (" + used + "/" + m_slots.Length + ")";
    }
}
