// Stand-in for the game (not the real game): a portal (TeleportWorld) whose tag lives in its ZDO and which links to
// the other loaded portal with the same tag (a Portal connection on its ZDO), and the trigger in its aperture
// (TeleportWorldTrigger) that sends the local player through on entering.
using System.Collections.Generic;
using UnityEngine;

public class TeleportWorld : MonoBehaviour, Hoverable, Interactable
{
    private static readonly List<TeleportWorld> s_all = new List<TeleportWorld>();

    // Lets every item through, ore and metal included.
    public bool m_allowAllItems;
    // How far in front of the other portal a traveller comes out.
    internal float m_exitDistance = 1.5f;

    private ZNetView m_nview;
    private float m_linkTimer;
    // When the last traveller went through, so the far side's trigger does not send them straight back.
    internal static float s_lastTeleportTime = float.NegativeInfinity;

    static TeleportWorld()
    {
        StandInHost.Resetting += delegate { s_all.Clear(); s_lastTeleportTime = float.NegativeInfinity; };
    }

    private void Awake()
    {
        s_all.Add(this);
    }

    private void OnDestroy()
    {
        s_all.Remove(this);
    }

    private void Update()
    {
        m_linkTimer -= Time.deltaTime;
        if (m_linkTimer > 0f) return;
        m_linkTimer = 1f;
        UpdateLink();
    }

    public string GetText()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        return zdo != null ? zdo.GetString("tag", "") : "";
    }

    // Stores the tag and relinks at once; refused inside a ward the player has no access to.
    public void SetText(string text)
    {
        if (StationSupport.Zdo(this, ref m_nview) == null) return;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return;
        if (!StationSupport.Own(m_nview)) return;
        m_nview.GetZDO().Set("tag", text ?? "");
        UpdateLink();
        foreach (TeleportWorld other in s_all)
            if (other != null && other != this) other.UpdateLink();
    }

    // Points the Portal connection at the other loaded portal with the same (non-empty) tag, or at nothing.
    private void UpdateLink()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (zdo == null || !m_nview.IsOwner()) return;
        string tag = GetText();
        ZDOID target = ZDOID.None;
        if (tag.Length > 0)
        {
            foreach (TeleportWorld other in s_all)
            {
                if (other == null || other == this || !other.gameObject.activeInHierarchy) continue;
                ZDO oz = StationSupport.Zdo(other, ref other.m_nview);
                if (oz == null || other.GetText() != tag) continue;
                target = oz.m_uid;
                break;
            }
        }
        if (zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != target)
            zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, target);
    }

    // Whether the linked portal exists.
    private bool TargetFound()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (zdo == null || ZDOMan.instance == null) return false;
        ZDOID target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        return target != ZDOID.None && ZDOMan.instance.GetZDO(target) != null;
    }

    // Sends the player to the linked portal, out in front of it.
    internal bool Teleport(Player player)
    {
        if (player == null || !TargetFound()) return false;
        if (!player.IsTeleportable(m_allowAllItems))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return false;
        }
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        Quaternion rot = target.GetRotation();
        Vector3 pos = target.GetPosition() + rot * Vector3.forward * m_exitDistance + Vector3.up * 0.5f;
        if (!player.TeleportTo(pos, rot, true)) return false;
        s_lastTeleportTime = Time.time;
        return true;
    }

    // Using a portal opens its tag dialog; the stand-in has none, the tag is written through SetText.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        string tag = GetText();
        return "Portal \"" + tag + "\"" + (TargetFound() ? " (connected)" : " (not connected)");
    }
}

// The aperture of a portal: the local player stepping into its collider is sent through.
public class TeleportWorldTrigger : MonoBehaviour
{
    private TeleportWorld m_teleportWorld;
    private bool m_playerInside;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) { m_playerInside = false; return; }
        if (m_teleportWorld == null) m_teleportWorld = GetComponentInParent<TeleportWorld>();
        if (m_teleportWorld == null) return;
        Collider col = GetComponent<Collider>();
        Vector3 at = player.transform.position + Vector3.up * 0.5f;
        bool inside = col != null ? col.bounds.Contains(at) : Vector3.Distance(transform.position, at) < 1f;
        if (inside && !m_playerInside && !player.IsTeleporting() && Time.time - TeleportWorld.s_lastTeleportTime > 2f)
            m_teleportWorld.Teleport(player);
        m_playerInside = inside;
    }
}
