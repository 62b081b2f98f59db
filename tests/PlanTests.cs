/*
 * Issue 7's plan jobs through tools/call on the example's world, with plan files written into the
 * test config's plans folder: building a plan, its preview and clearing it, the sow preview; then
 * the rules they rest on.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace ValheimMCP.Tests
{
    public class PlanTests : WorldTest
    {
        // Floor "b" snaps its corner 0 onto corner 1 of floor "a", so it stands at (4, 0, -4); b comes first.
        internal const string Floors = "{\"pieces\":[{\"id\":\"b\",\"prefab\":\"wood_floor\",\"target\":\"a\",\"targetSnap\":1,\"anchorSnap\":0},"
            + "{\"id\":\"a\",\"prefab\":\"wood_floor\",\"x\":2,\"z\":-4}]}";

        public PlanTests() => NewPlans();

        // Empties the plans folder and the other folders given, then writes the floors plan: each plan and job test starts so.
        internal static void NewPlans(params string[] more)
        {
            foreach (string dir in new List<string>(more) { Blueprint.PlansDir })
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            WritePlan("floors", Floors);
        }

        internal static void WritePlan(string name, string json) => File.WriteAllText(Path.Combine(Blueprint.PlansDir, name + ".json"), json);

        private static Dictionary<string, object> Row(Dictionary<string, object> r, int i) => (Dictionary<string, object>)((List<object>)r["pieces"])[i];

        [Fact]
        public void BuildPlan()
        {
            var r = GameHost.Parse(GameHost.Call("build_plan", "{\"name\":\"floors\"}"));
            Assert.Equal("completed", r["stopped"]);
            Assert.Equal(2.0, r["placed"]);
            Assert.Equal("placed", Row(r, 0)["result"]);
            Assert.Equal(new List<string> { "wood_floor" }, PiecesAt(2f, -4f));
            Assert.Equal(new List<string> { "wood_floor" }, PiecesAt(4f, -4f));
            // The state file keeps where each piece was placed.
            var done = (Dictionary<string, object>)GameHost.Parse(File.ReadAllText((string)r["stateFile"]))["done"];
            Assert.Equal(4.0, ((Dictionary<string, object>)done["b"])["x"]);
            // Built again, both stand: nothing more is placed.
            r = GameHost.Parse(GameHost.Call("build_plan", "{\"name\":\"floors\"}"));
            Assert.Equal("completed", r["stopped"]);
            Assert.Equal(0.0, r["placed"]);
        }

        [Fact]
        public void PreviewPlanAndClear()
        {
            var r = GameHost.Parse(GameHost.Call("preview_plan", "{\"name\":\"floors\",\"color\":\"#ff0000\"}"));
            Assert.Equal(2.0, r["shown"]);
            Assert.Equal(2.0, r["ready"]);
            // A ghost stands where b would, and is no placed piece.
            Assert.Single(GameHost.OnMain(() => System.Array.FindAll(Object.FindObjectsByType<Piece>(FindObjectsSortMode.None),
                p => Vector3.Distance(p.transform.position, new Vector3(4f, 0f, -4f)) < 0.01f)));
            Assert.Empty(PiecesAt(4f, -4f));
            r = GameHost.Parse(GameHost.Call("clear_preview"));
            Assert.Equal(2.0, r["cleared"]);
            Assert.Equal("floors", r["plan"]);
            Assert.StartsWith("bad color", GameHost.Parse(GameHost.Call("preview_plan", "{\"name\":\"floors\",\"color\":\"mauvish\"}"))["error"] as string);
        }

        [Fact]
        public void SowPreview()
        {
            StandAt(2f, -2f);
            var r = GameHost.Parse(GameHost.Call("sow_seeds", "{\"piece\":\"sapling_carrot\",\"mode\":\"points\",\"points\":[[4,-4],[0,-6]],\"preview\":true}"));
            Assert.Equal(1.0, ((Dictionary<string, object>)r["preview"])["shown"]);
            Assert.Equal("sow", GameHost.Parse(GameHost.Call("clear_preview", "{\"kind\":\"sow\"}"))["kind"]);
        }

        [Fact]
        public void SnappedPieceWaitsForItsTarget()
        {
            var r = GameHost.Parse(GameHost.Call("build_plan", "{\"name\":\"floors\",\"dryRun\":true}"));
            Assert.Equal("waiting_for: a", Row(r, 0)["result"]);
            Assert.Equal("target", Row(r, 0)["cause"]);
            Assert.Equal("ok", Row(r, 1)["result"]);
            Assert.Equal(new List<object> { "a" }, r["wouldPlace"]);
            Assert.Empty(PiecesAt(2f, -4f));
            // One piece only: the target goes first, though b comes first in the plan.
            r = GameHost.Parse(GameHost.Call("build_plan", "{\"name\":\"floors\",\"maxPieces\":1}"));
            Assert.Equal("max_pieces", r["stopped"]);
            Assert.Equal("placed", Row(r, 1)["result"]);
            Assert.Empty(PiecesAt(4f, -4f));
        }

        [Fact]
        public void SecondBuildPlanIsRefused()
        {
            // Far enough that the walk keeps the first run busy.
            WritePlan("far", "{\"pieces\":[{\"id\":\"f\",\"prefab\":\"wood_floor\",\"x\":-20,\"z\":-20}]}");
            Task<string> first = Task.Run(() => GameHost.Call("build_plan", "{\"name\":\"far\"}"));
            GameHost.UntilBusy();
            Assert.StartsWith("a plan is already running", GameHost.Parse(GameHost.Call("build_plan", "{\"name\":\"far\"}"))["error"] as string);
            GameHost.Call("cancel");
            Assert.Equal("cancelled", GameHost.Parse(first.Result)["stopped"]);
            Assert.Contains("no plan file", GameHost.Parse(GameHost.Call("build_plan", "{\"name\":\"none\"}"))["error"] as string);
            Assert.Contains("not a building piece", GameHost.Parse(GameHost.Call("build_plan",
                "{\"plan\":{\"pieces\":[{\"id\":\"x\",\"prefab\":\"Wood\",\"x\":1,\"z\":1}]}}"))["error"] as string);
        }
    }
}
