// Stand-in for the game (not the real game): a fermenter: one item goes in (its name in the ZDO under "content",
// s_items = 1, the start time in ms under "startTime"); after m_fermentationDuration seconds it is ready and tapping it
// gives m_producedItems of the product. Exposed or roofless, it restarts its timer every 10 s.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    public enum Status { Empty, Fermenting, Exposed, Ready }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "Fermenter";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_roofCheckPoint;
    internal Transform m_outputPoint;

    private const float CoverCheckInterval = 10f;

    private ZNetView m_nview;
    private float m_coverTimer;
    private bool m_exposed;

    private void Update()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (zdo == null || !m_nview.IsOwner()) return;
        m_coverTimer -= Time.deltaTime;
        if (m_coverTimer > 0f) return;
        m_coverTimer = CoverCheckInterval;
        m_exposed = Exposed();
        if (m_exposed && zdo.GetString("content", "") != "" && GetFermentationTime() <= m_fermentationDuration)
            zdo.Set("startTime", (long)(StationSupport.Now() * 1000.0));
    }

    private bool Exposed()
    {
        float cover;
        bool underRoof;
        Cover.GetCoverForPoint((m_roofCheckPoint != null ? m_roofCheckPoint : transform).position, out cover, out underRoof);
        return !underRoof || cover < 0.7f;
    }

    // Seconds since the content went in (or the timer last restarted); -1 when empty.
    private double GetFermentationTime()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (zdo == null || zdo.GetString("content", "") == "") return -1.0;
        return StationSupport.Now() - zdo.GetLong("startTime", 0L) / 1000.0;
    }

    private Status GetStatus()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (zdo == null || zdo.GetString("content", "") == "") return Status.Empty;
        if (GetFermentationTime() > m_fermentationDuration) return Status.Ready;
        return m_exposed ? Status.Exposed : Status.Fermenting;
    }

    // The shared name of what is in it, "" when empty.
    private string GetContentName()
    {
        ItemConversion conv = Content();
        return conv != null ? StationSupport.ItemName(conv.m_from) : "";
    }

    // How many items are in it (0 or 1).
    public int GetContents()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        return zdo != null ? zdo.GetInt(ZDOVars.s_items, 0) : 0;
    }

    private ItemConversion Content()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        string content = zdo != null ? zdo.GetString("content", "") : "";
        if (content == "") return null;
        foreach (ItemConversion c in m_conversion)
            if (c != null && c.m_from != null && c.m_from.gameObject.name == content) return c;
        return null;
    }

    private ItemConversion ConversionFor(ItemDrop.ItemData item)
    {
        foreach (ItemConversion c in m_conversion)
            if (c != null && StationSupport.Is(item, c.m_from)) return c;
        return null;
    }

    // Taps it when ready; when empty, puts in the first item from the inventory it takes.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || StationSupport.Zdo(this, ref m_nview) == null) return false;
        Status status = GetStatus();
        if (status == Status.Ready) return Tap(user);
        if (status != Status.Empty)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        Inventory inv = user.GetInventory();
        if (inv != null)
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
                if (ConversionFor(item) != null) return UseItem(user, item);
        user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || StationSupport.Zdo(this, ref m_nview) == null) return false;
        if (GetStatus() != Status.Empty)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        ItemConversion conv = ConversionFor(item);
        if (conv == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantaddthat");
            return false;
        }
        if (!StationSupport.Own(m_nview) || !StationSupport.TakeOne(user, item)) return false;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("content", conv.m_from.gameObject.name);
        zdo.Set("startTime", (long)(StationSupport.Now() * 1000.0));
        zdo.Set(ZDOVars.s_items, 1);
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        return true;
    }

    private bool Tap(Humanoid user)
    {
        ItemConversion conv = Content();
        if (!StationSupport.Own(m_nview)) return false;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("content", "");
        zdo.Set(ZDOVars.s_items, 0);
        if (conv != null && conv.m_to != null)
            StationSupport.Give(user, conv.m_to, conv.m_producedItems,
                m_outputPoint != null ? m_outputPoint.position : transform.position + transform.forward);
        return true;
    }

    /// <summary>
    /// This stub returns the raw text with its $ tokens and the status enum name, unlike the game's
    /// fermenter, whose hover text is run through Localization and includes the use-key hint.
    /// </summary>
    public string GetHoverText()
    {
        Status status = GetStatus();
        return m_name + (status == Status.Empty ? " ( $piece_container_empty )" : " (" + GetContentName() + ", " + status + ")");
    }
}
