// Stand-in for the game (not the real game): a fire (campfire, hearth, torch): fuel in its ZDO (s_fuel) burns down by
// one unit every m_secPerFuel seconds; it burns while it has fuel (or forever with infinite fuel), low when rain
// falls on it without a roof, and takes its fuel item from the player.
using System.Collections.Generic;
using UnityEngine;

public class Fireplace : MonoBehaviour, Interactable, Hoverable
{
    private static readonly List<Fireplace> s_all = new List<Fireplace>();

    public string m_name = "Fire";
    public float m_maxFuel = 10f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public ItemDrop m_fuelItem;
    // Shown while it burns high, and low (wet without a roof).
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    // How far above its origin the cover of the fire is measured.
    public float m_coverCheckOffset = 0.5f;
    internal float m_startFuel = 3f;
    internal float m_secPerFuel = 30f;

    private ZNetView m_nview;
    private float m_coverTimer;
    private bool m_low;

    static Fireplace()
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

    // Whether a burning fire stands within radius of the point.
    internal static bool BurningNear(Vector3 point, float radius)
    {
        s_all.RemoveAll(delegate (Fireplace f) { return f == null; });
        foreach (Fireplace f in s_all)
            if (f.gameObject.activeInHierarchy && Vector3.Distance(f.transform.position, point) <= radius && f.IsBurning()) return true;
        return false;
    }

    private void Update()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (zdo == null) return;
        if (m_nview.IsOwner() && !m_infiniteFuel)
        {
            // A new fire starts with its starting fuel.
            if (!zdo.GetBool("fuelSet", false))
            {
                zdo.Set("fuelSet", true);
                zdo.Set(ZDOVars.s_fuel, Mathf.Min(m_startFuel, m_maxFuel));
            }
            float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            if (fuel > 0f) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
        }
        m_coverTimer -= Time.deltaTime;
        if (m_coverTimer <= 0f)
        {
            m_coverTimer = 2f;
            float cover;
            bool underRoof;
            Cover.GetCoverForPoint(transform.position + Vector3.up * m_coverCheckOffset, out cover, out underRoof);
            m_low = EnvMan.IsWet() && !underRoof;
        }
        bool burning = IsBurning();
        if (m_enabledObjectHigh != null && m_enabledObjectHigh.activeSelf != (burning && !m_low)) m_enabledObjectHigh.SetActive(burning && !m_low);
        if (m_enabledObjectLow != null && m_enabledObjectLow.activeSelf != (burning && m_low)) m_enabledObjectLow.SetActive(burning && m_low);
    }

    private float GetFuel()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (zdo == null) return 0f;
        return zdo.GetBool("fuelSet", false) ? zdo.GetFloat(ZDOVars.s_fuel, 0f) : Mathf.Min(m_startFuel, m_maxFuel);
    }

    public bool IsBurning()
    {
        return m_infiniteFuel || GetFuel() > 0f;
    }

    // Adds one unit of fuel from the user's inventory (hold repeats it).
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (user == null) return false;
        return AddFuel(user, StationSupport.Find(user.GetInventory(), m_fuelItem));
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || item == null) return false;
        if (!StationSupport.Is(item, m_fuelItem))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }
        return AddFuel(user, item);
    }

    private bool AddFuel(Humanoid user, ItemDrop.ItemData item)
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (zdo == null || m_infiniteFuel || !m_canRefill || m_fuelItem == null) return false;
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_outof " + StationSupport.ItemName(m_fuelItem));
            return false;
        }
        float fuel = GetFuel();
        if (fuel > m_maxFuel - 1f)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore " + StationSupport.ItemName(m_fuelItem));
            return false;
        }
        if (!StationSupport.Own(m_nview) || !StationSupport.TakeOne(user, item)) return false;
        zdo.Set("fuelSet", true);
        zdo.Set(ZDOVars.s_fuel, fuel + 1f);
        user.Message(MessageHud.MessageType.Center, "$msg_fireadding " + item.m_shared.m_name);
        return true;
    }

    public string GetHoverText()
    {
        return m_name + (m_infiniteFuel ? "" : " (" + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + ")");
    }
}
