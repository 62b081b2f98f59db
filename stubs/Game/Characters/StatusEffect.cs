// Stand-in for the game (not the real game): a timed effect on a character (StatusEffect) and the
// character's set of active effects (SEMan).
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    // Lifetime in seconds; 0 or less lasts until removed.
    public float m_ttl;
    // Cooldown before a power can be used again.
    internal float m_cooldown;

    internal float m_time;
    internal Character m_character;

    public int NameHash()
    {
        return name.GetStableHashCode();
    }

    public float GetRemaningTime()
    {
        return m_ttl - m_time;
    }

    internal bool IsDone()
    {
        return m_ttl > 0f && m_time >= m_ttl;
    }

    internal StatusEffect CloneEffect()
    {
        StatusEffect copy = Object.Instantiate(this);
        copy.name = name;
        copy.m_time = 0f;
        return copy;
    }
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    internal SEMan(Character character)
    {
        m_character = character;
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    public bool HaveStatusEffectCategory(string category)
    {
        if (string.IsNullOrEmpty(category)) return false;
        foreach (StatusEffect se in m_statusEffects)
            if (se.m_category == category) return true;
        return false;
    }

    internal StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se.NameHash() == nameHash) return se;
        return null;
    }

    // Adds a running copy of the effect; an effect already running is restarted when resetTime.
    internal StatusEffect AddStatusEffect(StatusEffect effect, bool resetTime = false)
    {
        if (effect == null) return null;
        StatusEffect running = GetStatusEffect(effect.NameHash());
        if (running != null)
        {
            if (resetTime) running.m_time = 0f;
            return running;
        }
        StatusEffect copy = effect.CloneEffect();
        copy.m_character = m_character;
        m_statusEffects.Add(copy);
        return copy;
    }

    internal void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects) se.m_time += dt;
        m_statusEffects.RemoveAll(se => se.IsDone());
    }
}
