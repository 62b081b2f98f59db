// Stand-in for the game (not the real game): the inventory window (InventoryGui). It is open or
// closed, may show a container, and crafts and repairs at the player's current station.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Tracks whether the inventory window is open and which container it shows, closes the window when
/// the local player dies or moves out of range of the station or container, and crafts, upgrades or
/// repairs items at the player's current crafting station.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public enum SortMethod
    {
        Name,
        NameLocalized,
        Category,
        Weight
    }

    public static InventoryGui instance;

    public int m_multiCraftAmount = 5;
    public float m_craftDuration = 2f;
    public float m_multiCraftDuration = 4f;
    public float m_upgraderDuration = 2f;
    public float m_upgraderDurationPerLevel = 1f;
    public float m_craftDurationSkillMaxDecrease = 0.5f;
    // How far the player may walk from an open container before the window closes.
    internal float m_autoCloseDistance = 4f;

    private bool m_visible;
    private Container m_currentContainer;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private int m_craftVariant;
    private bool m_multiCrafting;

    private void Awake()
    {
        instance = this;
        m_visible = false;
        m_currentContainer = null;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    // Opens the window, showing a container's contents when one is given.
    internal void Show(Container container, int activeGroup = 1)
    {
        if (m_currentContainer != null && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_visible = true;
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
    }

    internal void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_visible = false;
        m_currentContainer = null;
        if (Player.m_localPlayer != null) Player.m_localPlayer.SetCraftingStation(null);
    }

    private void Update()
    {
        if (!m_visible) return;
        Player p = Player.m_localPlayer;
        if (p == null || p.IsDead())
        {
            Hide();
            return;
        }
        // A station or container that is gone or left behind closes the window.
        CraftingStation station = p.GetCurrentCraftingStation();
        if (station != null && !station.InUseDistance(p))
        {
            Hide();
            return;
        }
        if (ReferenceEquals(m_currentContainer, null)) return;
        if (m_currentContainer == null
            || Vector3.Distance(m_currentContainer.transform.position, p.transform.position) > m_autoCloseDistance)
            Hide();
    }

    // Crafts the selected recipe once (or the multi-craft amount), or upgrades the selected item, at
    // the player's current station.
    private void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null || recipe.m_item == null || player == null) return;
        Inventory inv = player.GetInventory();
        ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        if (quality > shared.m_maxQuality) return;
        if (upgrade != null && !inv.ContainsItem(upgrade)) return;
        int times = m_multiCrafting ? m_multiCraftAmount : 1;
        bool free = player.NoCostCheat() || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
        if (!player.RequiredCraftingStation(recipe, quality, true))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return;
        }
        if (!free && !player.HaveRequirements(recipe, false, quality, times))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        if (upgrade == null && !inv.CanAddItem(recipe.m_item.gameObject, recipe.m_amount * times))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noroom");
            return;
        }
        int variant = Mathf.Clamp(m_craftVariant, 0, Mathf.Max(0, shared.m_variants - 1));
        if (upgrade != null)
        {
            // The upgraded item takes the old one's cell.
            Vector2i cell = upgrade.m_gridPos;
            bool wasEquipped = player.IsItemEquiped(upgrade);
            ItemDrop.ItemData made = NewItem(recipe, quality, variant, 1);
            made.m_durability = made.GetMaxDurability();
            if (wasEquipped) player.UnequipItem(upgrade);
            inv.RemoveItem(upgrade);
            if (!inv.AddItem(made, 1, cell.x, cell.y)) inv.AddItem(made);
        }
        else
        {
            inv.AddItem(NewItem(recipe, quality, variant, recipe.m_amount * times));
        }
        if (!free) player.ConsumeResources(recipe.m_resources, quality, -1, times);
        CraftingStation station = player.GetCurrentCraftingStation();
        if (station != null && station.m_craftingSkill != Skills.SkillType.None) player.RaiseSkill(station.m_craftingSkill);
        player.Message(MessageHud.MessageType.TopLeft, "$msg_crafted " + shared.m_name, recipe.m_amount * times);
    }

    private static ItemDrop.ItemData NewItem(Recipe recipe, int quality, int variant, int amount)
    {
        ItemDrop.ItemData item = recipe.m_item.m_itemData.Clone();
        item.m_dropPrefab = recipe.m_item.gameObject;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_stack = amount;
        item.m_equipped = false;
        item.m_worldLevel = Game.m_worldLevel;
        item.m_durability = item.GetMaxDurability();
        return item;
    }

    // Whether the player carries a worn item this station can repair.
    private bool HaveRepairableItems()
    {
        return FindRepairable() != null;
    }

    // Repairs one worn item to full at the current station.
    private void RepairOneItem()
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData item = FindRepairable();
        if (player == null || item == null) return;
        item.m_durability = item.GetMaxDurability();
        player.Message(MessageHud.MessageType.Center, "$msg_repaired " + item.m_shared.m_name);
    }

    private ItemDrop.ItemData FindRepairable()
    {
        Player player = Player.m_localPlayer;
        CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
        if (station == null || ObjectDB.instance == null) return null;
        List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
        player.GetInventory().GetWornItems(worn);
        foreach (ItemDrop.ItemData item in worn)
        {
            if (!item.m_shared.m_canBeReparied) continue;
            Recipe recipe = ObjectDB.instance.GetRecipe(item);
            if (recipe == null) continue;
            CraftingStation need = recipe.m_repairStation != null ? recipe.m_repairStation : recipe.m_craftingStation;
            if (need == null || need.m_name != station.m_name) continue;
            if (station.GetLevel(true) < recipe.GetRequiredStationLevel(item.m_quality)) continue;
            return item;
        }
        return null;
    }
}
