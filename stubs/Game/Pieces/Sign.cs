// Stand-in for the game (not the real game): a sign whose text lives in its ZDO (s_text), falling back to its
// default text, and is written by whoever may build there.

public class Sign : UnityEngine.MonoBehaviour, Hoverable, Interactable
{
    public int m_characterLimit = 50;
    public string m_defaultText = "";

    private ZNetView m_nview;

    public string GetText()
    {
        ZDO zdo = StationSupport.Zdo(this, ref m_nview);
        return zdo != null ? zdo.GetString(ZDOVars.s_text, m_defaultText) : m_defaultText;
    }

    // Stores the whole text; refused inside a ward the player has no access to.
    public void SetText(string text)
    {
        if (StationSupport.Zdo(this, ref m_nview) == null) return;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return;
        if (!StationSupport.Own(m_nview)) return;
        m_nview.GetZDO().Set(ZDOVars.s_text, text ?? "");
    }

    // Using a sign opens a text dialog; the stand-in has none, the text is written through SetText.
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
        return "\"" + GetText() + "\"";
    }
}
