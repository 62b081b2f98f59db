// Stand-in for the game (not the real game): the stable string hash that turns ZDO keys and prefab names into ints.
internal static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same string gives the same int on every run.
    internal static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            if (str != null)
            {
                foreach (char c in str)
                {
                    hash ^= c;
                    hash *= 16777619u;
                }
            }
            return (int)hash;
        }
    }
}
