/*
 * Holds one planned sowing layout, filled elsewhere. Cells starts empty, and its list reference
 * cannot be replaced.
 */
using System;
using System.Collections.Generic;

namespace ValheimMCP
{
    /// <summary>
    /// A planned sowing area: cell spacing, half-width in cells, whether the anchor is
    /// cultivated, and the planned cells.
    /// </summary>
    internal sealed class SowArea
    {
        public float Spacing;
        public int Half;
        public bool AnchorCultivated;
        public readonly List<SowCell> Cells = new List<SowCell>();
    }
}
