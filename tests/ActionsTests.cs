/*
 * Issue 4's agent jobs through tools/call on the example's world with the frame loop running: one
 * test per job, then the rules they rest on: busy while a job runs, a job the game never ticked
 * lets go of the agent, the human's own input stops a job that watches it, a full container stops
 * a transfer, and a transfer asks another session for its chest first.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace ValheimMCP.Tests
{
    public class ActionsTests : WorldTest
    {
        private static Vector3 PlayerAt() => GameHost.OnMain(() => Player.m_localPlayer.transform.position);

        // The chest at x, z (the Building chest at 1.5, 1.5), by the id get_containers gives it.
        private static Container ChestAt(float x, float z, out string id)
        {
            Container c = GameHost.OnMain(() => System.Array.Find(Object.FindObjectsByType<Container>(FindObjectsSortMode.None),
                b => b.transform.position == new Vector3(x, 0f, z)));
            id = GameHost.OnMain(() => Containers.Id(Containers.NetView(c).GetZDO()));
            return c;
        }

        // A walk started on its own thread, far enough to still be under way while the test acts.
        private static Task<string> LongWalk()
        {
            Task<string> walk = Task.Run(() => GameHost.Call("move_to", "{\"x\":40,\"z\":0}"));
            GameHost.UntilBusy();
            return walk;
        }

        // The status line the HUD draws at the top of the screen.
        private static string HudLine() => GameHost.OnMain(() => System.Array.Find(
            Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None), t => t.name == "valheimmcp_agent_status").text);

        [Fact]
        public void MoveTo()
        {
            var r = Call("move_to", "{\"x\":6,\"z\":-2,\"stopDistance\":0.5}");
            Assert.Equal("arrived", r["stopped"]);
            Vector3 at = PlayerAt();
            Assert.True(new Vector2(at.x - 6f, at.z + 2f).magnitude <= 0.5f, at.ToString());
        }

        [Fact]
        public void FirstWalkToTheShelterIsBlockedAtItsWall()
        {
            // A fresh world's first path toward the walled shelter is the navmesh's first failed search.
            var r = Call("move_to", "{\"x\":20,\"z\":-20}");
            Assert.Equal("blocked", r["stopped"]);
            Assert.Equal("wood_wall", O(r, "blocker")["name"]);
            Assert.True(PlayerAt().z < -14f, PlayerAt().ToString());
        }

        [Fact]
        public void Swing()
        {
            var r = Call("swing", "{\"count\":2}");
            Assert.Equal("completed", r["stopped"]);
            Assert.Equal(2.0, r["started"]);
            // Each swing costs the axe's attack stamina, read from the player as the last one starts.
            Assert.True((double)r["stamina"] < 50.0, r["stamina"].ToString());
            Assert.Equal(1.0, Call("swing", "{\"secondary\":true}")["started"]);
        }

        [Fact]
        public void Control()
        {
            var r = Call("control", "{\"action\":\"jump\"}");
            Assert.Equal("completed", r["stopped"]);
            Assert.Equal(true, r["sawJump"]);
            Assert.StartsWith("unknown action", (string)Call("control", "{\"action\":\"fly\"}")["error"]);
        }

        [Fact]
        public void TransferItems()
        {
            Container chest = ChestAt(1.5f, 1.5f, out string id);
            var r = Call("transfer_items", "{\"from\":\"player\",\"to\":\"" + id + "\",\"items\":[\"wood\"],\"amount\":5}");
            Assert.Equal("completed", r["stopped"]);
            Assert.Equal(5.0, ((Dictionary<string, object>)((List<object>)r["moved"])[0])["amount"]);
            Assert.Equal(35, GameHost.OnMain(() => chest.GetInventory().CountItems("$item_wood")));
            Assert.Equal(15, Carried("Wood"));
            Assert.Equal("not_loaded", Call("transfer_items", "{\"from\":\"9:9\",\"to\":\"player\"}")["error"]);
            Assert.StartsWith("from and to are the same side", (string)Call("transfer_items", "{\"from\":\"player\",\"to\":\"player\"}")["error"]);
        }

        [Fact]
        public void TransferAsksAnotherSessionForItsChest()
        {
            // The Neighbour chest, which the second session hands over when asked.
            Container chest = ChestAt(-6f, 2f, out string id);
            var r = Call("transfer_items", "{\"from\":\"" + id + "\",\"to\":\"player\",\"items\":[\"Copper\"]}");
            Assert.Equal("completed", r["stopped"]);
            Assert.Equal(5, Carried("Copper"));
            // Given back to that session, which now has it open and refuses.
            GameHost.OnMain(() =>
            {
                Containers.NetView(chest).GetZDO().SetOwner(2L);
                ZNet.instance.GetPeer(2L).SetOpen(chest, true);
            });
            r = Call("transfer_items", "{\"from\":\"" + id + "\",\"to\":\"player\"}");
            Assert.Equal("in_use", r["error"]);
            Assert.Equal(8, GameHost.OnMain(() => chest.GetInventory().CountItems("$item_raspberry")));
        }

        [Fact]
        public void StatusHudBusyAndCancel()
        {
            Assert.Equal(false, Call("agent_status")["busy"]);
            Task<string> walk = LongWalk();
            Assert.StartsWith("walking to 40, 0", (string)Call("agent_status")["doing"]);
            GameHost.Frames(2);
            Assert.StartsWith("Agent: walking to 40, 0", HudLine());
            Assert.Equal("busy", Call("swing")["error"]);
            Assert.Equal(true, Call("cancel")["cancelled"]);
            Assert.Equal("cancelled", GameHost.Parse(walk.Result)["stopped"]);
            GameHost.Frames(2);
            Assert.Equal("Agent: cancelled by the agent", HudLine());
            Assert.Equal(false, Call("cancel")["cancelled"]);
        }

        [Fact]
        public void JobTheGameNeverTickedLetsGo()
        {
            // The frame thread stays frozen until the call has answered.
            var frozen = new ManualResetEventSlim();
            var thaw = new ManualResetEventSlim();
            Task freeze = Task.Run(() => GameHost.OnMain(() => { frozen.Set(); thaw.Wait(20000); }));
            Assert.True(frozen.Wait(30000));
            string error = (string)Call("control", "{\"action\":\"jump\",\"holdMs\":0}")["error"];
            thaw.Set();
            freeze.Wait();
            Assert.Equal("timed out waiting for the game to tick", error);
            Assert.Equal("completed", Call("swing")["stopped"]);
        }

        [Fact]
        public void HumanInputStopsAWalk()
        {
            Task<string> walk = LongWalk();
            GameHost.OnMain(() => ZInput.Press("Backward"));
            try { Assert.Equal("human_input", GameHost.Parse(walk.Result)["stopped"]); }
            finally { GameHost.OnMain(() => ZInput.Release("Backward")); }
        }

        [Fact]
        public void TransferIntoAFullContainerStops()
        {
            Container chest = ChestAt(1.5f, 1.5f, out string id);
            GameHost.OnMain(() =>
            {
                Inventory inv = chest.GetInventory();
                inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
                while (inv.GetEmptySlots() > 0) inv.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 50);
            });
            var r = Call("transfer_items", "{\"from\":\"player\",\"to\":\"" + id + "\",\"items\":[\"Wood\"]}");
            Assert.Equal("target_full", r["stopped"]);
            Assert.Empty((List<object>)r["moved"]);
        }
    }
}
