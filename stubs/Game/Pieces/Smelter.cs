// Stand-in for the game (not the real game): a smelter, kiln or similar (Smelter): ore goes into a queue kept in its
// ZDO (s_queued and "item0".."itemN"), fuel into s_fuel; while it has both (and a roof when it needs one) it turns
// one ore into its product every m_secPerProduct seconds, burning m_fuelPerProduct fuel. Each product is counted in
// the ZDO (s_spawnOre, s_spawnAmount) and drops out of the output at once; the empty switch gives back the ore queued.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each frame, only the ZDO's owner advances "bakeTimer" by the frame time; while the timer covers
/// m_secPerProduct and CanProcess still holds, it takes the front ore, lowers the fuel when a fuel
/// item is set, and passes the matching product to AddProcessed, which records it and at once drops
/// it at the output point. Dequeue shifts every "item" entry down by one, so the queue stays packed
/// from "item0". The three switches reach the station through ISwitchOwner and are told apart by
/// reference, and the empty switch acts only when no item is offered.
/// </summary>
public class Smelter : MonoBehaviour, ISwitchOwner
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public Switch m_emptyOreSwitch;
    // Null: the station needs no fuel.
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public bool m_requiresRoof;
    public Transform m_roofCheckPoint;
    // The queue size, as of the last update.
    public int m_queued;
    internal int m_fuelPerProduct = 1;
    internal float m_secPerProduct = 10f;
    // Where handed-out items appear when the user has no room.
    internal Transform m_outputPoint;

    private ZNetView m_nview;
    // Smoke that cannot rise stops the work; nothing blocks it in the stand-in.
    private bool m_blockedSmoke;

    private void Update()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (zdo == null || !m_nview.IsOwner()) return;
        m_queued = GetQueueSize();
        float timer = zdo.GetFloat("bakeTimer", 0f);
        if (!CanProcess())
        {
            if (m_queued == 0 && timer != 0f) zdo.Set("bakeTimer", 0f);
            return;
        }
        timer += Time.deltaTime;
        while (timer >= m_secPerProduct && CanProcess())
        {
            timer -= m_secPerProduct;
            string ore = Dequeue();
            ItemConversion conv = ConversionFrom(ore);
            if (m_fuelItem != null) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - m_fuelPerProduct));
            if (conv != null && conv.m_to != null) AddProcessed(conv.m_to);
        }
        if (GetQueueSize() == 0) timer = 0f;
        zdo.Set("bakeTimer", timer);
        m_queued = GetQueueSize();
    }

    private bool CanProcess()
    {
        if (GetQueueSize() <= 0 || m_blockedSmoke) return false;
        if (m_fuelItem != null && GetFuel() < m_fuelPerProduct) return false;
        if (m_requiresRoof)
        {
            float cover;
            bool underRoof;
            Cover.GetCoverForPoint((m_roofCheckPoint != null ? m_roofCheckPoint : transform).position, out cover, out underRoof);
            if (!underRoof) return false;
        }
        return true;
    }

    public float GetFuel()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        return zdo != null ? zdo.GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    }

    public int GetQueueSize()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        return zdo != null ? zdo.GetInt(ZDOVars.s_queued, 0) : 0;
    }

    private ItemConversion ConversionFrom(string orePrefab)
    {
        foreach (ItemConversion c in m_conversion)
            if (c != null && c.m_from != null && c.m_from.gameObject.name == orePrefab) return c;
        return null;
    }

    private ItemConversion ConversionFor(ItemDrop.ItemData item)
    {
        foreach (ItemConversion c in m_conversion)
            if (c != null && StationSupport.Is(item, c.m_from)) return c;
        return null;
    }

    private void Enqueue(string orePrefab)
    {
        ZDO zdo = m_nview.GetZDO();
        int n = GetQueueSize();
        zdo.Set("item" + n, orePrefab);
        zdo.Set(ZDOVars.s_queued, n + 1);
        m_queued = n + 1;
    }

    private string Dequeue()
    {
        ZDO zdo = m_nview.GetZDO();
        int n = GetQueueSize();
        if (n <= 0) return "";
        string first = zdo.GetString("item0", "");
        for (int i = 1; i < n; i++) zdo.Set("item" + (i - 1), zdo.GetString("item" + i, ""));
        zdo.Set("item" + (n - 1), "");
        zdo.Set(ZDOVars.s_queued, n - 1);
        m_queued = n - 1;
        return first;
    }

    private void AddProcessed(ItemDrop product)
    {
        ZDO zdo = m_nview.GetZDO();
        string name = product.gameObject.name;
        if (zdo.GetInt(ZDOVars.s_spawnAmount, 0) > 0 && zdo.GetString(ZDOVars.s_spawnOre, "") != name)
            HandOutProcessed(null);
        zdo.Set(ZDOVars.s_spawnOre, name);
        zdo.Set(ZDOVars.s_spawnAmount, zdo.GetInt(ZDOVars.s_spawnAmount, 0) + 1);
        HandOutProcessed(null);
    }

    private Vector3 OutputPosition()
    {
        return m_outputPoint != null ? m_outputPoint.position : transform.position + transform.forward;
    }

    // The finished products go to the user (or out of the output when there is none); true when there were any.
    private bool HandOutProcessed(Humanoid user)
    {
        ZDO zdo = m_nview.GetZDO();
        int amount = zdo.GetInt(ZDOVars.s_spawnAmount, 0);
        string name = zdo.GetString(ZDOVars.s_spawnOre, "");
        if (amount <= 0) return false;
        ItemDrop product = null;
        foreach (ItemConversion c in m_conversion)
            if (c != null && c.m_to != null && c.m_to.gameObject.name == name) product = c.m_to;
        zdo.Set(ZDOVars.s_spawnAmount, 0);
        zdo.Set(ZDOVars.s_spawnOre, "");
        if (user != null) StationSupport.Give(user, product, amount, OutputPosition());
        else StationSupport.Drop(product, amount, OutputPosition());
        return true;
    }

    private bool OnAddOre(Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inv = user != null ? user.GetInventory() : null;
        if (item == null && inv != null)
            foreach (ItemDrop.ItemData i in inv.GetAllItems())
                if (ConversionFor(i) != null) { item = i; break; }
        if (item == null)
        {
            if (user != null) user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
            return false;
        }
        ItemConversion conv = ConversionFor(item);
        if (conv == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }
        if (GetQueueSize() >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        if (!StationSupport.Own(m_nview) || !StationSupport.TakeOne(user, item)) return false;
        Enqueue(conv.m_from.gameObject.name);
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        return true;
    }

    // Hands out the finished products and gives back the ore still queued.
    private bool OnEmpty(Humanoid user)
    {
        if (!StationSupport.Own(m_nview)) return false;
        bool any = HandOutProcessed(user);
        Dictionary<string, int> ores = new Dictionary<string, int>();
        while (GetQueueSize() > 0)
        {
            string ore = Dequeue();
            ores[ore] = (ores.TryGetValue(ore, out int n) ? n : 0) + 1;
        }
        foreach (KeyValuePair<string, int> kv in ores)
        {
            ItemConversion conv = ConversionFrom(kv.Key);
            if (conv == null) continue;
            StationSupport.Give(user, conv.m_from, kv.Value, OutputPosition());
            any = true;
        }
        m_nview.GetZDO().Set("bakeTimer", 0f);
        return any;
    }

    bool ISwitchOwner.OnSwitchUse(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (StationSupport.Zdo(this, ref m_nview) == null) return false;
        if (sw == m_addOreSwitch) return OnAddOre(user, item);
        if (sw == m_addWoodSwitch) return StationSupport.AddFuel(user, item, m_fuelItem, m_nview, m_maxFuel);
        if (sw == m_emptyOreSwitch) return item == null && OnEmpty(user);
        return false;
    }

    string ISwitchOwner.OnSwitchHover(Switch sw)
    {
        string name = Localization.instance.Localize(m_name);
        if (sw == m_addOreSwitch) return name + " ore " + GetQueueSize() + "/" + m_maxOre;
        if (sw == m_addWoodSwitch) return name + " fuel " + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel;
        if (sw == m_emptyOreSwitch) return name + " empty";
        return name;
    }
}
