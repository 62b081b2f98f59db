/*
 * Stations and storage through tools/call on the example's world: loading, feeding and emptying the
 * smelter and the other station kinds, storing carried items, and the reads beside them (counts, load
 * options, store targets, item icons); then the rules and error paths they rest on (the wrong station
 * or input, a full input, nothing to feed or collect, a station that takes nothing, a full container).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using Xunit;

namespace ValheimMCP.Tests
{
    public class StationTests : WorldTest
    {
        // Next to the smelter's ore switch, which the player aims at from the start.
        private const string AtSmelter = "\"point\":{\"x\":0,\"y\":1.6,\"z\":2.55}";

        private static Smelter Smelter() => UnityEngine.Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None)[0];

        private static ZDO SmelterZdo() => GameHost.OnMain(() => Smelter().GetComponent<ZNetView>().GetZDO());

        private static Inventory Chest(string sign) => GameHost.OnMain(() =>
        {
            foreach (Container c in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                if (Containers.NearestSign(Containers.LoadedSigns(), c.transform.position) == sign) return c.GetInventory();
            return null;
        });

        // Coal from the world's Smelting chest, taken as a user would take it.
        private static void TakeCoal(int amount)
        {
            string chest = (string)At(L(Call("get_containers", "{\"item\":\"Coal\"}"), "containers"), 0)["id"];
            Call("transfer_items", "{\"from\":\"" + chest + "\",\"to\":\"player\",\"items\":[\"Coal\"],\"amount\":" + amount + "}");
        }

        [Fact]
        public void LoadStation()
        {
            var r = GameHost.Parse(GameHost.Call("load_station", "{\"item\":\"CopperOre\"}"));
            Assert.Equal("completed", r["stopped"]);
            Assert.Equal(10.0, r["loaded"]);
            Assert.Equal(10, GameHost.OnMain(() => Smelter().GetQueueSize()));
            Inventory chest = Chest("Smelting");
            Assert.Equal(0, GameHost.OnMain(() => StationLoad.CountOf(chest, "CopperOre")));
        }

        [Fact]
        public void LoadStationRefusals()
        {
            string Error(string item) => (string)GameHost.Parse(GameHost.Call("load_station", "{\"item\":\"" + item + "\"}"))["error"];
            Assert.Equal("unknown_item", Error("Gold"));
            Assert.Equal("wrong_input", Error("Coal"));
            Assert.Equal("wrong_station", Error("Wood"));
            // Turned round, the player aims at the door, which no load goes into.
            GameHost.OnMain(() => Player.m_localPlayer.SetLookDir(-Vector3.forward));
            GameHost.Frames(2);
            Assert.Equal("unsupported_station", Error("CopperOre"));
        }

        [Fact]
        public void FeedStation()
        {
            TakeCoal(5);
            var r = GameHost.Parse(GameHost.Call("feed_station", "{" + AtSmelter + ",\"fuel\":true,\"amount\":3}"));
            Assert.Equal("completed", r["stopped"]);
            Assert.Equal(3.0, r["done"]);
            Assert.Equal(3f, GameHost.OnMain(() => Smelter().GetFuel()));
            Assert.Equal(2, Carried("Coal"));
            // With fuel and ore the smelter makes a bar, which drops out in front of it.
            GameHost.Call("load_station", "{\"item\":\"CopperOre\"}");
            UntilMade(() => L(Call("get_nearby", "{\"name\":\"Copper\"}"), "entities").Exists(e => ((Dictionary<string, object>)e)["name"] as string == "Copper"),
                "copper bar");
        }

        [Fact]
        public void FeedStationRefusals()
        {
            string Stopped(string args) => (string)GameHost.Parse(GameHost.Call("feed_station", "{" + AtSmelter + "," + args + "}"))["stopped"];
            Assert.Equal("out_of_items", Stopped("\"fuel\":true"));
            ZDO zdo = SmelterZdo();
            GameHost.OnMain(() => zdo.Set(ZDOVars.s_fuel, 10f));
            TakeCoal(1);
            Assert.Equal("full", Stopped("\"fuel\":true"));
            Assert.Equal("bad_item", GameHost.Parse(GameHost.Call("feed_station", "{" + AtSmelter + ",\"fuel\":true,\"item\":\"Coal\"}"))["error"]);
            // The workbench is used, but takes nothing in and gives nothing back.
            Assert.Equal("unsupported", GameHost.Parse(GameHost.Call("collect_station", "{\"point\":{\"x\":-3,\"y\":0,\"z\":-2}}"))["error"]);
        }

        [Fact]
        public void CollectStation()
        {
            // Two ore wait in the queue of a smelter without fuel: the empty switch gives them back.
            ZDO zdo = SmelterZdo();
            GameHost.OnMain(() => { zdo.Set("item0", "CopperOre"); zdo.Set("item1", "CopperOre"); zdo.Set(ZDOVars.s_queued, 2); });
            var r = GameHost.Parse(GameHost.Call("collect_station", "{" + AtSmelter + "}"));
            Assert.Equal("completed", r["stopped"]);
            Assert.Equal(2, Carried("CopperOre"));
            Assert.Equal("nothing_ready", GameHost.Parse(GameHost.Call("collect_station", "{" + AtSmelter + "}"))["stopped"]);
            // Two bars ready with no ore queued: the empty switch hands them out.
            GameHost.OnMain(() => { zdo.Set(ZDOVars.s_spawnOre, "Copper"); zdo.Set(ZDOVars.s_spawnAmount, 2); });
            Assert.Equal("completed", GameHost.Parse(GameHost.Call("collect_station", "{" + AtSmelter + "}"))["stopped"]);
            Assert.Equal(2, Carried("Copper"));
        }

        // The stations beside the smelter: the fermenter in the workbench's hut, and the oven, fire, beehive and
        // sap collector in the open west.
        private const string Fermenter = "\"point\":{\"x\":-4.6,\"y\":0,\"z\":-2}";
        private const string Oven = "\"point\":{\"x\":-8,\"y\":0.8,\"z\":2}";
        private const string Fire = "\"point\":{\"x\":-6.5,\"y\":0,\"z\":1}";
        private const string Hive = "\"point\":{\"x\":-8,\"y\":0,\"z\":-0.6}";
        private const string Tap = "\"point\":{\"x\":-9.5,\"y\":0,\"z\":1}";

        private static Dictionary<string, object> Feed(string args) => Call("feed_station", "{" + args + "}");

        // Waits for what a station makes, asking every 0.1 s.
        private static void UntilMade(Func<bool> made, string what) =>
            GameHost.Until(() => { System.Threading.Thread.Sleep(100); return made(); }, "no " + what + " came out");

        // Collects once the station has made something.
        private static void CollectWhenReady(string at) =>
            UntilMade(() => (string)Call("collect_station", "{" + at + "}")["stopped"] != "nothing_ready", "product at " + at);

        [Fact]
        public void FeedAndCollectTheOtherStations()
        {
            StandAt(-3f, -0.8f);
            Assert.Equal("completed", Feed(Fermenter)["stopped"]);
            StandAt(-8f, 1f);
            Assert.Equal("completed", Feed(Oven + ",\"fuel\":true")["stopped"]);
            Assert.Equal("completed", Feed(Oven)["stopped"]);
            // While the dough bakes, a take waits instead of putting in more dough.
            Assert.Equal("nothing_ready", Call("collect_station", "{" + Oven + "}")["stopped"]);
            Assert.Equal(3, Carried("BreadDough"));
            Assert.Equal("completed", Feed(Fire + ",\"fuel\":true")["stopped"]);
            Assert.Equal("unsupported", Call("collect_station", "{" + Fire + "}")["error"]);
            Assert.Equal("unsupported", Feed(Hive)["error"]);
            Assert.Equal("unsupported", Feed(Tap)["error"]);

            CollectWhenReady(Oven);
            Assert.Equal(1, Carried("Bread"));
            CollectWhenReady(Hive);
            CollectWhenReady(Tap);
            Assert.True(Carried("Honey") > 0 && Carried("Sap") > 0);
            StandAt(-3f, -0.8f);
            CollectWhenReady(Fermenter);
            Assert.Equal(4, Carried("Mead"));
        }

        [Fact]
        public void LoadOptions()
        {
            var r = GameHost.Parse(GameHost.Call("load_options"));
            Assert.Equal("ore", ((Dictionary<string, object>)r["station"])["input"]);
            var ore = (Dictionary<string, object>)((List<object>)r["items"])[0];
            Assert.Equal("CopperOre", ore["item"]);
            Assert.Equal(10.0, ore["total"]);
            Assert.Equal(10.0, ore["room"]);
        }

        [Fact]
        public void CountItems()
        {
            var items = (List<object>)GameHost.Parse(GameHost.Call("count_items", "{\"items\":[\"Wood\",\"Gold\"]}"))["items"];
            var wood = (Dictionary<string, object>)items[0];
            Assert.Equal(20.0, wood["inventory"]);
            Assert.Equal(30.0, wood["containers"]);
            Assert.Equal("unknown_item", ((Dictionary<string, object>)items[1])["error"]);
        }

        [Fact]
        public void StoreTargets()
        {
            var items = (List<object>)GameHost.Parse(GameHost.Call("store_targets"))["items"];
            var meat = (Dictionary<string, object>)items[2];
            Assert.Equal("CookedMeat", meat["item"]);
            Assert.Equal("Food", ((Dictionary<string, object>)meat["target"])["sign"]);
        }

        [Fact]
        public void StoreItems()
        {
            var r = GameHost.Parse(GameHost.Call("store_items", "{\"items\":[\"Wood\",\"CookedMeat\"]}"));
            Assert.Equal("completed", r["stopped"]);
            Assert.Equal(2, ((List<object>)r["stored"]).Count);
            Assert.Equal(0, Carried("Wood"));
            Inventory chest = Chest("Building");
            Assert.Equal(50, GameHost.OnMain(() => StationLoad.CountOf(chest, "Wood")));
        }

        [Fact]
        public void StoreItemsKeepsWhatAFullContainerCannotTake()
        {
            Assert.Equal("missing argument: items", GameHost.Parse(GameHost.Call("store_items"))["error"]);
            Inventory chest = Chest("Building");
            GameHost.OnMain(() =>
            {
                chest.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
                chest.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 430);
            });
            var r = GameHost.Parse(GameHost.Call("store_items", "{\"items\":[\"Wood\"]}"));
            Assert.Equal("Container full", r["message"]);
            Assert.Equal("full", ((Dictionary<string, object>)((List<object>)r["kept"])[0])["reason"]);
            Assert.Equal(20, Carried("Wood"));
        }

        [Fact]
        public void ItemIcon()
        {
            string body = GameHost.Rpc("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"item_icon\",\"arguments\":{\"item\":\"Coal\"}}}");
            var content = (Dictionary<string, object>)((List<object>)((Dictionary<string, object>)GameHost.Parse(body)["result"])["content"])[0];
            Assert.Equal("image/png", content["mimeType"]);
            // The PNG's first pixel is the colour of the item's own cell in the atlas.
            byte[] png = Convert.FromBase64String((string)content["data"]);
            var pixels = new MemoryStream();
            using (var z = new ZLibStream(new MemoryStream(png, 41, png.Length - 41 - 16), CompressionMode.Decompress)) z.CopyTo(pixels);
            Color32 want = GameHost.OnMain(() =>
            {
                Sprite icon = ObjectDB.instance.GetItemPrefab("Coal").GetComponent<ItemDrop>().m_itemData.GetIcon();
                return (Color32)icon.texture.GetPixel((int)icon.textureRect.x, 0);
            });
            Assert.Equal(new[] { want.r, want.g, want.b, want.a }, pixels.ToArray()[1..5]);
            Assert.Equal("unknown item, or it has no icon", GameHost.Parse(GameHost.Call("item_icon", "{\"item\":\"Gold\"}"))["error"]);
        }
    }
}
