/*
 * Plain data types for a terrain levelling job: the request, the tools carried, the samples and
 * planned ops, the pickaxe swing settings and search, and the outcome that comes back. Only
 * TerrainGrid has real logic. It maps cell indices to world XZ, flattens each (i, j) into one
 * array index, and snaps or bilinearly interpolates world points against the H array. Alloc must
 * run after Ni and Nj are set and before HeightAt reads H.
 */
using System;
using System.Collections.Generic;

namespace ValheimMCP
{
    //==================================================================
    // Terrain leveling request: an axis-aligned rectangle, the height it
    // must end up at, and the options that bound the work.
    //==================================================================
    internal sealed class LevelAreaRequest
    {
        public float X1, Z1, X2, Z2, Y;
        public float Tolerance = 0.05f;
        public int MaxOps = TerrainLevel.DefaultMaxOps;
        /// <summary>
        /// 600000 ms is ten minutes.
        /// </summary>
        public int TimeoutMs = 600000;
        public bool DryRun;
        public bool PickaxeOnly;
        /// <summary>
        /// Pickaxe defaults to true while PickaxeOnly defaults to false.
        /// </summary>
        public bool Pickaxe = true;
        public int MaxSwings = LevelLoop.DefaultMaxSwings;
        public string Mode = "level";
        // Terrain that must survive untouched: {x, z, minY}, the vertex nearest x, z kept at or above minY.
        public readonly List<float[]> Protect = new List<float[]>();
        // Per-cell target heightfield: {x, z, y} samples.
        public readonly List<float[]> Goals = new List<float[]>();
    }

    /// <summary>
    /// A value-type XZ pair, so assigning it copies both coordinates.
    /// </summary>
    internal struct P2
    {
        public float X, Z;
        public P2(float x, float z) { X = x; Z = z; }
    }

    //==================================================================
    // A heightfield grid: cell (i, j) sits at
    // (Ox + (I0 + i) * Scale, Oz + (J0 + j) * Scale).
    //==================================================================

    internal sealed class TerrainGrid
    {
        public float Ox, Oz, Scale;
        /// <summary>
        /// With Ox = 0, Scale = 0.5 and I0 = 10, X(0) is 5 and X(1) is 5.5.
        /// </summary>
        public int I0, J0;                // snap index of cell (0,0)
        public int Ni, Nj;                // N = Ni Nj
        public int InnerI0, InnerI1, InnerJ0, InnerJ1;
        /// <summary>
        /// Every array is indexed by K(i, j) and holds Ni * Nj entries once set. Alloc creates only
        /// H, SmoothDelta, Base and LevelDelta, so the other arrays here stay null until something assigns
        /// them.
        /// </summary>
        public float[] H, SmoothDelta, Base, LevelDelta, H0, Down, Up, Low, MinY;
        /// <summary>
        /// Alloc does not create these flags.
        /// </summary>
        public bool[] Explicit, Ring;
        public float X(int i) { return Ox + (I0 + i) * Scale; }
        public float Z(int j) { return Oz + (J0 + j) * Scale; }
        /// <summary>
        /// Row-major with j varying fastest: when Nj = 5, cell (2, 3) maps to 2 * 5 + 3 = 13. The
        /// result is only meaningful for 0 &lt;= j &lt; Nj.
        /// </summary>
        public int K(int i, int j) { return i * Nj + j; }
        public bool Inner(int i, int j)
        {
            // Both ends of each range are inclusive.
            return i >= InnerI0 && i <= InnerI1 && j >= InnerJ0 && j <= InnerJ1;
        }

        /// <summary>
        /// Ni and Nj must already be set. Calling it again replaces the four arrays with new
        /// zero-filled ones, which discards the heights they held.
        /// </summary>
        public void Alloc()
        {
            int n = Ni * Nj;
            H = new float[n]; SmoothDelta = new float[n]; Base = new float[n]; LevelDelta = new float[n];
        }

        // Nearest cell to a world coordinate, not clamped (callers bound).
        public void Nearest(float x, float z, out int i, out int j)
        {
            // Adding 0.5 before flooring rounds to the nearest snap index, with halves going up.
            // With Ox = 0, Scale = 0.5, I0 = 10 and x = 5.3: 10.6 + 0.5 = 11.1 floors to 11, which
            // gives i = 1. The result can be negative or past Ni - 1.
            i = (int)Math.Floor((x - Ox) / Scale + 0.5f) - I0;
            j = (int)Math.Floor((z - Oz) / Scale + 0.5f) - J0;
        }

        // Bilinear height of the grid surface at a world coordinate, NaN
        // outside the grid.
        public float HeightAt(float x, float z)
        {
            // u and v are fractional cell coordinates measured from cell (0,0).
            float u = (x - Ox) / Scale - I0;
            float v = (z - Oz) / Scale - J0;
            int i = (int)Math.Floor(u), j = (int)Math.Floor(v);
            // The check needs i + 1 < Ni, so a point lying exactly on the last row or column also
            // returns NaN.
            if (i < 0 || j < 0 || i + 1 >= Ni || j + 1 >= Nj) return float.NaN;
            float fu = u - i, fv = v - j;
            float a = H[K(i, j)], b = H[K(i + 1, j)], c = H[K(i, j + 1)], d = H[K(i + 1, j + 1)];
            // Blends along i first and then along j. With fu = 0.25 and fv = 0 the result is 0.75
            // * a + 0.25 * b.
            return (a * (1 - fu) + b * fu) * (1 - fv) + (c * (1 - fu) + d * fu) * fv;
        }
    }

