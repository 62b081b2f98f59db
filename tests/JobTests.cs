/*
 * Issue 7's saved jobs through tools/call on the example's world, with job and plan files written
 * into the test config: running a job's steps, its status and cancel; then the rules the runner
 * rests on: owner steps, resuming from the state file, a changed plan.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace ValheimMCP.Tests
{
    public class JobTests : WorldTest
    {
        public JobTests() => PlanTests.NewPlans(Jobs.JobsDir);

        // A job named name whose phases are given as JSON.
        private static void WriteJob(string name, string phases) => File.WriteAllText(Path.Combine(Jobs.JobsDir, name + ".json"),
            "{\"format\":\"valheimmcp-job/1\",\"name\":\"" + name + "\",\"site\":{\"x\":2,\"y\":0,\"z\":-4},\"phases\":" + phases + "}");

        private const string FloorAndSign = "{\"n\":1,\"steps\":[{\"id\":\"floor\",\"kind\":\"build_plan\",\"plan\":\"floors\"},"
            + "{\"id\":\"sign\",\"kind\":\"set_signs\",\"signs\":[{\"x\":1.5,\"y\":1.5,\"z\":1.5,\"text\":\"Tools\"}]}]}";

        private static List<object> Ran(Dictionary<string, object> r) =>
            ((List<object>)r["ran"]).ConvertAll(s => ((Dictionary<string, object>)s)["id"]);

        [Fact]
        public void RunJob()
        {
            // Ground already level checked first, then the floors and the sign, then floor b taken away.
            WriteJob("hut", "[{\"n\":0,\"steps\":[{\"id\":\"level\",\"kind\":\"level_area\",\"args\":{\"x1\":-3,\"z1\":-9,\"x2\":-1,\"z2\":-7,\"y\":0}}]},"
                + FloorAndSign + ",{\"n\":2,\"steps\":[{\"id\":\"unfloor\",\"kind\":\"remove_pieces\","
                + "\"pieces\":[{\"plan\":\"floors\",\"id\":\"b\",\"prefab\":\"wood_floor\",\"x\":0,\"y\":0,\"z\":0,\"yaw\":0}]}]}]");
            var r = GameHost.Parse(GameHost.Call("run_job", "{\"name\":\"hut\"}"));
            Assert.Equal("completed", r["stopped"]);
            Assert.Equal(new List<object> { "level", "floor", "sign", "unfloor" }, Ran(r));
            // The removal found floor b where the plan's state file says it was placed.
            Assert.Equal(new List<string> { "wood_floor" }, PiecesAt(2f, -4f));
            Assert.Empty(PiecesAt(4f, -4f));
            Assert.Single(L(GameHost.Parse(GameHost.Call("get_signs", "{\"radius\":30,\"contains\":\"Tools\"}")), "signs"));
            r = GameHost.Parse(GameHost.Call("job_status", "{\"name\":\"hut\"}"));
            Assert.Equal(4.0, r["done"]);
            Assert.Equal("completed", r["stopped"]);
            Assert.Contains("no job file", GameHost.Parse(GameHost.Call("run_job", "{\"name\":\"none\"}"))["error"] as string);
        }

        [Fact]
        public void StatusAndCancelWhileRunning()
        {
            PlanTests.WritePlan("far", "{\"pieces\":[{\"id\":\"f\",\"prefab\":\"wood_floor\",\"x\":-20,\"z\":-20}]}");
            WriteJob("far", "[{\"n\":1,\"steps\":[{\"id\":\"f\",\"kind\":\"build_plan\",\"plan\":\"far\"}]}]");
            Task<string> run = Task.Run(() => GameHost.Call("run_job", "{\"name\":\"far\"}"));
            GameHost.UntilBusy();
            var s = GameHost.Parse(GameHost.Call("job_status"));
            Assert.Equal(true, s["running"]);
            Assert.Equal("f", ((Dictionary<string, object>)s["current"])["id"]);
            Assert.StartsWith("a job is already running", GameHost.Parse(GameHost.Call("run_job", "{\"name\":\"far\"}"))["error"] as string);
            GameHost.Call("cancel");
            Assert.Equal("cancelled", GameHost.Parse(run.Result)["stopped"]);
        }

        [Fact]
        public void OwnerStepHaltsUntilConfirm()
        {
            WriteJob("owned", "[{\"n\":1,\"owner_before\":\"Is the site clear?\",\"steps\":[{\"id\":\"floor\",\"kind\":\"build_plan\",\"plan\":\"floors\"}]}]");
            var r = GameHost.Parse(GameHost.Call("run_job", "{\"name\":\"owned\"}"));
            Assert.Equal("waiting_owner", r["stopped"]);
            Assert.Equal("Is the site clear?", r["message"]);
            Assert.Empty(Ran(r));
            Assert.Empty(PiecesAt(2f, -4f));
            r = GameHost.Parse(GameHost.Call("run_job", "{\"name\":\"owned\",\"confirm\":true}"));
            Assert.Equal("completed", r["stopped"]);
            Assert.Equal(new List<object> { "floor" }, Ran(r));
        }

        [Fact]
        public void JobResumesFromItsStateAndRerunsAChangedPlan()
        {
            WriteJob("hut", "[" + FloorAndSign + "]");
            var r = GameHost.Parse(GameHost.Call("run_job", "{\"name\":\"hut\",\"maxSteps\":1}"));
            Assert.Equal("max_steps", r["stopped"]);
            r = GameHost.Parse(GameHost.Call("run_job", "{\"name\":\"hut\"}"));
            Assert.Equal(new List<object> { "sign" }, Ran(r));
            Assert.Equal("completed", r["stopped"]);
            // A third floor in the plan: only its step runs again, and only the new floor is placed.
            PlanTests.WritePlan("floors", PlanTests.Floors.Replace("]}", ",{\"id\":\"c\",\"prefab\":\"wood_floor\",\"target\":\"b\",\"targetSnap\":1,\"anchorSnap\":0}]}"));
            r = GameHost.Parse(GameHost.Call("run_job", "{\"name\":\"hut\"}"));
            Assert.Equal(new List<object> { "floor" }, Ran(r));
            Assert.Equal(new List<string> { "wood_floor" }, PiecesAt(6f, -4f));
            Assert.Equal(new List<string> { "wood_floor" }, PiecesAt(2f, -4f));
        }
    }
}
