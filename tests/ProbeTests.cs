/*
 * Issue 3's threat, cover, probe, piece and path tools through tools/call on the example's world:
 * one test per job, then the rules and error paths the jobs rest on.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimMCP.Tests
{
    public class ProbeTests : WorldTest
    {
        [Fact]
        public void ThreatsAndTheLastHit()
        {
            var r = GameHost.Parse(GameHost.Call("get_threats"));
            Assert.Equal("Wolf", At(L(r, "hostiles"), 0)["name"]);
            Assert.Null(r["lastDamage"]);
            // A bite from the wolf reaches Threats through its patch on the player's OnDamaged.
            GameHost.OnMain(() =>
            {
                var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 5f } };
                hit.SetAttacker(Character.GetAllCharacters().Find(c => c.m_name == "Wolf"));
                Player.m_localPlayer.Damage(hit);
            });
            var last = O(GameHost.Parse(GameHost.Call("get_threats")), "lastDamage");
            Assert.Equal("Wolf", last["attackerName"]);
            Assert.Equal(5.0, last["amount"]);
        }

        [Fact]
        public void CoverOfTheWorkbenchFollowsItsRoof()
        {
            Dictionary<string, object> Bench()
            {
                var piece = At(L(GameHost.Parse(GameHost.Call("check_cover", "{\"x\":-3,\"z\":-2}")), "pieces"), 0);
                Assert.Equal("piece_workbench", piece["prefab"]);
                return At(L(piece, "checks"), 0);
            }
            var check = Bench();
            Assert.Equal(true, check["ok"]);
            Assert.Equal(true, check["underRoof"]);
            Assert.StartsWith("wood_roof", (string)check["roofBy"]);
            // Without its roof the bench stands in the open.
            GameHost.OnMain(() => ZNetScene.instance.Destroy(Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
                .First(p => p.m_name == "Wood roof").gameObject));
            check = Bench();
            Assert.Equal(false, check["underRoof"]);
            Assert.Contains("no roof straight above", L(check, "problems"));
            Assert.True((double)check["blocked"] < 12);
        }

        [Fact]
        public void WayAndGroundProbes()
        {
            var way = GameHost.Parse(GameHost.Call("probe_way", "{\"x\":6,\"z\":3}"));
            Assert.Equal("piece_chest_wood", O(way, "blocker")["name"]);
            var points = L(GameHost.Parse(GameHost.Call("probe_ground", "{\"points\":[[0,5],[6,6],[100,100]]}")), "points");
            Assert.Equal(true, At(points, 0)["standable"]);
            Assert.Equal(0.2, At(points, 1)["y"]);
            Assert.Equal("no_ground", At(points, 2)["reason"]);
        }

        [Fact]
        public void PiecesAndTheirSupport()
        {
            var pieces = L(GameHost.Parse(GameHost.Call("inspect_pieces", "{\"x\":6,\"y\":0,\"z\":6,\"radius\":3,\"name\":\"wall\"}")), "pieces");
            var lower = At(pieces, 0);
            var upper = At(pieces, 1);
            Assert.Equal(0.2, O(lower, "position")["y"]);
            Assert.Equal(lower["id"], L(upper, "supportedBy")[0]);
            var placed = GameHost.Parse(GameHost.Call("predict_support", "{\"prefab\":\"wood_wall\",\"x\":20,\"y\":3,\"z\":20}"));
            Assert.Equal(false, placed["wouldStand"]);
            // The upper wall stands on the lower one alone: taking the lower away takes it down.
            var removal = GameHost.Parse(GameHost.Call("predict_removal", "{\"ids\":[\"" + lower["id"] + "\"]}"));
            Assert.Equal(upper["id"], At(L(removal, "wouldFall"), 0)["id"]);
        }

        [Fact]
        public void PathToAPointWithAPing()
        {
            var r = GameHost.Parse(GameHost.Call("find_path", "{\"x\":20,\"z\":10,\"ping\":true}"));
            Assert.Equal(true, r["found"]);
            Assert.Equal(true, r["pinged"]);
            var next = O(r, "next");
            Assert.True(GameHost.OnMain(() => Minimap.instance.GetPins().Exists(p => p.m_type == Minimap.PinType.Ping
                && Mathf.Approximately(p.m_pos.x, (float)(double)next["x"]))));
            Assert.Equal("unknown agent 'Dragon'; use one of Small, Humanoid",
                GameHost.Parse(GameHost.Call("find_path", "{\"x\":20,\"z\":10,\"agent\":\"Dragon\"}"))["error"]);
        }

        [Fact]
        public void NoPathDownFromTheChestTop()
        {
            // The chest's top is 0.8 m above the ground, more than a step: standing on it, the
            // ground is out of reach.
            GameHost.OnMain(() => Player.m_localPlayer.transform.position = new Vector3(1.5f, 0.8f, 1.5f));
            var r = GameHost.Parse(GameHost.Call("find_path", "{\"x\":20,\"z\":10,\"waitMs\":0}"));
            Assert.Equal(false, r["found"]);
            Assert.Equal("no", r["reachable"]);
        }
    }
}
