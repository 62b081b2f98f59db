/*
 * Equips or unequips the first suitable inventory item that matches a query and reports the result
 * in JSON. Toggle picks the item and returns early when it is already in the wanted state. It
 * refuses during an attack or dodge, and for equipping also while swimming or when the item is
 * broken. Then it uses the item and accepts either the new state or a queued equip action. Body
 * builds the reply, including whether the action is still pending and every equipped item with its
 * slot.
 */
using System.Text;

namespace ValheimMCP
{
    internal static class Equip
    {
        /// <summary>Equips or unequips a matching item, preferring one that is not yet in the
        /// wanted state.</summary>
        public static string Toggle(string query, bool equip)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return Json.Error("not_in_game");
            Inventory inv = p.GetInventory();

            ItemDrop.ItemData item = null;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (!Consume.Matches(it, query)) continue;
                // A later match replaces the pick only if the pick is already in the wanted state
                // and the new one is not. With two swords, the first equipped, equipping picks the
                // second.
                if (item == null || (p.IsItemEquiped(it) != equip && p.IsItemEquiped(item) == equip)) item = it;
            }
            if (item == null) return Json.Error("no item matching '" + query + "' in the inventory");
            if (!item.IsEquipable()) return Json.Error(Consume.PrefabName(item) + " cannot be equipped");

            // Already where it should be, or a queued equip on its way there: say so, do not toggle it again.
            if ((p.IsItemEquiped(item) || p.IsEquipActionQueued(item)) == equip)
                return Body(p, item, true);

            if (p.InAttack() || p.InDodge()) return Json.Error("the player is attacking or dodging; try again");

            if (equip)
            {
                if (p.IsSwimming() && !p.IsOnGround()) return Json.Error("cannot equip while swimming");
                if (item.m_shared.m_useDurability && item.m_durability <= 0f)
                    return Json.Error(Consume.PrefabName(item) + " is broken; repair it first");
            }

            // Using an item switches its equipped state, so the checks above are what keep it from
            // toggling the wrong way.
            p.UseItem(inv, item, true); // equips or unequips
            // An equip with a duration may only be queued at this point, which counts as success.
            if (p.IsItemEquiped(item) != equip && !p.IsEquipActionQueued(item))
                return Json.Error("the game did not " + (equip ? "equip " : "unequip ") + Consume.PrefabName(item));
            return Body(p, item, false);
        }

        /// <summary>
        /// 'already' says no toggle was done; equipped and pending are read fresh from the player.
        /// </summary>
        private static string Body(Player p, ItemDrop.ItemData item, bool already)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"item\":").Append(Json.Str(Consume.PrefabName(item)))
              .Append(",\"name\":").Append(Json.Str(item.m_shared.m_name))
              .Append(",\"slot\":").Append(Json.Str(item.m_shared.m_itemType.ToString()))
              .Append(",\"already\":").Append(already ? "true" : "false")
              .Append(",\"equipped\":").Append(p.IsItemEquiped(item) ? "true" : "false")
              .Append(",\"pending\":").Append(p.IsEquipActionQueued(item) ? "true" : "false")
              // How long equipping takes; until then the item may still be pending.
              .Append(",\"equipDuration\":").Append(Containers.N(item.m_shared.m_equipDuration))
              .Append(",\"equippedItems\":[");
            bool first = true;
            foreach (ItemDrop.ItemData e in p.GetInventory().GetEquippedItems())
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"slot\":").Append(Json.Str(e.m_shared.m_itemType.ToString()))
                  .Append(",\"prefab\":").Append(Json.Str(Consume.PrefabName(e))).Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }
    }
}
