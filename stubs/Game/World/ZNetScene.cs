// Stand-in for the game (not the real game): the networked scene: prefabs by name (registered by the world's
// builder in m_prefabs) and the live instance of each loaded ZDO. Objects whose zone leaves the simulated
// area are unloaded (deactivated, their ZDO kept) and come back when it returns.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance
    {
        get { return s_instance; }
    }

    private static ZNetScene s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly Dictionary<ZDO, ZNetView> m_unloaded = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_moving = new List<ZDO>();

    private void Awake()
    {
        s_instance = this;
        m_instances = new Dictionary<ZDO, ZNetView>();
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null
            && prefab.name.GetStableHashCode() == hash)
            return prefab;
        // m_prefabs may have changed since the last lookup: index it again.
        m_namedPrefabs.Clear();
        foreach (GameObject p in m_prefabs)
            if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        return m_namedPrefabs.TryGetValue(hash, out prefab) ? prefab : null;
    }

    public GameObject GetPrefab(string name)
    {
        return name == null ? null : GetPrefab(name.GetStableHashCode());
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        return zdo != null ? FindInstance(zdo) : null;
    }

    public GameObject FindInstance(ZDO zdo)
    {
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }

    // Outside the area where objects are simulated (and so loaded).
    public bool OutsideActiveArea(Vector3 point)
    {
        ZNet net = ZNet.instance;
        return net != null && !net.InSimulatedArea(point);
    }

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        m_instances[zdo] = view;
    }

    internal void RemoveInstance(ZDO zdo)
    {
        m_instances.Remove(zdo);
        m_unloaded.Remove(zdo);
    }

    // Removes a networked object for good: its ZDO too.
    internal void Destroy(GameObject go)
    {
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view != null) view.ResetZDO(true);
        if (go != null) Object.Destroy(go);
    }

    private void Update()
    {
        ZNet net = ZNet.instance;
        if (net == null) return;
        // Unload what left the simulated area (never the local player, whose position is the reference).
        Player local = Player.m_localPlayer;
        m_moving.Clear();
        foreach (KeyValuePair<ZDO, ZNetView> e in m_instances)
            if (e.Value != null && e.Value.gameObject.activeSelf && !net.InSimulatedArea(e.Value.transform.position)
                && (local == null || e.Value.gameObject != local.gameObject))
                m_moving.Add(e.Key);
        foreach (ZDO zdo in m_moving)
        {
            ZNetView view = m_instances[zdo];
            m_instances.Remove(zdo);
            m_unloaded[zdo] = view;
            view.gameObject.SetActive(false);
        }
        // Load back what came into it.
        m_moving.Clear();
        foreach (KeyValuePair<ZDO, ZNetView> e in m_unloaded)
            if (e.Value == null || net.InSimulatedArea(e.Key.GetPosition()))
                m_moving.Add(e.Key);
        foreach (ZDO zdo in m_moving)
        {
            ZNetView view = m_unloaded[zdo];
            m_unloaded.Remove(zdo);
            if (view == null) continue;
            m_instances[zdo] = view;
            view.gameObject.SetActive(true);
        }
    }

    internal static void Reset()
    {
        s_instance = null;
    }
}
