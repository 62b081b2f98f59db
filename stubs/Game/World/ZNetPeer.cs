// Stand-in for the game (not the real game): another session in the world, the plainest one: it owns objects and
// answers a request to open a container it owns on its next frame: when it does not have the container open it
// hands the container over to the session that asked and grants the request, and when it does it refuses.
using System.Collections.Generic;

public class ZNetPeer
{
    internal readonly long m_uid;
    // Open requests not yet answered: the container and the session that asked.
    private readonly List<KeyValuePair<Container, long>> m_requests = new List<KeyValuePair<Container, long>>();

    internal ZNetPeer(long uid)
    {
        m_uid = uid;
    }

    internal void RequestOpen(Container container, long sender)
    {
        m_requests.Add(new KeyValuePair<Container, long>(container, sender));
    }

    // Opens or closes one of its containers, as its player would; its container's ZDO says whether it is open.
    internal void SetOpen(Container container, bool open)
    {
        ZDO zdo = container.View().GetZDO();
        if (zdo.GetOwner() == m_uid) zdo.Set(ZDOVars.s_inUse, open ? 1 : 0);
    }

    internal void Update()
    {
        foreach (KeyValuePair<Container, long> request in m_requests)
        {
            ZNetView view = request.Key != null ? request.Key.View() : null;
            // A container gone, or no longer its own, gets no answer.
            if (view == null || !view.IsValid() || view.GetZDO().GetOwner() != m_uid) continue;
            bool granted = view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 0;
            if (granted) view.GetZDO().SetOwner(request.Value);
            request.Key.OpenResponse(m_uid, granted);
        }
        m_requests.Clear();
    }
}
