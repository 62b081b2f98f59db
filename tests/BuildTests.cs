/*
 * Issue 5's building jobs through tools/call on the example's world: placing pieces through the
 * placement ghost, sowing, repairing and removing a piece; then the rules and refusals they rest on.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace ValheimMCP.Tests
{
    public class BuildTests : WorldTest
    {
        private static int Carried(string item) => GameHost.OnMain(() => Player.m_localPlayer.GetInventory().CountItems("$item_" + item));

        // The placed pieces whose position lies within 0.1 m of the point.
        private static List<string> PiecesAt(float x, float y, float z) => GameHost.OnMain(() =>
        {
            var near = new List<Piece>();
            Piece.GetAllPiecesInRadius(new Vector3(x, y, z), 0.1f, near);
            return near.ConvertAll(p => Interaction.PrefabOf(p.gameObject));
        });

        private static void StandAt(float x, float z) => GameHost.OnMain(() => Player.m_localPlayer.transform.position = new Vector3(x, 0f, z));

        [Fact]
        public void Build()
        {
            var r = GameHost.Parse(GameHost.Call("build", "{\"piece\":\"wood_floor\",\"targets\":[{\"x\":2,\"z\":-4},{\"x\":4,\"z\":-4,\"rotation\":90}]}"));
            Assert.Equal("completed", r["stopped"]);
            Assert.Equal("placed", At(L(r, "targets"), 1)["result"]);
            Assert.Equal(90.0, At(L(r, "targets"), 1)["placedYaw"]);
            Assert.Equal(new List<string> { "wood_floor" }, PiecesAt(2f, 0f, -4f));
            Assert.Equal(new List<string> { "wood_floor" }, PiecesAt(4f, 0f, -4f));
            Assert.Equal(16, Carried("wood"));
        }

        [Fact]
        public void BuildConnectsToASnapPoint()
        {
            // The new floor's corner 2 goes onto corner 1 of the floor at (6, 0, 6), which is (7, 0, 5).
            var t = At(L(GameHost.Parse(GameHost.Call("build",
                "{\"piece\":\"wood_floor\",\"targets\":[{\"targetPiece\":{\"x\":6,\"y\":0,\"z\":6},\"targetSnap\":1,\"anchorSnap\":2}]}")), "targets"), 0);
            Assert.Equal("placed", t["result"]);
            Assert.Equal("wood_floor", t["targetPieceName"]);
            Assert.Equal(new List<string> { "wood_floor" }, PiecesAt(6f, 0f, 4f));
        }

        [Fact]
        public void BuildRefusals()
        {
            // A target the game's snapping pulls onto a neighbour is not placed, unless snapping is off.
            var r = GameHost.Parse(GameHost.Call("build", "{\"piece\":\"wood_floor\",\"targets\":[{\"x\":4.2,\"z\":3.8}]}"));
            Assert.Equal("snapped_away", At(L(r, "targets"), 0)["result"]);
            r = GameHost.Parse(GameHost.Call("build", "{\"piece\":\"wood_floor\",\"noSnap\":true,\"targets\":[{\"x\":4.2,\"z\":3.8}]}"));
            Assert.Equal("placed", At(L(r, "targets"), 0)["result"]);
            // A dry run neither walks nor places.
            r = GameHost.Parse(GameHost.Call("build", "{\"piece\":\"wood_floor\",\"dryRun\":true,\"targets\":[{\"x\":1,\"z\":-4},{\"x\":20,\"z\":-4}]}"));
            Assert.Equal("ok", At(L(r, "targets"), 0)["result"]);
            Assert.Equal("out_of_reach", At(L(r, "targets"), 1)["result"]);
            Assert.Empty(PiecesAt(1f, 0f, -4f));
            // Out of wood, nothing more is placed.
            GameHost.OnMain(() => Player.m_localPlayer.GetInventory().RemoveItem("$item_wood", 20));
            r = GameHost.Parse(GameHost.Call("build", "{\"piece\":\"wood_floor\",\"targets\":[{\"x\":1,\"z\":-4}]}"));
            Assert.Equal("out_of_materials", r["stopped"]);
            Assert.Equal("not_attempted", At(L(r, "targets"), 0)["result"]);
            Assert.StartsWith("unknown piece 'floor'; did you mean: wood_floor", GameHost.Parse(GameHost.Call("build",
                "{\"piece\":\"floor\",\"targets\":[{\"x\":1,\"z\":-4}]}"))["error"] as string);
            Assert.Contains("targetSnap", GameHost.Parse(GameHost.Call("build",
                "{\"piece\":\"wood_floor\",\"targets\":[{\"targetId\":\"1:7\"}]}"))["error"] as string);
        }

        [Fact]
        public void SowSeeds()
        {
            StandAt(2f, -2f);
            var r = GameHost.Parse(GameHost.Call("sow_seeds", "{\"piece\":\"sapling_carrot\",\"mode\":\"rows\",\"rows\":2,\"cols\":2,\"x\":4,\"z\":-4,\"angle\":0}"));
            Assert.Equal("completed", r["stopped"]);
            Assert.Equal(4.0, r["planted"]);
            Assert.Equal(16, Carried("carrotseeds"));
            Assert.Equal(new List<string> { "sapling_carrot" }, PiecesAt(3.745f, 0f, -4.255f));
        }

        [Fact]
        public void SowRefusesSpotsTooClose()
        {
            StandAt(2f, -2f);
            GameHost.Call("sow_seeds", "{\"piece\":\"sapling_carrot\",\"mode\":\"points\",\"points\":[[4,-4]]}");
            // Inside the planted carrot's radius; too close to the spot before it; fine; untilled.
            var r = GameHost.Parse(GameHost.Call("sow_seeds",
                "{\"piece\":\"sapling_carrot\",\"mode\":\"points\",\"points\":[[4.3,-4],[4.5,-4],[5.2,-4],[0,-6]],\"dryRun\":true}"));
            var results = ((List<object>)r["targets"]).ConvertAll(t => ((Dictionary<string, object>)t)["result"]);
            Assert.Equal(new List<object> { "crowds_neighbor", "too_close_to_planned", "ok", "not_cultivated" }, results);
            Assert.Equal(19, Carried("carrotseeds"));
        }

        [Fact]
        public void RepairPiece()
        {
            StandAt(7f, 3f);
            var r = GameHost.Parse(GameHost.Call("repair_piece", "{\"point\":{\"x\":8,\"y\":0,\"z\":6}}"));
            Assert.Equal("repaired", r["result"]);
            Assert.Equal(0.4, r["healthBefore"]);
            Assert.Equal(1.0, r["healthAfter"]);
        }

        [Fact]
        public void RemovePiece()
        {
            var r = GameHost.Parse(GameHost.Call("remove_piece", "{\"point\":{\"x\":0,\"y\":0,\"z\":-1.5},\"pickup\":true}"));
            Assert.Equal("removed", r["result"]);
            Assert.Equal("use", At(L(r, "picked"), 0)["by"]);
            Assert.Empty(PiecesAt(0f, 0f, -1.5f));
            Assert.Equal(24, Carried("wood"));
        }

        [Fact]
        public void PieceRefusals()
        {
            // Out of reach, a chest that still holds items, and something that is not a piece.
            Assert.Equal("too_far", GameHost.Parse(GameHost.Call("repair_piece", "{\"point\":{\"x\":8,\"y\":0,\"z\":6}}"))["error"]);
            Assert.Equal("cannot_remove_now", GameHost.Parse(GameHost.Call("remove_piece", "{\"point\":{\"x\":1.5,\"y\":0,\"z\":1.5}}"))["error"]);
            Assert.Equal(new List<string> { "piece_chest_wood" }, PiecesAt(1.5f, 0f, 1.5f));
            Assert.Equal("not_found", GameHost.Parse(GameHost.Call("remove_piece", "{\"point\":{\"x\":-6,\"y\":0,\"z\":-5}}"))["error"]);
        }
    }
}
