// Stand-in for the game (not the real game): the marker a dead player's items are left in
// (TombStone), recording whose it is.
using UnityEngine;

public class TombStone : MonoBehaviour
{
    private string m_ownerName = "";

    public string GetOwnerName()
    {
        return m_ownerName;
    }

    // Records the owner, also in the networked object so others can read it.
    internal void Setup(string ownerName, long ownerId)
    {
        m_ownerName = ownerName;
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_owner, ownerId);
    }
}
