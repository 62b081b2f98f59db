// Stand-in for the game (not the real game): extra per-object data kept beside the ZDOs, here the links
// between objects (a portal to its paired portal).
using System.Collections.Generic;

public static class ZDOExtraData
{
    public enum ConnectionType
    {
        Portal
    }

    private static readonly Dictionary<ZDOID, Dictionary<ConnectionType, ZDOID>> s_connections =
        new Dictionary<ZDOID, Dictionary<ConnectionType, ZDOID>>();

    internal static ZDOID GetConnectionZDOID(ZDOID zid, ConnectionType type)
    {
        return s_connections.TryGetValue(zid, out var links) && links.TryGetValue(type, out ZDOID target)
            ? target : ZDOID.None;
    }

    // ZDOID.None removes the link.
    internal static void SetConnection(ZDOID zid, ConnectionType type, ZDOID target)
    {
        if (!s_connections.TryGetValue(zid, out var links))
        {
            if (target.IsNone()) return;
            links = s_connections[zid] = new Dictionary<ConnectionType, ZDOID>();
        }
        if (target.IsNone()) links.Remove(type);
        else links[type] = target;
    }

    internal static void Release(ZDOID zid)
    {
        s_connections.Remove(zid);
    }

    internal static void Reset()
    {
        s_connections.Clear();
    }
}
