/*
 * Eats a consumable from the local player's inventory and answers in JSON. ConsumeItem picks the
 * first item whose prefab, name token or localized name equals the query. WhyNot turns the game's
 * refusal rules into a message. Player.UseItem then runs, and item counts taken before and after
 * it show whether anything was eaten. The reply gives the remaining count and each active food
 * with its timers and stats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ValheimMCP
{
    /// <summary>Eats a consumable from the player's inventory.</summary>
    internal static class Consume
    {
        /// <summary>
        /// Finds the first matching consumable, checks why the game would refuse
        /// it, lets the game's own UseItem consume it and reports the remaining
        /// count and the active foods.
        /// </summary>
        public static string ConsumeItem(string query)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return Json.Error("not_in_game");

            Inventory inv = p.GetInventory();
            ItemDrop.ItemData item = null;
            // The iteration order of GetAllItems decides which stack is picked when several match.
            foreach (ItemDrop.ItemData i in inv.GetAllItems())
            {
                if (Matches(i, query)) { item = i; break; }
            }
            if (item == null) return Json.Error("no item matching '" + query + "' in the inventory");
            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
                return Json.Error(PrefabName(item) + " is not a consumable");

            string refusal = WhyNot(p, item);
            if (refusal != null) return Json.Error(refusal);

            // Counts every stack sharing the name token, not only the chosen stack, so the
            // comparison holds whichever stack UseItem takes from.
            int before = inv.CountItems(item.m_shared.m_name);
            p.UseItem(inv, item, true);
            int after = inv.CountItems(item.m_shared.m_name);
            // An unchanged count means UseItem declined for a reason WhyNot did not catch, and
            // this is reported as an error.
            if (after >= before)
                return Json.Error("the game did not consume " + PrefabName(item));

            StringBuilder o = new StringBuilder();
            o.Append("{\"ok\":true,\"consumed\":").Append(Json.Str(PrefabName(item)))
             .Append(",\"name\":").Append(Json.Str(item.m_shared.m_name))
             .Append(",\"left\":").Append(N(after))
             .Append(",\"foods\":[");
            bool first = true;
            foreach (Player.Food f in p.GetFoods())
            {
                if (!first) o.Append(',');
                first = false;
                o.Append("{\"prefab\":").Append(Json.Str(PrefabName(f.m_item)))
                 .Append(",\"remainingTime\":").Append(N(f.m_time))
                 .Append(",\"health\":").Append(N(f.m_health))
                 .Append(",\"stamina\":").Append(N(f.m_stamina))
                 .Append(",\"eitr\":").Append(N(f.m_eitr))
                 .Append('}');
            }
            o.Append("]}");
            return o.ToString();
        }

        /// <summary>
        /// The conditions under which the game would not consume the item, as a
        /// message naming the condition. Null when the game would eat it.
        /// </summary>
        private static string WhyNot(Player p, ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item.m_shared;

            // Food that is still active cannot be eaten again, and the slots hold three.
            if (shared.m_food > 0f)
            {
                List<Player.Food> foods = p.GetFoods();
                Player.Food soonest = null;
                foreach (Player.Food f in foods)
                {
                    // The same food may not be eaten again until its remaining time falls to half
                    // its burn time.
                    if (f.m_item.m_shared.m_name == shared.m_name && !f.CanEatAgain())
                        return PrefabName(item) + " is still active; it can be eaten again in "
                            + N(EatAgainIn(f)) + " s";
                    // Tracks the slot that frees up soonest, for the message shown when all slots
                    // are full.
                    if (soonest == null || EatAgainIn(f) < EatAgainIn(soonest)) soonest = f;
                }
                // Room exists when fewer than three foods are active, or when any active food is
                // past its eat-again point and can be replaced.
                bool roomForAnother = foods.Count < MaxFoodSlots;
                foreach (Player.Food f in foods)
                {
                    if (f.CanEatAgain()) roomForAnother = true;
                }
                // soonest is set whenever this is reached, because no room means at least three
                // foods were looped over.
                if (!roomForAnother)
                    return "the three food slots are full; " + PrefabName(soonest.m_item) + " can be replaced in "
                        + N(EatAgainIn(soonest)) + " s";
            }

            // A consumable whose effect is already active: same hash or same category.
            if (shared.m_consumeStatusEffect != null)
            {
                StatusEffect effect = shared.m_consumeStatusEffect;
                SEMan se = p.GetSEMan();
                // Either the exact effect, matched by name hash, or any active effect of the same
                // category blocks consumption.
                if (se.HaveStatusEffect(effect.NameHash()) || se.HaveStatusEffectCategory(effect.m_category))
                    return "an effect of the same kind as " + PrefabName(item) + " is already active";
            }
            return null;
        }

        private const int MaxFoodSlots = 3;
        /// <summary>
        /// Seconds until the remaining time drops to half the food's burn time. Example: a burn time of 1200 with 900 s left gives 900 - 600 = 300 s; with under 600 s
        /// left, the result is clamped to 0.
        /// </summary>
        private static float EatAgainIn(Player.Food f)
        {
            return Math.Max(0f, f.m_time - f.m_item.m_shared.m_foodBurnTime / 2f);
        }

        /// <summary>
        /// Whole-string, case-insensitive equality against the prefab name, the raw name token,
        /// then the localized name, unlike the substring item filter in Containers.
        /// </summary>
        internal static bool Matches(ItemDrop.ItemData item, string query)
        {
            if (string.Equals(PrefabName(item), query, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(item.m_shared.m_name, query, StringComparison.OrdinalIgnoreCase)) return true;
            // Without a Localization instance only the first two checks apply.
            string localized = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : null;
            return localized != null && string.Equals(localized, query, StringComparison.OrdinalIgnoreCase);
        }
        internal static string PrefabName(ItemDrop.ItemData item)
        {
            // Items with no drop prefab fall back to their name token.
            return item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        }
        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator in the JSON, and "0.###" keeps at
        /// most three decimals, so 12.34567 becomes 12.346.
        /// </summary>
        private static string N(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        private static string N(int v) { return v.ToString(CultureInfo.InvariantCulture); }
    }
}
