/*
 * Plain data for one wall segment of the safe-spot cut: two x/z end points and a YLow-to-YHigh height range.
 */
namespace ValheimMCP
{
    // A merged wall's segment: its footprint in x/z and the height band it spans.
    internal struct CutSegment
    {
        public double X1;
        public double Z1;
        public double X2;
        public double Z2;
        public double YLow;
        public double YHigh;
    }
}
