/*
 * Builds a JSON report of the storable item kinds the local player carries, each with the nearest
 * reachable storage container to put it in and how much room that container has left. StoreTargets
 * gathers the candidate containers once. It groups the carried items by prefab through Carried,
 * which filters them with Storable. For each kind, TargetsFor returns the containers that hold it
 * or whose sign names it, and the first of those in distance order with room is chosen. Storable
 * checks misc and consumable items against two name sets built from the loaded recipes and world
 * prefabs and cached per ObjectDB instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimMCP
{
    // Read surface: every storage container within reach whose room accepts what the player
    // is carrying. Used to place gathered resources.
    internal static class Storage
    {
        // Both name sets behind Storable() walk every recipe and every loaded prefab, so they are
        // computed once per loaded ObjectDB and kept.
        private static ObjectDB _preparedDb, _ingredientsDb;
        private static HashSet<string> _prepared, _ingredients;

        /// <summary>
        /// Returns an error when there is no local player, ObjectDB or Game; otherwise returns the
        /// radius and one entry per carried kind. Candidates is called once and shared by every
        /// kind, so each container is read as it stands before anything moves.
        /// </summary>
        public static string StoreTargets()
        {
            var p = Player.m_localPlayer;
            if (p == null || ObjectDB.instance == null || Game.instance == null)
            {
                return Json.Error("not_in_game");
            }

            var candidates = Candidates(p);

            var sb = new StringBuilder();
            // The radius written here is the same 60 that Candidates uses as its distance cutoff,
            // so the two must change together.
            sb.Append("{\"ok\":true,\"radius\":").Append(Containers.N(60f)).Append(",\"items\":[");
            bool first = true;
            // One verdict per item KIND: how much of it is carried, and which container to
            // store it in. The caller batches per container off this, so it needs no per-slot logic.
            //
            // Routing goes by what a container HOLDS first; a container whose sign names the item
            // is only used when no container holds it yet.
            foreach (var entry in Carried(p.GetInventory(), null))
            {
                // Commas go only between entries, so an empty carried list yields an empty items
                // array.
                if (!first)
                {
                    sb.Append(',');
                }

                first = false;

                // entry.Value[0] always exists, because Carried creates a group only when it adds
                // that group's first item. That first stack also supplies the display name matched
                // against signs.
                var targets = TargetsFor(candidates, entry.Key, NameOf(entry.Value[0]));
                Candidate target = null;
                // FindAll keeps the distance order of candidates, so the first target with room is
                // the nearest usable one. A nearer target that is full is passed over for a
                // farther one.
                foreach (var c in targets)
                {
                    if (Room(c.Container.GetInventory(), entry.Value[0]) > 0)
                    {
                        target = c;
                        break;
                    }
                }

                // Sums every stack of this kind; for example, stacks of 50, 50 and 12 give 112.
                int total = 0;
                foreach (var item in entry.Value)
                {
                    total += item.m_stack;
                }

                sb.Append("{\"item\":").Append(Json.Str(entry.Key))
                  .Append(",\"name\":").Append(Json.Str(NameOf(entry.Value[0])))
                  .Append(",\"amount\":").Append(Containers.N(total))
                  .Append(",\"target\":");

                if (target == null)
                {
                    // Distinguish "nothing to store it in" from "everything that would take it is
                    // full" — the two want different advice from the caller.
                    sb.Append("null,\"room\":").Append(targets.Count == 0 ? "null" : "0")
                      .Append(",\"reason\":")
                      .Append(Json.Str(targets.Count == 0 ? "no_container" : "full"));
                }
                else
                {
                    // Room is read again from the same inventory that won the loop above, so it
                    // repeats the positive value that chose this target.
                    sb.Append("{\"id\":").Append(Json.Str(target.Id))
                      .Append(",\"prefab\":").Append(Json.Str(target.Prefab))
                      .Append(",\"sign\":").Append(Json.Str(target.Sign))
                      .Append("},\"room\":").Append(Containers.N(Room(target.Container.GetInventory(), entry.Value[0])));
                }

                sb.Append('}');
            }

            return sb.Append("]}").ToString();
        }

        // Whether an item is one to bring back to storage: materials and trophies always, misc
        // items only when a recipe or a piece asks for them, and consumables only when no recipe,
        // cooking station or fermenter makes them. Everything else is working inventory.
        internal static bool Storable(ItemDrop.ItemData item)
        {
            var type = item.m_shared.m_itemType;

            // A quest item is never something to move.
            if (item.m_shared.m_questItem)
            {
                return false;
            }

            // The quest check comes first, so a material or trophy flagged as a quest item still
            // returns false.
            if (type == ItemDrop.ItemData.ItemType.Material
                || type == ItemDrop.ItemData.ItemType.Trophy)
            {
                return true;
            }

            if (type == ItemDrop.ItemData.ItemType.Misc)
            {
                var ingredients = Ingredients();
                // Until the world has loaded there is no set, and a misc item counts as not
                // storable.
                return ingredients != null && ingredients.Contains(item.m_shared.m_name);
            }

            if (type == ItemDrop.ItemData.ItemType.Consumable)
            {
                var prepared = Prepared();
                // The test is inverted: a consumable is storable only when its name is absent from
                // the prepared set. A missing set gives false, not true. Both sides use
                // m_shared.m_name, so neither is localised.
                return prepared != null && !prepared.Contains(item.m_shared.m_name);
            }

            return false;
        }

        // Every item that comes out of an enabled recipe, a cooking station or a fermenter, from
        // the live data rather than a list written down here. null until the DB and the world
        // prefabs both exist.
        private static HashSet<string> Prepared()
        {
            var db = ObjectDB.instance;
            // The set is reused only while ObjectDB.instance is the very object it was built from;
            // a new instance forces a rebuild.
            if (_prepared != null && _preparedDb == db)
            {
                return _prepared;
            }

            var set = new HashSet<string>();
            var scene = ZNetScene.instance;
            if (db == null || scene == null)
            {
                // Not computed: nothing is cached either, so the next probe tries again rather than
                // serving a set built while the world was not there to read.
                return null;
            }

            // Crafting recipes.
            foreach (var recipe in db.m_recipes)
            {
                // Disabled recipes are skipped, so an item that only a disabled recipe makes still
                // counts as a consumable to store.
                if (recipe != null && recipe.m_enabled && recipe.m_item != null)
                {
                    set.Add(recipe.m_item.m_itemData.m_shared.m_name);
                }
            }

            // Cooking stations and fermenters.
            foreach (var prefab in scene.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }

                // A prefab may carry both a CookingStation and a Fermenter, so both are checked
                // independently rather than one or the other.
                var station = prefab.GetComponent<CookingStation>();
                if (station != null)
                {
                    foreach (var conv in station.m_conversion)
                    {
                        if (conv.m_to != null)
                        {
                            set.Add(conv.m_to.m_itemData.m_shared.m_name);
                        }
                    }
                }

                var fermenter = prefab.GetComponent<Fermenter>();
                if (fermenter != null)
                {
                    foreach (var conv in fermenter.m_conversion)
                    {
                        if (conv.m_to != null)
                        {
                            set.Add(conv.m_to.m_itemData.m_shared.m_name);
                        }
                    }
                }
            }

            // The cache is written only after both sources have been walked to the end.
            _preparedDb = db;
            _prepared = set;
            return set;
        }

        // Every item that an enabled recipe or a piece asks for, collected the same way Prepared()
        // collects output: from the recipe list and the piece prefabs, not from a name somebody typed.
        private static HashSet<string> Ingredients()
        {
            var db = ObjectDB.instance;
            if (_ingredients != null && _ingredientsDb == db)
            {
                return _ingredients;
            }

            var scene = ZNetScene.instance;
            if (db == null || scene == null)
            {
                return null; // not loaded — classify nothing, and nothing gets cached (see Prepared)
            }

            var set = new HashSet<string>();

            // Every requirement of every enabled recipe counts, whatever the recipe produces.
            foreach (var recipe in db.m_recipes)
            {
                if (recipe != null && recipe.m_enabled && recipe.m_resources != null)
                {
                    foreach (var req in recipe.m_resources)
                    {
                        if (req != null && req.m_resItem != null)
                        {
                            set.Add(req.m_resItem.m_itemData.m_shared.m_name);
                        }
                    }
                }
            }

            // Building costs of every piece.
            foreach (var prefab in scene.m_prefabs)
            {
                // Requirements come from every Piece prefab in the scene list, with no check on
                // whether the player can build it.
                var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece == null || piece.m_resources == null)
                {
                    continue;
                }

                foreach (var req in piece.m_resources)
                {
                    if (req != null && req.m_resItem != null)
                    {
                        set.Add(req.m_resItem.m_itemData.m_shared.m_name);
                    }
                }
            }

            _ingredientsDb = db;
            _ingredients = set;
            return set;
        }

        /// <summary>
        /// Localises the internal name through StationLoad.Localize. The result is used for sign
        /// matching and for the JSON name field, never as a grouping key.
        /// </summary>
        internal static string NameOf(ItemDrop.ItemData item)
        {
            return StationLoad.Localize(item.m_shared.m_name);
        }

        // What the player carries that 'only' covers, one group per item kind in inventory order.
        //
        // Keys are ITEM PREFABS, not display names, so two different kinds that localise to the
        // same name stay apart.
        internal static List<KeyValuePair<string, List<ItemDrop.ItemData>>> Carried(Inventory inv,
            HashSet<string> only)
        {
            // order keeps the groups in first-seen order, and index maps each prefab key to its
            // position in order, so each item needs one lookup.
            var order = new List<KeyValuePair<string, List<ItemDrop.ItemData>>>();
            var index = new Dictionary<string, int>();

            foreach (var itm in inv.GetAllItemsInGridOrder())
            {
                if (!Storable(itm))
                {
                    continue;
                }

                string key = Containers.ItemPrefab(itm);

                // only filters by the same prefab key, not by display name. null keeps every
                // storable kind, while an empty set keeps none.
                if (only != null && !only.Contains(key))
                {
                    continue;
                }

                int i;
                if (!index.TryGetValue(key, out i))
                {
                    index[key] = i = order.Count;
                    order.Add(new KeyValuePair<string, List<ItemDrop.ItemData>>(key, new List<ItemDrop.ItemData>()));
                }

                order[i].Value.Add(itm);
            }

            return order;
        }

        // Reachable, loaded, usable storage around the player, nearest first.
        internal static List<Candidate> Candidates(Player p)
        {
            Vector3 here = p.transform.position;
            long uid = Game.instance.GetPlayerProfile().GetPlayerID();
            // Signs are loaded once per call and shared by every container's NearestSign lookup.
            var signs = Containers.LoadedSigns();

            var list = new List<Candidate>();
            // This call returns containers in no set order; the sort at the end provides the
            // order.
            foreach (var c in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                var nv = Containers.NetView(c);
                if (nv == null || !nv.IsValid() || c.GetInventory() == null)
                {
                    continue;
                }

                // Wagon storage is not a storage chest.
                if (c.m_wagon != null)
                {
                    continue;
                }

                // Only container PIECES, and no tombstones.
                if (c.GetComponent<Piece>() == null || c.GetComponent<TombStone>() != null)
                {
                    continue;
                }

                // A container that is part of an incinerator is not storage.
                if (c.GetComponentInParent<Incinerator>() != null)
                {
                    continue;
                }

                // Straight-line distance from the player, height included. A container exactly 60
                // away is kept, while anything farther, or one that HasAccess refuses for this
                // player ID, is skipped.
                float d = Vector3.Distance(here, c.transform.position);
                if (d > 60f || !Containers.HasAccess(c, uid))
                {
                    continue;
                }

                string sign = Containers.NearestSign(signs, c.transform.position);

                // Whatever RichTextTag matches is removed from the sign and the rest is trimmed,
                // so SignNames sees the remaining text. With no nearby sign, Sign stays null.
                list.Add(new Candidate
                {
                    Container = c,
                    Id = Containers.Id(nv.GetZDO()),
                    Prefab = Containers.PrefabName(nv.GetZDO(), nv.gameObject),
                    Sign = sign != null ? Containers.RichTextTag.Replace(sign, "").Trim() : null,
                    Distance = d,
                });
            }

            // Ascending distance. List.Sort is not stable, so containers at exactly equal distance
            // may come in either order.
            list.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            return list;
        }

        // Where one carried item KIND belongs: the containers that already hold it, or, when none
        // does, the containers whose sign names it.
        internal static List<Candidate> TargetsFor(List<Candidate> candidates, string prefab, string name)
        {
            // Holding wins outright: if any candidate holds even one of the prefab, sign-named
            // containers are ignored. This holds even when every holder is full, and StoreTargets
            // then reports full.
            var holding = candidates.FindAll(c => StationLoad.CountOf(c.Container.GetInventory(), prefab) > 0);
            if (holding.Count > 0)
            {
                return holding;
            }

            return candidates.FindAll(c => SignNames(c.Sign, name));
        }

        // How many of the item the inventory can still take: free space on matching stacks plus
        // full stacks in every empty slot.
        internal static int Room(Inventory inv, ItemDrop.ItemData item)
        {
            // Example: three empty slots, a max stack of 50 and 20 free on a partial stack give 20
            // + 3 × 50 = 170.
            return inv.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel)
                   + inv.GetEmptySlots() * item.m_shared.m_maxStackSize;
        }

        // Whether a sign names the item: the name appears in it as a whole segment, ignoring case
        // and runs of whitespace.
        internal static bool SignNames(string sign, string name)
        {
            if (string.IsNullOrEmpty(sign) || string.IsNullOrEmpty(name))
            {
                return false;
            }

            // Both sides are squashed the same way, so a sign with doubled spaces still matches a
            // name with single ones.
            string text = Squash(sign);
            string wanted = Squash(name);
            if (wanted.Length == 0)
            {
                return false;
            }

            // Each case-insensitive hit must pass the edge test on both sides; otherwise the
            // search resumes one character later. Example: name "Wood" in sign "Woodpile, Wood".
            // The hit at 0 fails because 'p' follows it. The hit at 10 has a comma before it and
            // the end after it, so the result is true.
            int at = text.IndexOf(wanted, StringComparison.OrdinalIgnoreCase);
            while (at >= 0)
            {
                if (SegmentEdge(text, at - 1, -1) && SegmentEdge(text, at + wanted.Length, 1))
                {
                    return true;
                }

                at = text.IndexOf(wanted, at + 1, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        // Past any spaces in the given direction, the text ends or holds something that is not
        // part of a word.
        private static bool SegmentEdge(string text, int j, int step)
        {
            // Spaces are skipped before the test, so a space alone never separates a hit from a
            // word. "Wood" in "Fine Wood" fails, because stepping left past the space reaches 'e'.
            while (j >= 0 && j < text.Length && text[j] == ' ')
            {
                j += step;
            }

            if (j < 0 || j >= text.Length)
            {
                return true;
            }

            char ch = text[j];
            // An apostrophe counts as part of a word, so a hit followed by 's is not at an edge. A
            // newline is neither, so it counts as an edge.
            return !char.IsLetterOrDigit(ch) && ch != '\'';
        }

        // Collapses runs of spaces and tabs into single spaces and drops them at both ends.
        private static string Squash(string s)
        {
            var sb = new StringBuilder(s.Length);
            bool pending = false;
            foreach (char ch in s)
            {
                // Only space and tab are collapsed; other whitespace such as newlines is kept as
                // is.
                if (ch == ' ' || ch == '\t')
                {
                    pending = true;
                    continue;
                }

                // The sb.Length check drops leading whitespace, and a pending run is never flushed
                // after the loop, which drops trailing whitespace. Two spaces, "iron", a space-tab
                // run and "ore" become "iron ore".
                if (pending && sb.Length > 0)
                {
                    sb.Append(' ');
                }

                pending = false;
                sb.Append(ch);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Id, Prefab and Sign are written into the JSON target object; Distance only orders the
        /// list.
        /// </summary>
        internal sealed class Candidate
        {
            public Container Container;
            public string Id;
            public string Prefab;
            public string Sign;
            public float Distance;
        }
    }
}
