// Stand-in for the game (not the real game): a ward (PrivateArea): while enabled it keeps everyone but its builder
// from building, opening and changing things within m_radius. Whether it is enabled lives in its ZDO ("enabled").
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour, Interactable, Hoverable
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    internal string m_name = "Ward";
    internal float m_radius = 10f;

    private ZNetView m_nview;
    private Piece m_piece;

    static PrivateArea()
    {
        StandInHost.Resetting += delegate { s_allAreas.Clear(); };
    }

    private void Awake()
    {
        s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    // Whether the local player may act at the point: false when an enabled ward reaching it (widened by radius) is not
    // the player's own. flash and wardCheck only change how a refusal is shown.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long id = StationSupport.LocalPlayerId();
        s_allAreas.RemoveAll(delegate (PrivateArea a) { return a == null; });
        foreach (PrivateArea area in s_allAreas)
        {
            if (!area.gameObject.activeInHierarchy || !area.IsEnabled()) continue;
            if (Vector3.Distance(area.transform.position, point) > area.m_radius + radius) continue;
            if (!area.HaveAccess(id)) return false;
        }
        return true;
    }

    internal bool IsEnabled()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        return zdo != null && zdo.GetBool("enabled", true);
    }

    internal void SetEnabled(bool enabled)
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (zdo != null && StationSupport.Own(m_nview)) zdo.Set("enabled", enabled);
    }

    private long Creator()
    {
        if (m_piece == null) m_piece = GetComponent<Piece>();
        return m_piece != null ? m_piece.GetCreator() : 0L;
    }

    private bool HaveAccess(long playerID)
    {
        return playerID != 0L && Creator() == playerID;
    }

    // Its builder switches it on and off; anyone else is refused.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        if (hold || player == null || StationSupport.Zdo(this, ref m_nview) == null) return false;
        if (Creator() != player.GetPlayerID())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
            return false;
        }
        SetEnabled(!IsEnabled());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        return m_name + (IsEnabled() ? " ($piece_guardstone_active)" : " ($piece_guardstone_inactive)");
    }
}
