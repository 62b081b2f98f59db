// Stand-in for the game (not the real game): how to craft an item (Recipe): what it makes, from
// what, and at which station.
using UnityEngine;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public int m_listSortWeight = 100;
    public bool m_requireOnlyOneIngredient;
    public bool m_noCraftOnlyUpgrade;

    internal CraftingStation GetRequiredStation(int quality)
    {
        return m_craftingStation;
    }

    // Each quality level above the first needs one station level more.
    internal int GetRequiredStationLevel(int quality)
    {
        return Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);
    }
}
