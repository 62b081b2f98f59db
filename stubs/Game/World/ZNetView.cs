// Stand-in for the game (not the real game): the network view on an object: it creates the object's ZDO when the
// object wakes, registers it with ZNetScene and keeps the ZDO's position up to date while this session owns it.
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    // Set around the activation of inert copies (plan previews): views that wake meanwhile get no ZDO.
    public static bool m_forceDisableInit;

    private ZDO m_zdo;

    private void Awake()
    {
        // A clone starts with the fields of its original: give it its own ZDO.
        m_zdo = null;
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void Update()
    {
        if (m_zdo != null && m_zdo.IsValid() && m_zdo.IsOwner())
        {
            m_zdo.SetPosition(transform.position);
            m_zdo.SetRotation(transform.rotation);
        }
    }

    // An object that goes away takes its ZDO with it.
    private void OnDestroy()
    {
        ResetZDO(true);
    }

    internal void ResetZDO(bool destroyZDO)
    {
        if (m_zdo == null) return;
        if (ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
        if (destroyZDO && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    internal void ClaimOwnership()
    {
        if (IsValid() && ZDOMan.instance != null) m_zdo.SetOwner(ZDOMan.instance.GetSessionID());
    }
}
