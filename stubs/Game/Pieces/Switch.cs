// Stand-in for the game (not the real game): a switch (an input or output point of a station, such as a smelter's
// ore slot) that hands its use to the station it belongs to.
using UnityEngine;

// A station that owns switches: the switch passes its use and hover on to it.
internal interface ISwitchOwner
{
    bool OnSwitchUse(Switch sw, Humanoid user, ItemDrop.ItemData item);
    string OnSwitchHover(Switch sw);
}

public class Switch : MonoBehaviour, Interactable, Hoverable
{
    // How often a held use key repeats the use; 0 or less: holding does not repeat.
    public float m_holdRepeatInterval = -1f;
    internal string m_hoverText = "";

    private float m_lastUseTime = float.NegativeInfinity;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold && (m_holdRepeatInterval <= 0f || Time.time - m_lastUseTime < m_holdRepeatInterval)) return false;
        ISwitchOwner owner = GetComponentInParent<ISwitchOwner>();
        if (owner == null) return false;
        m_lastUseTime = Time.time;
        return owner.OnSwitchUse(this, user, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        ISwitchOwner owner = GetComponentInParent<ISwitchOwner>();
        return owner != null && owner.OnSwitchUse(this, user, item);
    }

    public string GetHoverText()
    {
        ISwitchOwner owner = GetComponentInParent<ISwitchOwner>();
        return owner != null ? owner.OnSwitchHover(this) : m_hoverText;
    }
}
