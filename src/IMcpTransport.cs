/*
 * Declares the channel a request is answered on. Beside it are plain structs for a grid of probed
 * points: SowCell ties a row and a column to a world x/z and the SowGround reading taken there.
 */
namespace ValheimMCP
{
    // The connection an MCP request is answered on: a JSON reply, an empty accept, or a stream of server-sent events.
    internal interface IMcpTransport
    {
        bool AcceptsSse { get; }
        void WriteJson(int status, string body);
        void WriteAccepted();
        void BeginSse();
        void SendSse(string jsonMessage);
        void EndSse();
    }

    internal struct SowCell
    {
        public int Row;
        public int Col;
        public float X;
        public float Z;
        public SowGround Ground;
    }

    // What the ground looks like at one probed point: its height, the surface normal's y, and whether it is cultivated.
    internal struct SowGround { public bool Ok; public float Y; public float NormalY; public bool Cultivated; }
}
