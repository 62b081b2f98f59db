/*
 * Serves the tools to an MCP client over streamable HTTP: one endpoint, /mcp, that takes JSON-RPC
 * by POST. Each request runs on its own thread. A tool that touches the game runs on the main
 * thread through MainThreadDispatcher.RunBlocking; a tool that waits for game ticks itself runs on
 * the request thread, since wrapping it would have Pump wait for Pump. The reply goes out through an
 * IMcpTransport: one JSON body, a 202 for notifications, or a server-sent event stream when the
 * client accepts one. The tool catalogue is split over the McpServer.*Tools.cs files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ValheimMCP
{
    internal static partial class McpServer
    {
        /// <summary>
        /// Handle trims trailing slashes before comparing, so "/mcp/" matches this path but
        /// "/mcp/x" does not.
        /// </summary>
        public const string Path = "/mcp";
        /// <summary>
        /// Sent back in the initialize result. Nothing reads the version that the client asks for.
        /// </summary>
        private const string ProtocolVersion = "2025-03-26";
        /// <summary>
        /// How long Call waits for the main thread to run a tool before it answers with NoTick.
        /// </summary>
        private const int MainThreadMs = 5000;
        private const string NoTick = "the game did not tick (paused or quit)";

        /// <summary>
        /// Start sets this field and Stop clears it. Accept is given its own reference, so clearing
        /// the field does not pull the listener away from a running loop.
        /// </summary>
        private static HttpListener _listener;
        private static Thread _accept;

        // One tool: its name, description and input schema for tools/list, the function that
        // answers it (a JSON string, or PNG bytes), and whether that function must run on the
        // main thread.
        private sealed class Tool
        {
            /// <summary>
            /// Schema holds a finished JSON schema string built by Schema(). tools/list inserts it
            /// raw, without escaping.
            /// </summary>
            public string Name, Description, Schema;
            /// <summary>
            /// The result may be a JSON string, PNG bytes, a RenderResult or a CommandResult;
            /// Content converts each of these into MCP content.
            /// </summary>
            public Func<Dictionary<string, object>, object> Run;
            public bool OnMain;
        }

        /// <summary>
        /// Dispatch looks tools up by name with Find, so when two tools share a name, the one
        /// registered first answers.
        /// </summary>
        private static readonly List<Tool> Catalogue = new List<Tool>();

        /// <summary>
        /// The static constructor runs before McpServer is first used, so the catalogue is complete
        /// before Start or Handle can run. The call order here sets the order of tools/list.
        /// </summary>
        static McpServer()
        {
            AddWorldTools();
            AddAgentTools();
            AddMapTools();
            AddStationTools();
            AddWorkTools();
            AddPlanTools();
            AddTerrainTools();
        }

        // M: runs inside MainThreadDispatcher.RunBlocking.
        private static void M(string name, string description, string schema, Func<Dictionary<string, object>, object> run)
        {
            // Names are not checked for duplicates.
            Catalogue.Add(new Tool { Name = name, Description = description, Schema = schema, Run = run, OnMain = true });
        }

        // W: runs on the request thread, because it waits for game ticks itself.
        private static void W(string name, string description, string schema, Func<Dictionary<string, object>, object> run)
        {
            Catalogue.Add(new Tool { Name = name, Description = description, Schema = schema, Run = run, OnMain = false });
        }

        public static void Start(string address, int port)
        {
            _listener = new HttpListener();
            // HttpListener matches requests by this prefix. Start throws HttpListenerException
            // when the prefix cannot be registered.
            _listener.Prefixes.Add("http://" + address + ":" + port.ToString(CultureInfo.InvariantCulture) + "/");
            _listener.Start();
            var listener = _listener;
            // The thread is a background thread, so it does not keep the process alive.
            _accept = new Thread(() => Accept(listener)) { IsBackground = true, Name = "mcp-accept" };
            _accept.Start();
            Plugin.Log.LogInfo("MCP server listening on http://" + address + ":" + port + Path);
        }

        public static void Stop()
        {
            // Swapping the field out first makes a second Stop return early. Closing the listener
            // makes GetContext throw, and that ends Accept.
            var l = _listener;
            _listener = null;
            if (l == null) return;
            try { l.Close(); }
            catch (ObjectDisposedException) { }
        }

        private static void Accept(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext blocks until a request arrives. Once the listener is closed it
                // throws, and the loop returns.
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                // Each request gets a new background thread, so a slow tool holds up only its own
                // request.
                new Thread(() => Serve(ctx)) { IsBackground = true, Name = "mcp-request" }.Start();
            }
        }

        private static void Serve(HttpListenerContext ctx)
        {
            // The transport is created outside the try, so the catch can still use it to answer.
            var t = new HttpTransport(ctx);
            try
            {
                string body;
                // The whole body is read as UTF-8 before Handle runs.
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                Handle(ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath, body, t);
            }
            catch (Exception e)
            {
                // The id is null because the request's id may never have been read. If the
                // response was already closed, writing again throws, and that exception is
                // dropped.
                try { t.WriteJson(500, RpcError(null, -32603, e.Message)); }
                catch (Exception) { }
            }
        }

        // One HTTP request: a JSON-RPC message by POST on /mcp.
        internal static void Handle(string method, string path, string body, IMcpTransport t)
        {
            if (path.TrimEnd('/') != Path)
            {
                t.WriteJson(404, Json.Error("not found: " + path));
                return;
            }
            if (method != "POST")
            {
                t.WriteJson(405, Json.Error("use POST"));
                return;
            }
            // MiniJson returns null both for broken text and for the literal null, and both get
            // -32700. Any other non-object, such as an array or a number, gets -32600.
            object parsed = MiniJson.Parse(body);
            var msg = parsed as Dictionary<string, object>;
            if (msg == null)
            {
                t.WriteJson(400, parsed == null ? RpcError(null, -32700, "parse error") : RpcError(null, -32600, "invalid request"));
                return;
            }
            // MiniJson makes ids doubles or strings, and IdJson writes anything else as null. A
            // message with "id": null still counts as having an id.
            msg.TryGetValue("id", out object id);
            msg.TryGetValue("method", out object m);
            // A notification has no id, and a response has no method: neither gets an answer.
            if (!msg.ContainsKey("id") || !(m is string))
            {
                // Cancel's result is thrown away. Every other notification or response gets only a
                // 202 with no body.
                if (m as string == "notifications/cancelled") Cancel();
                t.WriteAccepted();
                return;
            }
            // When params is not an object, p is null. Dispatch copes with that for every method.
            string reply = Dispatch((string)m, msg.TryGetValue("params", out object p) ? p as Dictionary<string, object> : null, id);
            // The event stream carries exactly one event, the reply, and is then closed.
            if (t.AcceptsSse)
            {
                t.BeginSse();
                t.SendSse(reply);
                t.EndSse();
            }
            else t.WriteJson(200, reply);
        }

        private static string Dispatch(string method, Dictionary<string, object> p, object id)
        {
            switch (method)
            {
                case "initialize":
                    // serverInfo takes the plugin's name and version, and capabilities declares
                    // tools only.
                    return RpcResult(id, "{\"protocolVersion\":" + Json.Str(ProtocolVersion)
                        + ",\"capabilities\":{\"tools\":{}},\"serverInfo\":{\"name\":" + Json.Str(PluginInfo.Name)
                        + ",\"version\":" + Json.Str(PluginInfo.Version) + "}}");
                case "ping":
                    return RpcResult(id, "{}");
                case "tools/list":
                    // The whole catalogue is returned in one reply, with no paging cursor.
                    var sb = new StringBuilder("{\"tools\":[");
                    for (int i = 0; i < Catalogue.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        sb.Append("{\"name\":").Append(Json.Str(Catalogue[i].Name))
                          .Append(",\"description\":").Append(Json.Str(Catalogue[i].Description))
                          .Append(",\"inputSchema\":").Append(Catalogue[i].Schema).Append('}');
                    }
                    return RpcResult(id, sb.Append("]}").ToString());
                case "tools/call":
                    // When p is null, name is null and Find matches no tool, so the call returns
                    // here. The p.TryGetValue below is therefore reached only when p is not null.
                    string name = p != null && p.TryGetValue("name", out object n) ? n as string : null;
                    Tool tool = Catalogue.Find(x => x.Name == name);
                    if (tool == null) return RpcError(id, -32602, "unknown tool: " + name);
                    // When arguments is absent or is not an object, the tool gets an empty
                    // dictionary. Its readers then use their fallbacks or throw "missing
                    // argument".
                    var args = (p.TryGetValue("arguments", out object a) ? a as Dictionary<string, object> : null)
                        ?? new Dictionary<string, object>();
                    // A tool's failure travels inside the result as content with isError set. Only
                    // an unknown tool becomes a JSON-RPC error.
                    return RpcResult(id, Content(Call(tool, args)));
                default:
                    return RpcError(id, -32601, "method not found: " + method);
            }
        }

        private static object Call(Tool tool, Dictionary<string, object> args)
        {
            try
            {
                // W tools run right here on the request thread, with no time limit from
                // MainThreadMs.
                if (!tool.OnMain) return tool.Run(args);
                // A false return means the main thread did not run the tool within MainThreadMs,
                // so the answer is the NoTick error.
                if (!MainThreadDispatcher.RunBlocking(() => tool.Run(args), MainThreadMs, out object result, out Exception ex))
                    return Json.Error(NoTick);
                // An exception thrown on the main thread is thrown again here, so the catches
                // below treat it the same as one from a W tool.
                if (ex != null) throw ex;
                return result;
            }
            catch (ArgumentException e)
            {
                // Argument errors are answered without being logged. Any other exception is also
                // logged.
                return Json.Error(e.Message);
            }
            catch (Exception e)
            {
                // A fault inside a tool still answers this request, flagged as an error.
                Plugin.Log.LogError("[ValheimMCP] tool " + tool.Name + " threw: " + e);
                return Json.Error(e.Message);
            }
        }

        // The tool's answer as MCP content: JSON as text, flagged as an error when ok is false;
        // PNG bytes as an image; a console command's result as JSON.
        private static string Content(object result)
        {
            // A RenderResult with Png set becomes an image. Without Png, it becomes an error built
            // from rr.Error.
            if (result is RenderResult rr) result = rr.Png != null ? (object)rr.Png : Json.Error(rr.Error);
            if (result is CommandResult cr)
                result = "{\"ok\":" + (cr.Ok ? "true" : "false") + ",\"error\":" + Json.Str(cr.Error) + ",\"output\":" + Json.Array(cr.Output) + "}";
            // An image reply always has isError set to false.
            if (result is byte[] png)
                return "{\"content\":[{\"type\":\"image\",\"mimeType\":\"image/png\",\"data\":\""
                    + Convert.ToBase64String(png) + "\"}],\"isError\":false}";
            // A null result, or a type not handled above, becomes an error text.
            string text = result as string ?? Json.Error("the tool gave no answer");
            // isError is true only when the text parses to an object whose ok is exactly false.
            // {"ok":false,"error":"x"} is flagged, while {"items":[]} and non-JSON text are not.
            bool failed = MiniJson.Parse(text) is Dictionary<string, object> d && d.TryGetValue("ok", out object ok) && ok is bool b && !b;
            return "{\"content\":[{\"type\":\"text\",\"text\":" + Json.Str(text) + "}],\"isError\":" + (failed ? "true" : "false") + "}";
        }

        private static string IdJson(object id)
        {
            // Numeric ids arrive as doubles. The "R" format writes them so they round-trip: 7 is
            // written as 7 and 1.5 as 1.5.
            if (id is double d) return d.ToString("R", CultureInfo.InvariantCulture);
            // Booleans, objects and null are all written as null.
            return id is string s ? Json.Str(s) : "null";
        }

        private static string RpcResult(object id, string result)
        {
            return "{\"jsonrpc\":\"2.0\",\"id\":" + IdJson(id) + ",\"result\":" + result + "}";
        }

        private static string RpcError(object id, int code, string message)
        {
            return "{\"jsonrpc\":\"2.0\",\"id\":" + IdJson(id) + ",\"error\":{\"code\":"
                + code.ToString(CultureInfo.InvariantCulture) + ",\"message\":" + Json.Str(message) + "}}";
        }

        // Stops what the agent started; notifications/cancelled and the cancel tool end here. True
        // when it stopped anything: each is asked, none skipped.
        private static bool Cancel()
        {
            return Jobs.Cancel() | Blueprint.Cancel() | TerrainLevel.Cancel() | Actions.Cancel();
        }

        // ===== Arguments =====
        // A missing required argument, or one of the wrong type, throws ArgumentException, which
        // Call turns into the tool's error answer.

        private static string Str(Dictionary<string, object> a, string key, bool required = false)
        {
            // A null value counts as absent, so "key": null on a required argument throws "missing
            // argument".
            if (a.TryGetValue(key, out object v) && v != null)
            {
                if (v is string s) return s;
                throw new ArgumentException(key + " must be a string");
            }
            if (required) throw new ArgumentException("missing argument: " + key);
            return null;
        }

        private static float Num(Dictionary<string, object> a, string key, float fallback)
        {
            if (!a.TryGetValue(key, out object v) || v == null) return fallback;
            // Every JSON number is a double by this point, so a numeric string such as "5" throws
            // here.
            if (v is double d) return (float)d;
            throw new ArgumentException(key + " must be a number");
        }

        private static float Num(Dictionary<string, object> a, string key)
        {
            // This check separates a missing value from a present one. The fallback 0 is never
            // used, because the key is known to be present and not null.
            if (!a.ContainsKey(key) || a[key] == null) throw new ArgumentException("missing argument: " + key);
            return Num(a, key, 0f);
        }

        private static int Int(Dictionary<string, object> a, string key, int fallback)
        {
            // Math.Round rounds halves to even by default, so 2.5 gives 2 and 3.5 gives 4.
            return (int)Math.Round(Num(a, key, fallback));
        }

        private static bool Bool(Dictionary<string, object> a, string key, bool fallback)
        {
            if (!a.TryGetValue(key, out object v) || v == null) return fallback;
            if (v is bool b) return b;
            throw new ArgumentException(key + " must be true or false");
        }

        private static List<object> List(Dictionary<string, object> a, string key, bool required = false)
        {
            if (a.TryGetValue(key, out object v) && v != null)
            {
                // MiniJson produces arrays as List<object>, which is the only form accepted here.
                if (v is List<object> l) return l;
                throw new ArgumentException(key + " must be an array");
            }
            if (required) throw new ArgumentException("missing argument: " + key);
            return null;
        }

        private static List<string> Strings(Dictionary<string, object> a, string key, bool required = false)
        {
            // The result is null only when the key is absent and not required.
            List<object> l = List(a, key, required);
            if (l == null) return null;
            var r = new List<string>();
            foreach (object o in l)
            {
                // One element that is not a string rejects the whole array.
                if (!(o is string s)) throw new ArgumentException(key + " must be an array of strings");
                r.Add(s);
            }
            return r;
        }

        // {x,y,z} as a point; null when the key is absent.
        private static UnityEngine.Vector3? Point(Dictionary<string, object> a, string key)
        {
            if (!a.TryGetValue(key, out object v) || v == null) return null;
            if (!(v is Dictionary<string, object> p)) throw new ArgumentException(key + " must be an object {x,y,z}");
            // x and z are required, and y defaults to 0, so {"x":1,"z":2} becomes (1, 0, 2).
            return new UnityEngine.Vector3(Num(p, "x"), Num(p, "y", 0f), Num(p, "z"));
        }

        // The input schema: each field is "name:type", with a * after the name when required;
        // type is string, number, integer, boolean, object, or an array of them written type[].
        private static string Schema(params string[] fields)
        {
            var props = new StringBuilder();
            var required = new List<string>();
            foreach (string f in fields)
            {
                // Every field must contain a colon, because with no colon IndexOf returns -1 and
                // Substring throws.
                int colon = f.IndexOf(':');
                // For "text*:string", the name is "text*" and the type is "string". The star then
                // marks text as required.
                string name = f.Substring(0, colon), type = f.Substring(colon + 1);
                if (name.EndsWith("*"))
                {
                    name = name.TrimEnd('*');
                    required.Add(name);
                }
                if (props.Length > 0) props.Append(',');
                // For example, Schema("id:string", "text*:string") gives properties
                // {"id":{"type":"string"},"text":{"type":"string"}}, with text in the required
                // list.
                props.Append(Json.Str(name)).Append(':').Append(TypeJson(type));
            }
            return "{\"type\":\"object\",\"properties\":{" + props + "}"
                + (required.Count > 0 ? ",\"required\":" + Json.Array(required) : "") + "}";
        }

        private static string TypeJson(string type)
        {
            // The function calls itself once for each "[]", so "string[]" becomes an array of
            // strings and "number[][]" an array of arrays.
            if (type.EndsWith("[]")) return "{\"type\":\"array\",\"items\":" + TypeJson(type.Substring(0, type.Length - 2)) + "}";
            return "{\"type\":" + Json.Str(type) + "}";
        }

        // The HTTP side of one request.
        private sealed class HttpTransport : IMcpTransport
        {
            private readonly HttpListenerContext _ctx;

            public HttpTransport(HttpListenerContext ctx) { _ctx = ctx; }

            /// <summary>
            /// Any Accept header that contains text/event-stream chooses SSE, even one that also
            /// lists application/json. The match is case-sensitive.
            /// </summary>
            public bool AcceptsSse => (_ctx.Request.Headers["Accept"] ?? "").Contains("text/event-stream");

            public void WriteJson(int status, string body)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                _ctx.Response.StatusCode = status;
                _ctx.Response.ContentType = "application/json; charset=utf-8";
                // The length is the UTF-8 byte count, not the character count, because a non-ASCII
                // character takes several bytes.
                _ctx.Response.ContentLength64 = bytes.Length;
                _ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                // Close ends the response, so this transport can write nothing more after it.
                _ctx.Response.Close();
            }

            public void WriteAccepted()
            {
                _ctx.Response.StatusCode = 202;
                _ctx.Response.Close();
            }

            public void BeginSse()
            {
                _ctx.Response.StatusCode = 200;
                _ctx.Response.ContentType = "text/event-stream";
                _ctx.Response.Headers["Cache-Control"] = "no-cache";
                // Chunked encoding is set because the length is not known when the stream begins.
                _ctx.Response.SendChunked = true;
            }

            public void SendSse(string jsonMessage)
            {
                // Each message is framed as an SSE "message" event. Flush pushes it out at once
                // instead of leaving it buffered.
                byte[] bytes = Encoding.UTF8.GetBytes("event: message\ndata: " + jsonMessage + "\n\n");
                _ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                _ctx.Response.OutputStream.Flush();
            }

            public void EndSse()
            {
                // Closing the response ends the chunked stream, which tells the client the reply
                // is complete.
                _ctx.Response.Close();
            }
        }
    }
}
