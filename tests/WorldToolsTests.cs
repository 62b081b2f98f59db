/*
 * Issue 2's world tools through tools/call on the example's world: one test per job, then the rules
 * and error paths the jobs rest on.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace ValheimMCP.Tests
{
    /// <summary>
    /// Each test calls one tool with a JSON argument string and checks the parsed reply against
    /// what the example world starts with, such as the player's name, item counts and the places of
    /// its door, sign and portal.
    /// </summary>
    public class WorldToolsTests : WorldTest
    {
        /// <summary>
        /// Returns the first T in the unsorted array FindObjectsByType gives back, and throws
        /// IndexOutOfRangeException when the scene holds no T at all.
        /// </summary>
        private static T Find<T>() where T : UnityEngine.Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None)[0];

        [Fact]
        public void GetPlayer()
        {
            // Numbers in a parsed reply come back boxed as double, so weights and counts below are
            // compared as 83.0 rather than 83.
            var p = GameHost.Parse(GameHost.Call("get_player"));
            Assert.Equal("Ragnar", p["name"]);
            Assert.Equal(83.0, p["carryWeight"]);
            Assert.Equal("AxeStone", At(L(p, "equipped"), 0)["prefab"]);
        }

        [Fact]
        public void GetInventory()
        {
            var inv = GameHost.Parse(GameHost.Call("get_inventory"));
            Assert.Equal(11.0, inv["slotsUsed"]);
            // The axe is the fourth entry of the item list, so this check depends on the order in
            // which the reply lists the inventory.
            var axe = At(L(inv, "items"), 3);
            Assert.Equal("AxeStone", axe["prefab"]);
            Assert.Equal(60.0, axe["durability"]);
            Assert.Equal(true, axe["equipped"]);
        }

        [Fact]
        public void GetWorld()
        {
            var w = GameHost.Parse(GameHost.Call("get_world"));
            Assert.Equal(1.0, w["day"]);
            Assert.Equal("Clear", w["environment"]);
            Assert.Equal(true, w["isDay"]);
        }

        [Fact]
        public void GetNearby()
        {
            // Within 3 m, nearest first; the player itself is never listed.
            var n = GameHost.Parse(GameHost.Call("get_nearby", "{\"radius\":3}"));
            // Names are gathered in the reply's own order, so the list comparison below checks
            // nearest-first ordering as well as membership.
            var names = new List<object>();
            foreach (object e in (List<object>)n["entities"]) names.Add(((Dictionary<string, object>)e)["name"]);
            Assert.Equal(new List<object> { "wood_door", "piece_chest_wood", "sign", "portal_wood" }, names);
        }

        [Fact]
        public void GetContainers()
        {
            // The filter is written in lower case, like "build" and "food" for signs whose text is
            // Building and Food, so these tests rely on matching that ignores case.
            var c = GameHost.Parse(GameHost.Call("get_containers", "{\"item\":\"resin\"}"));
            Assert.Equal(1.0, c["count"]);
            var chest = At(L(c, "containers"), 0);
            Assert.Equal("Food", chest["sign"]);
            Assert.Equal(10.0, At(L(chest, "items"), 0)["stack"]);
        }

        [Fact]
        public void GetSigns()
        {
            var s = GameHost.Parse(GameHost.Call("get_signs", "{\"contains\":\"build\"}"));
            Assert.Equal(1.0, s["count"]);
            Assert.Equal("Building", At(L(s, "signs"), 0)["text"]);
        }

        [Fact]
        public void SetSign()
        {
            var r = GameHost.Parse(GameHost.Call("set_sign", "{\"pos\":{\"x\":1.5,\"y\":1.5,\"z\":1.5},\"text\":\"Tools\"}"));
            Assert.Equal("Building", r["old"]);
            // The new text is read from the game object itself on the main thread, not from the
            // tool's reply, so the write must have reached the sign.
            Assert.Equal("Tools", GameHost.OnMain(() => Find<Sign>().GetText()));
        }

        [Fact]
        public void SetSigns()
        {
            // set_signs addresses signs by id, so the Food sign's id is looked up first; the
            // second entry, 9:999, names no sign and must fail alone while the first write still
            // counts.
            string id = (string)At(L(Call("get_signs", "{\"contains\":\"food\"}"), "signs"), 0)["id"];
            var r = GameHost.Parse(GameHost.Call("set_signs",
                "{\"signs\":[{\"id\":\"" + id + "\",\"text\":\"Meals\"},{\"id\":\"9:999\",\"text\":\"x\"}]}"));
            Assert.Equal(1.0, r["written"]);
            Assert.Equal(false, At(L(r, "results"), 1)["ok"]);
            // Searching for the new text through get_signs shows that the renamed sign can be
            // found by the tool itself.
            Assert.Equal("Meals", At(L(Call("get_signs", "{\"contains\":\"meals\"}"), "signs"), 0)["text"]);
        }

        [Fact]
        public void InteractTarget()
        {
            var r = GameHost.Parse(GameHost.Call("interact_target", "{\"point\":{\"x\":0,\"y\":0,\"z\":-1.5}}"));
            Assert.Equal(true, r["accepted"]);
            Assert.Equal("Door (open)", r["hover"]);
            Assert.True(GameHost.OnMain(() => Find<Door>().IsOpen()));
        }

        [Fact]
        public void SetPortalTag()
        {
            var r = GameHost.Parse(GameHost.Call("set_portal_tag", "{\"point\":{\"x\":-2.5,\"y\":0,\"z\":1.5},\"tag\":\"away\"}"));
            // The reply carries the portal's previous tag, "home", before it becomes "away".
            Assert.Equal("home", r["old"]);
            Assert.Equal("away", GameHost.OnMain(() => Find<TeleportWorld>().GetText()));
        }

        [Fact]
        public void ConsumeItem()
        {
            var r = GameHost.Parse(GameHost.Call("consume_item", "{\"item\":\"CookedMeat\"}"));
            // A count of 4 left after one is eaten means the player started with five cooked meat.
            Assert.Equal(4.0, r["left"]);
            Assert.Equal(30.0, At(L(r, "foods"), 0)["health"]);
            Assert.Equal(55f, GameHost.OnMain(() => Player.m_localPlayer.GetMaxHealth()));
        }

        [Fact]
        public void RepairStatus()
        {
            var r = GameHost.Parse(GameHost.Call("repair_status"));
            Assert.Equal(2.0, r["worn"]);
            var axe = At(L(r, "items"), 0);
            Assert.Equal(true, axe["repairable"]);
            // A null "here" means no station that can repair the axe is within reach, while
            // "nearest" still names the closest workbench.
            Assert.Null(axe["here"]);
            Assert.Equal("Workbench", ((Dictionary<string, object>)axe["nearest"])["name"]);
        }

        [Fact]
        public void ToolState()
        {
            var r = GameHost.Parse(GameHost.Call("tool_state"));
            var uses = (Dictionary<string, object>)At(L(r, "tools"), 1)["uses"];
            Assert.Equal(80.0, ((Dictionary<string, object>)uses["place"])["left"]);
            Assert.Equal("AxeStone", ((Dictionary<string, object>)r["lowest"])["prefab"]);
        }

        [Fact]
        public void EveryToolAnswersNotInGameWithoutAPlayer()
        {
            // The local player is cleared on the main thread; every tool in the list must then
            // answer with an error matching not.in.game, where each dot matches any single
            // character.
            GameHost.OnMain(() => Player.m_localPlayer = null);
            string[][] calls =
            {
                new[] { "get_player", "{}" }, new[] { "get_inventory", "{}" }, new[] { "get_world", "{}" },
                new[] { "get_nearby", "{}" }, new[] { "get_containers", "{}" }, new[] { "get_signs", "{}" },
                new[] { "set_sign", "{\"id\":\"1:3\",\"text\":\"x\"}" }, new[] { "set_signs", "{\"signs\":[{\"id\":\"1:3\",\"text\":\"x\"}]}" },
                new[] { "interact_target", "{\"id\":\"1:2\"}" }, new[] { "set_portal_tag", "{\"id\":\"1:2\",\"tag\":\"x\"}" },
                new[] { "consume_item", "{\"item\":\"CookedMeat\"}" }, new[] { "repair_status", "{}" }, new[] { "tool_state", "{}" },
            };
            foreach (string[] c in calls)
                Assert.Matches("not.in.game", (string)GameHost.Parse(GameHost.Call(c[0], c[1]))["error"]);
        }

        [Fact]
        public void HarmlessMistakesGetTheCodesOwnError()
        {
            // Reads only the error field, so each line below names a tool, its faulty arguments
            // and the exact text expected back.
            string Error(string tool, string args) => (string)GameHost.Parse(GameHost.Call(tool, args))["error"];
            Assert.Equal("missing argument: item", Error("consume_item", "{}"));
            Assert.Equal("radius must be a number", Error("get_nearby", "{\"radius\":\"far\"}"));
            Assert.Equal("give the target's id or point", Error("set_portal_tag", "{\"tag\":\"x\"}"));
            Assert.Equal("signs must hold 1 to 50 entries", Error("set_signs", "{\"signs\":[]}"));
            Assert.Equal("not_found", Error("interact_target", "{\"id\":\"9:999\"}"));
            // The tag "elevenchars" is eleven characters long and is refused as too_long, while
            // the four-letter tag "away" in SetPortalTag is accepted.
            Assert.Equal("too_long", Error("set_portal_tag", "{\"point\":{\"x\":-2.5,\"y\":0,\"z\":1.5},\"tag\":\"elevenchars\"}"));
            // The player's reach: the door is 1.5 m from the start, not from 20 m away.
            StandAt(20f, 20f);
            // From (20, 20) the door at (0, -1.5) is about 27 m away, well past the player's
            // reach, so the same point used in InteractTarget now gives too_far.
            Assert.Equal("too_far", Error("interact_target", "{\"point\":{\"x\":0,\"y\":0,\"z\":-1.5}}"));
        }
    }
}
