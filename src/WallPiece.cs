/*
 * Plain data: integers Axis, Line and Start, and a Low-to-High double range.
 */
namespace ValheimMCP
{
    internal struct WallPiece
    {
        public int Axis;
        public int Line;
        public int Start;
        public double Low;
        public double High;
    }
}
