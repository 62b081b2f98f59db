/*
 * The world-reading tools and the plain object actions: the player, the inventory, the world, what
 * is nearby, containers and signs, interacting with a target, portal tags, eating and the repair
 * and tool reports. Each runs on the main thread.
 */
using System;
using System.Collections.Generic;

namespace ValheimMCP
{
    internal static partial class McpServer
    {
        /// <summary>
        /// Every tool here is registered through M, so each runs inside
        /// MainThreadDispatcher.RunBlocking. The static constructor calls this method first, so
        /// these tools head the tools/list reply in the order written here.
        /// </summary>
        private static void AddWorldTools()
        {
            M("get_player", "The local player: position, yaw, vitals, status effects, foods, skills, equipment and guardian power.",
                Schema(), a => GameState.GetPlayer());
            M("get_inventory", "The player's inventory: every item with its stack, quality, durability and slot.",
                Schema(), a => GameState.GetInventory());
            M("get_world", "The world: day, time of day, environment and its weather flags, and the wind.",
                Schema(), a => GameState.GetWorld());
            // The radius is only capped: 500 becomes NearbyMaxRadius, and an absent radius becomes
            // NearbyDefaultRadius. When kinds is absent, every entry of NearbyKinds is used, and
            // the HashSet folds any repeated kind into one.
            M("get_nearby", "Objects loaded around the player, nearest first. radius in metres (default 30, at most 300); kinds: any of "
                + string.Join(", ", GameState.NearbyKinds) + " (default all); name filters by name.",
                Schema("radius:number", "kinds:string[]", "name:string"),
                a => GameState.GetNearby(Math.Min(Num(a, "radius", GameState.NearbyDefaultRadius), GameState.NearbyMaxRadius),
                    new HashSet<string>(Strings(a, "kinds") ?? new List<string>(GameState.NearbyKinds)), Str(a, "name")));
            // Both the default and the cap come from Containers. withItems is true unless the
            // caller sends false, and name and item stay null when they are absent.
            M("get_containers", "Containers around the player with their contents and the sign above each. radius (default 20, at most 60); name filters the container, item its contents; withItems=false leaves the contents out.",
                Schema("radius:number", "name:string", "item:string", "withItems:boolean"),
                a => Containers.GetContainers(Math.Min(Num(a, "radius", Containers.DefaultRadius), Containers.MaxRadius),
                    Str(a, "name"), Str(a, "item"), Bool(a, "withItems", true)));
            M("get_signs", "Signs around the player with their text. radius (default 20, at most 60); contains filters by text.",
                Schema("radius:number", "contains:string"),
                a => Signs.GetSigns(Math.Min(Num(a, "radius", Signs.DefaultRadius), Signs.MaxRadius), Str(a, "contains")));
            // Only the arguments are checked here. SignEdit throws unless id or pos is present,
            // and it throws when text is missing.
            M("set_sign", "Writes one sign's text. The sign is given by id (from get_signs) or by pos {x,y,z}.",
                Schema("id:string", "pos:object", "text*:string"),
                a => Signs.SetOne(SignEdit(a)));
            M("set_signs", "Writes several signs at once: signs is a list of {id or pos, text}, at most " + Signs.MaxPerCall + ".",
                Schema("signs*:object[]"),
                a =>
                {
                    // With required set to true, a missing or non-array signs argument throws. The
                    // count check runs before any edit is built, so an empty list or one over
                    // MaxPerCall writes no sign at all.
                    List<object> list = List(a, "signs", true);
                    if (list.Count == 0 || list.Count > Signs.MaxPerCall)
                        throw new ArgumentException("signs must hold 1 to " + Signs.MaxPerCall + " entries");
                    var edits = new List<Signs.Edit>();
                    foreach (object o in list)
                        edits.Add(SignEdit(o as Dictionary<string, object> ?? throw new ArgumentException("each sign must be an object")));
                    return Signs.SetMany(edits);
                });
            M("interact_target", "Uses an object as the player would: id (from get_nearby) or point {x,y,z}; part picks a part of it; alt the alternative action; hold a held key; useItem uses that inventory item on it.",
                Schema("id:string", "point:object", "part:string", "alt:boolean", "hold:boolean", "useItem:string"),
                a =>
                {
                    // TargetOf throws when neither id nor point is given. When both are given,
                    // both are passed on to Interact.
                    TargetOf(a, out string id, out UnityEngine.Vector3? point);
                    return Interaction.Interact(id, point, Str(a, "part"), Bool(a, "alt", false), Bool(a, "hold", false), Str(a, "useItem"));
                });
            M("set_portal_tag", "Sets a portal's tag: the portal by id or point {x,y,z}; tag at most 10 characters.",
                Schema("id:string", "point:object", "tag*:string"),
                a =>
                {
                    TargetOf(a, out string id, out UnityEngine.Vector3? point);
                    // tag is required: Str throws when it is missing or is not a string.
                    return Interaction.SetPortalTag(id, point, Str(a, "tag", true));
                });
            M("consume_item", "Eats or drinks an item from the inventory, by name or prefab.",
                Schema("item*:string"), a => Consume.ConsumeItem(Str(a, "item", true)));
            // Schema() declares no properties, yet the whole argument dictionary is passed through
            // unchanged.
            M("repair_status", "Which equipped and carried items are worn, and which nearby stations can repair them.",
                Schema(), a => RepairStatus.Read(a));
            M("tool_state", "Durability of every tool in the inventory: what one swing, shot or placement drains and how many uses are left.",
                Schema(), a => ToolState.Read(a));
        }

        /// <summary>
        /// set_sign calls this with the call's own arguments, and set_signs calls it once for each
        /// list entry. Point throws when pos is not an object or lacks x or z.
        /// </summary>
        private static Signs.Edit SignEdit(Dictionary<string, object> a)
        {
            var edit = new Signs.Edit { Id = Str(a, "id"), Pos = Point(a, "pos"), Text = Str(a, "text", true) };
            if (edit.Id == null && edit.Pos == null) throw new ArgumentException("give the sign's id or pos");
            return edit;
        }

        // The object a tool acts on: an id, or a point the nearest match is looked for at.
        private static void TargetOf(Dictionary<string, object> a, out string id, out UnityEngine.Vector3? point)
        {
            id = Str(a, "id");
            point = Point(a, "point");
            // Giving both is allowed; only the case with neither one throws.
            if (id == null && point == null) throw new ArgumentException("give the target's id or point");
        }
    }
}
