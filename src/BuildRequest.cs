/*
 * Holds the data of a build request as plain fields: the piece name and options, plus a list of
 * targets. Each target carries its input coordinates and anchoring references alongside fields
 * such as Result, Detail, Ghost and Placed that hold the outcome.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMCP
{
    /// <summary>
    /// A build request: the piece to place, its options and the list of targets.
    /// </summary>
    internal sealed class BuildRequest
    {
        public string Piece;
        public bool DryRun;
        public float SnapTolerance;
        public bool NoSnap;
        public int TimeoutMs;

        /// <summary>
        /// Readonly, so the list reference stays fixed while targets are added to it.
        /// </summary>
        public readonly List<BuildTarget> Targets = new List<BuildTarget>();
    }

    internal sealed class BuildTarget
    {
        public float X;
        public float Z;
        /// <summary>
        /// NaN marks Y and Face as not given, distinct from a real 0; Containers.N writes NaN as
        /// null.
        /// </summary>
        public float Y = float.NaN;
        public float Face = float.NaN;
        public float Rotation;

        public Vector3? TargetPiece;
        public string TargetId;
        public Piece TargetPieceRef;
        public string TargetPieceId;
        public string TargetPieceName;
        public string TargetSnapName;
        public Vector3? TargetSnapPos;
        public Vector3? TargetOffset;
        public Vector3? TargetPoint;

        public Vector3? Anchor;
        public float Yaw = float.NaN;
        /// <summary>
        /// -1 lies outside any list index, so it marks that no snap point is chosen.
        /// </summary>
        public int AnchorSnap = -1;
        public int TargetSnap = -1;

        public string Result;
        public string Detail;
        public Vector3? Ghost;
        public Vector3? Placed;
        public float GhostYaw = float.NaN;
        public float PlacedYaw = float.NaN;
    }
}
