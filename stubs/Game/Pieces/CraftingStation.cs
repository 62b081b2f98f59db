// Stand-in for the game (not the real game): a crafting station (CraftingStation) with its use range, roof and fire
// needs and its level (one plus the extensions set up around it), and a station extension (StationExtension).
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    // Every live station.
    private static List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    // How near the player must stand to use it (straight-line, height included).
    public float m_useDistance = 2f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire;
    public Transform m_roofCheckPoint;
    public bool m_canRepair = true;
    // An upgrading station (it works on the upgrader requirements of a recipe).
    public bool m_upgrader;
    public Skills.SkillType m_craftingSkill;
    public bool m_hasCraftTab;
    // How far around it pieces that need this station may be built.
    internal float m_rangeBuild = 20f;
    // How near a burning fire must be to count as this station's fire.
    internal float m_fireCheckRadius = 3f;

    private bool m_haveFire;
    private float m_updateTimer;

    static CraftingStation()
    {
        StandInHost.Resetting += delegate { m_allStations.Clear(); };
    }

    private void Awake()
    {
        m_allStations.Add(this);
    }

    private void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    private void Update()
    {
        m_updateTimer -= Time.deltaTime;
        if (m_updateTimer > 0f) return;
        m_updateTimer = 1f;
        UpdateFire();
    }

    private void UpdateFire()
    {
        m_haveFire = Fireplace.BurningNear(transform.position, m_fireCheckRadius);
    }

    internal static List<CraftingStation> AllStations
    {
        get
        {
            m_allStations.RemoveAll(delegate (CraftingStation s) { return s == null; });
            return m_allStations;
        }
    }

    // A live station of this name within its build range of the point, or null.
    internal static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation st in AllStations)
            if (st.m_name == name && Vector3.Distance(st.transform.position, point) < st.m_rangeBuild) return st;
        return null;
    }

    // 1 plus one per distinct extension for this station in range of it.
    public int GetLevel(bool checkExtensions = true)
    {
        if (!checkExtensions) return 1;
        HashSet<string> kinds = new HashSet<string>();
        foreach (StationExtension ext in StationExtension.All)
        {
            if (ext.m_craftingStation == null || ext.m_craftingStation.m_name != m_name) continue;
            if (Vector3.Distance(ext.transform.position, transform.position) > ext.m_maxStationDistance) continue;
            kinds.Add(Utils.GetPrefabName(ext.gameObject));
        }
        return 1 + kinds.Count;
    }

    public bool InUseDistance(Humanoid human)
    {
        return human != null && Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
    }

    // Whether the station can be used now: a roof over it with enough cover, and its fire when it needs one.
    public bool CheckUsable(Player player, bool showMessage)
    {
        bool cheat = player != null && player.NoCostCheat();
        if (m_craftRequireRoof && !cheat && m_roofCheckPoint != null)
        {
            float cover;
            bool underRoof;
            Cover.GetCoverForPoint(m_roofCheckPoint.position, out cover, out underRoof);
            if (!underRoof)
            {
                if (showMessage && player != null) player.Message(MessageHud.MessageType.Center, "$msg_stationneedroof");
                return false;
            }
            if (cover < 0.7f)
            {
                if (showMessage && player != null) player.Message(MessageHud.MessageType.Center, "$msg_stationtooexposed");
                return false;
            }
        }
        if (m_craftRequireFire && !cheat)
        {
            UpdateFire();
            if (!m_haveFire)
            {
                if (showMessage && player != null) player.Message(MessageHud.MessageType.Center, "$msg_needfire");
                return false;
            }
        }
        return true;
    }

    // Opens the crafting window at this station.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        if (hold || player == null) return false;
        if (!InUseDistance(player) || !CheckUsable(player, true)) return false;
        player.SetCraftingStation(this);
        if (InventoryGui.instance != null) InventoryGui.instance.Show(null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name);
    }
}

// A piece that raises the level of the stations of its kind near it.
internal class StationExtension : MonoBehaviour
{
    private static readonly List<StationExtension> s_all = new List<StationExtension>();

    // The station prefab (by its name) this extends.
    internal CraftingStation m_craftingStation;
    internal float m_maxStationDistance = 5f;

    static StationExtension()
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

    internal static List<StationExtension> All
    {
        get
        {
            s_all.RemoveAll(delegate (StationExtension e) { return e == null; });
            return s_all;
        }
    }
}
