// Stand-in for the game (not the real game): a character's animation state (ZSyncAnimation); it
// records the triggers it is given.
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    internal string m_lastTrigger;
    internal int m_triggerCount;

    public void SetTrigger(string name)
    {
        m_lastTrigger = name;
        m_triggerCount++;
    }
}
