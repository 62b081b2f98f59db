// Stand-in for the game (not the real game): the table of every networked object's ZDO by id, loaded or not.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance
    {
        get { return s_instance; }
    }

    private static ZDOMan s_instance;

    private readonly long m_sessionID;
    private uint m_nextUid = 1u;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    internal ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        s_instance = this;
    }

    internal long GetSessionID()
    {
        return m_sessionID;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    // A new ZDO owned by this session.
    internal ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(m_sessionID, m_nextUid++);
        ZDO zdo = new ZDO(id, prefabHash, position, m_sessionID);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    internal void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        m_objectsByID.Remove(zdo.m_uid);
        ZDOExtraData.Release(zdo.m_uid);
        zdo.Invalidate();
    }

    internal static void Reset()
    {
        s_instance = null;
    }
}
