/*
 * The rules Planting decides itself, on the example's tilled patch (radius 2 about 4, -4): which
 * spots the plant's needs refuse, and how a field is laid out. The sow_seeds job runs through these.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace ValheimMCP.Tests
{
    public class PlantingTests : WorldTest
    {
        private static PlantRequest Field(float x, float z, int count)
        {
            return new PlantRequest { Piece = "sapling_carrot", Mode = "field", X = x, Z = z, Angle = float.NaN, Count = count };
        }

        [Fact]
        public void DryRunRefusesSpotsByThePlantsNeeds()
        {
            var (json, results) = GameHost.OnMain(() =>
            {
                // A sapling already standing on the patch, and a floor 2 m over another spot.
                Object.Instantiate(ZNetScene.instance.GetPrefab("sapling_carrot"), new Vector3(5f, 0f, -3f), Quaternion.identity);
                Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), new Vector3(2.5f, 2f, -5f), Quaternion.identity);
                var req = new PlantRequest { Piece = "sapling_carrot", Mode = "points" };
                req.Points.AddRange(new[] { new Vector2(4f, -4f), new Vector2(4.3f, -4f), new Vector2(5.3f, -3f),
                    new Vector2(2.5f, -5f), new Vector2(0f, 3f), new Vector2(500f, 500f) });
                string reply = Planting.DryRun(req, out PlantPlan plan);
                return (reply, plan.Targets.ConvertAll(t => t.Result));
            });
            Assert.Equal(new List<string> { "ok", "too_close_to_planned", "crowds_neighbor", "no_sun", "not_cultivated", "no_ground" }, results);
            // The sow preview splices its block in before the last brace of an ok reply.
            Assert.StartsWith("{\"ok\":true", json);
            Assert.EndsWith("}", json);
            var targets = (List<object>)GameHost.Parse(json)["targets"];
            Assert.Equal(0.5, ((Dictionary<string, object>)targets[1])["limit"]);
            Assert.Equal("occupied", ((Dictionary<string, object>)targets[2])["cause"]);
        }

        [Fact]
        public void FieldGrowsOverTilledGroundAlongTheCrops()
        {
            var (untilled, capped, rows) = GameHost.OnMain(() =>
            {
                Player p = Player.m_localPlayer;
                string error = Planting.Resolve(p, Field(0f, 0f, 0), out PlantPlan none);
                // Nine crops a metre apart on a lattice turned 30 degrees.
                GameObject sapling = ZNetScene.instance.GetPrefab("sapling_carrot");
                for (int r = -1; r <= 1; r++)
                    for (int c = -1; c <= 1; c++)
                    {
                        SowLattice.Point(4f, -4f, 30f, 1f, r, c, out float x, out float z);
                        Object.Instantiate(sapling, new Vector3(x, 0f, z), Quaternion.identity);
                    }
                Planting.Resolve(p, Field(4.5f, -4f, 3), out PlantPlan few);
                Planting.Resolve(p, Field(4.5f, -4f, 0), out PlantPlan all);
                return (error, few, all);
            });
            Assert.Contains("not cultivated", untilled);
            Assert.True(capped.Capped);
            Assert.Equal(3, capped.Targets.Count);
            Assert.Equal("crops", rows.Axis);
            Assert.Equal(30f, rows.Angle, 1);
            // Every cell lies on the patch: tilled within 2 m, judged at the nearest 1 m vertex.
            Assert.All(rows.Targets, t => Assert.True(new Vector2(t.X - 4f, t.Z + 4f).magnitude < 2.8f));
            Assert.True(rows.Targets.Count > capped.Targets.Count);
        }
    }
}
