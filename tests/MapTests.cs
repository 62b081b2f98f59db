/*
 * Issue 3's map, item, console, picture and add-on tools through tools/call on the example's world:
 * one test per job, then the rules and error paths the jobs rest on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace ValheimMCP.Tests
{
    /// <summary>
    /// Has one fact per map, item, console, screenshot, route, resource and targeting tool on the
    /// example world, and compares error strings exactly.
    /// </summary>
    public class MapTests : WorldTest
    {
        /// <summary>
        /// Reads a reply's error as a string, for tools that answer with a message rather than a
        /// result.
        /// </summary>
        private static string Error(string json) => (string)GameHost.Parse(json)["error"];

        /// <summary>
        /// Finds the example's wolf by its m_name on the main thread. List.Find gives null if no
        /// character matches.
        /// </summary>
        private static Character Wolf() => GameHost.OnMain(() => Character.GetAllCharacters().Find(c => c.m_name == "Wolf"));

        [Fact]
        public void PinsAreAddedListedRemovedAndPinged()
        {
            string pins = "{\"pins\":[{\"name\":\"Camp\",\"x\":5,\"z\":5,\"type\":\"fire\"},{\"name\":\"Mine\",\"x\":-20,\"z\":30,\"type\":\"hammer\"}]}";
            // Both pins are new, so both come back under added.
            Assert.Equal(2, L(GameHost.Parse(GameHost.Call("add_pins", pins)), "added").Count);
            // The same batch again is already on the map.
            Assert.Equal(2, L(GameHost.Parse(GameHost.Call("add_pins", pins)), "skipped").Count);
            var near = GameHost.Parse(GameHost.Call("get_pins", "{\"radius\":10}"));
            // Only Camp falls within radius 10, so total is 1 and its type reads back as fire.
            Assert.Equal(1.0, near["total"]);
            Assert.Equal("fire", At(L(near, "pins"), 0)["type"]);
            // Pins are removed by name, which leaves Mine as the first pin.
            GameHost.Call("remove_pins", "{\"names\":[\"Camp\"]}");
            Assert.Equal("Mine", At(L(GameHost.Parse(GameHost.Call("get_pins")), "pins"), 0)["name"]);
            GameHost.Call("ping_map", "{\"x\":3,\"z\":4}");
            // ping_map must leave a Ping pin at the given x, read straight from Minimap on the
            // main thread.
            Assert.True(GameHost.OnMain(() => Minimap.instance.GetPins().Exists(p => p.m_type == Minimap.PinType.Ping && p.m_pos.x == 3f)));
        }

        [Fact]
        public void UnknownPinTypeAddsNothing()
        {
            // Puts one good pin and one pin of an unknown type in the same batch.
            string r = GameHost.Call("add_pins", "{\"pins\":[{\"name\":\"A\",\"x\":1,\"z\":1,\"type\":\"fire\"},{\"name\":\"B\",\"x\":2,\"z\":2,\"type\":\"castle\"}]}");
            Assert.StartsWith("unknown pin type 'castle'", Error(r));
            // The bad type rejects the whole batch, so even pin A, listed first, is not added.
            Assert.Equal(0.0, GameHost.Parse(GameHost.Call("get_pins"))["total"]);
        }

        [Fact]
        public void EquipAndUnequip()
        {
            // The reply gives the item's equipped state after the call, and equip false unequips
            // it.
            Assert.Equal(true, GameHost.Parse(GameHost.Call("equip_item", "{\"item\":\"Hammer\"}"))["equipped"]);
            Assert.Equal(false, GameHost.Parse(GameHost.Call("equip_item", "{\"item\":\"Hammer\",\"equip\":false}"))["equipped"]);
            // An item that cannot be equipped is refused, and the message names it as given.
            Assert.Equal("Wood cannot be equipped", Error(GameHost.Call("equip_item", "{\"item\":\"Wood\"}")));
            // An equip that takes time is pending; asking again keeps it pending instead of calling it off.
            GameHost.OnMain(() => Player.m_localPlayer.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "$item_hammer").m_shared.m_equipDuration = 5f);
            // An m_equipDuration of 5 seconds on the hammer makes the equip wait, so the reply
            // flags pending instead of equipped.
            Assert.Equal(true, GameHost.Parse(GameHost.Call("equip_item", "{\"item\":\"Hammer\"}"))["pending"]);
            Assert.Equal(true, GameHost.Parse(GameHost.Call("equip_item", "{\"item\":\"Hammer\"}"))["pending"]);
        }

        [Fact]
        public void DropLandsOnTheArmedSpot()
        {
            // The reply echoes the amount actually dropped.
            var r = GameHost.Parse(GameHost.Call("drop_item", "{\"item\":\"Stone\",\"amount\":3,\"x\":2,\"z\":3}"));
            Assert.Equal(3.0, r["amount"]);
            // The dropped stack is picked out by its size of 3. It must lie exactly at the
            // requested x and z, at y 0.1.
            Vector3 at = GameHost.OnMain(() => ItemDrop.Instances.Find(d => d.m_itemData.m_stack == 3).transform.position);
            Assert.Equal(new Vector3(2f, 0.1f, 3f), at);
            // More than the stack drops the whole stack.
            Assert.Equal(7.0, GameHost.Parse(GameHost.Call("drop_item", "{\"item\":\"Stone\",\"amount\":50,\"x\":-2,\"z\":3}"))["amount"]);
            // The second drop took all 7 stones left after the first, so none is carried.
            Assert.Equal(0, Carried("Stone"));
        }

        [Fact]
        public void FoodDroppedForACreatureIsEaten()
        {
            Character wolf = Wolf();
            // The target is the wolf's ZDOID in its string form.
            var r = GameHost.Parse(GameHost.Call("drop_item", "{\"item\":\"CookedMeat\",\"target\":\"" + GameHost.OnMain(() => wolf.GetZDOID().ToString()) + "\"}"));
            // willEat is the tool's prediction, and the frames below check that it came true.
            Assert.Equal(true, O(r, "target")["willEat"]);
            // Three frames give the wolf time to eat before its hunger is read.
            GameHost.Frames(3);
            Assert.False(GameHost.OnMain(() => wolf.GetComponent<Tameable>().IsHungry()));
        }

        [Fact]
        public void ConsoleCommandOutputIsCaptured()
        {
            // The console's help text is captured line by line into output.
            var r = GameHost.Parse(GameHost.Call("run_command", "{\"command\":\"help\"}"));
            Assert.Contains("help - lists the commands", L(r, "output"));
            r = GameHost.Parse(GameHost.Call("run_command", "{\"command\":\"fly\"}"));
            // An unknown command sets ok to false, and the console's reply is the first output
            // line.
            Assert.Equal(false, r["ok"]);
            Assert.Equal("Unknown command fly", L(r, "output")[0]);
        }

        [Fact]
        public void ScreenshotIsAPngOfTheCameraView()
        {
            // Sent as raw JSON-RPC so that the content list, which carries the image block, can be
            // read directly.
            var result = O(GameHost.Parse(GameHost.Rpc(
                "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"screenshot\",\"arguments\":{}}}")), "result");
            var image = At(L(result, "content"), 0);
            Assert.Equal("image/png", image["mimeType"]);
            // The image data is base64. Once decoded, it must start with the PNG signature bytes
            // 0x89 P N G.
            byte[] png = Convert.FromBase64String((string)image["data"]);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
            // IHDR: the camera's width and height, big-endian.
            Assert.Equal(640, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
            // Bytes 16 to 19 follow the 8-byte signature, the 4-byte chunk length and the 4-byte
            // IHDR type. Bytes 20 to 23 hold the height, 360, just as the four before them held
            // the width, 640.
            Assert.Equal(360, (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23]);
        }

        [Fact]
        public void RoutesAreDrawnListedAndCleared()
        {
            // The route (0,0) to (3,4) to (3,10) measures 5 plus 6, so its length is 11, and its
            // end is the last point.
            var route = O(GameHost.Parse(GameHost.Call("draw_route", "{\"name\":\"to mine\",\"points\":[[0,0],[3,4],[3,10]]}")), "route");
            Assert.Equal(11.0, route["length"]);
            Assert.Equal(10.0, O(route, "end")["z"]);
            Assert.Single(L(GameHost.Parse(GameHost.Call("list_routes")), "routes"));
            // A single point is refused.
            Assert.Equal("a route needs at least two points", Error(GameHost.Call("draw_route", "{\"name\":\"x\",\"points\":[[0,0]]}")));
            // Clearing a name that matches no route reports that name under notFound.
            Assert.Equal("nope", L(GameHost.Parse(GameHost.Call("clear_routes", "{\"name\":\"nope\"}")), "notFound")[0]);
            // With no name, every route is cleared, and the one drawn is listed.
            Assert.Equal("to mine", L(GameHost.Parse(GameHost.Call("clear_routes")), "cleared")[0]);
            Assert.Empty(L(GameHost.Parse(GameHost.Call("list_routes")), "routes"));
        }

        [Fact]
        public void ResourcesAroundAPoint()
        {
            // Asks for resources within 5 of (-8, -7); the first one reported is the stone
            // pickable there.
            var r = GameHost.Parse(GameHost.Call("get_resources", "{\"x\":-8,\"z\":-7,\"radius\":5}"));
            Assert.Equal("Pickable_Stone", At(L(r, "resources"), 0)["name"]);
            // No resource matches the wood filter in the example world.
            Assert.Empty(L(GameHost.Parse(GameHost.Call("get_resources", "{\"filter\":\"wood\"}")), "resources"));
        }

        [Fact]
        public void AddOnNotInstalled()
        {
            // Both steps run on the main thread before the tool is called.
            GameHost.OnMain(() =>
            {
                // Dropping the plugin's Chainloader entry makes the add-on look absent.
                Chainloader.PluginInfos.Remove("zenmeria.resourcepins");
                // A bound add-on stays bound for the session; this test starts unbound.
                typeof(PinResources).GetField("_query", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            });
            // With the entry gone and nothing bound, get_resources answers with the mod's name and
            // id.
            Assert.Equal("the ResourcePins mod (zenmeria.resourcepins) is not installed", Error(GameHost.Call("get_resources")));
        }

        [Fact]
        public void LockHoldsOnALiveCreature()
        {
            Character wolf = Wolf();
            string id = GameHost.OnMain(() => wolf.GetZDOID().ToString());
            // Locking reports the creature's state, named Wolf.
            var state = O(GameHost.Parse(GameHost.Call("lock_target", "{\"id\":\"" + id + "\"}")), "state");
            Assert.Equal("Wolf", state["name"]);
            GameHost.Call("release_target");
            // After release_target, target_state still answers but reports locked as false.
            Assert.Equal(false, (O(GameHost.Parse(GameHost.Call("target_state")), "state"))["locked"]);
            // 1000 blunt damage kills the wolf, and two frames pass before its id is tried again.
            GameHost.OnMain(() => wolf.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1000f } }));
            GameHost.Frames(2);
            // The dead creature's id no longer resolves, so locking it fails.
            Assert.Equal("no creature with that id loaded", Error(GameHost.Call("lock_target", "{\"id\":\"" + id + "\"}")));
        }
    }
}
