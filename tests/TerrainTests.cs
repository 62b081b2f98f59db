/*
 * Issue 6's terrain and safe-spot tools through tools/call on the example's world with the frame loop
 * running: one test per job, then the rules they rest on: a protected point is left alone, an area
 * past the limits is refused, a second level_area while one runs is busy and a cancel stops it, and a
 * spot walled off on all sides reads safe.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace ValheimMCP.Tests
{
    public class TerrainTests : WorldTest
    {
        // The mound's square, 4 m a side about its top at (14, 0), as sense_terrain reads it.
        private static List<object> Heights() => (List<object>)Call("sense_terrain", "{\"x\":14,\"z\":0,\"size\":4}")["height"];

        [Fact]
        public void SenseTerrain()
        {
            var t = Call("sense_terrain", "{\"x\":14,\"z\":0,\"size\":4}");
            Assert.Equal(5.0, t["nx"]);
            Assert.Equal(1.5, ((List<object>)t["height"])[12]);
            Assert.Equal(1.5, ((List<object>)t["base"])[12]);
            Assert.Equal(0.01, t["min"]);
        }

        [Fact]
        public void LevelAreaLowersTheMound()
        {
            // With the mound's top protected, the hoe levels around it and leaves the top alone.
            var r = Call("level_area", "{\"x1\":16,\"z1\":2,\"x2\":12,\"z2\":-2,\"y\":0,\"tolerance\":0.1,\"pickaxe\":false,\"protect\":[[14,0,1.5]]}");
            Assert.Equal(0.0, O(r, "protected")["belowMin"]);
            Assert.True((double)O(r, "ops")["level"] > 0);
            List<object> h = Heights();
            Assert.Equal(1.5, h[12]);
            Assert.Equal(0.0, h[1]);
            // Unprotected, the rest of the mound goes down too.
            r = Call("level_area", "{\"x1\":12,\"z1\":-2,\"x2\":16,\"z2\":2,\"y\":0,\"tolerance\":0.1}");
            Assert.Equal("completed", r["stopped"]);
            var ops = O(r, "ops");
            Assert.True((double)ops["level"] > 0 && (double)ops["pickaxe"] > 0, GameHost.Call("agent_status"));
            Assert.Equal(25.0, O(r, "after")["within"]);
            // A second measure sees the ground where the job left it.
            foreach (object y in Heights()) Assert.True((double)y <= 0.1, y.ToString());
            // With a goal, only its vertex is judged: no ground past the world's edge at x 64 stops nothing.
            Assert.Equal("completed", Call("level_area", "{\"x1\":60,\"z1\":-2,\"x2\":66,\"z2\":2,\"y\":0,\"goals\":[[61,0,0]]}")["stopped"]);
        }

        [Fact]
        public void AreaPastTheLimitsIsRefused()
        {
            Assert.Equal("the area's sides are limited to 32 m",
                Call("level_area", "{\"x1\":0,\"z1\":0,\"x2\":-40,\"z2\":10,\"y\":0}")["error"]);
            Assert.Equal("each side of the area is at most 64 m", Call("sense_terrain", "{\"x\":0,\"z\":0,\"size\":70}")["error"]);
            Assert.Equal("'mode' must be level, raiseOnly or lowerOnly",
                Call("level_area", "{\"x1\":0,\"z1\":0,\"x2\":4,\"z2\":4,\"y\":0,\"mode\":\"flat\"}")["error"]);
            Assert.Equal("protect entries must be [x, z, y] number triples",
                Call("level_area", "{\"x1\":0,\"z1\":0,\"x2\":4,\"z2\":4,\"y\":0,\"protect\":[[1,2]]}")["error"]);
        }

        [Fact]
        public void SecondLevelAreaIsBusyAndCancelStopsTheFirst()
        {
            const string Args = "{\"x1\":12,\"z1\":-2,\"x2\":16,\"z2\":2,\"y\":0}";
            Task<string> first = Task.Run(() => GameHost.Call("level_area", Args));
            GameHost.UntilBusy();
            string second = GameHost.Call("level_area", Args);
            string cancel = GameHost.Call("cancel");
            Assert.True(first.Wait(30000), second + cancel);
            Assert.True(true.Equals(GameHost.Parse(cancel)["cancelled"]), cancel);
            Assert.True("level_area is already running" == (string)GameHost.Parse(second)["error"], second + cancel + first.Result);
            Assert.True("cancelled" == (string)GameHost.Parse(first.Result)["stopped"], second + cancel + first.Result);
        }

        [Fact]
        public void CheckSafeSpot()
        {
            var r = Call("check_safe_spot");
            Assert.Equal("reachable", r["verdict"]);
            Assert.Equal("Humanoid", At(L(r, "reachers"), 0)["agent"]);
            // Walled off on all sides, the spot reads safe.
            StandAt(20f, -20f);
            r = Call("check_safe_spot");
            Assert.Equal("safe", r["verdict"]);
            Assert.Equal("no_path", At(L(r, "agents"), 0)["status"]);
        }

        [Fact]
        public void SafeSpotStateAndSettings()
        {
            var s = Call("safe_spot_set", "{\"route\":true,\"cut\":true}");
            Assert.Equal(false, s["auto"]);
            Assert.Equal(true, s["route"]);
            Call("check_safe_spot");
            // On level ground no wall cuts the spot off; the plan says so once it is computed.
            Dictionary<string, object> plan = null;
            for (int i = 0; i < 300 && (plan == null || (string)plan["reason"] == "computing"); i++)
            {
                Thread.Sleep(100);
                s = Call("safe_spot_state");
                plan = O(s, "cutPlan");
            }
            Assert.Equal("reachable", O(s, "last")["verdict"]);
            Assert.Equal("level_ground", plan["reason"]);
            Call("safe_spot_set", "{\"route\":false,\"cut\":false}");
        }
    }
}
