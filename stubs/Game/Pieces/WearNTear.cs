// Stand-in for the game (not the real game): a building piece's health and structural support (WearNTear).
// Support: a piece whose boxes touch the terrain or a static (non-piece) solid is grounded and has its material's
// full support; otherwise it takes, from each supporting piece it touches, that piece's support less a loss per metre
// (horizontal, vertical or in between by the slope to the support point), and two supports below it on opposite
// sides bridge with the mean of their vertical values. A piece that needs support breaks below its minimum.
using System.Collections.Generic;
using UnityEngine;

public class WearNTear : MonoBehaviour, IDamageable
{
    public enum MaterialType { Wood }

    // One box of the piece, as a centre, an orientation and half-extents (already padded for the overlap query).
    private struct BoundData
    {
        public Vector3 m_pos;
        public Quaternion m_rot;
        public Vector3 m_size;
    }

    public float m_health = 100f;
    public MaterialType m_materialType;
    // Whether other pieces can rest on it.
    public bool m_supports = true;
    // Whether it needs support at all (true: it loses it and breaks without).
    public bool m_noSupportWear = true;
    public Vector3 m_comOffset;
    // Measure contacts from the neighbour's centre of mass even when its origin is nearer.
    public bool m_forceCorrectCOMCalculation;
    // The look swapped in by health: new above 75 %, worn above 25 %, broken below.
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;

    private const float UpdateInterval = 0.5f;
    private const float BoxPadding = 0.3f;

    private static readonly Collider[] s_tempColliders = new Collider[128];
    private static int s_rayMask;
    private static int s_terrainLayer = -1;

    private ZNetView m_nview;
    // Built on the first support pass, from the piece's colliders where it stands.
    private List<BoundData> m_bounds;
    // The live support; NaN until the first pass, which reads as full support.
    private float m_support = float.NaN;
    private float m_updateTimer;
    private bool m_visualSet;

