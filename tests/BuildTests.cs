/*
 * Issue 5's building jobs through tools/call on the example's world: placing pieces through the
 * placement ghost, sowing, repairing and removing a piece; then the rules and refusals they rest on.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace ValheimMCP.Tests
{
    /// <summary>
    /// Each test starts on a new example world, because the WorldTest constructor calls
    /// GameHost.Fresh, so pieces placed in one test never reach another.
    /// </summary>
    public class BuildTests : WorldTest
    {
        [Fact]
        public void Build()
        {
            // Only the second target sets a rotation, and the answer's targets come back in the
            // order they were given, which is why index 1 is the one checked for a yaw of 90.
            var r = GameHost.Parse(GameHost.Call("build", "{\"piece\":\"wood_floor\",\"targets\":[{\"x\":2,\"z\":-4},{\"x\":4,\"z\":-4,\"rotation\":90}]}"));
            Assert.Equal("completed", r["stopped"]);
            Assert.Equal("placed", At(L(r, "targets"), 1)["result"]);
            Assert.Equal(90.0, At(L(r, "targets"), 1)["placedYaw"]);
            Assert.Equal(new List<string> { "wood_floor" }, PiecesAt(2f, -4f));
            Assert.Equal(new List<string> { "wood_floor" }, PiecesAt(4f, -4f));
            // The player starts with 20 wood (TransferItems is left with 15 after moving 5), so
            // the two floors used 4 between them.
            Assert.Equal(16, Carried("Wood"));
        }

        [Fact]
        public void BuildConnectsToASnapPoint()
        {
            // The new floor's corner 2 goes onto corner 1 of the floor at (6, 0, 6), which is (7, 0, 5).
            var t = At(L(GameHost.Parse(GameHost.Call("build",
                "{\"piece\":\"wood_floor\",\"targets\":[{\"targetPiece\":{\"x\":6,\"y\":0,\"z\":6},\"targetSnap\":1,\"anchorSnap\":2}]}")), "targets"), 0);
            // The call has a single target, so its entry is at index 0.
            Assert.Equal("placed", t["result"]);
            Assert.Equal("wood_floor", t["targetPieceName"]);
            // The new floor's centre lands at (6, 4): its corner 2 lies 1 m along both x and z
            // from that centre, at (7, 5), which is corner 1 of the old floor.
            Assert.Equal(new List<string> { "wood_floor" }, PiecesAt(6f, 4f));
        }

        [Fact]
        public void BuildRefusals()
        {
            // A target the game's snapping pulls onto a neighbour is not placed, unless snapping is off.
            var r = GameHost.Parse(GameHost.Call("build", "{\"piece\":\"wood_floor\",\"targets\":[{\"x\":4.2,\"z\":3.8}]}"));
            // The point (4.2, 3.8) lies close enough to a placed piece for the game's snapping to
            // move it, so it is refused rather than placed somewhere else.
            Assert.Equal("snapped_away", At(L(r, "targets"), 0)["result"]);
            // With noSnap the very same point is accepted as given.
            r = GameHost.Parse(GameHost.Call("build", "{\"piece\":\"wood_floor\",\"noSnap\":true,\"targets\":[{\"x\":4.2,\"z\":3.8}]}"));
            Assert.Equal("placed", At(L(r, "targets"), 0)["result"]);
            // A dry run neither walks nor places.
            r = GameHost.Parse(GameHost.Call("build", "{\"piece\":\"wood_floor\",\"dryRun\":true,\"targets\":[{\"x\":1,\"z\":-4},{\"x\":20,\"z\":-4}]}"));
            // In a dry run (1, -4) is judged reachable from where the player stands, while (20,
            // -4) is not.
            Assert.Equal("ok", At(L(r, "targets"), 0)["result"]);
            Assert.Equal("out_of_reach", At(L(r, "targets"), 1)["result"]);
            // Even the reachable target leaves no piece behind.
            Assert.Empty(PiecesAt(1f, -4f));
            // Out of wood, nothing more is placed.
            GameHost.OnMain(() => Player.m_localPlayer.GetInventory().RemoveItem("$item_wood", 20));
            r = GameHost.Parse(GameHost.Call("build", "{\"piece\":\"wood_floor\",\"targets\":[{\"x\":1,\"z\":-4}]}"));
            // Removing 20 wood empties the player's starting stock, so the job stops as a whole
            // and the target is reported as not attempted rather than as a failure.
            Assert.Equal("out_of_materials", r["stopped"]);
            Assert.Equal("not_attempted", At(L(r, "targets"), 0)["result"]);
            // An unknown piece name is refused with an error that suggests close matches.
            Assert.StartsWith("unknown piece 'floor'; did you mean: wood_floor", GameHost.Parse(GameHost.Call("build",
                "{\"piece\":\"floor\",\"targets\":[{\"x\":1,\"z\":-4}]}"))["error"] as string);
            // A target given only by targetId is refused with an error that mentions targetSnap.
            Assert.Contains("targetSnap", GameHost.Parse(GameHost.Call("build",
                "{\"piece\":\"wood_floor\",\"targets\":[{\"targetId\":\"1:7\"}]}"))["error"] as string);
        }

        [Fact]
        public void SowSeeds()
        {
            // The player is moved next to the patch first, so every spot in the request is within
            // reach.
            StandAt(2f, -2f);
            // A 2 by 2 grid at angle 0 centred on (4, -4) asks for four saplings.
            var r = GameHost.Parse(GameHost.Call("sow_seeds", "{\"piece\":\"sapling_carrot\",\"mode\":\"rows\",\"rows\":2,\"cols\":2,\"x\":4,\"z\":-4,\"angle\":0}"));
            Assert.Equal("completed", r["stopped"]);
            Assert.Equal(4.0, r["planted"]);
            // The player starts with 20 seeds (the dry run test still counts 20 afterwards), so
            // the four saplings took one seed each.
            Assert.Equal(16, Carried("CarrotSeeds"));
            // This corner cell lies 0.255 m below the centre (4, -4) on both x and z.
            Assert.Equal(new List<string> { "sapling_carrot" }, PiecesAt(3.745f, -4.255f));
            // The cultivator's placement ghost, still over the last spot, is no neighbour of the saplings.
            foreach (Dictionary<string, object> e in L(Call("get_nearby", "{\"name\":\"sapling\"}"), "entities"))
                Assert.Equal("Healthy", e["plantStatus"]);
        }

        [Fact]
        public void SowDryRunJudgesEachSpotByThePlantsNeeds()
        {
            StandAt(2f, -2f);
            GameHost.OnMain(() =>
            {
                // A sapling already standing on the patch, and a roof 2 m over another spot.
                Object.Instantiate(ZNetScene.instance.GetPrefab("sapling_carrot"), new Vector3(5f, 0f, -3f), Quaternion.identity);
                // The roof hangs over the fourth point, (2.5, -5), and shades it.
                new GameObject("roof").AddComponent<BoxCollider>().transform.position = new Vector3(2.5f, 2f, -5f);
            });
            // The second point lies 0.3 m from the first planned spot, closer than the 0.5 m
            // limit; the last point, (500, 500), lies off the world's ground.
            var targets = L(Call("sow_seeds", "{\"piece\":\"sapling_carrot\",\"mode\":\"points\",\"dryRun\":true,"
                + "\"points\":[[4,-4],[4.3,-4],[5.3,-3],[2.5,-5],[0,3],[500,500]]}"), "targets");
            Assert.Equal(new List<object> { "ok", "too_close_to_planned", "crowds_neighbor", "no_sun", "not_cultivated", "no_ground" },
                targets.ConvertAll(t => ((Dictionary<string, object>)t)["result"]));
            Assert.Equal(0.5, At(targets, 1)["limit"]);
            Assert.Equal("occupied", At(targets, 2)["cause"]);
            // A dry run uses no seeds.
            Assert.Equal(20, Carried("CarrotSeeds"));
        }

        [Fact]
        public void SowFieldGrowsOverTilledGroundAlongTheCrops()
        {
            // The JSON object is left open on purpose, so that each call can append its own fields
            // and the closing brace.
            const string Field = "{\"piece\":\"sapling_carrot\",\"dryRun\":true,\"x\":4.5,\"z\":-4";
            // Sowing a field at untilled ground is refused outright, before any cells are laid
            // out.
            Assert.Contains("not cultivated", (string)Call("sow_seeds", "{\"piece\":\"sapling_carrot\",\"dryRun\":true,\"x\":0,\"z\":0}")["error"]);
            // Nine crops a metre apart on a lattice turned 30 degrees.
            GameHost.OnMain(() =>
            {
                // r and c run from -1 to 1, which gives nine crops.
                for (int r = -1; r <= 1; r++)
                    for (int c = -1; c <= 1; c++)
                    {
                        // SowLattice.Point turns the row and column into a position on a lattice
                        // centred at (4, -4), rotated 30 degrees, with cells 1 m apart.
                        SowLattice.Point(4f, -4f, 30f, 1f, r, c, out float x, out float z);
                        Object.Instantiate(ZNetScene.instance.GetPrefab("sapling_carrot"), new Vector3(x, 0f, z), Quaternion.identity);
                    }
            });
            // With count 3 the field stops at three targets and reports that it was capped.
            var capped = Call("sow_seeds", Field + ",\"count\":3}");
            Assert.Equal(true, capped["capped"]);
            Assert.Equal(3, L(capped, "targets").Count);
            // Without a count the field lines up with the crops already planted and takes their 30
            // degree angle.
            var all = Call("sow_seeds", Field + "}");
            Assert.Equal("crops", all["axis"]);
            Assert.Equal(30.0, (double)all["angle"], 1);
            // Every cell lies on the patch: tilled within 2 m, judged at the nearest 1 m vertex.
            foreach (Dictionary<string, object> t in L(all, "targets"))
                Assert.True(System.Math.Sqrt(System.Math.Pow((double)t["x"] - 4, 2) + System.Math.Pow((double)t["z"] + 4, 2)) < 2.8, t["x"] + ", " + t["z"]);
            // The 2.8 m bound allows 2 m of tilled ground plus up to about 0.71 m to the nearest 1
            // m vertex; the uncapped field must also hold more cells than the capped one.
            Assert.True(L(all, "targets").Count > 3);
        }

        [Fact]
        public void RepairPiece()
        {
            // At (7, 3) the player is about 3.16 m from the damaged piece at (8, 0, 6).
            StandAt(7f, 3f);
            var r = GameHost.Parse(GameHost.Call("repair_piece", "{\"point\":{\"x\":8,\"y\":0,\"z\":6}}"));
            Assert.Equal("repaired", r["result"]);
            // Health is reported as a fraction of the piece's maximum.
            Assert.Equal(0.4, r["healthBefore"]);
            Assert.Equal(1.0, r["healthAfter"]);
        }

        [Fact]
        public void RemovePiece()
        {
            var r = GameHost.Parse(GameHost.Call("remove_piece", "{\"point\":{\"x\":0,\"y\":0,\"z\":-1.5},\"pickup\":true}"));
            Assert.Equal("removed", r["result"]);
            // With pickup set, the first pickup is reported as done by use.
            Assert.Equal("use", At(L(r, "picked"), 0)["by"]);
            Assert.Empty(PiecesAt(0f, -1.5f));
            // The player had 20 wood, so removing the piece gave back 4.
            Assert.Equal(24, Carried("Wood"));
        }

        [Fact]
        public void PieceRefusals()
        {
            // Out of reach, a chest that still holds items, and something that is not a piece.
            Assert.Equal("too_far", GameHost.Parse(GameHost.Call("repair_piece", "{\"point\":{\"x\":8,\"y\":0,\"z\":6}}"))["error"]);
            // The chest at (1.5, 1.5) still holds items, so it cannot be removed and stays where
            // it is.
            Assert.Equal("cannot_remove_now", GameHost.Parse(GameHost.Call("remove_piece", "{\"point\":{\"x\":1.5,\"y\":0,\"z\":1.5}}"))["error"]);
            Assert.Equal(new List<string> { "piece_chest_wood" }, PiecesAt(1.5f, 1.5f));
            // The point (-6, -5) has something there, but nothing that is a piece.
            Assert.Equal("not_found", GameHost.Parse(GameHost.Call("remove_piece", "{\"point\":{\"x\":-6,\"y\":0,\"z\":-5}}"))["error"]);
        }
    }
}
