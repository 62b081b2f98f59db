// Stand-in for the game (not the real game): smaller pieces: a bed (Bed: its owner in its ZDO, s_owner), a door
// (Door: open or shut in its ZDO, open letting walkers through), a runestone (RuneStone: shows its text), a feast
// (Feast) and a guide point marker (GuidePoint).
using UnityEngine;

public class Bed : MonoBehaviour, Interactable, Hoverable
{
    internal Transform m_spawnPoint;

    private ZNetView m_nview;

    public Vector3 GetSpawnPoint()
    {
        return m_spawnPoint != null ? m_spawnPoint.position : transform.position;
    }

    // An unowned bed becomes the user's; the owner sets it as their spawn point.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (hold || player == null || zdo == null) return false;
        long owner = zdo.GetLong(ZDOVars.s_owner, 0L);
        if (owner != 0L && owner != player.GetPlayerID())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_bedisowned");
            return false;
        }
        if (!StationSupport.Own(m_nview)) return false;
        zdo.Set(ZDOVars.s_owner, player.GetPlayerID());
        player.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        return "Bed";
    }
}

public class Door : MonoBehaviour, Interactable, Hoverable
{
    internal string m_name = "Door";
    // The moving part; its colliders stop blocking while the door is open.
    internal GameObject m_doorObject;

    private ZNetView m_nview;

    private void Update()
    {
        if (StationSupport.Zdo(this, ref m_nview) == null || m_doorObject == null) return;
        bool open = IsOpen();
        foreach (Collider c in m_doorObject.GetComponentsInChildren<Collider>(true))
            if (c.enabled == open) c.enabled = !open;
    }

    internal bool IsOpen()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        return zdo != null && zdo.GetInt("state", 0) != 0;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        if (hold || zdo == null || !StationSupport.Own(m_nview)) return false;
        zdo.Set("state", IsOpen() ? 0 : 1);
        Update();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        return m_name + (IsOpen() ? " (open)" : " (closed)");
    }
}

public class RuneStone : MonoBehaviour, Interactable, Hoverable
{
    internal string m_name = "Runestone";
    internal string m_text = "";

    // Reading it shows its text.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null) return false;
        user.Message(MessageHud.MessageType.Center, m_text);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        return m_name;
    }
}

public class Feast : MonoBehaviour
{
}

public class GuidePoint : MonoBehaviour
{
}
