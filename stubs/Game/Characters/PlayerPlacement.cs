// Stand-in for the game (not the real game): the player's build mode (part of Player). With a tool
// that has build pieces in hand, each frame UpdatePlacement moves the placement ghost to where the
// eye's ray meets the world (PieceRayTest), snaps it to nearby pieces (FindClosestSnapPoints),
// judges the spot, and on an Attack press places the piece (PlacePiece), or, with the repair entry
// selected, repairs the piece the eye is on.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player
{
    public enum PlacementStatus
    {
        Valid,
        Invalid,
        BlockedbyPlayer,
        NoBuildZone,
        PrivateZone,
        MoreSpace,
        NoTeleportArea,
        ExtensionMissingStation,
        WrongBiome,
        NeedCultivated,
        NeedDirt,
        NotInDungeon,
        NoRayHits
    }

    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    internal const float MaxSnapDistance = 0.5f;
    internal const float PlaceRayLength = 50f;

    private PieceTable m_buildPieces;
    private Piece m_selectedPiece;
    private GameObject m_placementGhost;
    private Piece m_placementGhostSource;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    // The ghost's yaw is m_placeRotation steps of m_placeRotationDegrees.
    private int m_placeRotation;
    private float m_placeRotationDegrees = 22.5f;
    // Which of the ghost's snap points is put at the aim point and snapped; -1 for none.
    private int m_manualSnapPoint = -1;
    private int m_placeRayMask;
    private int m_placeWaterRayMask;
    private float m_lastToolUseTime = -1000f;
    private Piece m_hoveringPiece;
    private int m_buildRemoveDebt;
    private readonly List<Piece> m_tempPieces = new List<Piece>();

    public bool InPlaceMode()
    {
        return m_buildPieces != null;
    }

    public Piece GetSelectedPiece()
    {
        return m_buildPieces != null ? m_selectedPiece : null;
    }

    // Selects a piece of the build tool in hand; false when the tool does not offer it.
    public bool SetSelectedPiece(Piece p)
    {
        if (m_buildPieces == null || p == null) return false;
        foreach (GameObject go in m_buildPieces.m_pieces)
        {
            if (go == null || (go != p.gameObject && go.name != p.gameObject.name)) continue;
            Piece piece = go.GetComponent<Piece>();
            if (piece == null) continue;
            if (piece != m_selectedPiece) DestroyPlacementGhost();
            m_selectedPiece = piece;
            return true;
        }
        return false;
    }

    // Whether the player may build the piece now: the station it needs is in range and the
    // resources are carried.
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        if (mode == RequirementMode.IsKnown) return true;
        if (mode == RequirementMode.CanBuild && piece.m_craftingStation != null
            && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null)
            return false;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null) continue;
            int have = m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanAlmostBuild ? have <= 0 : have < req.m_amount) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode())
        {
            DestroyPlacementGhost();
            return;
        }
        UpdatePlacementGhost(false);
        if (!takeInput) return;
        // The press is asked for only once the tool is ready again. The repair entry repairs the
        // hovered piece; every other entry is placed.
        if (Time.time - m_lastToolUseTime <= m_placeDelay || !ZInput.GetButtonDown("Attack")) return;
        Piece selected = GetSelectedPiece();
        if (selected != null && selected.m_repairPiece) Repair(GetRightItem(), selected);
        else TryPlacePiece();
    }

    private bool TryPlacePiece()
    {
        Piece piece = GetSelectedPiece();
        if (piece == null || m_placementGhost == null) return false;
        if (m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        ItemDrop.ItemData tool = GetRightItem();
        if (tool != null && tool.m_shared.m_useDurability && tool.m_durability <= 0f)
        {
            Message(MessageHud.MessageType.Center, "$msg_brokentool");
            return false;
        }
        if (!NoCostCheat() && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        float stamina = GetBuildStamina();
        if (!HaveStamina(stamina))
        {
            Message(MessageHud.MessageType.Center, "$msg_staminarequired");
            return false;
        }
        Transform ghost = m_placementGhost.transform;
        if (!PlacePiece(piece, ghost.position, ghost.rotation, true)) return false;
        m_lastToolUseTime = Time.time;
        if (!NoCostCheat())
            foreach (Piece.Requirement req in piece.m_resources)
                if (req.m_resItem != null && req.m_amount > 0)
                    m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        UseStamina(stamina);
        if (tool != null && tool.m_shared.m_useDurability)
            tool.m_durability = Mathf.Max(0f, tool.m_durability - GetPlaceDurability(tool) * Game.m_durabilityRate);
        if (m_buildPieces != null && m_buildPieces.m_skill != Skills.SkillType.None) RaiseSkill(m_buildPieces.m_skill);
        FaceLookDirection();
        ZSyncAnimation zanim = GetComponent<ZSyncAnimation>();
        if (zanim != null && tool != null) zanim.SetTrigger(tool.m_shared.m_attack.m_attackAnimation);
        AddNoise(50f);
        return true;
    }

    // Puts a new instance of the piece into the world, owned by this player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        GameObject go = Object.Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop != null) drop.MakePiece(true);
        return true;
    }

    // Moves the ghost of the selected piece to the aim point, snaps it and judges the spot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = GetSelectedPiece();
        if (selected == null)
        {
            DestroyPlacementGhost();
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        if (m_placementGhost == null || m_placementGhostSource != selected) SetupPlacementGhost(selected);
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece hitPiece, out Heightmap heightmap, out Collider waterSurface, false))
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.NoRayHits;
            return;
        }
        m_placementGhost.SetActive(true);
        Transform ghost = m_placementGhost.transform;
        ghost.rotation = Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f);
        ghost.position = point;
        if (m_manualSnapPoint >= 0)
        {
            List<Transform> own = new List<Transform>();
            m_placementGhost.GetComponent<Piece>().GetSnapPoints(own);
            if (m_manualSnapPoint < own.Count) ghost.position += point - own[m_manualSnapPoint].position;
        }
        if (!ZInput.GetButton("AltPlace") && FindClosestSnapPoints(ghost, MaxSnapDistance, out Transform a, out Transform b, m_tempPieces))
            ghost.position += b.position - a.position;
        m_placementStatus = PlacementCheck(selected, ghost.position, heightmap, flashGuardStone);
    }

    private PlacementStatus PlacementCheck(Piece piece, Vector3 pos, Heightmap heightmap, bool flashGuardStone)
    {
        if (Location.IsInsideNoBuildLocation(pos)) return PlacementStatus.NoBuildZone;
        if (!PrivateArea.CheckAccess(pos, 0f, flashGuardStone, false)) return PlacementStatus.PrivateZone;
        if (piece.m_cultivatedGroundOnly && (heightmap == null || !Heightmap.IsCultivated(pos))) return PlacementStatus.NeedCultivated;
        return PlacementStatus.Valid;
    }

    // The ghost is a copy of the piece with no network object, no terrain change, no colliders and
    // only its Piece component running.
    private void SetupPlacementGhost(Piece prefab)
    {
        DestroyPlacementGhost();
        ZNetView.m_forceDisableInit = true;
        TerrainOp.m_forceDisableTerrainOps = true;
        try
        {
            m_placementGhost = Object.Instantiate(prefab.gameObject, transform.position, Quaternion.identity);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
            TerrainOp.m_forceDisableTerrainOps = false;
        }
        m_placementGhost.name = prefab.gameObject.name;
        m_placementGhostSource = prefab;
        foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        foreach (MonoBehaviour mb in m_placementGhost.GetComponentsInChildren<MonoBehaviour>(true))
            if (!(mb is Piece)) mb.enabled = false;
    }

    private void DestroyPlacementGhost()
    {
        if (m_placementGhost != null) Object.Destroy(m_placementGhost);
        m_placementGhost = null;
        m_placementGhostSource = null;
        m_placementStatus = PlacementStatus.Invalid;
    }

    // The nearest pair of one of the ghost's snap points and a snap point of a placed piece, within
    // maxSnapDistance of each other.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces)
    {
        a = null;
        b = null;
        Piece ghostPiece = ghost.GetComponent<Piece>();
        if (ghostPiece == null) return false;
        List<Transform> own = new List<Transform>();
        ghostPiece.GetSnapPoints(own);
        if (m_manualSnapPoint >= 0 && m_manualSnapPoint < own.Count) own = new List<Transform> { own[m_manualSnapPoint] };
        if (own.Count == 0) return false;
        pieces.Clear();
        Piece.GetAllPiecesInRadius(ghost.position, 10f, pieces);
        List<Transform> theirs = new List<Transform>();
        float best = maxSnapDistance;
        bool found = false;
        foreach (Piece other in pieces)
        {
            if (other == null || other == ghostPiece || other.transform.IsChildOf(ghost)) continue;
            ZNetView view = other.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) continue;
            theirs.Clear();
            other.GetSnapPoints(theirs);
            foreach (Transform t in theirs)
                foreach (Transform m in own)
                {
                    float d = Vector3.Distance(m.position, t.position);
                    if (d > best) continue;
                    best = d;
                    a = m;
                    b = t;
                    found = true;
                }
        }
        return found;
    }

    // Where the eye's ray first meets the world within placing reach.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = Vector3.zero;
        normal = Vector3.zero;
        piece = null;
        heightmap = null;
        waterSurface = null;
        int mask = water ? m_placeWaterRayMask : m_placeRayMask;
        Vector3 eye = GetEyePoint();
        RaycastHit hit = default(RaycastHit);
        bool found = false;
        foreach (RaycastHit h in Physics.RaycastAll(eye, m_lookDir, PlaceRayLength, mask, QueryTriggerInteraction.Ignore))
        {
            if (h.collider == null || h.collider.transform.IsChildOf(transform) || h.collider.attachedRigidbody) continue;
            if (found && h.distance >= hit.distance) continue;
            hit = h;
            found = true;
        }
        if (!found) return false;
        float reach = m_maxPlaceDistance;
        Piece ghostPiece = m_placementGhost != null ? m_placementGhost.GetComponent<Piece>() : null;
        if (ghostPiece != null) reach += ghostPiece.m_extraPlacementDistance;
        if (Vector3.Distance(eye, hit.point) >= reach) return false;
        point = hit.point;
        normal = hit.normal;
        piece = hit.collider.GetComponentInParent<Piece>();
        heightmap = hit.collider.GetComponent<Heightmap>();
        waterSurface = hit.collider.gameObject.layer == LayerMask.NameToLayer("Water") ? hit.collider : null;
        return true;
    }

    // Repairs the hovered piece with the tool in hand.
    private void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        if (!InPlaceMode()) return;
        Piece target = m_hoveringPiece;
        if (target == null || !CheckCanRemovePiece(target)) return;
        if (!PrivateArea.CheckAccess(target.transform.position, 0f, true, false)) return;
        WearNTear wear = target.GetComponent<WearNTear>();
        if (wear == null || !wear.Repair())
        {
            Message(MessageHud.MessageType.TopLeft, target.m_name + " $msg_doesnotneedrepair");
            return;
        }
        m_lastToolUseTime = Time.time;
        FaceLookDirection();
        ZSyncAnimation zanim = GetComponent<ZSyncAnimation>();
        if (zanim != null) zanim.SetTrigger(toolItem.m_shared.m_attack.m_attackAnimation);
        UseStamina(GetBuildStamina());
        if (toolItem.m_shared.m_useDurability)
            toolItem.m_durability = Mathf.Max(0f, toolItem.m_durability - toolItem.m_shared.m_useDurabilityDrain * Game.m_durabilityRate);
        Message(MessageHud.MessageType.TopLeft, target.m_name + " $msg_repaired");
    }

    // A piece that needs a station may be removed or repaired only with such a station in range.
    private bool CheckCanRemovePiece(Piece piece)
    {
        if (m_noPlacementCost || piece.m_craftingStation == null) return true;
        if (CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) != null) return true;
        Message(MessageHud.MessageType.Center, "$msg_missingstation");
        return false;
    }

    // Stamina one use of the build tool costs.
    private float GetBuildStamina()
    {
        ItemDrop.ItemData tool = GetRightItem();
        return tool != null && tool.m_shared.m_attack != null ? tool.m_shared.m_attack.m_attackStamina : 0f;
    }

    // Durability one placed piece takes from the tool, before the world's rate.
    private float GetPlaceDurability(ItemDrop.ItemData tool)
    {
        return tool.m_shared.m_useDurabilityDrain;
    }
}
