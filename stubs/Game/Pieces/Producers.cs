// Stand-in for the game (not the real game): things that make something over time: a beehive (Beehive: honey,
// s_level, while its cover stays under m_maxCover), a sap collector (SapCollector: sap, s_level) and a windmill
// (Windmill: power from the wind, less the share of its propeller's cover).
using UnityEngine;

public class Beehive : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "Beehive";
    public int m_maxHoney = 4;
    // Bees need open space: above this cover they make nothing.
    public float m_maxCover = 0.25f;
    public Transform m_coverPoint;
    internal ItemDrop m_honeyItem;
    internal float m_secPerUnit = 60f;

    private ZNetView m_nview;
    private float m_coverTimer;
    private bool m_tooCovered;

    private void Update()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (zdo == null || !m_nview.IsOwner()) return;
        int level = GetHoneyLevel();
        if (level >= m_maxHoney) return;
        m_coverTimer -= Time.deltaTime;
        if (m_coverTimer <= 0f)
        {
            m_coverTimer = 5f;
            float cover;
            bool underRoof;
            Cover.GetCoverForPoint((m_coverPoint != null ? m_coverPoint : transform).position, out cover, out underRoof);
            m_tooCovered = cover > m_maxCover;
        }
        if (m_tooCovered) return;
        float timer = zdo.GetFloat("product", 0f) + Time.deltaTime;
        if (timer >= m_secPerUnit)
        {
            timer = 0f;
            zdo.Set(ZDOVars.s_level, level + 1);
        }
        zdo.Set("product", timer);
    }

    private int GetHoneyLevel()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        return zdo != null ? zdo.GetInt(ZDOVars.s_level, 0) : 0;
    }

    // Takes out all the honey.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || StationSupport.Zdo(this, ref m_nview) == null) return false;
        int level = GetHoneyLevel();
        if (level <= 0)
        {
            user.Message(MessageHud.MessageType.Center, "$piece_beehive_notready");
            return false;
        }
        if (!StationSupport.Own(m_nview)) return false;
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
        StationSupport.Give(user, m_honeyItem, level, transform.position + transform.forward);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        return m_name + " (" + GetHoneyLevel() + "/" + m_maxHoney + ")";
    }
}

public class SapCollector : MonoBehaviour, Interactable, Hoverable
{
    internal string m_name = "Sap collector";
    internal int m_maxLevel = 10;
    internal ItemDrop m_spawnItem;
    internal float m_secPerUnit = 60f;

    private ZNetView m_nview;

    private void Update()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (zdo == null || !m_nview.IsOwner()) return;
        int level = GetLevel();
        if (level >= m_maxLevel) return;
        float timer = zdo.GetFloat("product", 0f) + Time.deltaTime;
        if (timer >= m_secPerUnit)
        {
            timer = 0f;
            zdo.Set(ZDOVars.s_level, level + 1);
        }
        zdo.Set("product", timer);
    }

    private int GetLevel()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        return zdo != null ? zdo.GetInt(ZDOVars.s_level, 0) : 0;
    }

    // Takes out all the sap.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || StationSupport.Zdo(this, ref m_nview) == null) return false;
        int level = GetLevel();
        if (level <= 0 || !StationSupport.Own(m_nview)) return false;
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
        StationSupport.Give(user, m_spawnItem, level, transform.position + transform.forward);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        return m_name + " (" + GetLevel() + "/" + m_maxLevel + ")";
    }
}

public class Windmill : MonoBehaviour
{
    public Transform m_propeller;
    // Below this wind intensity it does not turn.
    internal float m_minWindSpeed = 0.1f;

    private float m_cover;
    private float m_coverTimer;

    private void Update()
    {
        m_coverTimer -= Time.deltaTime;
        if (m_coverTimer > 0f) return;
        m_coverTimer = 5f;
        UpdateCover();
    }

    private void UpdateCover()
    {
        bool underRoof;
        Cover.GetCoverForPoint((m_propeller != null ? m_propeller : transform).position, out m_cover, out underRoof);
    }

    // The share of full speed it grinds at: the open share of its propeller times how far the wind is above its minimum.
    public float GetPowerOutput()
    {
        if (m_coverTimer <= 0f) UpdateCover();
        float wind = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
        float t = Mathf.Clamp01((wind - m_minWindSpeed) / (1f - m_minWindSpeed));
        return (1f - m_cover) * t;
    }
}
