/*
 * Plain data for sowing: a request giving the piece and a point layout, one result per planting
 * spot, and the plan that collects those results; the sow preview reads a plan's Targets,
 * PieceName and Capped.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMCP
{
    /// A sow request: which piece to plant and where.
    internal sealed class PlantRequest
    {
        public string Piece;
        public string Mode;
        public List<Vector2> Points = new List<Vector2>();
        public float X;
        public float Z;
        /// <summary>
        /// NaN, not 0, marks a spacing that was not given.
        /// </summary>
        public float Spacing = float.NaN;
        public float RowSpacing = float.NaN;
        public float Angle;
        public float Radius;
        public float Size;
        public int Rows;
        public int Cols;
        public int Count;
        public bool DryRun;
        public bool Preview;
        public int TimeoutMs;
    }

    internal sealed class PlantTarget
    {
        public float X;
        public float Z;
        public float Y;
        /// <summary>
        /// Starts as NaN rather than 0; Row and Col likewise start at -1.
        /// </summary>
        public float Slope = float.NaN;
        /// <summary>
        /// The sow preview spawns ghosts only where this is "ok".
        /// </summary>
        public string Result;
        public string Detail;
        public int Row = -1;
        public int Col = -1;
    }

    internal sealed class PlantPlan
    {
        public Piece Piece;
        public string PieceName;
        public Plant Plant;
        public ItemDrop.ItemData Tool;
        public float GrowRadius;
        public float ColliderRadius;
        public float MinSpacing;
        public float Spacing;
        public float RowSpacing;
        /// <summary>
        /// Passed through as the sow preview's capped flag.
        /// </summary>
        public bool Capped;
        /// <summary>
        /// Read in order by the sow preview, which takes the first MaxGhosts ok targets.
        /// </summary>
        public readonly List<PlantTarget> Targets = new List<PlantTarget>();
    }
}
