/*
 * The MCP server as a client meets it over HTTP: the handshake and the tool list, the JSON-RPC error
 * codes, notifications, the method rule and the event stream.
 */
using System.Collections.Generic;
using System.Net.Http;
using Xunit;

namespace ValheimMCP.Tests
{
    /// <summary>
    /// Talks to the running server over raw HTTP JSON-RPC, and checks ids, status codes and framing
    /// rather than tool results.
    /// </summary>
    public class ServerTests : WorldTest
    {
        /// <summary>
        /// Returns the JSON-RPC error object, whose code and message the facts read.
        /// </summary>
        private static Dictionary<string, object> Error(string body) => (Dictionary<string, object>)GameHost.Parse(body)["error"];

        [Fact]
        public void InitializeAndListTools()
        {
            var init = GameHost.Parse(GameHost.Rpc("{\"jsonrpc\":\"2.0\",\"id\":\"a\",\"method\":\"initialize\",\"params\":{}}"));
            // A string id is echoed back unchanged.
            Assert.Equal("a", init["id"]);
            Assert.Equal(PluginInfo.Name, ((Dictionary<string, object>)((Dictionary<string, object>)init["result"])["serverInfo"])["name"]);

            // A numeric id comes back as a number, which the parser reads as the double 7.0.
            var list = GameHost.Parse(GameHost.Rpc("{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"tools/list\"}"));
            Assert.Equal(7.0, list["id"]);
            // Indexes the listed tools by name so that each expected one is a single lookup.
            var tools = new Dictionary<string, Dictionary<string, object>>();
            foreach (object t in (List<object>)((Dictionary<string, object>)list["result"])["tools"])
                tools[(string)((Dictionary<string, object>)t)["name"]] = (Dictionary<string, object>)t;
            foreach (string name in new[] { "get_player", "get_inventory", "get_world", "get_nearby", "get_containers", "get_signs",
                "set_sign", "set_signs", "interact_target", "set_portal_tag", "consume_item", "repair_status", "tool_state" })
                Assert.True(tools.ContainsKey(name), name);
            // item is the only required argument of consume_item.
            var schema = (Dictionary<string, object>)tools["consume_item"]["inputSchema"];
            Assert.Equal(new List<object> { "item" }, schema["required"]);
        }

        [Fact]
        public void JsonRpcErrorCodes()
        {
            // Malformed JSON gives the JSON-RPC parse error -32700 with HTTP status 400.
            Assert.Equal(-32700.0, Error(GameHost.Rpc("{not json"))["code"]);
            Assert.Equal(400, GameHost.LastStatus);
            // A JSON array is not accepted as a request, so the code is -32600, invalid request.
            Assert.Equal(-32600.0, Error(GameHost.Rpc("[1,2]"))["code"]);
            // An unknown method gives -32601, method not found.
            Assert.Equal(-32601.0, Error(GameHost.Rpc("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/nope\"}"))["code"]);
            var unknown = Error(GameHost.Rpc("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"fly\"}}"));
            // An unknown tool name counts as invalid params, -32602, and the message names the
            // tool.
            Assert.Equal(-32602.0, unknown["code"]);
            Assert.Equal("unknown tool: fly", unknown["message"]);
        }

        [Fact]
        public void NotificationIsAccepted()
        {
            // A message with no id is a notification, so the reply has no body and status 202.
            Assert.Equal("", GameHost.Rpc("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}"));
            Assert.Equal(202, GameHost.LastStatus);
        }

        [Fact]
        public void OnlyPostIsServed()
        {
            using var http = new HttpClient();
            // A GET to the MCP path is refused with 405, because only POST is served.
            var resp = http.GetAsync("http://127.0.0.1:" + ModConfig.Port + McpServer.Path).Result;
            Assert.Equal(405, (int)resp.StatusCode);
        }

        [Fact]
        public void EventStreamWhenTheClientAcceptsIt()
        {
            // When the Accept header lists text/event-stream, the reply is framed as one SSE
            // message event. The JSON-RPC response is its data, and a blank line ends it.
            string body = GameHost.Rpc("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"ping\"}", "application/json, text/event-stream");
            Assert.Equal("event: message\ndata: {\"jsonrpc\":\"2.0\",\"id\":3,\"result\":{}}\n\n", body);
        }
    }
}
