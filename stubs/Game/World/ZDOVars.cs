// Stand-in for the game (not the real game): the hashed keys under which objects keep their values in their ZDO.
public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_slots = "slots".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_spawnOre = "spawnOre".GetStableHashCode();
    public static readonly int s_spawnAmount = "spawnAmount".GetStableHashCode();
}
