// Stand-in for the game (not the real game): a creature's mind (BaseAI, MonsterAI): whom it counts
// as an enemy, whether it is alerted and whom it targets. It notices enemies within its view range
// and whoever hurts it; it does not move the creature.
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_viewRange = 20f;
    public bool m_aggravatable;

    protected Character m_character;
    private Character m_targetCreature;
    private bool m_alerted;

    public static List<BaseAI> BaseAIInstances
    {
        get
        {
            s_instances.RemoveAll(a => a == null);
            return s_instances;
        }
    }

    protected virtual void Awake()
    {
        s_instances.Add(this);
        m_character = GetComponent<Character>();
        m_targetCreature = null;
        m_alerted = false;
    }

    protected virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    // Whether a and b fight each other: different factions, with tames on the players' side and
    // animals at peace with everyone.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        if (fa == fb) return false;
        if (fa == Character.Faction.Animals || fb == Character.Faction.Animals) return false;
        return true;
    }

    public bool IsAlerted()
    {
        return m_alerted;
    }

    public Character GetTargetCreature()
    {
        return m_targetCreature;
    }

    public bool IsAggravatable()
    {
        return m_aggravatable;
    }

    // Being hurt alerts the creature and turns it on its attacker.
    internal void OnDamaged(Character attacker)
    {
        m_alerted = true;
        if (attacker != null && attacker != m_character) m_targetCreature = attacker;
    }

    protected virtual void Update()
    {
        if (m_character == null) m_character = GetComponent<Character>();
        if (m_character == null || m_character.IsDead()) return;
        if (m_targetCreature != null && (m_targetCreature.IsDead()
            || Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange * 2f))
        {
            m_targetCreature = null;
            m_alerted = false;
        }
        if (m_targetCreature == null)
        {
            m_targetCreature = FindEnemy();
            if (m_targetCreature != null) m_alerted = true;
        }
    }

    // The nearest living enemy within view range.
    private Character FindEnemy()
    {
        Character best = null;
        float bestDistance = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == m_character || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d > bestDistance) continue;
            best = c;
            bestDistance = d;
        }
        return best;
    }
}

public class MonsterAI : BaseAI
{
    // What the creature eats, and how close food must lie for it to eat.
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;

    protected override void Update()
    {
        base.Update();
        Tameable tame = GetComponent<Tameable>();
        if (tame != null && tame.IsHungry()) EatNearbyFood(tame);
    }

    // A hungry creature eats one matching drop lying within reach.
    private void EatNearbyFood(Tameable tame)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0) return;
        foreach (ItemDrop drop in ItemDrop.Instances)
        {
            if (drop == null || drop.IsPiece()) continue;
            if (Vector3.Distance(drop.transform.position, transform.position) > m_consumeRange) continue;
            if (!m_consumeItems.Exists(f => f != null && f.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name)) continue;
            if (drop.m_itemData.m_stack > 1) drop.m_itemData.m_stack--;
            else drop.RemoveFromWorld();
            tame.OnConsumedItem();
            return;
        }
    }
}
