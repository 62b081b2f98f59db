// Stand-in for the game (not the real game): one hit (HitData) with its damage amounts by kind and
// how a target takes each kind; IDamageable is what an attack can hurt.
using UnityEngine;

public class HitData
{
    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore
    }

    // How a target takes each kind of damage.
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;

        internal float Apply(DamageTypes d)
        {
            return Scale(d.m_damage, DamageModifier.Normal) + Scale(d.m_blunt, m_blunt) + Scale(d.m_slash, m_slash)
                + Scale(d.m_pierce, m_pierce) + Scale(d.m_chop, m_chop) + Scale(d.m_pickaxe, m_pickaxe);
        }

        private static float Scale(float amount, DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return amount * 0.5f;
                case DamageModifier.Weak: return amount * 1.5f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return amount;
            }
        }
    }

    // Damage amounts by kind.
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe;
        }
    }

    public DamageTypes m_damage;
    public int m_toolTier;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker;

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public bool HaveAttacker()
    {
        return m_attacker != ZDOID.None;
    }

    // The loaded character whose id struck this hit, or null.
    public Character GetAttacker()
    {
        if (!HaveAttacker()) return null;
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && c.GetZDOID() == m_attacker) return c;
        return null;
    }

    internal void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }
}

// Whatever an attack can damage: characters here, and the world's breakable things.
internal interface IDamageable
{
    void Damage(HitData hit);
}
