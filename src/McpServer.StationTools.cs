/*
 * The crafting, station and storage tools: crafting and upgrading at a station (pulling short
 * materials out of nearby containers), repairing worn items, the guardian power, loading, feeding
 * and emptying smelters, fires and other stations, storing carried items in the containers that
 * hold them, and the reads these rest on (counts, load and craft options, where each item goes,
 * an item's icon). The jobs wait for game ticks themselves and run on the request thread; the
 * rest run on the main thread.
 */
using System;
using System.Collections.Generic;

namespace ValheimMCP
{
    internal static partial class McpServer
    {
        /// <summary>
        /// Default timeout in milliseconds (60 s) for craft, feed_station and collect_station when
        /// timeoutMs is absent.
        /// </summary>
        private const int StationDefaultTimeoutMs = 60000;

        /// <summary>
        /// Registers the station tools; the lambdas convert the arguments and make the either/or
        /// checks that the schema's required marks cannot express, then call Actions, Storage,
        /// StationLoad or CraftOptions.
        /// </summary>
        private static void AddStationTools()
        {
            W("craft", "Crafts item (a prefab or name) or recipe (a recipe name from craft_options) count times (default 1) at the crafting station "
                + "given by station id or point {x,y,z}, else at the station whose window is open, else without one. upgrade raises the lowest-quality "
                + "copy one level; variant picks the style; multi makes the window's multi-craft batch in one round; pull first takes what is short "
                + "out of nearby containers. timeoutMs default " + StationDefaultTimeoutMs + ".",
                Schema("station:string", "point:object", "item:string", "recipe:string", "upgrade:boolean", "variant:integer",
                    "count:integer", "pull:boolean", "multi:boolean", "timeoutMs:integer"),
                a =>
                {
                    string item = Str(a, "item"), recipe = Str(a, "recipe");
                    // Neither item nor recipe is marked required in the schema, so the need for at
                    // least one is checked here; when both are given, both are passed on.
                    if (item == null && recipe == null) throw new ArgumentException("give the item or the recipe to craft");
                    // variant 0 and count 1 are the defaults; station and point may both be null,
                    // which leaves the choice of station to Actions.Craft.
                    return Actions.Craft(Str(a, "station"), Point(a, "point"), item, recipe, Bool(a, "upgrade", false), Int(a, "variant", 0),
                        Int(a, "count", 1), Bool(a, "pull", false), Bool(a, "multi", false), Int(a, "timeoutMs", StationDefaultTimeoutMs));
                });
            M("repair_items", "Repairs every worn item the crafting station given by station id or point {x,y,z} can repair; the player must stand at it.",
                Schema("station:string", "point:object"),
                a =>
                {
                    string station = Str(a, "station");
                    UnityEngine.Vector3? point = Point(a, "point");
                    // Unlike craft, there is no fallback to an open window, so either a station id
                    // or a point must be given before RepairItems runs.
                    if (station == null && point == null) throw new ArgumentException("give the station's id or point");
                    return Actions.RepairItems(station, point);
                });
            M("use_guardian_power", "Uses the chosen guardian power when its cooldown has run out.",
                Schema(), a => Actions.UseGuardianPower());
            // item is the one required argument here, marked by the * in the schema and by the
            // true passed to Str.
            W("load_station", "Loads the station input under the player's aim (a smelter's ore or fuel, an oven's or a fire's fuel) with item, "
                + "taking it from the inventory and then from nearby containers, until the input is full or the item runs out.",
                Schema("item*:string"), a => Actions.LoadStation(Str(a, "item", true)));
            W("feed_station", "Puts items into a station (smelter, kiln, fermenter, cooking station, fire) by id or point {x,y,z}: fuel=true feeds its fuel, "
                + "else item (default: what the station takes first) goes in; amount times (default 1). timeoutMs default " + StationDefaultTimeoutMs + ".",
                Schema("id:string", "point:object", "fuel:boolean", "item:string", "amount:integer", "timeoutMs:integer"),
                a =>
                {
                    // TargetOf reads the id and point arguments into the two outs, the same way
                    // for feed_station, collect_station and the piece and portal tools.
                    TargetOf(a, out string id, out UnityEngine.Vector3? point);
                    // The third argument false selects putting items in; fuel defaults to false,
                    // so without fuel=true the item goes in, or, when item is null, the station's
                    // own first input.
                    return Actions.Station(id, point, false, Bool(a, "fuel", false), Str(a, "item"), Int(a, "amount", 1),
                        Int(a, "timeoutMs", StationDefaultTimeoutMs));
                });
            W("collect_station", "Takes what a station (smelter, fermenter, cooking station, beehive, sap collector) holds, by id or point {x,y,z}. "
                + "timeoutMs default " + StationDefaultTimeoutMs + ".",
                Schema("id:string", "point:object", "timeoutMs:integer"),
                a =>
                {
                    TargetOf(a, out string id, out UnityEngine.Vector3? point);
                    // collect_station calls the same Actions.Station with true for taking out,
                    // fixing fuel false, no item and amount 1, since taking needs none of them.
                    return Actions.Station(id, point, true, false, null, 1, Int(a, "timeoutMs", StationDefaultTimeoutMs));
                });
            W("store_items", "Stores carried materials, trophies and raw food in the nearby containers that already hold them (else whose sign names them): "
                + "items lists the prefabs, or all=true stores every such item.",
                Schema("items:string[]", "all:boolean"),
                a =>
                {
                    bool all = Bool(a, "all", false);
                    // items is required only when all is false: with all=true the list may be
                    // absent, and all is passed on so that StoreItems can pick every storable
                    // item.
                    return Actions.StoreItems(Strings(a, "items", !all), all);
                });
            M("store_targets", "For each storable item carried: how many, and the nearby container store_items would put it in, with its room.",
                Schema(), a => Storage.StoreTargets());
            // The items list is required here, unlike store_items, where all can stand in for it.
            M("count_items", "How many of each item prefab the player carries and the nearby containers hold.",
                Schema("items*:string[]"), a => StationLoad.CountItems(Strings(a, "items", true)));
            M("load_options", "What the station input under the player's aim takes, among the items at hand or nearby, with the room it has left.",
                Schema(), a => StationLoad.LoadOptions());
            M("craft_options", "The recipes the open crafting window's station can make now from the inventory and nearby containers.",
                Schema(), a => CraftOptions.Get());
            M("item_icon", "An item's icon as a PNG image, by prefab.",
                Schema("item*:string"),
                a =>
                {
                    // IconPng reports its outcome as an HTTP-style status through the out value
                    // and returns the PNG bytes.
                    byte[] png = StationLoad.IconPng(Str(a, "item", true), out int status);
                    // Only 200 returns the bytes; 503 becomes not_in_game and any other status
                    // gives the unknown-item error, and the cast to object lets the conditional
                    // join byte[] with Json.Error's result.
                    return status == 200 ? (object)png : Json.Error(status == 503 ? "not_in_game" : "unknown item, or it has no icon");
                });
        }
    }
}
