// Stand-in for the game (not the real game): the world's breakable things: a destructible (Destructible: stumps,
// boulders, pots), a standing tree (TreeBase), a felled log (TreeLog) and rocks mined whole (MineRock) or in parts
// (MineRock5). Health lives in the ZDO (s_health); a hit below the minimum tool tier does nothing, each kind of
// damage counts as the thing's damage modifiers say, and at zero health it breaks into its drops (a tree into its log).
using UnityEngine;

public enum DestructibleType { Default, Tree }

// The shared hit rule of the breakables.
internal static class Breakables
{
    internal static HitData.DamageModifiers Only(bool chop, bool pickaxe, bool blunt)
    {
        HitData.DamageModifiers m = new HitData.DamageModifiers();
        m.m_chop = chop ? HitData.DamageModifier.Normal : HitData.DamageModifier.Immune;
        m.m_pickaxe = pickaxe ? HitData.DamageModifier.Normal : HitData.DamageModifier.Immune;
        m.m_blunt = blunt ? HitData.DamageModifier.Normal : HitData.DamageModifier.Immune;
        m.m_slash = HitData.DamageModifier.Immune;
        m.m_pierce = HitData.DamageModifier.Immune;
        return m;
    }

    // Takes the hit off the health kept in the ZDO; true when the thing is now broken.
    internal static bool Hit(Component c, ref ZNetView view, float maxHealth, int minToolTier, HitData.DamageModifiers mods, HitData hit)
    {
        ZDO zdo = StationSupport.Zdo(c, ref view);
        if (zdo == null || hit == null || hit.m_toolTier < minToolTier) return false;
        float damage = mods.Apply(hit.m_damage);
        if (damage <= 0f || !StationSupport.Own(view)) return false;
        float health = zdo.GetFloat(ZDOVars.s_health, maxHealth) - damage;
        zdo.Set(ZDOVars.s_health, Mathf.Max(0f, health));
        return health <= 0f;
    }

    internal static void Break(GameObject go, ItemDrop drop, int amount, GameObject spawn)
    {
        Transform t = go.transform;
        if (spawn != null) Object.Instantiate(spawn, t.position, t.rotation);
        if (drop != null && amount > 0) StationSupport.Drop(drop, amount, t.position + Vector3.up * 0.5f);
        StationSupport.DestroyObject(go);
    }
}

public class Destructible : MonoBehaviour, IDamageable
{
    public float m_health = 1f;
    public int m_minToolTier;
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public HitData.DamageModifiers m_damages;
    internal GameObject m_spawnWhenDestroyed;
    internal ItemDrop m_dropItem;
    internal int m_dropAmount;

    private ZNetView m_nview;

    public void Damage(HitData hit)
    {
        if (Breakables.Hit(this, ref m_nview, m_health, m_minToolTier, m_damages, hit))
            Breakables.Break(gameObject, m_dropItem, m_dropAmount, m_spawnWhenDestroyed);
    }
}

public class TreeBase : MonoBehaviour, IDamageable
{
    public float m_health = 100f;
    public int m_minToolTier;
    // What the standing tree falls into.
    internal GameObject m_logPrefab;
    internal HitData.DamageModifiers m_damageModifiers = Breakables.Only(true, false, false);

    private ZNetView m_nview;

    public void Damage(HitData hit)
    {
        if (Breakables.Hit(this, ref m_nview, m_health, m_minToolTier, m_damageModifiers, hit))
            Breakables.Break(gameObject, null, 0, m_logPrefab);
    }
}

public class TreeLog : MonoBehaviour, IDamageable
{
    public float m_health = 60f;
    public int m_minToolTier;
    internal ItemDrop m_dropItem;
    internal int m_dropAmount = 10;
    // A smaller log (or nothing) it breaks into besides its drops.
    internal GameObject m_subLogPrefab;
    internal HitData.DamageModifiers m_damageModifiers = Breakables.Only(true, false, false);

    private ZNetView m_nview;

    public void Damage(HitData hit)
    {
        if (Breakables.Hit(this, ref m_nview, m_health, m_minToolTier, m_damageModifiers, hit))
            Breakables.Break(gameObject, m_dropItem, m_dropAmount, m_subLogPrefab);
    }
}

public class MineRock : MonoBehaviour, IDamageable
{
    public string m_name = "Rock";
    public int m_minToolTier;
    internal float m_health = 100f;
    internal ItemDrop m_dropItem;
    internal int m_dropAmount = 5;
    internal HitData.DamageModifiers m_damageModifiers = Breakables.Only(false, true, false);

    private ZNetView m_nview;

    public void Damage(HitData hit)
    {
        if (Breakables.Hit(this, ref m_nview, m_health, m_minToolTier, m_damageModifiers, hit))
            Breakables.Break(gameObject, m_dropItem, m_dropAmount, null);
    }
}

// A large rock mined away part by part; the stand-in keeps one health for the whole rock.
public class MineRock5 : MonoBehaviour, IDamageable
{
    public string m_name = "Rock";
    public int m_minToolTier;
    internal float m_health = 300f;
    internal ItemDrop m_dropItem;
    internal int m_dropAmount = 15;
    internal HitData.DamageModifiers m_damageModifiers = Breakables.Only(false, true, false);

    private ZNetView m_nview;

    public void Damage(HitData hit)
    {
        if (Breakables.Hit(this, ref m_nview, m_health, m_minToolTier, m_damageModifiers, hit))
            Breakables.Break(gameObject, m_dropItem, m_dropAmount, null);
    }
}
