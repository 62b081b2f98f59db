// Stand-in for the game (not the real game): a weapon's attack (Attack). An item carries one as a
// template; a swing runs a copy that starts, hits once partway through and ends.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Unlike the game, where a `Projectile` attack launches a projectile, no attack type here ever
/// spawns one.
/// </summary>
public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area,
        TriggerProjectile
    }

    // Which contact a sweep reports as the hit point.
    public enum HitPointType
    {
        Closest,
        Average,
        First
    }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public float m_attackStamina = 10f;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 1f;
    public float m_attackOffset;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_maxYAngle;
    public string m_attackOriginJoint = "";
    public bool m_hitTerrain = true;
    public HitPointType m_hitPointtype = HitPointType.Closest;
    public bool m_pickaxeSpecial;

    // How long a swing lasts, and at which fraction of it the hit lands.
    internal float m_attackDuration = 0.8f;
    internal float m_hitFraction = 0.5f;
    internal const float SweepStepDeg = 4f;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private float m_time;
    private bool m_hitDone;

    internal static readonly int HitMask = LayerMask.GetMask(
        "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
        "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");

    internal Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    // Starts a swing with the weapon; false when there is not enough stamina.
    internal bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (!character.HaveStamina(m_attackStamina))
        {
            return false;
        }
        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        m_hitDone = false;
        character.UseStamina(m_attackStamina);
        ZSyncAnimation zanim = character.GetComponent<ZSyncAnimation>();
        if (zanim != null && !string.IsNullOrEmpty(m_attackAnimation)) zanim.SetTrigger(m_attackAnimation);
        if (m_attackType == AttackType.Projectile && weapon != null)
            DrainDurability(weapon.m_shared.m_useDurabilityDrain);
        return true;
    }

    internal void Update(float dt)
    {
        m_time += dt;
        // The hit lands at a fixed fraction of a fixed duration. In the game, an event from the
        // attack animation triggers it, so changing `m_attackAnimation` here does not move the
        // moment of the hit.
        if (!m_hitDone && m_time >= m_attackDuration * m_hitFraction)
        {
            m_hitDone = true;
            // `Projectile`, `TriggerProjectile` and `None` attacks strike nothing in this stub.
            if (m_attackType == AttackType.Horizontal || m_attackType == AttackType.Vertical) DoMeleeAttack();
            else if (m_attackType == AttackType.Area) DoAreaAttack();
        }
    }

    internal bool IsDone()
    {
        return m_time >= m_attackDuration;
    }

    // Sweeps rays across the attack angle from the attack origin; the first thing each ray meets is
    // struck, once per swing. Terrain struck by a tool that digs gets the tool's terrain effect.
    private void DoMeleeAttack()
    {
        Transform t = m_character.transform;
        Quaternion q = Quaternion.Euler(0f, t.rotation.eulerAngles.y, 0f);
        Vector3 pos = t.position + Vector3.up * m_attackHeight + (q * Vector3.right) * m_attackOffset;
        float half = m_attackAngle / 2f;
        List<GameObject> struck = new List<GameObject>();
        List<Vector3> terrainPoints = new List<Vector3>();
        List<float> terrainDistances = new List<float>();
        GameObject terrain = null;
        for (float a = -half; a <= half; a += SweepStepDeg)
        {
            Quaternion r = m_attackType == AttackType.Vertical ? Quaternion.Euler(a, 0f, 0f) : Quaternion.Euler(0f, -a, 0f);
            Vector3 dir = q * (r * Vector3.forward);
            RaycastHit[] hits = m_attackRayWidth > 0f
                ? Physics.SphereCastAll(pos, m_attackRayWidth, dir, Mathf.Max(0f, m_attackRange - m_attackRayWidth), HitMask, QueryTriggerInteraction.Ignore)
                : Physics.RaycastAll(pos, dir, m_attackRange, HitMask, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null || hit.collider.transform.IsChildOf(t)) continue;
                GameObject go = Projectile.FindHitObject(hit.collider);
                if (go == null) continue;
                if (!struck.Contains(go)) struck.Add(go);
                if (go.GetComponent<Heightmap>() != null && (terrain == null || terrain == go))
                {
                    terrain = go;
                    terrainPoints.Add(hit.point);
                    terrainDistances.Add(hit.distance);
                }
                break;
            }
            if (terrain != null && m_hitPointtype == HitPointType.First) break;
        }
        bool hitSomething = false;
        foreach (GameObject go in struck)
        {
            if (go == terrain) continue;
            if (m_pickaxeSpecial && terrain != null && struck.IndexOf(terrain) == 0) continue;
            DamageObject(go, go.transform.position);
            hitSomething = true;
        }
        if (terrain != null && m_hitTerrain && !(m_pickaxeSpecial && struck.IndexOf(terrain) > 0))
        {
            hitSomething = true;
            Vector3 point = TerrainPoint(terrainPoints, terrainDistances);
            GameObject dig = m_weapon != null ? m_weapon.m_shared.m_spawnOnHitTerrain : null;
            if (dig != null) Object.Instantiate(dig, point, Quaternion.identity);
        }
        if (hitSomething && m_weapon != null) DrainDurability(m_weapon.m_shared.m_useDurabilityDrain);
    }

    private Vector3 TerrainPoint(List<Vector3> points, List<float> distances)
    {
        if (m_hitPointtype == HitPointType.First) return points[0];
        if (m_hitPointtype == HitPointType.Average)
        {
            Vector3 sum = Vector3.zero;
            foreach (Vector3 p in points) sum += p;
            return sum / points.Count;
        }
        int closest = 0;
        for (int i = 1; i < distances.Count; i++)
            if (distances[i] < distances[closest]) closest = i;
        return points[closest];
    }

    // Strikes everything damageable within the attack range around the point in front.
    private void DoAreaAttack()
    {
        Transform t = m_character.transform;
        Vector3 center = t.position + Vector3.up * m_attackHeight + t.forward * m_attackOffset;
        List<GameObject> struck = new List<GameObject>();
        foreach (Collider c in Physics.OverlapSphere(center, m_attackRange, HitMask, QueryTriggerInteraction.Ignore))
        {
            if (c == null || c.transform.IsChildOf(t)) continue;
            GameObject go = Projectile.FindHitObject(c);
            if (go == null || struck.Contains(go)) continue;
            struck.Add(go);
            DamageObject(go, c.ClosestPoint(center));
        }
        if (struck.Count > 0) DrainDurability(1f);
    }

    private void DamageObject(GameObject go, Vector3 point)
    {
        // The hit carries only the weapon's base damages and tool tier. The game also scales
        // damage by the wielder's skill and sets push force, stagger and backstab bonus, none of
        // which is set here.
        HitData hit = new HitData();
        if (m_weapon != null)
        {
            hit.m_damage = m_weapon.m_shared.m_damages;
            hit.m_toolTier = m_weapon.m_shared.m_toolTier;
        }
        hit.m_point = point;
        hit.m_dir = (point - m_character.transform.position).normalized;
        hit.SetAttacker(m_character);
        foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>())
        {
            if (b is IDamageable d && b != m_character)
            {
                d.Damage(hit);
                return;
            }
        }
    }

    private void DrainDurability(float amount)
    {
        if (m_weapon != null && m_weapon.m_shared.m_useDurability)
            m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - amount * Game.m_durabilityRate);
    }
}