    //==================================================================
    // A grid sample: where it falls in the heightfield and what height it
    // wants to end at.
    //==================================================================

    internal sealed class LevelSample
    {
        public int I, J;
        public float X, Z;
        /// <summary>
        /// NaN marks a height that has not been measured yet, and the same holds for H below.
        /// </summary>
        public float H0 = float.NaN;
        public float H = float.NaN;
        public string Blocked;           // null, or a reason this cell is blocked
        public int Fails;                // failed hoe ops on this sample
        public int Stalls;               // swings that advanced nothing here
        public int PickFails;            // failed pickaxe hits on this sample
        public bool Target;
        /// <summary>
        /// NaN until a value is recorded.
        /// </summary>
        public float DevAtOp = float.NaN;
        public float Ty;                 // target ground height at this cell
        public float Tol;                // per-cell goal tolerance
        public bool NoHoe, NoGoal;
    }

    //==================================================================
    // One predicted op.
    //==================================================================

    internal sealed class LevelOp
    {
        public bool Raise;
        public float X, Z;               // op position
        public LevelSample For;
        public string Result;            // predicted result label, for the log
        /// <summary>
        /// NaN means no seed height was given.
        /// </summary>
        public float SeedY = float.NaN;
    }

    //==================================================================
    // Pickaxe swing parameters.
    //==================================================================

    internal sealed class SwingSpec
    {
        public string Item = "item_pickaxe_antler";
        public float Offset;
        public float MaxYAngle;
        public bool Vertical = true;
        public float Range = 1.8f;
        public float Height = 1f;
        public float Angle = 120f;
        public float RayWidth = 0.2f;
        public string Name = "Antler pickaxe";
        public float StepDeg = 4f;
        public int HitPoint = 2;
        public bool PickaxeSpecial = true;
        public float Stamina = 10f;
        public string DigPiece = "digg_v3";
        public float DigRadius = 1.5f;
        public float DigDelta = -0.5f;
        public float DigPower = 0.5f;
    }

    //==================================================================
    // A planned swing: stand position and yaw, the hit point, and the
    // group's measures.
    //==================================================================

    internal sealed class SwingPlan
    {
        public float StandX, StandZ;
        public float FeetY;
        public float Yaw;              // facing, degrees
        public float HitX, HitY, HitZ; // target point
        public float Score;
        public float NetScore;
        public bool FromHere;
        /// <summary>
        /// -1 means the plan is not tied to any goal column.
        /// </summary>
        public int TargetK = -1;       // scored goal column k
    }

    //==================================================================
    // Sweep parameters and rejection counters for the swing search.
    //==================================================================

    internal sealed class SwingQuery
    {
        public TerrainGrid Grid;
        public float[] Goals;
        public bool SeedNeeded;
        public float Y, Tol, Eps, MinHitY;
        public SwingSpec Spec;
        /// <summary>
        /// FromFeet stays NaN unless a start height is supplied.
        /// </summary>
        public float FromX, FromZ, FromFeet = float.NaN;
        public bool HereOnly;
        public List<float[]> Bad = new List<float[]>(); // {x,z,yaw} of stands already refused
        public List<SwingPlan> Collect;
        public int MaxAims;            // cap on aims; 0 or less falls back to MaxTargets
        public int AimFrom, AimCount;
        public int AimsFound;
        /// <summary>
        /// Six counters, zero at creation.
        /// </summary>
        public int[] Rejects = new int[6];
        public Action<string> Log;
    }

    internal sealed class LevelTools
    {
        public SwingSpec Pick;
        public int Stone;
        public bool LevelCarried, RaiseCarried;
        /// <summary>
        /// Defaults used when nothing else overrides them.
        /// </summary>
        public float LevelRadius = 3f, RaiseRadius = 2f, RaiseDelta = 1f, RaisePower = 0.1f;
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string RaiseCost = "";
        public string PickError, Error;
    }

    internal sealed class LevelOutcome
    {
        public string Error;             // null on success
        public int LevelOps, RaiseOps, Passes, DigOps, Swings, Misses, DigTargets;
        public string Stopped;           // why planning ended, if early
        public string Detail;
        public List<LevelOp> Planned;    // predicted ops in issue order
        public SwingPlan NextSwing;
        /// <summary>
        /// Created empty, so a new outcome never has a null Samples list.
        /// </summary>
        public List<LevelSample> Samples = new List<LevelSample>();
        public int Reversals, TrimReversals;
        public bool PitFloor;
        public int ProtectedCount, ProtectedLowered;
    }
}
