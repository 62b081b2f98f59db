/*
 * Crafting, repair and the guardian power through tools/call on the example's world: one test per
 * job, then the rules and error paths they rest on (out of reach, out of materials, pulling what is
 * short, an upgrade).
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace ValheimMCP.Tests
{
    /// <summary>
    /// Each test starts on a new example world; the player starts 3.6 m from the workbench, too far
    /// to use it.
    /// </summary>
    public class CraftTests : WorldTest
    {
        /// <summary>
        /// This JSON fragment names the workbench by its position and is spliced into each call's
        /// arguments.
        /// </summary>
        private const string Bench = "\"point\":{\"x\":-3,\"y\":0,\"z\":-2}";

        /// <summary>
        /// This takes whichever station FindObjectsByType lists first as the workbench.
        /// </summary>
        private static CraftingStation Workbench() => Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None)[0];

        // The player steps up to the workbench, within its use distance.
        private static void AtBench() => StandAt(-3f, -0.8f);

        [Fact]
        public void Craft()
        {
            AtBench();
            var r = GameHost.Parse(GameHost.Call("craft", "{" + Bench + ",\"item\":\"Hammer\",\"count\":2}"));
            Assert.Equal("completed", r["stopped"]);
            Assert.Equal(2.0, r["produced"]);
            // The player already carried one hammer, so two were added.
            Assert.Equal(3, Carried("Hammer"));
            // The wood went from 20 to 14, so each hammer costs 3.
            Assert.Equal(14, Carried("Wood"));
        }

        [Fact]
        public void CraftRefusals()
        {
            string Error(string args) => (string)GameHost.Parse(GameHost.Call("craft", args))["error"];
            // A call with neither an item nor a recipe is refused before the station is checked.
            Assert.Equal("give the item or the recipe to craft", Error("{" + Bench + "}"));
            // The workbench stands 3.6 m from the start: too far to use.
            Assert.Equal("station_unusable", Error("{" + Bench + ",\"item\":\"Hammer\"}"));
            AtBench();
            // Wood has no recipe.
            Assert.Equal("unknown_recipe", Error("{" + Bench + ",\"item\":\"Wood\"}"));
            // Without the bench point, the hammer is reported as an unknown recipe too.
            Assert.Equal("unknown_recipe", Error("{\"item\":\"Hammer\"}"));
            GameHost.OnMain(() => Player.m_localPlayer.GetInventory().RemoveItem("$item_wood", 18));
            // The 2 wood left is short of the 3 a hammer needs.
            Assert.Equal("missing_requirements", Error("{" + Bench + ",\"item\":\"Hammer\"}"));
        }

        [Fact]
        public void CraftPullsWhatIsShortFromContainers()
        {
            AtBench();
            GameHost.OnMain(() => Player.m_localPlayer.GetInventory().RemoveItem("$item_wood", 18));
            var r = GameHost.Parse(GameHost.Call("craft", "{" + Bench + ",\"item\":\"AxeStone\",\"pull\":true}"));
            Assert.Equal(1.0, r["produced"]);
            var pulled = (Dictionary<string, object>)((List<object>)r["pulled"])[0];
            Assert.Equal("Wood", pulled["item"]);
            Assert.Equal(3.0, pulled["amount"]);
            // With 2 wood carried and 3 pulled from a chest, the stone axe costs 5 wood, and the
            // player is left with none.
            Assert.Equal(0, Carried("Wood"));
        }

        [Fact]
        public void CraftUpgradesTheLowestQualityCopy()
        {
            AtBench();
            // A second level for the axe, and an extension that raises the workbench to level 2.
            GameHost.OnMain(() =>
            {
                // The axe gets a second quality level to upgrade to.
                ObjectDB.instance.GetItemPrefab("AxeStone").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxQuality = 2;
                var ext = new GameObject("bench_extension").AddComponent<StationExtension>();
                ext.m_craftingStation = Workbench();
                // The extension stands 1 m from the workbench and is tied to it, which raises the
                // station's level.
                ext.transform.position = new Vector3(-3f, 0f, -3f);
            });
            var r = GameHost.Parse(GameHost.Call("craft", "{" + Bench + ",\"item\":\"AxeStone\",\"upgrade\":true}"));
            Assert.Equal("upgraded", r["result"]);
            Assert.Equal(2, GameHost.OnMain(() => Player.m_localPlayer.GetInventory().GetItem("$item_axestone").m_quality));
            // At quality 2 the axe has reached its new maximum, so a second upgrade is refused.
            Assert.Equal("max_quality", GameHost.Parse(GameHost.Call("craft", "{" + Bench + ",\"item\":\"AxeStone\",\"upgrade\":true}"))["error"]);
        }

        [Fact]
        public void CraftOptions()
        {
            // With no station window open, there is no station.
            Assert.Null(GameHost.Parse(GameHost.Call("craft_options"))["station"]);
            // The human opens the workbench's window; the options are those of that station.
            AtBench();
            GameHost.OnMain(() => Workbench().Interact(Player.m_localPlayer, false, false));
            var r = GameHost.Parse(GameHost.Call("craft_options"));
            var recipes = (List<object>)r["recipes"];
            Assert.Equal(2, recipes.Count);
            // 20 wood and 30 in the chest make ten axes.
            var axe = (Dictionary<string, object>)recipes.Find(o => (string)((Dictionary<string, object>)o)["item"] == "AxeStone");
            // The 50 wood counted (20 carried plus 30 in the chest), at 5 per axe, makes ten axes.
            Assert.Equal(10.0, axe["craftable"]);
        }

        [Fact]
        public void RepairItems()
        {
            // From the start position the bench is out of use range.
            Assert.Equal("station_unusable", GameHost.Parse(GameHost.Call("repair_items", "{" + Bench + "}"))["error"]);
            AtBench();
            var r = GameHost.Parse(GameHost.Call("repair_items", "{" + Bench + "}"));
            Assert.Equal(2, ((List<object>)r["repaired"]).Count);
            Assert.Empty((List<object>)r["stillWorn"]);
            // Repair restores the axe to full durability.
            Assert.Equal(100f, GameHost.OnMain(() => Player.m_localPlayer.GetInventory().GetItem("$item_axestone").m_durability));
        }

        [Fact]
        public void UseGuardianPower()
        {
            var r = GameHost.Parse(GameHost.Call("use_guardian_power"));
            Assert.Equal("GP_Swift", r["power"]);
            Assert.True(GameHost.OnMain(() => Player.m_localPlayer.GetSEMan().HaveStatusEffect("GP_Swift".GetStableHashCode())));
            // The power cannot be used again straight away.
            Assert.Equal("not_ready", GameHost.Parse(GameHost.Call("use_guardian_power"))["error"]);
        }
    }
}
