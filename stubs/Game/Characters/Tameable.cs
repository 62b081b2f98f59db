// Stand-in for the game (not the real game): a creature that can be fed and kept (Tameable). It is
// hungry until fed, and again once the fed time has run out.
using UnityEngine;

public class Tameable : MonoBehaviour, Interactable
{
    // How long one meal keeps the creature fed.
    public float m_fedDuration = 600f;

    private Character m_character;
    private float m_lastFedTime = float.NegativeInfinity;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_lastFedTime = float.NegativeInfinity;
    }

    public bool IsHungry()
    {
        return Time.time - m_lastFedTime > m_fedDuration;
    }

    internal void OnConsumedItem()
    {
        m_lastFedTime = Time.time;
    }

    // Using a tame pets it.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_character == null || !m_character.IsTamed()) return false;
        user.Message(MessageHud.MessageType.Center, m_character.m_name + " $hud_tamelove");
        return true;
    }

    // Hand-feeding: a hungry creature takes one of the food it eats.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        MonsterAI ai = GetComponent<MonsterAI>();
        if (ai == null || item == null || !IsHungry()) return false;
        if (!ai.m_consumeItems.Exists(f => f != null && f.m_itemData.m_shared.m_name == item.m_shared.m_name)) return false;
        user.GetInventory().RemoveItem(item, 1);
        OnConsumedItem();
        return true;
    }
}
