/*
 * Turns a requested x/z rectangle into a JSON report of terrain cells. ParseArea checks the
 * arguments and turns them into a LevelAreaRequest, TerrainLevel builds and measures a grid for
 * it, and Read walks the requested cells to emit six parallel arrays plus the limits and the
 * height range. Every array has nx*nz entries in the same order, and a cell with no known height
 * is null in all six. Numbers are written with the invariant culture and rounded to two decimals,
 * so the output does not depend on the game's locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ValheimMCP
{
    // Read-only terrain readout for a world-space rectangle, for screen-reader reading and for the move-and-build
    // strategy: the height of each 1 m cell, its base height, the room left under the cap for lowering or raising,
    // and how far each cell is from the level band. Sense only - nothing here changes the terrain.
    internal static class TerrainSense
    {
        /// <summary>
        /// Checked against the sorted corners in ParseArea: a side of exactly 64 m passes, 64.5 m
        /// is refused.
        /// </summary>
        public const float MaxSide = 64;            // per side, in meters
        public const float DefaultSize = 4;         // meters per side around x/z
        private const float Cap = LevelLoop.ClampDepth; // meters a cell may move from its base, either way
        private const float LevelBand = 1f;         // meters around the level that still count as level

        public static string Read(Dictionary<string, object> args)
        {
            LevelAreaRequest req;
            // Argument errors are returned before the in-game check, so a bad request is reported
            // even outside a world.
            string err = ParseArea(args, out req);
            if (err != null)
                return Json.Error(err);
            if (ZoneSystem.instance == null)
                return Json.Error("not_in_game");

            TerrainGrid g = TerrainLevel.BuildGrid(req);
            if (g == null)
                return Json.Error("the area's terrain is not loaded (go closer)");
            // MeasureGrid must run before the loop, because the loop reads Base and LevelDelta for
            // every known cell.
            TerrainLevel.MeasureGrid(g);

            int width = g.InnerI1 - g.InnerI0 + 1;      // the cells the rectangle asked for, whatever loaded around them
            int depth = g.InnerJ1 - g.InnerJ0 + 1;
            var height = new List<string>(width * depth);
            var baseH = new List<string>(width * depth);
            var lowerLeft = new List<string>(width * depth);
            var raiseLeft = new List<string>(width * depth);
            var levelDownLeft = new List<string>(width * depth);
            var levelUpLeft = new List<string>(width * depth);
            float min = float.MaxValue, max = float.MinValue;

            // The outer loop runs over z and the inner one over x, so cell (i, j) lands at index
            // (j - InnerJ0) * nx + (i - InnerI0) in every array.
            for (int j = g.InnerJ0; j <= g.InnerJ1; j++)
            {
                for (int i = g.InnerI0; i <= g.InnerI1; i++)
                {
                    int k = g.K(i, j);
                    float h = g.H[k];
                    // An unknown height (NaN) adds null to all six arrays so they stay aligned,
                    // and it is left out of min and max.
                    if (float.IsNaN(h))
                    {
                        height.Add("null");
                        baseH.Add("null");
                        lowerLeft.Add("null");
                        raiseLeft.Add("null");
                        levelDownLeft.Add("null");
                        levelUpLeft.Add("null");
                        continue;
                    }
                    min = Math.Min(min, h);
                    max = Math.Max(max, h);
                    height.Add(Num(h));
                    // LevelDelta is added to the base, so it is an offset from the base, not a world
                    // height. Example: b = 10, lv = 2, h = 12 gives levelLow 11 and levelHigh 13,
                    // so lowerLeft 10 (12 - 2), raiseLeft 6 (18 - 12), levelDownLeft 1 and
                    // levelUpLeft 1.
                    float b = g.Base[k], lv = g.LevelDelta[k];
                    // A cell lowers only to the cap below its base and raises only to the cap above it; the level
                    // band (the level +/- 1 m) is clamped into that same cap.
                    float levelLow = Mathf.Clamp(b + lv - LevelBand, b - Cap, b + Cap);
                    float levelHigh = Mathf.Clamp(b + lv + LevelBand, b - Cap, b + Cap);
                    baseH.Add(Num(b));
                    // Math.Max reports zero, not a negative room, when the cell already sits past
                    // a cap or a band edge.
                    lowerLeft.Add(Num(Math.Max(0f, h - (b - Cap))));
                    raiseLeft.Add(Num(Math.Max(0f, (b + Cap) - h)));
                    levelDownLeft.Add(Num(Math.Max(0f, h - levelLow)));
                    levelUpLeft.Add(Num(Math.Max(0f, levelHigh - h)));
                }
            }

            StringBuilder sb = new StringBuilder(height.Count * 40 + 256);
            // x0 and z0 are the world position of the first requested cell, taken from the grid's
            // own X and Z.
            sb.Append("{\"ok\":true,\"x0\":").Append(Num(g.X(g.InnerI0))).Append(",\"z0\":").Append(Num(g.Z(g.InnerJ0)))
                .Append(",\"nx\":").Append(width).Append(",\"nz\":").Append(depth).Append(",\"step\":1");
            Arr(sb, "height", height);
            Arr(sb, "base", baseH);
            Arr(sb, "lowerLeft", lowerLeft);
            Arr(sb, "raiseLeft", raiseLeft);
            Arr(sb, "levelDownLeft", levelDownLeft);
            Arr(sb, "levelUpLeft", levelUpLeft);
            sb.Append(",\"limits\":{\"lower\":").Append(Num(Cap)).Append(",\"raise\":").Append(Num(Cap)).Append(",\"level\":").Append(Num(LevelBand)).Append('}');
            // min > max only when no cell had a known height, because both still hold their
            // starting extremes; both are then reported as null.
            sb.Append(",\"min\":").Append(min > max ? "null" : Num(min)).Append(",\"max\":").Append(min > max ? "null" : Num(max)).Append('}');
            return sb.ToString();
        }

        // The rectangle the cells cover: corners ('x1','z1','x2','z2') if any is given, otherwise x/z
        // (with 'size' defaulting to 4) as one square.
        private static string ParseArea(Dictionary<string, object> args, out LevelAreaRequest req)
        {
            // The out parameter is set first so that every return path leaves it assigned.
            req = new LevelAreaRequest();
            double x1 = Num(args, "x1"), z1 = Num(args, "z1"), x2 = Num(args, "x2"), z2 = Num(args, "z2");
            // Giving any one corner selects corner mode, so mixing a corner with x/z is an error,
            // not a fallback.
            bool anyCorner = !double.IsNaN(x1) || !double.IsNaN(z1) || !double.IsNaN(x2) || !double.IsNaN(z2);
            if (anyCorner)
            {
                if (double.IsNaN(x1) || double.IsNaN(z1) || double.IsNaN(x2) || double.IsNaN(z2))
                    return "a rectangle needs all of 'x1', 'z1', 'x2', 'z2'";
                // Corners may come in either order; Min and Max sort them, so x1 = 5 and x2 = 1
                // give X1 = 1 and X2 = 5.
                req.X1 = (float)Math.Min(x1, x2); req.X2 = (float)Math.Max(x1, x2);
                req.Z1 = (float)Math.Min(z1, z2); req.Z2 = (float)Math.Max(z1, z2);
            }
            else
            {
                double x = Num(args, "x"), z = Num(args, "z");
                if (double.IsNaN(x) || double.IsNaN(z))
                    return "give the area as 'x', 'z' (+ 'size') or 'x1', 'z1', 'x2', 'z2'";
                // Only a double counts as a size; any other type falls back to 4 m. Example: x =
                // 10, z = 20 with no size gives X 8..12 and Z 18..22.
                double size = args.TryGetValue("size", out object s) && s is double dbl ? dbl : DefaultSize;
                // Written as !(size > 0) so that NaN is refused along with zero and negative
                // sizes.
                if (!(size > 0))
                    return "'size' must be positive";
                req.X1 = (float)(x - size / 2); req.X2 = (float)(x + size / 2);
                req.Z1 = (float)(z - size / 2); req.Z2 = (float)(z + size / 2);
            }
            if (req.X2 - req.X1 > MaxSide || req.Z2 - req.Z1 > MaxSide)
                return "each side of the area is at most " + MaxSide.ToString("0", CultureInfo.InvariantCulture) + " m";
            return null;
        }

        private static double Num(Dictionary<string, object> args, string key)
        {
            // A null args, a missing key, a value that is not a double and an infinity all come
            // back as NaN, which the callers treat as not given.
            return args != null && args.TryGetValue(key, out object v) && v is double d && !double.IsInfinity(d) ? d : double.NaN;
        }

        private static string Num(float v)
        {
            // Math.Round rounds to two decimals, and the zero test turns a negative zero (say from
            // -0.001) into plain zero so the text never reads -0. Example: 3.14159 prints 3.14,
            // 2.5 prints 2.5 and 4 prints 4.
            float r = (float)Math.Round(v, 2);
            if (r == 0) r = 0;
            return r.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static void Arr(StringBuilder sb, string name, List<string> items)
        {
            // The items are already formatted strings and are joined as they are, so null entries
            // come out as JSON nulls.
            sb.Append(",\"").Append(name).Append("\":[").Append(string.Join(",", items)).Append(']');
        }
    }
}
