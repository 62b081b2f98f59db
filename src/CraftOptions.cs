/*
 * Lists, as JSON, the recipes the open crafting window's station can make now. Get finds the
 * station through WindowStation, and Rows builds the rows. Rows takes the player's available
 * recipes, counts each ingredient in the inventory and in the containers that StationLoad.Sources
 * returns (through Needs, caching container counts per item), keeps only recipes that
 * CraftOptionsCore.MaxCrafts says can be made at least once, and orders them in Sort by the
 * window's rules. CraftOptionsCore holds the count arithmetic on plain CraftNeed values, including
 * how much must be pulled from containers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ValheimMCP {
    /// What the player can craft at the station whose crafting window is open: every known recipe
    /// for that station that can be crafted at least once from the inventory and nearby containers,
    /// in the window's sort order.
    internal static class CraftOptions {
        /// <summary>
        /// A closed window is not an error: it returns ok with a null station and no recipes.
        /// </summary>
        public static string Get() {
            Player player = Player.m_localPlayer;
            if (player == null || ObjectDB.instance == null) return Json.Error("not_in_game");
            CraftingStation station = WindowStation(player);
            if (station == null) return "{\"ok\":true,\"station\":null,\"recipes\":[]}";

            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"station\":{\"prefab\":").Append(Json.Str(Interaction.PrefabOf(station.gameObject)))
              .Append(",\"name\":").Append(Json.Str(StationLoad.Localize(station.m_name)))
              .Append(",\"level\":").Append(Containers.N(station.GetLevel(true))).Append("},\"recipes\":[");
            bool first = true;
            foreach (Row row in Rows(player, station)) {
                if (!first) sb.Append(',');
                first = false;
                // item.name is the prefab object's name. The display name comes from the shared
                // data's m_name.
                ItemDrop item = row.Recipe.m_item;
                sb.Append("{\"item\":").Append(Json.Str(item.name))
                  .Append(",\"recipe\":").Append(Json.Str(row.Recipe.name))         // the recipe the client must name
                  .Append(",\"name\":").Append(Json.Str(StationLoad.Localize(item.m_itemData.m_shared.m_name)))
                  .Append(",\"amount\":").Append(Containers.N(row.Recipe.m_amount))  // items made per craft
                  .Append(",\"craftable\":").Append(Containers.N(row.Craftable))     // how many crafts are covered
                  .Append(",\"multi\":").Append(row.Multi ? "true" : "false")
                  .Append(",\"food\":").Append(Food(Eaten(item)))
                  .Append('}');
            }
            return sb.Append("]}").ToString();
        }

        /// The food values rounded to whole numbers, or null when the item feeds nothing.
        private static string Food(ItemDrop.ItemData.SharedData eaten) {
            // Gives null when health, stamina and eitr are all zero or less.
            if (eaten == null || (eaten.m_food <= 0f && eaten.m_foodStamina <= 0f && eaten.m_foodEitr <= 0f)) return "null";
            return "{\"health\":" + Containers.N(RoundInt(eaten.m_food))
                + ",\"stamina\":" + Containers.N(RoundInt(eaten.m_foodStamina))
                + ",\"eitr\":" + Containers.N(RoundInt(eaten.m_foodEitr)) + "}";
        }

        /// The item's own data when it is consumable, else that of the item its tooltip appends, else null.
        private static ItemDrop.ItemData.SharedData Eaten(ItemDrop drop) {
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // A consumable reports its own values. Any other item reports those of its appended
            // tooltip item, or null if it has none.
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return shared;
            return shared.m_appendToolTip != null ? shared.m_appendToolTip.m_itemData.m_shared : null;
        }

        /// <summary>
        /// Halves round away from zero, so 12.5 becomes 13 and −2.5 becomes −3. Math.Round's
        /// default would give 12 and −2.
        /// </summary>
        private static int RoundInt(float v) { return (int)Math.Round(v, MidpointRounding.AwayFromZero); }

        /// The station the open inventory window is using, or null when the window is closed.
        internal static CraftingStation WindowStation(Player p) {
            // Standing at a station with the inventory closed still gives null.
            if (!InventoryGui.IsVisible()) return null;
            return p.GetCurrentCraftingStation();
        }

        /// The recipe's ingredients at the given quality, each with the amount per craft, the best
        /// count the inventory holds at any one quality and the count in the source containers.
        /// Container counts are cached per item in stored.
        internal static List<CraftNeed> Needs(Player p, Recipe recipe, int quality,
            CraftingStation st, List<Container> sources, Dictionary<string, int> stored) {
            var list = new List<CraftNeed>();
            Inventory inv = p.GetInventory();
            foreach (Piece.Requirement req in recipe.m_resources) {
                if (req.m_resItem == null) continue;
                // With a station, only requirements whose upgrader flag matches the station's
                // m_upgrader are kept. With no station, only the non-upgrader ones.
                if (st != null ? st.m_upgrader != req.m_upgraderResource : req.m_upgraderResource) continue;
                ItemDrop.ItemData.SharedData shared = req.m_resItem.m_itemData.m_shared;
                int inventory = 0;
                // This is the largest count at any single quality, not the sum. For example, 3 at
                // quality 1 and 2 at quality 2 gives 3.
                for (int q = 1; q <= shared.m_maxQuality; ++q) inventory = Math.Max(inventory, inv.CountItems(shared.m_name, q, true));
                string item = req.m_resItem.gameObject.name;
                int value;
                // stored is keyed by prefab name and shared across all recipes in one Rows call,
                // so each ingredient's containers are counted once. Null containers and containers
                // without an inventory add nothing.
                if (!stored.TryGetValue(item, out value)) {
                    value = 0;
                    foreach (Container c in sources)
                        if (c != null && c.GetInventory() != null) value += StationLoad.CountOf(c.GetInventory(), item);
                    stored[item] = value;
                }
                list.Add(new CraftNeed { Item = item, PerCraft = req.GetAmount(quality), Inventory = inventory, Containers = value });
            }
            return list;
        }

        /// Crafting costs nothing: the no-cost cheat or the world's no-craft-cost key.
        internal static bool NoCost(Player p) {
            // Either switch makes every recipe free. Rows then skips counting entirely.
            return p.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        }

        /// Known recipes for this station that can be crafted at least once, sorted like the window.
        private static List<Row> Rows(Player p, CraftingStation st) {
            var rows = new List<Row>();
            // Stations without a craft tab list nothing.
            if (!st.m_hasCraftTab) return rows;
            var all = new List<Recipe>();
            p.GetAvailableRecipes(ref all);
            List<Container> sources = StationLoad.Sources(p, null);
            var stored = new Dictionary<string, int>(StringComparer.Ordinal);
            // When crafting is free, no needs are computed: every recipe gets Unbounded crafts and
            // multi is true.
            bool craftFree = NoCost(p);
            // Read separately because WindowCanCraft must honour only the world key, not the
            // no-cost cheat.
            bool noCraftCost = ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
            // Batch size for multi, with 5 when the inventory GUI does not exist.
            int factor = InventoryGui.instance != null ? InventoryGui.instance.m_multiCraftAmount : 5;

            for (int i = 0; i < all.Count; ++i) {
                Recipe recipe = all[i];
                if (recipe.m_noCraftOnlyUpgrade) continue;
                // Recipes that fail the player's station requirement at quality 1 are dropped.
                if (!p.RequiredCraftingStation(recipe, 1, true)) continue;
                List<CraftNeed> needs = craftFree ? null : Needs(p, recipe, 1, st, sources, stored);
                int craftable = craftFree ? CraftOptionsCore.Unbounded : CraftOptionsCore.MaxCrafts(needs, recipe.m_requireOnlyOneIngredient);
                // Unlike the window, recipes that cannot be made even once are left out.
                if (craftable < 1) continue;
                // Index keeps the original position for the final tie-break. WindowCanCraft uses
                // the player's own requirement check, which can be false even when containers
                // cover the cost, and that changes the sort.
                rows.Add(new Row {
                    Recipe = recipe, Craftable = craftable, Index = i,
                    Multi = craftFree || CraftOptionsCore.MultiAffordable(needs, recipe.m_requireOnlyOneIngredient, factor),
                    WindowCanCraft = p.HaveRequirements(recipe, false, 1, 1) || noCraftCost
                });
            }
            Sort(p, rows);
            return rows;
        }

        /// The window's order: craftable first, then the recipe's list weight, then the player's saved
        /// sort method, then the order the recipes came in. An unknown method leaves the order alone.
        private static void Sort(Player p, List<Row> rows) {
            InventoryGui.SortMethod method = InventoryGui.SortMethod.Name;
            string saved;
            InventoryGui.SortMethod parsed;
            // The saved key is parsed case-insensitively. A missing or unparsable value keeps
            // Name.
            if (p.TryGetUniqueKeyValue("sortcraft", out saved) && Enum.TryParse(saved, true, out parsed)) method = parsed;
            // This relies on the enum's declared order: any value after Weight leaves the order as
            // GetAvailableRecipes gave it.
            if (method > InventoryGui.SortMethod.Weight) return;
            rows.Sort((a, b) => {
                // b is compared with a, so rows the window can craft come first.
                int c = b.WindowCanCraft.CompareTo(a.WindowCanCraft);
                if (c == 0) c = a.Recipe.m_listSortWeight.CompareTo(b.Recipe.m_listSortWeight);
                ItemDrop.ItemData.SharedData sa = a.Recipe.m_item.m_itemData.m_shared;
                ItemDrop.ItemData.SharedData sb = b.Recipe.m_item.m_itemData.m_shared;
                if (c == 0) {
                    switch (method) {
                        case InventoryGui.SortMethod.Name:
                            // string.CompareTo compares in the current culture.
                            c = sa.m_name.CompareTo(sb.m_name);
                            break;
                        case InventoryGui.SortMethod.NameLocalized:
                            c = ShownName(sa).CompareTo(ShownName(sb));
                            break;
                        case InventoryGui.SortMethod.Category:
                            c = sa.m_itemType.CompareTo(sb.m_itemType);
                            if (c == 0) c = ShownName(sa).CompareTo(ShownName(sb));
                            break;
                        case InventoryGui.SortMethod.Weight:
                            c = sa.m_weight.CompareTo(sb.m_weight);
                            if (c == 0) c = ShownName(sa).CompareTo(ShownName(sb));
                            break;
                    }
                }
                // The index tie-break keeps the order fixed even though List.Sort is not stable.
                return c != 0 ? c : a.Index.CompareTo(b.Index);
            });
        }

        private static string ShownName(ItemDrop.ItemData.SharedData shared) { return StationLoad.Localize(shared.m_name); }

        private struct Row {
            public Recipe Recipe;
            /// <summary>
            /// Capped at CraftOptionsCore.Unbounded.
            /// </summary>
            public int Craftable;
            public int Index;
            public bool Multi;
            public bool WindowCanCraft;
        }
    }

    /// Craft-count arithmetic over ingredient counts, free of game objects.
    internal static class CraftOptionsCore {
        /// The cap on every craft count.
        public const int Unbounded = 999;

        /// How many crafts the inventory and containers together cover, capped at Unbounded.
        /// Normally every ingredient is needed and ingredients that cost nothing are skipped; with
        /// anyOne a single ingredient suffices, the counts add up, and a free ingredient makes it unbounded.
        public static int MaxCrafts(IList<CraftNeed> needs, bool anyOne) {
            // All-needed mode takes the minimum over ingredients, starting from Unbounded. For
            // example, wood 4 per craft with 5 held and 6 stored gives 2, stone 2 per craft with
            // 10 gives 5, so the result is 2. In anyOne mode the same counts add up to 7.
            long total = anyOne ? 0L : Unbounded, limit = Unbounded;
            bool counted = false;
            foreach (CraftNeed need in needs) {
                // In all-needed mode a free ingredient sets no limit. In anyOne mode it alone
                // covers everything.
                if (need.PerCraft <= 0) { if (!anyOne) continue; return Unbounded; }
                // long keeps the inventory-plus-containers sum from overflowing.
                long c = ((long)need.Inventory + need.Containers) / need.PerCraft;
                if (anyOne) total += c; else limit = Math.Min(limit, c);
                counted = true;
            }
            // With no counted ingredient, all-needed means nothing is required (Unbounded). In
            // anyOne mode it can only mean an empty list, so 0.
            if (!counted) return anyOne ? 0 : Unbounded;
            return (int)Math.Min(anyOne ? total : limit, Unbounded);
        }

        /// How many of each ingredient must come from the containers for up to count crafts; crafts
        /// receives how many are covered. With anyOne the ingredients are used in order until the
        /// crafts are covered.
        public static int[] Pulls(IList<CraftNeed> needs, bool anyOne, int count, out int crafts) {
            var pulls = new int[needs.Count];
            // crafts is clamped to 0 through the smaller of count and MaxCrafts, so a negative
            // count pulls nothing.
            crafts = Math.Max(0, Math.Min(count, MaxCrafts(needs, anyOne)));
            if (crafts == 0) return pulls;
            // All-needed mode pulls every ingredient's shortfall for the full number of crafts.
            if (!anyOne) { for (int i = 0; i < needs.Count; ++i) pulls[i] = Missing(needs[i], crafts); return pulls; }
            int left = crafts;
            for (int i = 0; i < needs.Count && left > 0; ++i) {
                CraftNeed need = needs[i];
                // A free ingredient ends the loop. Crafts still left need no further pulls.
                if (need.PerCraft <= 0) return pulls;
                // In anyOne mode, earlier ingredients take as many crafts as they can cover. For
                // example, with 4 crafts and A at 1 per craft, 1 held and 2 stored, A fills 3
                // crafts and pulls 2, and the next ingredient covers the last one.
                int fill = (int)Math.Min(left, ((long)need.Inventory + need.Containers) / need.PerCraft);
                pulls[i] = Missing(need, fill);
                left -= fill;
            }
            return pulls;
        }

        /// The needs with each per-craft amount multiplied by factor, capped at int.MaxValue.
        public static List<CraftNeed> Multiplied(IList<CraftNeed> needs, int factor) {
            var list = new List<CraftNeed>(needs.Count);
            foreach (CraftNeed n in needs) {
                // The product is taken in long and capped at int.MaxValue, so huge factors cannot
                // wrap negative.
                long total = (long)n.PerCraft * factor;
                list.Add(new CraftNeed { Item = n.Item, PerCraft = (int)Math.Min(total, int.MaxValue), Inventory = n.Inventory, Containers = n.Containers });
            }
            return list;
        }

        /// Whether a batch of factor crafts is covered.
        public static bool MultiAffordable(IList<CraftNeed> needs, bool anyOne, int factor) {
            // The whole batch must be covered. For example, factor 5 at 2 per craft needs 10, so 9
            // on hand gives false.
            return MaxCrafts(Multiplied(needs, factor), anyOne) >= 1;
        }

        /// What the containers must add to the inventory for the given number of crafts.
        private static int Missing(CraftNeed n, int crafts) {
            if (n.PerCraft <= 0 || crafts <= 0) return 0;
            // Shortfall after the inventory, clamped between 0 and what the containers hold. For
            // example, 3 per craft × 4 crafts − 5 held = 7, but with 6 stored it returns 6.
            long shortfall = (long)n.PerCraft * crafts - n.Inventory;
            return (int)Math.Max(0L, Math.Min(shortfall, n.Containers));
        }
    }
}
