// Stand-in for the game (not the real game): a container (chest, cart box, tomb): its inventory, who may open it
// (privacy and wards), whether it is in use, the ZDO revision its contents were last saved at, and the request to
// open one another session owns.
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    // Stored as Private=0, Group=1, Public=2.
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public int m_width = 4;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    // Refuse players without access to a ward around it.
    public bool m_checkGuardStone = true;
    // The net view of the object the container belongs to (a cart's), when it is not on the container's own object.
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;

    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;
    // The ZDO data revision when the contents were last saved.
    private uint m_lastRevision;
    private int m_changes;

    private void Awake()
    {
        // A clone starts with its own inventory, holding copies of what the original held.
        Inventory original = m_inventory;
        m_inventory = null;
        m_inUse = false;
        if (original != null)
            foreach (ItemDrop.ItemData item in original.GetAllItems())
                GetInventory().AddItem(item.Clone());
    }

    internal ZNetView View()
    {
        if (m_nview == null)
            m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponentInParent<ZNetView>();
        return m_nview;
    }

    public Inventory GetInventory()
    {
        if (m_inventory == null)
        {
            m_inventory = new Inventory(m_width, m_height);
            m_inventory.m_onChanged += OnContainerChanged;
        }
        return m_inventory;
    }

    // The contents changed: the change is written to the ZDO and its revision remembered.
    private void OnContainerChanged()
    {
        ZNetView view = View();
        if (view == null || !view.IsValid()) return;
        ZDO zdo = view.GetZDO();
        zdo.Set("contentChanges", ++m_changes);
        m_lastRevision = zdo.DataRevision;
    }

    // Whether this client has the container open.
    public bool IsInUse()
    {
        return m_inUse;
    }

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        ZNetView view = View();
        if (view != null && view.IsValid() && view.IsOwner()) view.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    // Open to anyone when public, to its builder when private; a group setting has no group here and is refused.
    public bool CheckAccess(long playerID)
    {
        switch (m_privacy)
        {
            case PrivacySetting.Public:
                return true;
            case PrivacySetting.Private:
                Piece piece = GetComponent<Piece>();
                return piece != null && piece.GetCreator() == playerID;
            default:
                return false;
        }
    }

    // Opens the container's window for the player, who takes ownership of it.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        if (hold || player == null) return false;
        ZNetView view = View();
        if (view == null || !view.IsValid()) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        if (!CheckAccess(player.GetPlayerID()))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return false;
        }
        if (!m_inUse && view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1 && !view.IsOwner())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return false;
        }
        if (!StationSupport.Own(view)) return false;
        GetInventory();
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }

    // Asks the container's owner, another session, to open it for this one; the answer comes back through
    // OpenResponse.
    public void RequestOpen()
    {
        ZNetView view = View();
        ZNetPeer owner = view != null && view.IsValid() && ZNet.instance != null ? ZNet.instance.GetPeer(view.GetZDO().GetOwner()) : null;
        if (owner != null) owner.RequestOpen(this, ZDOMan.instance.GetSessionID());
    }

    // The owner's answer to an open request: granted, the window opens for the local player; refused, it is in use.
    internal void OpenResponse(long sender, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (!granted) player.Message(MessageHud.MessageType.Center, "$msg_inuse");
        else if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        Inventory inv = GetInventory();
        return Localization.instance.Localize(m_name + (inv.NrOfItems() == 0 ? " ( $piece_container_empty )" : " (" + inv.NrOfItems() + "/" + (inv.GetWidth() * inv.GetHeight()) + ")"));
    }
}
