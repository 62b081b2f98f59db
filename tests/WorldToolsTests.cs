/*
 * Issue 2's world tools through tools/call on the example's world: one test per job, then the rules
 * the jobs rest on.
 */
using System.Collections.Generic;
using Xunit;

namespace ValheimMCP.Tests
{
    public class WorldToolsTests : WorldTest
    {
        [Fact]
        public void GetPlayer()
        {
            var p = GameHost.Parse(GameHost.Call("get_player"));
            Assert.Equal("Ragnar", p["name"]);
            Assert.Equal("AxeStone", ((Dictionary<string, object>)((List<object>)p["equipped"])[0])["prefab"]);
        }
    }
}
