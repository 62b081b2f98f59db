/*
 * Plain data for one recipe ingredient, with stock in the inventory and in containers kept as
 * separate counts.
 */
namespace ValheimMCP
{
    // One ingredient of a recipe: how many one craft takes and how many are at hand.
    internal struct CraftNeed
    {
        public string Item;
        public int PerCraft;
        public int Inventory;
        public int Containers;
    }
}
