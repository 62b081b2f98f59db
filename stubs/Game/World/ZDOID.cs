// Stand-in for the game (not the real game): the id of a networked object, a user id and a per-user counter.
using System;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    internal bool IsNone()
    {
        return m_userID == 0L && m_id == 0u;
    }

    public bool Equals(ZDOID other)
    {
        return m_userID == other.m_userID && m_id == other.m_id;
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID other && Equals(other);
    }

    public override int GetHashCode()
    {
        return m_userID.GetHashCode() ^ ((int)m_id * 397);
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !a.Equals(b);
    }

    // The "userId:id" form the plugin parses back.
    public override string ToString()
    {
        return m_userID.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":"
            + m_id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
