// Stand-in for the game (not the real game): helpers the building and station stand-ins share: the clock their
// timers run on, their ZDO, handing items to a user or dropping them, and taking items from an inventory.
using System;
using UnityEngine;

internal static class StationSupport
{
    // Seconds on the world clock (ZNet's), or the frame clock when there is no network session.
    internal static double Now()
    {
        return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
    }

    // The valid ZDO of the object's net view (on it or a parent), or null.
    internal static ZDO Zdo(Component c, ref ZNetView cache)
    {
        if (cache == null) cache = c.GetComponentInParent<ZNetView>();
        return cache != null && cache.IsValid() ? cache.GetZDO() : null;
    }

    // Whether this client may change the object's state: it owns the view, or the view has no owner yet and is claimed.
    internal static bool Own(ZNetView view)
    {
        if (view == null || !view.IsValid()) return false;
        if (!view.IsOwner()) view.ClaimOwnership();
        return view.IsOwner();
    }

    // The shared (display token) name of an item prefab, or "" for a prefab without an ItemDrop.
    internal static string ItemName(ItemDrop drop)
    {
        return drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared.m_name : "";
    }

    // Amount of an item prefab into the user's inventory as far as it fits; the rest is dropped at dropAt.
    internal static void Give(Humanoid user, ItemDrop prefab, int amount, Vector3 dropAt)
    {
        if (prefab == null || amount <= 0) return;
        Inventory inv = user != null ? user.GetInventory() : null;
        if (inv != null)
        {
            while (amount > 0)
            {
                int n = Math.Min(amount, Math.Max(1, prefab.m_itemData.m_shared.m_maxStackSize));
                int fit = n;
                while (fit > 0 && !inv.CanAddItem(prefab.gameObject, fit)) fit--;
                if (fit <= 0) break;
                inv.AddItem(prefab.gameObject, fit);
                amount -= fit;
                if (fit < n) break;
            }
            if (user != null)
                user.Message(MessageHud.MessageType.TopLeft, "$msg_added " + prefab.m_itemData.m_shared.m_name);
        }
        Drop(prefab, amount, dropAt);
    }

    // Amount of an item prefab into the world as drops of at most one full stack each.
    internal static void Drop(ItemDrop prefab, int amount, Vector3 at)
    {
        if (prefab == null) return;
        int stack = Math.Max(1, prefab.m_itemData.m_shared.m_maxStackSize);
        int k = 0;
        while (amount > 0)
        {
            int n = Math.Min(amount, stack);
            ItemDrop.ItemData data = prefab.m_itemData.Clone();
            data.m_dropPrefab = prefab.gameObject;
            // Drops fan out a little so several stacks do not sit inside each other.
            Vector3 offset = new Vector3(0.25f * (k % 3 - 1), 0.3f + 0.2f * (k / 3), 0.25f * ((k + 1) % 3 - 1));
            ItemDrop.DropItem(data, n, at + offset, Quaternion.identity);
            amount -= n;
            k++;
        }
    }

    // The first item in the inventory whose shared name is the prefab's, or null.
    internal static ItemDrop.ItemData Find(Inventory inv, ItemDrop prefab)
    {
        if (inv == null || prefab == null) return null;
        string name = ItemName(prefab);
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
            if (item.m_shared.m_name == name) return item;
        return null;
    }

    internal static bool Is(ItemDrop.ItemData item, ItemDrop prefab)
    {
        return item != null && prefab != null && item.m_shared.m_name == ItemName(prefab);
    }

    // Takes one of the item from the user's inventory; false when it is not there.
    internal static bool TakeOne(Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inv = user != null ? user.GetInventory() : null;
        if (inv == null || item == null || !inv.ContainsItem(item)) return false;
        return inv.RemoveItem(item, 1);
    }

    // Adds one unit of fuel (ZDO s_fuel) to a station from the item used, or from the user's inventory when none is.
    internal static bool AddFuel(Humanoid user, ItemDrop.ItemData item, ItemDrop fuelItem, ZNetView view, float maxFuel)
    {
        if (fuelItem == null || user == null) return false;
        if (item != null && !Is(item, fuelItem))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }
        float fuel = view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        if (fuel > maxFuel - 1)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        if (item == null) item = Find(user.GetInventory(), fuelItem);
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + ItemName(fuelItem));
            return false;
        }
        if (!Own(view) || !TakeOne(user, item)) return false;
        view.GetZDO().Set(ZDOVars.s_fuel, fuel + 1f);
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        return true;
    }

    // Removes a networked object (its ZDO with it) or, without a net view, the plain object.
    internal static void DestroyObject(GameObject go)
    {
        if (go == null) return;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else UnityEngine.Object.Destroy(go);
    }

    // The local player's id, or 0 without one.
    internal static long LocalPlayerId()
    {
        Player p = Player.m_localPlayer;
        return p != null ? p.GetPlayerID() : 0L;
    }
}
