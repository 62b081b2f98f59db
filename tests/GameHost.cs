/*
 * The tests' host: the example's stand-in world with the plugin loaded as BepInEx would load it, a
 * frame loop on a thread of its own, and MCP calls over real HTTP to the running plugin. Fresh gives
 * each test a new world; OnMain runs test code on the frame thread, between two frames.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimMCP.Tests
{
    public static class GameHost
    {
        private static readonly HttpClient Http = new HttpClient();
        private static readonly ConcurrentQueue<Action> Work = new ConcurrentQueue<Action>();
        private static Thread _frames;
        private static int _port;
        private static long _frameCount;

        // The HTTP status of the last Rpc or Call.
        public static int LastStatus { get; private set; }

        // A new example world with the plugin freshly loaded; the first call also sets up the config
        // (a free port) and starts the frame thread.
        public static void Fresh()
        {
            if (_frames == null) Init();
            OnMain(() =>
            {
                if (Chainloader.ManagerObject != null) UnityEngine.Object.DestroyImmediate(Chainloader.ManagerObject);
                StandInHost.Reset();
                Chainloader.Reset();
                ExampleWorld.Build();
                Chainloader.Start(Program.Plugins);
            });
            Frames(3);
        }

        private static void Init()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "mcp-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, PluginInfo.Guid + ".cfg"), "[Server]\nPort = " + _port + "\n");
            _frames = new Thread(FrameLoop) { IsBackground = true, Name = "frames" };
            _frames.Start();
        }

        private static void FrameLoop()
        {
            while (true)
            {
                while (Work.TryDequeue(out Action a)) a();
                StandInHost.Frame();
                Interlocked.Increment(ref _frameCount);
                Thread.Sleep(2);
            }
        }

        public static T OnMain<T>(Func<T> f)
        {
            T result = default;
            Exception error = null;
            var done = new ManualResetEventSlim();
            Work.Enqueue(() =>
            {
                try { result = f(); }
                catch (Exception e) { error = e; }
                done.Set();
            });
            if (!done.Wait(30000)) throw new TimeoutException("the frame thread did not run the work");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        public static void OnMain(Action a)
        {
            OnMain(() => { a(); return 0; });
        }

        // Waits until n more frames have run.
        public static void Frames(int n)
        {
            long until = Interlocked.Read(ref _frameCount) + n;
            Until(() => Interlocked.Read(ref _frameCount) >= until, "the frame loop stopped");
        }

        // Waits until the agent runs a job, so that a call started on another thread is under way.
        public static void UntilBusy()
        {
            Until(() => (bool)Parse(Call("agent_status"))["busy"], "the agent never became busy");
        }

        // Polls until done, for 30 s at the most.
        public static void Until(Func<bool> done, string failure)
        {
            for (var watch = Stopwatch.StartNew(); !done(); Thread.Sleep(2))
                if (watch.ElapsedMilliseconds > 30000) throw new TimeoutException(failure);
        }

        // A JSON-RPC message posted to /mcp; the raw HTTP body comes back.
        public static string Rpc(string body, string accept = null)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + _port + McpServer.Path)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            // The plugin's listener is restarted by every Fresh: no connection outlives a request.
            req.Headers.ConnectionClose = true;
            if (accept != null) req.Headers.Add("Accept", accept);
            HttpResponseMessage resp = Http.Send(req);
            LastStatus = (int)resp.StatusCode;
            return resp.Content.ReadAsStringAsync().Result;
        }

        // tools/call: the tool's own JSON, checked to be flagged isError exactly when its ok is false.
        public static string Call(string tool, string argsJson = "{}")
        {
            string body = Rpc("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":"
                + Json.Str(tool) + ",\"arguments\":" + argsJson + "}}");
            var result = Parse(body)["result"] as Dictionary<string, object>;
            Assert.True(result != null, body);
            var content = (Dictionary<string, object>)((List<object>)result["content"])[0];
            string text = (string)content["text"];
            Assert.Equal(!(bool)Parse(text)["ok"], (bool)result["isError"]);
            return text;
        }

        public static Dictionary<string, object> Parse(string json)
        {
            return MiniJson.Parse(json) as Dictionary<string, object>;
        }
    }

    // A test on a fresh example world.
    public abstract class WorldTest
    {
        protected WorldTest()
        {
            GameHost.Fresh();
        }

        // Reading a tool's parsed JSON: the list under a key, the object at an index or under a key.
        protected static List<object> L(Dictionary<string, object> d, string key) => (List<object>)d[key];

        protected static Dictionary<string, object> At(List<object> l, int i) => (Dictionary<string, object>)l[i];

        protected static Dictionary<string, object> O(Dictionary<string, object> d, string key) => (Dictionary<string, object>)d[key];

        // A tool's parsed JSON.
        protected static Dictionary<string, object> Call(string tool, string args = "{}") => GameHost.Parse(GameHost.Call(tool, args));

        // How many of an example item the player carries.
        protected static int Carried(string prefab) =>
            GameHost.OnMain(() => Player.m_localPlayer.GetInventory().CountItems("$item_" + prefab.ToLowerInvariant()));

        // The prefab names of the placed pieces within 0.1 m of the point on the ground.
        protected static List<string> PiecesAt(float x, float z) => GameHost.OnMain(() =>
        {
            var near = new List<Piece>();
            Piece.GetAllPiecesInRadius(new Vector3(x, 0f, z), 0.1f, near);
            return near.ConvertAll(p => Interaction.PrefabOf(p.gameObject));
        });

        protected static void StandAt(float x, float z) => GameHost.OnMain(() => Player.m_localPlayer.transform.position = new Vector3(x, 0f, z));
    }
}