    private void Update()
    {
        if (!m_visualSet) UpdateVisual();
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (zdo == null || !m_nview.IsOwner()) return;
        m_updateTimer -= Time.deltaTime;
        if (m_updateTimer > 0f) return;
        m_updateTimer = UpdateInterval;
        if (!m_noSupportWear) return;
        if (ZNetScene.instance != null && ZNetScene.instance.OutsideActiveArea(transform.position)) return;
        UpdateSupport();
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoSupportLoss)) return;
        float max, min, h, v;
        GetMaterialProperties(out max, out min, out h, out v);
        if (!(m_support >= min)) Break();
    }

    // ---- health ----

    private float GetHealth()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        return zdo != null ? zdo.GetFloat(ZDOVars.s_health, m_health) : m_health;
    }

    public float GetHealthPercentage()
    {
        return m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 0f;
    }

    public void Damage(HitData hit)
    {
        if (hit != null) ApplyDamage(hit.GetTotalDamage());
    }

    // Takes damage off the health; at zero the piece breaks.
    internal void ApplyDamage(float damage)
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (zdo == null || damage <= 0f || !StationSupport.Own(m_nview)) return;
        float health = GetHealth() - damage;
        zdo.Set(ZDOVars.s_health, Mathf.Max(0f, health));
        UpdateVisual();
        if (health <= 0f) Break();
    }

    // Back to full health; false when there was nothing to repair.
    public bool Repair()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (zdo == null || GetHealth() >= m_health || !StationSupport.Own(m_nview)) return false;
        zdo.Set(ZDOVars.s_health, m_health);
        UpdateVisual();
        return true;
    }

    // Taken down by its builder: the build cost comes back and the piece is gone.
    public void Remove()
    {
        Piece piece = GetComponent<Piece>();
        if (piece != null) piece.DropResources();
        StationSupport.DestroyObject(gameObject);
    }

    // Broken by damage or by losing its support: it falls apart into its materials.
    private void Break()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        Remove();
    }

    private void UpdateVisual()
    {
        m_visualSet = true;
        if (m_new == null && m_worn == null && m_broken == null) return;
        float pct = GetHealthPercentage();
        if (m_new != null) m_new.SetActive(pct > 0.75f);
        if (m_worn != null) m_worn.SetActive(pct <= 0.75f && pct > 0.25f);
        if (m_broken != null) m_broken.SetActive(pct <= 0.25f);
    }

    // ---- support ----

    private float GetSupport()
    {
        if (float.IsNaN(m_support))
        {
            float max, min, h, v;
            GetMaterialProperties(out max, out min, out h, out v);
            return max;
        }
        return m_support;
    }

    // The support shown as a colour: -1 at full support, else 0..1 from the minimum to half the maximum.
    private float GetSupportColorValue()
    {
        float max, min, h, v;
        GetMaterialProperties(out max, out min, out h, out v);
        float support = GetSupport();
        if (support >= max) return -1f;
        return Mathf.Clamp01((support - min) / (max * 0.5f - min));
    }

    // The material's support of a grounded piece, the least it stands on, and the share of support lost per metre
    // sideways and straight down (the stand-in builds in wood alone).
    private void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        maxSupport = 100f;
        minSupport = 10f;
        horizontalLoss = 0.2f;
        verticalLoss = 0.1f;
    }

    // The centre of mass in the world.
    private Vector3 GetCOM()
    {
        return transform.position + transform.rotation * m_comOffset;
    }

    // Where the other piece holds this one up: the point of its collider nearest this piece's centre of mass.
    private static Vector3 FindSupportPoint(Vector3 com, WearNTear wnt, Collider otherCollider)
    {
        if (otherCollider is MeshCollider mesh && !mesh.convex) return otherCollider.bounds.ClosestPoint(com);
        return otherCollider.ClosestPoint(com);
    }

    private void SetupBounds()
    {
        m_bounds = new List<BoundData>();
        foreach (Collider c in GetComponentsInChildren<Collider>(true))
        {
            if (c.isTrigger || c.attachedRigidbody != null) continue;
            BoundData d;
            BoxCollider box = c as BoxCollider;
            if (box != null)
            {
                Transform t = box.transform;
                d.m_rot = t.rotation;
                d.m_pos = t.position + t.TransformVector(box.center);
                Vector3 s = t.lossyScale;
                d.m_size = new Vector3(s.x * box.size.x, s.y * box.size.y, s.z * box.size.z);
            }
            else
            {
                Bounds b = c.bounds;
                d.m_rot = Quaternion.identity;
                d.m_pos = b.center;
                d.m_size = b.size;
            }
            d.m_size = new Vector3(d.m_size.x + BoxPadding, d.m_size.y + BoxPadding, d.m_size.z + BoxPadding) * 0.5f;
            m_bounds.Add(d);
        }
    }

    private void UpdateSupport()
    {
        float maxSupport, minSupport, hLoss, vLoss;
        GetMaterialProperties(out maxSupport, out minSupport, out hLoss, out vLoss);
        if (m_bounds == null) SetupBounds();
        if (s_rayMask == 0) s_rayMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
        if (s_terrainLayer < 0) s_terrainLayer = LayerMask.NameToLayer("terrain");

        HashSet<Collider> own = new HashSet<Collider>(GetComponentsInChildren<Collider>(true));
        Vector3 com = GetCOM();
        bool grounded = false;
        float best = 0f;
        List<Vector3> points = new List<Vector3>();
        List<float> verticals = new List<float>();

        foreach (BoundData data in m_bounds)
        {
            int n = Physics.OverlapBoxNonAlloc(data.m_pos, data.m_size, s_tempColliders, data.m_rot, s_rayMask);
            for (int i = 0; i < n && !grounded; i++)
            {
                Collider c = s_tempColliders[i];
                if (c == null || c.attachedRigidbody != null || c.isTrigger || own.Contains(c)) continue;
                if (c.gameObject.layer == s_terrainLayer) { grounded = true; break; }
                WearNTear other = c.GetComponentInParent<WearNTear>();
                if (other == null) { grounded = true; break; }
                if (!other.m_supports) continue;

                float f = Vector3.Distance(com, other.GetCOM()) + 0.1f;
                float f2 = Vector3.Distance(com, other.transform.position) + 0.1f;
                if (f2 < f && !m_forceCorrectCOMCalculation) f = f2;
                float from = other.GetSupport();
                best = Mathf.Max(best, from - hLoss * f * from);

                Vector3 point = FindSupportPoint(com, other, c);
                if (point.y < com.y + 0.05f)
                {
                    Vector3 dir = (point - com).normalized;
                    if (dir.y < 0f)
                    {
                        float t = Mathf.Acos(1f - Mathf.Abs(dir.y)) / (Mathf.PI / 2f);
                        float angledLoss = Mathf.Lerp(hLoss, vLoss, t);
                        best = Mathf.Max(best, from - angledLoss * f * from);
                    }
                    points.Add(point);
                    verticals.Add(from - vLoss * f * from);
                }
            }
            if (grounded) break;
        }

        if (grounded)
        {
            m_support = maxSupport;
            return;
        }
        // Two supports below, seen from above on opposite sides (100 degrees or more apart), bridge.
        for (int i = 0; i < points.Count - 1; i++)
        {
            Vector3 a = points[i] - com; a.y = 0f;
            for (int k = i + 1; k < points.Count; k++)
            {
                Vector3 b = points[k] - com; b.y = 0f;
                if (Vector3.Angle(a, b) >= 100f)
                    best = Mathf.Max(best, (verticals[i] + verticals[k]) * 0.5f);
            }
        }
        m_support = Mathf.Min(best, maxSupport);
    }
}
