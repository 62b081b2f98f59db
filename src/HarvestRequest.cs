/*
 * Holds one harvesting request as plain public fields; X and Z stay NaN unless a point is set, and
 * nothing here validates values.
 */
using System.Collections.Generic;

namespace ValheimMCP
{
    /// A harvesting request: a point and radius, a name, or explicit ids,
    /// within a count and a time budget.
    internal sealed class HarvestRequest
    {
        /// 'NaN' when the caller gave no point
        public float X = float.NaN;
        public float Z = float.NaN;
        public float Radius;
        public string Name;
        public List<string> Ids;
        public int Max;
        public int TimeoutMs;
    }
}
