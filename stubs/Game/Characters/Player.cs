// Stand-in for the game (not the real game): the player character (Player). Its per-frame update is
// the player controller: it reads ZInput, hands it to SetControls, keeps stamina, foods, health and
// the equip queue, hovers what the eye looks at and, in build mode, runs the placement update
// (in PlayerPlacement.cs).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;

    public class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
        // Seconds left.
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;

        // A food may be eaten again once half its burn time has passed.
        public bool CanEatAgain()
        {
            return m_time < m_item.m_shared.m_foodBurnTime / 2f;
        }
    }

    private class EquipAction
    {
        public ItemDrop.ItemData m_item;
        public float m_duration;
        public float m_time;
    }

    public float m_maxPlaceDistance = 8f;
    public float m_maxInteractDistance = 2.5f;
    public float m_placeDelay = 0.4f;
    public float m_removeDelay = 0.25f;
    public float m_swimDepth = 1.5f;
    internal float m_baseHP = 25f;
    internal float m_baseStamina = 50f;
    internal float m_staminaRegen = 6f;
    internal float m_staminaRegenDelay = 1f;
    internal float m_runStaminaDrain = 10f;
    internal float m_healthRegen = 1f;
    internal float m_maxCarryWeight = 300f;

    internal const int MaxFoods = 3;

    // A tombstone prefab that takes the inventory when the player dies (none: the items stay).
    internal GameObject m_tombstone;

    private string m_playerName = "";
    private long m_playerID;
    private float m_stamina = -1f;
    private float m_lastStaminaUseTime = float.NegativeInfinity;
    private float m_eitr;
    private readonly List<Food> m_foods = new List<Food>();
    private readonly List<EquipAction> m_actionQueue = new List<EquipAction>();
    private readonly Dictionary<string, string> m_uniques = new Dictionary<string, string>();
    private Skills m_skills;
    private StatusEffect m_guardianSE;
    private float m_guardianPowerCooldown;
    private CraftingStation m_currentStation;
    private float m_lastHoverInteractTime;
    private bool m_toggleBlock;
    private bool m_blockToggled;
    private bool m_autoRun;
    private bool m_noPlacementCost;
    private bool m_pvp;
    private bool m_sleeping;
    internal bool m_attached;
    private float m_noiseRange;
    private bool m_teleporting;
    private float m_teleportTimer;
    private bool m_teleportMoved;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_foods.Clear();
        m_actionQueue.Clear();
        m_skills = GetComponent<Skills>();
        if (m_skills == null) m_skills = gameObject.AddComponent<Skills>();
        m_stamina = m_baseStamina;
        m_placementGhost = null;
        m_buildPieces = null;
        m_selectedPiece = null;
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_placeWaterRayMask = m_placeRayMask | LayerMask.GetMask("Water");
        if (Game.instance != null)
        {
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            m_playerID = profile.GetPlayerID();
            m_playerName = profile.GetName();
        }
        if (m_localPlayer == null) m_localPlayer = this;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        DestroyPlacementGhost();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    internal long GetPlayerID()
    {
        return m_playerID;
    }

    protected override float SwimDepth()
    {
        return m_swimDepth;
    }

    protected override bool FacesLookWhileMoving()
    {
        return InPlaceMode() || IsBlocking();
    }

    protected override void UpdateCharacter(float dt)
    {
        base.UpdateCharacter(dt);
        if (IsDead()) return;
        UpdateTeleport(dt);
        if (this == m_localPlayer)
        {
            bool takeInput = TakeInput();
            PlayerControls(takeInput);
            UpdateHover(takeInput);
            if (InPlaceMode()) UpdatePlacement(takeInput, dt);
            else DestroyPlacementGhost();
        }
        UpdateStamina(dt);
        UpdateFood(dt);
        UpdateActionQueue(dt);
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        m_noiseRange = Mathf.Max(0f, m_noiseRange - 10f * dt);
        if (m_currentStation != null && !InventoryGui.IsVisible()) m_currentStation = null;
    }

    // Input goes to the character only while no window is open over the game.
    private bool TakeInput()
    {
        return !InventoryGui.IsVisible();
    }

    // The human's input, read from ZInput, handed to the character.
    private void PlayerControls(bool takeInput)
    {
        if (!takeInput)
        {
            SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        float forward = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f);
        float right = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f);
        Vector3 look = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        look = look.sqrMagnitude > 1e-6f ? look.normalized : transform.forward;
        Vector3 side = new Vector3(look.z, 0f, -look.x);
        Vector3 movedir = look * forward + side * right;
        if (movedir.sqrMagnitude > 1f) movedir = movedir.normalized;
        SetControls(movedir,
            ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"),
            ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"),
            ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"),
            ZInput.GetButtonDown("Jump"), ZInput.GetButtonDown("Crouch"),
            ZInput.GetButton("Run"), ZInput.GetButtonDown("AutoRun"), ZInput.GetButtonDown("Dodge"));
    }

    // The character's controls for this frame: where to move, and which actions were pressed or held.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsDead() || IsTeleporting())
        {
            SetMoveDir(Vector3.zero);
            return;
        }
        if (autoRun) m_autoRun = !m_autoRun;
        Vector3 flat = new Vector3(movedir.x, 0f, movedir.z);
        if (flat.sqrMagnitude > 0.01f && !autoRun) m_autoRun = false;
        if (m_autoRun && flat.sqrMagnitude <= 0.01f)
        {
            flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
            flat = flat.sqrMagnitude > 1e-6f ? flat.normalized : transform.forward;
        }
        SetMoveDir(flat);
        SetRun(run && !IsEncumbered() && m_stamina > 0f);
        if (crouch) m_crouchToggled = !m_crouchToggled;
        if (m_toggleBlock)
        {
            if (block) m_blockToggled = !m_blockToggled;
            m_blocking = m_blockToggled;
        }
        else
        {
            m_blocking = blockHold;
        }
        if (jump) Jump();
        if (dodge) Dodge(flat);
        if (!InPlaceMode() && !InAttack())
        {
            if (attack || attackHold) StartAttack(null, false);
            else if (secondaryAttack || secondaryAttackHold) StartAttack(null, true);
        }
    }

    // What the eye looks at within reach, and in build mode the piece under it.
    private void UpdateHover(bool takeInput)
    {
        m_hovering = null;
        float reach = InPlaceMode() ? m_maxPlaceDistance : m_maxInteractDistance;
        Vector3 eye = GetEyePoint();
        RaycastHit best = default(RaycastHit);
        bool found = false;
        foreach (RaycastHit h in Physics.RaycastAll(eye, m_lookDir, reach, HoverMask, QueryTriggerInteraction.Ignore))
        {
            if (h.collider == null || h.collider.transform.IsChildOf(transform)) continue;
            if (m_placementGhost != null && h.collider.transform.IsChildOf(m_placementGhost.transform)) continue;
            if (found && h.distance >= best.distance) continue;
            best = h;
            found = true;
        }
        if (found) m_hovering = best.collider.gameObject;
        m_hoveringPiece = found && InPlaceMode() ? best.collider.GetComponentInParent<Piece>() : null;
        if (!takeInput || m_hovering == null || InPlaceMode()) return;
        // The Use key interacts with what is hovered; held, it repeats every 0.2 s.
        bool alt = ZInput.GetButton("AltPlace");
        if (ZInput.GetButtonDown("Use")) Interact(m_hovering, false, alt);
        else if (ZInput.GetButton("Use") && Time.time - m_lastHoverInteractTime > 0.2f) Interact(m_hovering, true, alt);
    }

    internal static readonly int HoverMask = LayerMask.GetMask(
        "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle",
        "character", "character_net");

    private void Interact(GameObject go, bool hold, bool alt)
    {
        if (InAttack() || InDodge()) return;
        Interactable target = go.GetComponentInParent<Interactable>();
        if (target == null) return;
        m_lastHoverInteractTime = Time.time;
        if (target.Interact(this, hold, alt)) DoInteractAnimation(((MonoBehaviour)target).gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this != m_localPlayer || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDamaged(HitData hit)
    {
        m_sleeping = false;
    }

    // The player stays where it fell; its items go into a tombstone when there is one to make.
    protected override void OnDeath()
    {
        SetMoveDir(Vector3.zero);
        DestroyPlacementGhost();
        m_foods.Clear();
        m_actionQueue.Clear();
        if (m_tombstone != null)
        {
            GameObject go = Object.Instantiate(m_tombstone, transform.position, transform.rotation);
            Container box = go.GetComponent<Container>();
            if (box != null && box.GetInventory() != null)
            {
                UnequipAllItems();
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
                    box.GetInventory().MoveItemToThis(m_inventory, item);
            }
            TombStone tomb = go.GetComponent<TombStone>();
            if (tomb != null) tomb.Setup(m_playerName, m_playerID);
        }
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }

    // Health, stamina and eitr.

    public override float GetMaxHealth()
    {
        float hp = m_baseHP;
        foreach (Food f in m_foods) hp += f.m_health;
        return hp;
    }

    public float GetStamina()
    {
        return m_stamina;
    }

    public float GetMaxStamina()
    {
        float st = m_baseStamina;
        foreach (Food f in m_foods) st += f.m_stamina;
        return st;
    }

    public override bool HaveStamina(float amount = 0f)
    {
        return m_stamina >= amount;
    }

    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_lastStaminaUseTime = Time.time;
    }

    public float GetEitr()
    {
        return m_eitr;
    }

    public float GetMaxEitr()
    {
        float e = 0f;
        foreach (Food f in m_foods) e += f.m_eitr;
        return e;
    }

    private void UpdateStamina(float dt)
    {
        if (IsRunning() && IsOnGround()) UseStamina(m_runStaminaDrain * dt);
        if (Time.time - m_lastStaminaUseTime > m_staminaRegenDelay)
            m_stamina = Mathf.Min(GetMaxStamina(), m_stamina + m_staminaRegen * dt);
        m_stamina = Mathf.Min(m_stamina, GetMaxStamina());
        m_eitr = Mathf.Min(GetMaxEitr(), m_eitr + dt);
        if (GetHealth() < GetMaxHealth()) Heal(m_healthRegen * dt);
        if (GetHealth() > GetMaxHealth()) SetHealth(GetMaxHealth());
    }

    /// <summary>
    /// Returns the field as it is, while in the game status effects such as the belt's raise this
    /// limit; IsEncumbered below also compares the inventory weight against the bare field.
    /// </summary>
    public float GetMaxCarryWeight()
    {
        return m_maxCarryWeight;
    }

    public bool IsEncumbered()
    {
        return m_inventory != null && m_inventory.GetTotalWeight() > m_maxCarryWeight;
    }

    public bool IsSleeping()
    {
        return m_sleeping;
    }

    public override bool IsAttached()
    {
        return m_attached;
    }

    public Heightmap.Biome GetCurrentBiome()
    {
        return Heightmap.FindBiome(transform.position);
    }

    // Foods.

    public List<Food> GetFoods()
    {
        return m_foods;
    }

    private void UpdateFood(float dt)
    {
        foreach (Food f in m_foods) f.m_time -= dt;
        m_foods.RemoveAll(f => f.m_time <= 0f);
    }

    // Eats a food or takes a consumable's effect; false when the game refuses it.
    protected override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        StatusEffect effect = shared.m_consumeStatusEffect;
        if (effect != null && (m_seman.HaveStatusEffect(effect.NameHash()) || m_seman.HaveStatusEffectCategory(effect.m_category)))
        {
            Message(MessageHud.MessageType.Center, "$msg_cantconsume");
            return false;
        }
        if (shared.m_food > 0f && !EatFood(item)) return false;
        if (effect != null) m_seman.AddStatusEffect(effect, true);
        Message(MessageHud.MessageType.TopLeft, "$msg_consumed " + shared.m_name);
        return true;
    }

    private bool EatFood(ItemDrop.ItemData item)
    {
        Food same = m_foods.Find(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (same != null)
        {
            if (!same.CanEatAgain())
            {
                Message(MessageHud.MessageType.Center, "$msg_nomore " + item.m_shared.m_name);
                return false;
            }
            m_foods.Remove(same);
        }
        else if (m_foods.Count >= MaxFoods)
        {
            Food replace = null;
            foreach (Food f in m_foods)
                if (f.CanEatAgain() && (replace == null || f.m_time < replace.m_time)) replace = f;
            if (replace == null)
            {
                Message(MessageHud.MessageType.Center, "$msg_nomore");
                return false;
            }
            m_foods.Remove(replace);
        }
        m_foods.Add(new Food
        {
            m_name = item.m_shared.m_name,
            m_item = item.Clone(),
            m_time = item.m_shared.m_foodBurnTime,
            m_health = item.m_shared.m_food,
            m_stamina = item.m_shared.m_foodStamina,
            m_eitr = item.m_shared.m_foodEitr
        });
        return true;
    }

    // Equipping: items with an equip duration are queued and put on once it has passed.

    protected override void ToggleEquipped(ItemDrop.ItemData item)
    {
        EquipAction queued = m_actionQueue.Find(a => a.m_item == item);
        if (queued != null)
        {
            m_actionQueue.Remove(queued);
            return;
        }
        if (IsItemEquiped(item))
        {
            UnequipItem(item);
            return;
        }
        if (item.m_shared.m_equipDuration > 0f)
            m_actionQueue.Add(new EquipAction { m_item = item, m_duration = item.m_shared.m_equipDuration });
        else
            EquipItem(item);
    }

    public bool IsEquipActionQueued(ItemDrop.ItemData item)
    {
        return item != null && m_actionQueue.Exists(a => a.m_item == item);
    }

    private void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0) return;
        EquipAction a = m_actionQueue[0];
        a.m_time += dt;
        if (a.m_time < a.m_duration) return;
        m_actionQueue.RemoveAt(0);
        EquipItem(a.m_item);
    }

    protected override void OnEquipmentChanged()
    {
        ItemDrop.ItemData right = GetRightItem();
        PieceTable table = right != null ? right.m_shared.m_buildPieces : null;
        if (table == m_buildPieces) return;
        m_buildPieces = table;
        m_selectedPiece = null;
        if (table != null)
            foreach (GameObject go in table.m_pieces)
                if (go != null && go.GetComponent<Piece>() != null)
                {
                    m_selectedPiece = go.GetComponent<Piece>();
                    break;
                }
        DestroyPlacementGhost();
    }

    public override bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InPlaceMode()) return false;
        return base.StartAttack(target, secondaryAttack);
    }

    // Skills.

    public Skills GetSkills()
    {
        return m_skills;
    }

    public float GetSkillFactor(Skills.SkillType skill)
    {
        return m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    }

    internal void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills != null) m_skills.RaiseSkill(skill, value);
    }

    // The guardian power.

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    internal void SetGuardianPower(StatusEffect se)
    {
        m_guardianSE = se;
        m_guardianPowerCooldown = 0f;
    }

    public bool StartGuardianPower()
    {
        if (m_guardianSE == null || m_guardianPowerCooldown > 0f || IsDead() || InAttack()) return false;
        m_seman.AddStatusEffect(m_guardianSE, true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        Message(MessageHud.MessageType.Center, m_guardianSE.m_name);
        return true;
    }

    // Saved per-character values.

    public bool TryGetUniqueKeyValue(string key, out string value)
    {
        return m_uniques.TryGetValue(key, out value);
    }

    // Crafting.

    public CraftingStation GetCurrentCraftingStation()
    {
        return m_currentStation;
    }

    public void SetCraftingStation(CraftingStation station)
    {
        m_currentStation = station;
    }

    // The catalogue's recipes made without a station, and those of the current station's kind.
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        if (available == null) available = new List<Recipe>();
        available.Clear();
        if (ObjectDB.instance == null) return;
        // Every enabled recipe is offered whether or not the player has learned it, unlike the
        // game, which lists only the recipes the player knows.
        foreach (Recipe r in ObjectDB.instance.m_recipes)
        {
            if (r == null || !r.m_enabled || r.m_item == null) continue;
            CraftingStation need = r.GetRequiredStation(1);
            if (need == null || (m_currentStation != null && need.m_name == m_currentStation.m_name)) available.Add(r);
        }
    }

    // Whether the current station is the kind the recipe needs, at a high enough level when
    // checkLevel.
    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel)
    {
        CraftingStation need = recipe.GetRequiredStation(qualityLevel);
        if (need == null) return true;
        if (m_currentStation == null || m_currentStation.m_name != need.m_name) return false;
        return !checkLevel || m_currentStation.GetLevel(true) >= recipe.GetRequiredStationLevel(qualityLevel);
    }

    // Whether the station and the resources for amount crafts at the quality are at hand.
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        // The discover argument is ignored here, while in the game it asks whether the station and
        // materials are known rather than at hand.
        if (!RequiredCraftingStation(recipe, qualityLevel, true)) return false;
        bool any = false;
        bool all = true;
        int counted = 0;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (!Counts(req)) continue;
            int need = req.GetAmount(qualityLevel) * amount;
            if (need <= 0) continue;
            counted++;
            if (m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) >= need) any = true;
            else all = false;
        }
        return recipe.m_requireOnlyOneIngredient && counted > 0 ? any : all;
    }

    // Resources marked for the upgrader count only at an upgrader station, the others only elsewhere.
    private bool Counts(Piece.Requirement req)
    {
        if (req.m_resItem == null) return false;
        bool upgrader = m_currentStation != null && m_currentStation.m_upgrader;
        return req.m_upgraderResource == upgrader;
    }

    // Takes the resources for multiplier crafts at the quality out of the inventory.
    internal void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (!Counts(req)) continue;
            int n = req.GetAmount(qualityLevel) * multiplier;
            if (n > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, n, itemQuality);
        }
    }

    // Moving about: teleports, noise and being noticed.

    public bool IsTeleportable(bool allowAllItems = false)
    {
        if (allowAllItems) return true;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (!item.m_shared.m_teleportable) return false;
        return true;
    }

    // Starts a teleport: after a second the player is moved, a second later it has arrived.
    internal bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // The distantTeleport argument is ignored, so the move always happens after one second,
        // while the game waits for a distant target area to load before moving the player.
        if (IsTeleporting() || IsDead()) return false;
        m_teleporting = true;
        m_teleportMoved = false;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public override bool IsTeleporting()
    {
        return m_teleporting;
    }

    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (!m_teleportMoved && m_teleportTimer >= 1f)
        {
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
            SetLookDir(m_teleportTargetRot * Vector3.forward);
            m_teleportMoved = true;
        }
        if (m_teleportTimer >= 2f) m_teleporting = false;
    }

    public bool IsPVPEnabled()
    {
        return m_pvp;
    }

    public bool CanSwitchPVP()
    {
        return !IsDead();
    }

    public void AddNoise(float range)
    {
        m_noiseRange = Mathf.Max(m_noiseRange, range);
    }

    // Whether an alerted creature has this player as its target.
    public bool IsTargeted()
    {
        foreach (BaseAI ai in BaseAI.BaseAIInstances)
            if (ai != null && ai.IsAlerted() && ai.GetTargetCreature() == this) return true;
        return false;
    }

    // Cheats.

    public bool NoCostCheat()
    {
        return m_noPlacementCost;
    }
}
