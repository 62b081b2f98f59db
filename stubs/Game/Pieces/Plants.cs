// Stand-in for the game (not the real game): a growing plant (Plant) that, with room around it and open sky above,
// turns into its grown prefab after m_growTime seconds; and a pickable (Pickable: berries, a grown crop) whose picked
// state lives in its ZDO (s_picked) and which gives its item to whoever picks it.
using System.Collections.Generic;
using UnityEngine;

public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NoSpace }

    private static readonly List<Plant> s_all = new List<Plant>();

    // The room it needs: no other plant nearer than this (a copy without a valid net view, such as the placement
    // ghost, is no plant).
    public float m_growRadius = 0.5f;
    internal float m_growTime = 60f;
    internal GameObject m_grownPrefab;

    private ZNetView m_nview;
    private float m_checkTimer;
    private Status m_status = Status.Healthy;

    static Plant()
    {
        StandInHost.Resetting += delegate { s_all.Clear(); };
    }

    private void Awake()
    {
        s_all.Add(this);
    }

    private void OnDestroy()
    {
        s_all.Remove(this);
    }

    public Status GetStatus()
    {
        m_status = CheckStatus();
        return m_status;
    }

    private Status CheckStatus()
    {
        s_all.RemoveAll(delegate (Plant p) { return p == null; });
        foreach (Plant other in s_all)
            if (other != this && other.gameObject.activeInHierarchy && StationSupport.Zdo(other, ref other.m_nview) != null
                && Vector3.Distance(other.transform.position, transform.position) < m_growRadius)
                return Status.NoSpace;
        int mask = LayerMask.GetMask("Default", "static_solid", "piece");
        RaycastHit hit;
        if (Physics.Raycast(transform.position + Vector3.up * 1f, Vector3.up, out hit, 20f, mask)) return Status.NoSun;
        return Status.Healthy;
    }

    private void Update()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (zdo == null || !m_nview.IsOwner()) return;
        if (zdo.GetLong("plantTime", 0L) == 0L) zdo.Set("plantTime", (long)(StationSupport.Now() * 1000.0) + 1L);
        m_checkTimer -= Time.deltaTime;
        if (m_checkTimer > 0f) return;
        m_checkTimer = 1f;
        if (GetStatus() != Status.Healthy) return;
        double age = StationSupport.Now() - zdo.GetLong("plantTime", 0L) / 1000.0;
        if (age >= m_growTime && m_grownPrefab != null) Grow();
    }

    private void Grow()
    {
        Object.Instantiate(m_grownPrefab, transform.position, transform.rotation);
        StationSupport.DestroyObject(gameObject);
    }
}

public class Pickable : MonoBehaviour, Interactable, Hoverable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public bool m_defaultPicked;
    internal string m_overrideName = "";
    // Minutes until it can be picked again; 0: never (it is removed once picked when m_removeWhenPicked).
    internal float m_respawnTimeMinutes;
    internal bool m_removeWhenPicked;

    private ZNetView m_nview;

    private void Update()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (zdo == null || !m_nview.IsOwner() || m_respawnTimeMinutes <= 0f || !GetPicked()) return;
        double pickedAt = zdo.GetLong("pickedTime", 0L) / 1000.0;
        if (StationSupport.Now() - pickedAt >= m_respawnTimeMinutes * 60f) zdo.Set(ZDOVars.s_picked, false);
    }

    public bool GetPicked()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        return zdo != null ? zdo.GetBool(ZDOVars.s_picked, m_defaultPicked) : m_defaultPicked;
    }

    // Picks it: the item goes to the user (the rest drops beside it) and it shows as picked.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || StationSupport.Zdo(this, ref m_nview) == null || GetPicked()) return false;
        if (!StationSupport.Own(m_nview)) return false;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_picked, true);
        zdo.Set("pickedTime", (long)(StationSupport.Now() * 1000.0));
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        StationSupport.Give(user, drop, m_amount, transform.position + Vector3.up * 0.3f);
        if (m_removeWhenPicked) StationSupport.DestroyObject(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        if (GetPicked()) return "";
        if (m_overrideName.Length > 0) return m_overrideName;
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? StationSupport.ItemName(drop) : (m_itemPrefab != null ? m_itemPrefab.name : "");
    }
}
