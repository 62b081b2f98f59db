// Stand-in for the game (not the real game): the in-game HUD (Hud), shown or hidden.
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    private bool m_visible = true;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsVisible()
    {
        return m_visible;
    }
}
