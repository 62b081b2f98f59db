/*
 * Issue 5's gathering and travel jobs through tools/call on the example's world: harvesting the
 * raspberry bushes and walking through the portal to its twin; then the refusals they rest on.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace ValheimMCP.Tests
{
    /// <summary>
    /// Runs the harvest and portal tools through GameHost.Call and reads the parsed replies, whose
    /// numbers come back as doubles, so counts are compared as 2.0.
    /// </summary>
    public class HarvestTests : WorldTest
    {
        [Fact]
        public void Harvest()
        {
            // Looks within radius 20 for pickables whose names match "rasp", and allows at most
            // two picks.
            var r = GameHost.Parse(GameHost.Call("harvest", "{\"radius\":20,\"name\":\"rasp\",\"max\":2}"));
            Assert.Equal("completed", r["stopped"]);
            // The picked count stops at max: two bushes, though the run still reports completed.
            Assert.Equal(2.0, r["picked"]);
            // Nearest first from the player, then from each bush in turn.
            Assert.Equal(-6.0, At(L(r, "results"), 0)["x"]);
            Assert.Equal(-7.0, At(L(r, "results"), 1)["x"]);
            // Each pick lands in the inventory, so two picks leave two raspberries carried.
            Assert.Equal(2, Carried("Raspberry"));
        }

        [Fact]
        public void HarvestByIds()
        {
            // Takes the id of a real raspberry pickable, found on the main thread, so that the
            // second requested id is one the tool can resolve.
            string id = GameHost.OnMain(() => Interaction.IdOf(System.Array.Find(Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None), p => p.name.StartsWith("Raspberry")).gameObject));
            var r = GameHost.Parse(GameHost.Call("harvest", "{\"ids\":[\"9:9\",\"" + id + "\"],\"max\":2}"));
            // Results keep the order of the ids given. The unknown 9:9 reports not_found without
            // ending the run, and the bush after it is still picked.
            Assert.Equal("not_found", At(L(r, "results"), 0)["result"]);
            Assert.Equal("picked", At(L(r, "results"), 1)["result"]);
            // max has no default, so leaving it out is refused by name.
            Assert.Equal("missing argument: max", GameHost.Parse(GameHost.Call("harvest", "{\"radius\":20}"))["error"]);
            // A point needs both coordinates, so x alone is refused.
            Assert.Equal("give x and z together", GameHost.Parse(GameHost.Call("harvest", "{\"x\":-6,\"radius\":1,\"max\":3}"))["error"]);
        }

        [Fact]
        public void UsePortal()
        {
            // The point given is where the example's portal stands, and the reply's tag is that
            // portal's tag.
            var r = GameHost.Parse(GameHost.Call("use_portal", "{\"point\":{\"x\":-2.5,\"y\":0,\"z\":1.5}}"));
            Assert.Equal("arrived", r["stopped"]);
            Assert.Equal("home", r["tag"]);
            Vector3 at = GameHost.OnMain(() => Player.m_localPlayer.transform.position);
            // The player must end within 0.1 of the twin's arrival point, (30, 0, 31.5). The
            // message shows where the player did land.
            Assert.True(Vector3.Distance(at, new Vector3(30f, 0f, 31.5f)) < 0.1f, at.ToString());
        }

        [Fact]
        public void PortalRefusals()
        {
            // Retagging the portal to away leaves it with no partner sharing its tag, so
            // use_portal refuses with not_connected.
            GameHost.Call("set_portal_tag", "{\"point\":{\"x\":-2.5,\"y\":0,\"z\":1.5},\"tag\":\"away\"}");
            Assert.Equal("not_connected", GameHost.Parse(GameHost.Call("use_portal", "{\"point\":{\"x\":-2.5,\"y\":0,\"z\":1.5}}"))["error"]);
            // No portal stands at (0, 0, -2), so the reply is not_found.
            Assert.Equal("not_found", GameHost.Parse(GameHost.Call("use_portal", "{\"point\":{\"x\":0,\"y\":0,\"z\":-2}}"))["error"]);
        }
    }
}
