// Stand-in for the game (not the real game): a building piece (Piece): its name, category, build cost, who placed it,
// its snap points and the registry GetAllPiecesInRadius searches; and a tool's build menu (PieceTable).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Building }

    // One item the piece (or a recipe) costs.
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        // Cost per quality level above the first, for recipes that upgrade.
        internal int m_amountPerLevel = 1;
        // Given back when the piece is removed.
        public bool m_recover = true;
        // Needed only at an upgrading station.
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    // Every live piece in the scene.
    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    // A tool entry that repairs instead of building.
    public bool m_repairPiece;
    public bool m_canBeRemoved = true;
    public float m_extraPlacementDistance;
    // The station that must be in range to build, repair or remove it; null for none.
    internal CraftingStation m_craftingStation;
    // Placed only on cultivated ground (crops).
    public bool m_cultivatedGroundOnly;

    private ZNetView m_nview;

    static Piece()
    {
        StandInHost.Resetting += delegate { s_allPieces.Clear(); };
    }

    private void Awake()
    {
        s_allPieces.Add(this);
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    // The placed pieces whose position lies within radius of p; copies without a valid net view (placement ghosts,
    // previews) are not placed pieces.
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        s_allPieces.RemoveAll(delegate (Piece x) { return x == null; });
        foreach (Piece piece in s_allPieces)
        {
            if (!piece.gameObject.activeInHierarchy || StationSupport.Zdo(piece, ref piece.m_nview) == null) continue;
            if (Vector3.Distance(piece.transform.position, p) < radius) pieces.Add(piece);
        }
    }

    // The child transforms tagged "snappoint", in child order.
    public void GetSnapPoints(List<Transform> points)
    {
        Transform t = transform;
        for (int i = 0; i < t.childCount; i++)
        {
            Transform child = t.GetChild(i);
            if (child.CompareTag("snappoint")) points.Add(child);
        }
    }

    // The id of the player who placed the piece, 0 for none.
    public long GetCreator()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        return zdo != null ? zdo.GetLong("creator", 0L) : 0L;
    }

    public void SetCreator(long uid)
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (zdo != null && StationSupport.Own(m_nview)) zdo.Set("creator", uid);
    }

    // Whether removing it is allowed right now: a container piece that still holds items is not.
    public bool CanBeRemoved()
    {
        Container container = GetComponentInChildren<Container>();
        if (container != null && container.GetInventory() != null && container.GetInventory().NrOfItems() > 0) return false;
        return true;
    }

    // Drops the recoverable build cost where the piece stands.
    internal void DropResources()
    {
        Vector3 at = transform.position;
        foreach (Requirement req in m_resources)
        {
            if (req == null || req.m_resItem == null || !req.m_recover || req.m_amount <= 0) continue;
            StationSupport.Drop(req.m_resItem, req.m_amount, at);
        }
    }
}

// A tool's build menu: the piece prefabs it offers and what it may remove.
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_canRemovePieces = true;
    public bool m_canRemoveFeasts;
    public Skills.SkillType m_skill;
}
