// Stand-in for the game (not the real game): any living creature (Character): health, faction,
// level, and the body that walks over the ground at its move speed, jumps, falls and swims.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, IDamageable
{
    public enum Faction
    {
        Players,
        Animals,
        Monsters
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    internal Faction m_faction = Faction.Monsters;
    internal bool m_boss;
    public bool m_flying;
    // Maximum health.
    internal float m_health = 100f;
    public Transform m_eye;
    internal HitData.DamageModifiers m_damageModifiers;

    // Ground speeds in metres per second.
    internal float m_walkSpeed = 2f;
    internal float m_runSpeed = 6f;
    internal float m_crouchSpeed = 1f;
    internal float m_swimSpeed = 2f;
    internal float m_jumpForce = 7f;
    internal float m_jumpStaminaUsage = 10f;
    internal float m_dodgeStaminaUsage = 10f;

    internal const float Gravity = 20f;
    internal const float StepHeight = 0.6f;
    internal const float EyeHeight = 1.6f;

    internal static readonly int GroundMask = LayerMask.GetMask(
        "Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "vehicle");

    protected ZNetView m_nview;
    private ZSyncAnimation m_zanim;
    private CapsuleCollider m_collider;
    private BaseAI m_baseAI;
    protected SEMan m_seman;

    private Vector3 m_lastGroundNormal = Vector3.up;
    private Vector3 m_groundTiltNormal = Vector3.up;

    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_run;
    protected bool m_crouchToggled;
    protected bool m_blocking;
    private bool m_jumpRequested;

    private Vector3 m_currentVel;
    private float m_verticalSpeed;
    private bool m_groundContact = true;
    private bool m_swimming;
    private bool m_inWater;

    private float m_dodgeTimer;
    private Vector3 m_dodgeDir;
    internal const float DodgeDuration = 0.7f;

    private float m_currentHealth = -1f;
    private int m_level = 1;
    private bool m_tamed;
    internal bool m_inInterior;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        // A clone starts with the prefab's references; these are rebuilt for this object.
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        m_currentHealth = m_health;
        m_lookDir = transform.forward;
        SetupEye();
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    // The eye is a child transform at head height; one is made when the object has none of its own.
    private void SetupEye()
    {
        if (m_eye != null && m_eye.IsChildOf(transform)) return;
        Transform found = null;
        foreach (Transform t in GetComponentsInChildren<Transform>(true))
            if (t != transform && t.name == "EyePos") found = t;
        if (found == null)
        {
            GameObject eye = new GameObject("EyePos");
            found = eye.transform;
            found.SetParent(transform, false);
            found.localPosition = new Vector3(0f, EyeHeight, 0f);
        }
        m_eye = found;
    }

    public static List<Character> GetAllCharacters()
    {
        s_characters.RemoveAll(c => c == null);
        return s_characters;
    }

    // Per-frame update: the subclass's own work, then the body's motion.
    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        UpdateCharacter(dt);
        UpdateMotion(dt);
    }

    protected virtual void UpdateCharacter(float dt)
    {
        if (m_zanim == null) m_zanim = GetComponent<ZSyncAnimation>();
        m_seman.Update(dt);
        if (m_dodgeTimer > 0f) m_dodgeTimer -= dt;
    }

    public ZDOID GetZDOID()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public BaseAI GetBaseAI()
    {
        if (m_baseAI == null) m_baseAI = GetComponent<BaseAI>();
        return m_baseAI;
    }

    public CapsuleCollider GetCollider()
    {
        if (m_collider == null) m_collider = GetComponent<CapsuleCollider>();
        return m_collider;
    }

    public float GetRadius()
    {
        CapsuleCollider c = GetCollider();
        return c != null ? c.radius : 0.4f;
    }

    public float GetHeight()
    {
        CapsuleCollider c = GetCollider();
        return c != null ? c.height : 1.8f;
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public Vector3 GetEyePoint()
    {
        return m_eye != null ? m_eye.position : transform.position + Vector3.up * EyeHeight;
    }

    // Points the character's view; the body turns toward it when attacking or with FaceLookDirection.
    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        // In this stub `transitionTime` is ignored and the look snaps at once. The game eases the
        // look toward the new direction over that time.
        if (dir.sqrMagnitude < 1e-6f) return;
        m_lookDir = dir.normalized;
        if (m_eye != null) m_eye.rotation = Quaternion.LookRotation(m_lookDir);
    }

    // Turns the body to the horizontal part of the look direction.
    public void FaceLookDirection()
    {
        Vector3 flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (flat.sqrMagnitude < 1e-6f) return;
        transform.rotation = Quaternion.LookRotation(flat.normalized);
        if (m_eye != null) m_eye.rotation = Quaternion.LookRotation(m_lookDir);
    }

    protected void SetMoveDir(Vector3 dir)
    {
        m_moveDir = new Vector3(dir.x, 0f, dir.z);
        if (m_moveDir.sqrMagnitude > 1f) m_moveDir = m_moveDir.normalized;
    }

    protected void SetRun(bool run)
    {
        m_run = run;
    }

    public Faction GetFaction()
    {
        return m_faction;
    }

    public bool IsPlayer()
    {
        return this is Player;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    public int GetLevel()
    {
        return m_level;
    }

    public float GetHealth()
    {
        return m_currentHealth;
    }

    public virtual float GetMaxHealth()
    {
        return m_health;
    }

    internal void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth());
    }

    internal void Heal(float hp)
    {
        if (IsDead()) return;
        SetHealth(m_currentHealth + hp);
    }

    public bool IsDead()
    {
        return m_currentHealth <= 0f;
    }

    // Takes a hit: the damage, lowered or raised by this character's modifiers, comes off its health.
    public void Damage(HitData hit)
    {
        // The hit is applied at once on this client. The game sends damage through a network call
        // to the object's owner. Blocking here simply halves the total, where the game spends the
        // blocker's block power and stamina.
        if (IsDead() || hit == null) return;
        float damage = m_damageModifiers.Apply(hit.m_damage);
        if (IsBlocking()) damage *= 0.5f;
        m_currentHealth = Mathf.Max(0f, m_currentHealth - damage);
        OnDamaged(hit);
        BaseAI ai = GetBaseAI();
        if (ai != null) ai.OnDamaged(hit.GetAttacker());
        if (m_currentHealth <= 0f) OnDeath();
    }

    protected virtual void OnDamaged(HitData hit)
    {
    }

    // A creature that dies is removed from the world.
    protected virtual void OnDeath()
    {
        // Death here only removes the object. Unlike the game, it plays no death effects and
        // leaves no ragdoll.
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    public virtual bool HaveStamina(float amount = 0f)
    {
        return true;
    }

    public virtual void UseStamina(float stamina)
    {
    }

    public virtual bool InAttack()
    {
        return false;
    }

    public bool InDodge()
    {
        return m_dodgeTimer > 0f;
    }

    public bool IsBlocking()
    {
        return m_blocking && !InAttack() && !IsDead();
    }

    public bool IsCrouching()
    {
        return m_crouchToggled && IsOnGround();
    }

    public bool IsRunning()
    {
        return m_run && m_moveDir.sqrMagnitude > 0.01f && !IsCrouching() && !m_swimming;
    }

    public bool IsOnGround()
    {
        return m_groundContact;
    }

    public bool IsSwimming()
    {
        return m_swimming;
    }

    public bool InWater()
    {
        return m_inWater;
    }

    public bool InInterior()
    {
        return m_inInterior;
    }

    public Vector3 GetVelocity()
    {
        return m_currentVel;
    }

    public virtual bool IsTeleporting()
    {
        return false;
    }

    public virtual bool IsAttached()
    {
        return false;
    }

    protected virtual float SwimDepth()
    {
        return 1.5f;
    }

    protected void Jump()
    {
        if (!m_groundContact || IsDead() || InAttack() || InDodge() || m_swimming) return;
        if (!HaveStamina(m_jumpStaminaUsage)) return;
        UseStamina(m_jumpStaminaUsage);
        m_jumpRequested = true;
    }

    protected void Dodge(Vector3 dir)
    {
        if (!m_groundContact || IsDead() || InAttack() || InDodge()) return;
        if (!HaveStamina(m_dodgeStaminaUsage)) return;
        UseStamina(m_dodgeStaminaUsage);
        Vector3 flat = new Vector3(dir.x, 0f, dir.z);
        if (flat.sqrMagnitude < 1e-4f) flat = -transform.forward;
        m_dodgeDir = flat.normalized;
        m_dodgeTimer = DodgeDuration;
    }

    protected virtual float GetMoveSpeed()
    {
        if (m_swimming) return m_swimSpeed;
        if (IsCrouching()) return m_crouchSpeed;
        return m_run ? m_runSpeed : m_walkSpeed;
    }

    // Moves the body by its move direction at its speed, blocked by walls and steps higher than
    // StepHeight, following the ground below; off the ground it falls, in deep water it floats.
    private void UpdateMotion(float dt)
    {
        if (dt <= 0f) return;
        // The body moves by writing the transform directly after raycasts, with no `Rigidbody`.
        // The game drives characters through a `Rigidbody`'s velocity, so pushes, knockback and
        // collisions between characters do not happen here.
        Vector3 start = transform.position;
        Vector3 pos = start;
        Vector3 move = IsDead() || IsAttached() || IsTeleporting() ? Vector3.zero : m_moveDir * GetMoveSpeed();
        if (InDodge()) move = m_dodgeDir * m_runSpeed;
        Vector3 step = move * dt;

        if (step.sqrMagnitude > 1e-8f) pos = HorizontalStep(pos, step);

        // Water is a single flat level taken from the zone system. The game reads the water
        // surface, waves included, from the water volume the character is in.
        float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.NegativeInfinity;
        bool haveGround = GroundBelow(pos, out float groundY, out Vector3 normal);
        m_inWater = pos.y < waterLevel;

        if (m_jumpRequested)
        {
            m_jumpRequested = false;
            if (m_groundContact)
            {
                m_verticalSpeed = m_jumpForce;
                m_groundContact = false;
            }
        }

        if (haveGround && m_groundContact && m_verticalSpeed <= 0f && groundY >= pos.y - StepHeight && groundY <= pos.y + StepHeight)
        {
            // Walking: the feet follow the ground up and down small steps.
            pos.y = groundY;
            m_verticalSpeed = 0f;
        }
        else
        {
            m_verticalSpeed -= Gravity * dt;
            pos.y += m_verticalSpeed * dt;
            if (haveGround && pos.y <= groundY)
            {
                pos.y = groundY;
                m_verticalSpeed = 0f;
                m_groundContact = true;
            }
            else
            {
                m_groundContact = false;
            }
        }

        float swimY = waterLevel - SwimDepth();
        m_swimming = !m_flying && pos.y < swimY && (!haveGround || groundY < swimY);
        if (m_swimming)
        {
            pos.y = swimY;
            m_verticalSpeed = 0f;
            m_groundContact = false;
        }

        if (m_groundContact)
        {
            m_lastGroundNormal = normal;
            m_groundTiltNormal = normal;
        }
        transform.position = pos;
        m_currentVel = (pos - start) / dt;

        Vector3 face = new Vector3(move.x, 0f, move.z);
        if (face.sqrMagnitude > 1e-4f && !InAttack() && !InDodge() && !FacesLookWhileMoving())
            transform.rotation = Quaternion.LookRotation(face.normalized);
    }

    protected virtual bool FacesLookWhileMoving()
    {
        return false;
    }

    // One horizontal step: blocked by a wall at body height (sliding along it), or by ground
    // that rises more than a step.
    private Vector3 HorizontalStep(Vector3 pos, Vector3 step)
    {
        float radius = GetRadius();
        float length = step.magnitude;
        Vector3 dir = step / length;
        Vector3 body = pos + Vector3.up * (StepHeight + 0.1f);
        if (CastSolid(body, dir, length + radius, out RaycastHit wall))
        {
            Vector3 n = new Vector3(wall.normal.x, 0f, wall.normal.z);
            if (n.sqrMagnitude < 1e-6f) return pos;
            n = n.normalized;
            // Slide along the wall, keeping the part of the step that runs parallel to it.
            step -= n * Vector3.Dot(step, n);
            length = step.magnitude;
            if (length < 1e-5f) return pos;
            dir = step / length;
            if (CastSolid(body, dir, length + radius, out wall)) return pos;
        }
        Vector3 next = pos + step;
        if (m_groundContact && GroundBelow(next, out float groundY, out Vector3 unused) && groundY > pos.y + StepHeight)
            return pos;
        return next;
    }

    private bool CastSolid(Vector3 from, Vector3 dir, float length, out RaycastHit best)
    {
        best = default(RaycastHit);
        bool found = false;
        foreach (RaycastHit h in Physics.RaycastAll(from, dir, length, GroundMask, QueryTriggerInteraction.Ignore))
        {
            if (h.collider == null || h.collider.transform.IsChildOf(transform)) continue;
            if (found && h.distance >= best.distance) continue;
            best = h;
            found = true;
        }
        return found;
    }

    // The highest ground under the point that lies no more than a step above it.
    internal bool GroundBelow(Vector3 pos, out float groundY, out Vector3 normal)
    {
        groundY = float.NegativeInfinity;
        normal = Vector3.up;
        bool found = false;
        Vector3 from = pos + Vector3.up * (StepHeight + 0.5f);
        foreach (RaycastHit h in Physics.RaycastAll(from, Vector3.down, 1000f, GroundMask, QueryTriggerInteraction.Ignore))
        {
            if (h.collider == null || h.collider.transform.IsChildOf(transform)) continue;
            if (found && h.point.y <= groundY) continue;
            groundY = h.point.y;
            normal = h.normal;
            found = true;
        }
        if (!found && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float h2))
        {
            groundY = h2;
            found = true;
        }
        return found;
    }
}
