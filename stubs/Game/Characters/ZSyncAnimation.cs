// Stand-in for the game (not the real game): a character's animation state (ZSyncAnimation); it
// records the last trigger it is given.
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    private string m_lastTrigger;

    public void SetTrigger(string name)
    {
        m_lastTrigger = name;
    }
}
