// Stand-in for the game (not the real game): a cart that a character can pull (attached or not), the
// incinerator part of a piece, and the ledge markers a ladder is climbed by.
using UnityEngine;

public class Vagon : MonoBehaviour
{
    private Character m_attachedTo;

    public bool IsAttached()
    {
        return m_attachedTo != null;
    }

    public bool IsAttached(Character character)
    {
        return character != null && m_attachedTo == character;
    }

    // A cart is in use while someone pulls it.
    public bool InUse()
    {
        return IsAttached();
    }
}

public class Incinerator : MonoBehaviour
{
}

public class AutoJumpLedge : MonoBehaviour
{
}
