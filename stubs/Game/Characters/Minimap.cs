// Stand-in for the game (not the real game): the map and its pins (Minimap), kept as a plain list.
using System.Collections.Generic;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Icon4,
        Ping
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        // Saved pins are the player's own; the others are temporary.
        public bool m_save;
        public bool m_checked;
        // 0 for the player's own pins, the sharer's id otherwise.
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
        internal float m_time;
    }

    public static Minimap instance;

    // How long temporary pins (pings) stay on the map.
    internal float m_pingDuration = 8f;

    private List<PinData> m_pins = new List<PinData>();

    private void Awake()
    {
        instance = this;
        m_pins = new List<PinData>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L,
        Splatform.PlatformUserID author = default(Splatform.PlatformUserID))
    {
        PinData pin = new PinData
        {
            m_name = name ?? "",
            m_type = type,
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author,
            m_time = Time.time
        };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
    }

    internal List<PinData> GetPins()
    {
        return m_pins;
    }

    private void Update()
    {
        m_pins.RemoveAll(p => p.m_type == PinType.Ping && Time.time - p.m_time > m_pingDuration);
    }
}
