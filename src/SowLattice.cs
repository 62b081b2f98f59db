/*
 * Builds the planting points for a field as a rotated square lattice of cells, each tested through
 * a ground-sampling callback. Shape cuts a square or circle of cells about a centre, while Field
 * grows a connected patch over cultivated ground outward from the centre cell. FieldDefaults runs
 * first to pick the centre and angle: it grows a fine measuring parcel with Field, reads an axis
 * from the crops on that parcel or else from the parcel's edges, and turns that axis toward the
 * player's yaw. When the axis came from crops and no centre was given, it also snaps the centre
 * onto the crops' lattice. Order and Compact give two visiting orders over the resulting cells.
 */
using System;
using System.Collections.Generic;

namespace ValheimMCP
{
    // The lattice sow_seeds plants into. Everything here is pure geometry over a ground-sampling
    // callback, so the shape rules can be checked without a world.
    internal static class SowLattice
    {
        /// <summary>
        /// Spacing adds this to the minimum spacing, so neighbouring cells sit just over the
        /// minimum apart; for example, 0.5 becomes 0.51.
        /// </summary>
        public const float SpacingPad = 0.01f;
        /// <summary>
        /// FieldDefaults passes this as the radius when it grows its measuring parcel, so no
        /// measured cell lies farther than this from the centre.
        /// </summary>
        public const float FieldMaxRadius = 25f;   // 50 m across

        /// <summary>
        /// Shape, Field and SnapToCrops all reject a cell whose ground NormalY is below this.
        /// </summary>
        public const float MinNormalY = 0.80f;   // steeper than dirt can settle
        /// <summary>
        /// Field never joins two neighbouring cells whose heights differ by this or more, so a
        /// difference of exactly 0.30 already breaks the field.
        /// </summary>
        public const float MaxStep = 0.30f;      // one plot = one floor
        public const float MinSize = 1f;
        public const float MaxSize = 60f;
        /// <summary>
        /// FieldDefaults grows its measuring parcel at this spacing, and OnParcel rounds crop
        /// offsets by the same value; the two must match for crop keys to land on parcel cells.
        /// </summary>
        public const float ParcelSample = 0.5f;
        /// <summary>
        /// ParcelHeading reads no axis from a parcel of fewer than 16 cells.
        /// </summary>
        public const int MinParcelCells = 4 * 4;
        public const float ParcelSmooth = 1f;
        /// <summary>
        /// ParcelHeading accepts an axis only when the strength-weighted mean of the folded edge
        /// directions has at least this length relative to the total strength; all edges agreeing
        /// mod 90 gives 1.
        /// </summary>
        public const float MinEdgeCoherence = 0.3f;
        /// <summary>
        /// Nearest only accepts a neighbour within this distance, so an isolated crop is left out
        /// of both CropHeading and SnapToCrops.
        /// </summary>
        public const float CropNeighbourMax = 3f;
        /// <summary>
        /// CropHeading needs at least this many crops that have a neighbour in range.
        /// </summary>
        public const int MinCrops = 3;
        /// <summary>
        /// This is the least mean resultant length of the folded neighbour directions that
        /// CropHeading accepts; crops on a perfect square lattice give 1.
        /// </summary>
        public const float MinCropCoherence = 0.8f;

        public static float Spacing(float minSpacing) { return minSpacing + SpacingPad; }

        // Row r, column c about the centre, with the angle rotating the lattice's axes.
        public static void Point(float cx, float cz, float angle, float spacing, int r, int c,
            out float x, out float z)
        {
            double a = angle * Math.PI / 180.0;
            double s = Math.Sin(a), co = Math.Cos(a);
            // u is the row axis and v the column axis, both of unit length and at right angles. At
            // angle 0, rows step along +x and columns along +z. At angle 90, u = (0, -1) and v =
            // (1, 0), so row r moves toward -z and column c moves toward +x.
            double ux = co, uz = -s, vx = s, vz = co;
            x = (float)(cx + vx * c * spacing + ux * r * spacing);
            z = (float)(cz + vz * c * spacing + uz * r * spacing);
        }

        // A square or circle field about the centre.
        public static SowArea Shape(string shape, float cx, float cz, float angle, float spacing,
            float size, Func<float, float, SowGround> ground)
        {
            float halfExtent = size / 2f;
            // The grid runs from -half to half on both axes. For example, size 3 at spacing 0.51
            // gives 1.5 / 0.51 = 2.94, so half is 2 and the grid is 5x5. The tiny epsilon keeps an
            // exact multiple such as 1 / 0.5 from flooring to 1 through float error.
            int half = (int)Math.Floor(halfExtent / spacing + 0.0001);
            var area = new SowArea { Spacing = spacing, Half = half };
            for (int r = -half; r <= half; r++)
            {
                for (int c = -half; c <= half; c++)
                {
                    // These offsets are in lattice units before rotation, so the square or circle
                    // turns with the lattice instead of staying aligned to the world axes.
                    float cellX = r * spacing;
                    float cellZ = c * spacing;
                    // The circle test uses >, so a cell exactly on the rim is kept.
                    if (shape == "circle" ? cellX * cellX + cellZ * cellZ > halfExtent * halfExtent
                                          : Math.Abs(cellX) > halfExtent || Math.Abs(cellZ) > halfExtent)
                        continue;
                    Point(cx, cz, angle, spacing, r, c, out float x, out float z);
                    SowGround g = ground(x, z);
                    // Unlike Field, Shape does not require cultivated ground, and rejected cells
                    // simply leave holes without splitting the field.
                    if (!g.Ok || g.NormalY < MinNormalY) continue;
                    // Row and Col are shifted by half so they run from 0 to 2*half; Compact and
                    // OnParcel subtract Half to get back to centred coordinates.
                    area.Cells.Add(new SowCell { Row = r + half, Col = c + half, X = x, Z = z,
                        Ground = g });
                }
            }
            Order(area.Cells);
            return area;
        }

        // A field discovered from its point, clipped to `radius`. Growth is four-connected out
        // of the centre cell over cultivated, gentle ground, never across a step of MaxStep or
        // more, nor between two cells the `divided` callback separates.
        public static SowArea Field(float cx, float cz, float angle, float spacing, float radius,
            Func<float, float, SowGround> ground, Func<SowCell, SowCell, bool> divided = null)
        {
            bool Fits(SowGround g) { return g.Ok && g.Cultivated && g.NormalY >= MinNormalY; }
            // Half only bounds the square grid; the radius test in the loop then clips it to a
            // disc.
            int half = (int)Math.Floor(radius / spacing + 0.0001);
            var area = new SowArea { Spacing = spacing, Half = half };
            // The cache is keyed by centred row and column, so a cell reached from several
            // neighbours calls the ground callback only once.
            var seen = new Dictionary<long, SowGround>();
            // One ground query per cell, cached.
            SowGround GroundOf(int r, int c, out float x, out float z)
            {
                Point(cx, cz, angle, spacing, r, c, out x, out z);
                long k = Key(r, c);
                // The assignment expression both stores the sample and returns it.
                return seen.TryGetValue(k, out SowGround g) ? g : seen[k] = ground(x, z);
            }

            SowGround anchor = GroundOf(0, 0, out float ax, out float az);
            // AnchorCultivated is recorded before the Fits check, so it is set even when the
            // centre is too steep and the returned area is empty.
            area.AnchorCultivated = anchor.Ok && anchor.Cultivated;
            if (!Fits(anchor)) return area;

            var visited = new HashSet<long>();
            var queue = new Queue<SowCell>();
            var start = new SowCell { Row = 0, Col = 0, X = ax, Z = az, Ground = anchor };
            // Cells are marked visited when queued rather than when dequeued, so each cell enters
            // the queue at most once.
            visited.Add(Key(0, 0));
            queue.Enqueue(start);
            int[] dr = { 1, 0, -1, 0 }, dc = { 0, 1, 0, -1 };
            while (queue.Count > 0)
            {
                SowCell cur = queue.Dequeue();
                // The queue holds centred coordinates; only the stored copy is shifted by half.
                area.Cells.Add(new SowCell { Row = cur.Row + half, Col = cur.Col + half,
                    X = cur.X, Z = cur.Z, Ground = cur.Ground });
                for (int d = 0; d < 4; d++)
                {
                    int r = cur.Row + dr[d], c = cur.Col + dc[d];
                    if (Math.Abs(r) > half || Math.Abs(c) > half) continue;
                    float x = r * spacing, z = c * spacing;
                    // For example, with radius 25 and spacing 0.5, cell (30, 40) sits at offset
                    // 15, 20; 625 equals 25², so it is kept, while (30, 41) is dropped.
                    if (x * x + z * z > radius * radius) continue;
                    long k = Key(r, c);
                    if (visited.Contains(k)) continue;
                    SowGround g = GroundOf(r, c, out float px, out float pz);
                    if (!Fits(g)) continue;
                    // The step is measured against the cell it is reached from, not the anchor, so
                    // a gentle slope can be followed through a large total rise. A cell rejected
                    // here is not marked visited, so another neighbour can still reach it.
                    if (Math.Abs(g.Y - cur.Ground.Y) >= MaxStep) continue;
                    var next = new SowCell { Row = r, Col = c, X = px, Z = pz, Ground = g };
                    // Both cells handed to divided are in centred coordinates, not the shifted
                    // ones stored in area.Cells.
                    if (divided != null && divided(cur, next)) continue;
                    visited.Add(k);
                    queue.Enqueue(next);
                }
            }
            Order(area.Cells);
            return area;
        }

        // Row by row, alternating direction on odd rows.
        public static void Order(List<SowCell> cells)
        {
            // For example, row 0 is visited at columns 0, 1, 2 and row 1 at columns 2, 1, 0.
            // Parity is taken on the shifted row numbers, which are never negative for cells from
            // Shape or Field.
            cells.Sort((a, b) => a.Row != b.Row ? a.Row.CompareTo(b.Row)
                : (a.Row % 2 == 0 ? a.Col.CompareTo(b.Col)      // serpentine: each pass is a run the
                                  : b.Col.CompareTo(a.Col)));   // player walks once, end to end
        }

        // The field's cells ordered along a square spiral out from the centre cell.
        public static List<SowCell> Compact(SowArea area)
        {
            int size = 2 * area.Half + 1;
            var index = new System.Collections.Generic.Dictionary<long, int>(size * size);
            // The walk turns at the spiral's corners. Traced on a 3x3 grid it visits (0,0), (1,0),
            // (1,1), (0,1), (-1,1), (-1,0), (-1,-1), (0,-1), (1,-1), numbering them 0 to 8; larger
            // grids continue ring by ring.
            int r = 0, c = 0, dr = 0, dc = -1;
            for (int n = 0; n < size * size; n++)
            {
                index[Key(r, c)] = n;
                if (r == c || (r < 0 && r == -c) || (r > 0 && r == 1 - c))
                { int t = dr; dr = -dc; dc = t; }
                r += dr; c += dc;
            }
            // The sort works on a copy, so area.Cells keeps its serpentine order. Every cell lies
            // within ±Half, so each one has an index.
            var compact = new List<SowCell>(area.Cells);
            compact.Sort((a, b) =>
                index[Key(a.Row - area.Half, a.Col - area.Half)].CompareTo(
                index[Key(b.Row - area.Half, b.Col - area.Half)]));
            return compact;
        }

        /// <summary>
        /// The row fills the high 32 bits and the column is cast to uint first, so a negative
        /// column cannot spill into the row bits and every (r, c) pair gets a distinct key.
        /// </summary>
        static long Key(int r, int c) { return ((long)r << 32) ^ (uint)c; }

        // Every decision sow_seeds makes about where a field goes, as one testable function: the
        // handler writes what it returns. "given" means the caller chose the angle; anything else
        // was measured - "crops" from the crops on the parcel, "parcel" from the tilled ground,
        // "yaw" when neither gives a clear axis. A NaN x or z means "centre where I stand"; a NaN
        // angle means "measure it".
        public static string FieldDefaults(ref float x, ref float z, ref float angle,
            float px, float pz, float yaw, IList<SowPoint> crops, Func<float, float, SowGround> ground,
            Func<SowCell, SowCell, bool> divided = null)
        {
            bool explicitCenter = !(float.IsNaN(x) || float.IsNaN(z));
            if (!explicitCenter) { x = px; z = pz; }
            // With a given angle, the method returns right after the centre is set, and no
            // snapping happens.
            if (!float.IsNaN(angle)) return "given";

            // The parcel is grown at angle 0 and the fine ParcelSample spacing, not the sowing
            // spacing, so its mask is detailed enough to show edges and OnParcel can map world x
            // to rows and z to columns.
            SowArea parcel = Field(x, z, 0f, ParcelSample, FieldMaxRadius, ground, divided);
            List<SowPoint> onThisParcel = OnParcel(parcel, x, z, crops);
            string source;
            double heading;
            // Crops are preferred over parcel edges, and parcel edges over the player's yaw.
            if (CropHeading(onThisParcel, out heading)) source = "crops";
            else if (ParcelHeading(parcel, out heading)) source = "parcel";
            else { angle = Normalize(yaw); return "yaw"; }
            angle = ClosestTo(heading, yaw);
            // An explicit centre is never moved.
            if (source == "crops" && !explicitCenter)
                SnapToCrops(onThisParcel, angle, ground, ref x, ref z);
            return source;
        }

        // A grid's axis is only known mod 90, so of its four directions the one nearest the
        // player's heading is taken.
        public static float ClosestTo(double heading, float yaw)
        {
            // C# % keeps the sign, so a heading of -30 folds to -30 and then to 60.
            double folded = heading % 90;
            if (folded < 0) folded += 90;
            double best = folded, bestTurn = double.MaxValue;
            for (int q = 0; q < 4; q++)
            {
                double candidate = folded + q * 90;
                // This is the smallest angle between candidate and yaw, from 0 to 180. For heading
                // -30 and yaw 100, the candidates 60, 150, 240 and 330 give turns of 40, 50, 140
                // and 130, so 60 is returned.
                double turn = Math.Abs(((candidate - yaw) % 360 + 540) % 360 - 180);
                // The 1e-9 margin makes an exact tie keep the earlier, smaller candidate.
                if (turn < bestTurn - 1e-9) { bestTurn = turn; best = candidate; }
            }
            return Normalize((float)best);
        }

        /// <summary>
        /// The result is in [0, 360); for example, -30 becomes 330.
        /// </summary>
        static float Normalize(float a) { float n = a % 360f; return n < 0f ? n + 360f : n; }

        // The crops standing on or next to a cell of this parcel.
        static List<SowPoint> OnParcel(SowArea parcel, float cx, float cz, IList<SowPoint> crops)
        {
            var on = new List<SowPoint>();
            if (crops == null || parcel.Cells.Count == 0) return on;
            var tilled = new HashSet<long>();
            foreach (SowCell t in parcel.Cells)
                tilled.Add(Key(t.Row - parcel.Half, t.Col - parcel.Half));
            foreach (SowPoint p in crops)
            {
                // A crop is mapped to its parcel cell by rounding its offset over ParcelSample;
                // for example, a crop 1.2 along x is at 2.4, which rounds to row 2.
                int pr = (int)Math.Round((p.X - cx) / ParcelSample);
                int pc = (int)Math.Round((p.Z - cz) / ParcelSample);
                bool onIt = false;
                // Any tilled cell in the 3x3 block around the crop's cell counts, so a crop just
                // past the tilled edge is still included.
                for (int dr = -1; dr <= 1 && !onIt; dr++)
                    for (int dc = -1; dc <= 1 && !onIt; dc++)
                        onIt = tilled.Contains(Key(pr + dr, pc + dc));
                if (onIt) on.Add(p);
            }
            return on;
        }

        // The planting's axis, read off the crops: each crop's vector to its nearest neighbour,
        // quadrupled into one circular mean. Crops of a planting sit one per cell on one axis
        // pair, so that is that axis (mod 90) whatever the planting's spacing, and the circular
        // spread is the planting's coherence.
        static bool CropHeading(List<SowPoint> crops, out double heading)
        {
            heading = 0;
            double sumCos = 0, sumSin = 0;
            int count = 0;
            for (int i = 0; i < crops.Count; i++)
            {
                // Atan2(dx, dz) measures from +z toward +x, which is the angle Point gives its
                // column axis, so the result is directly a lattice angle.
                if (!Nearest(crops, i, out double dx, out double dz)) continue;
                // Multiplying by 4 maps directions 90 degrees apart onto one point; for example,
                // neighbour vectors at 0, 90, 180 and 270 degrees all become 0.
                double a = 4 * Math.Atan2(dx, dz);
                sumCos += Math.Cos(a);
                sumSin += Math.Sin(a);
                count++;
            }
            if (count < MinCrops || Math.Sqrt(sumCos * sumCos + sumSin * sumSin) / count < MinCropCoherence)
                return false;
            // Dividing by 4 yields a heading in (-45, 45]; ClosestTo later picks which of its four
            // directions to use.
            heading = Math.Atan2(sumSin, sumCos) / 4 * 180 / Math.PI;
            return true;
        }

        static bool Nearest(List<SowPoint> crops, int i, out double dx, out double dz)
        {
            dx = dz = 0;
            double best = CropNeighbourMax * CropNeighbourMax;
            bool found = false;
            for (int q = 0; q < crops.Count; q++)
            {
                if (q == i) continue;
                double ddx = crops[q].X - crops[i].X, ddz = crops[q].Z - crops[i].Z;
                double d2 = ddx * ddx + ddz * ddz;
                // A coincident crop closer than 0.001 is skipped, so a duplicate position never
                // yields a zero vector.
                if (d2 < 1e-6 || d2 > best) continue;
                best = d2; dx = ddx; dz = ddz; found = true;
            }
            return found;
        }

        // The parcel's own axis: its tilled mask is blurred with a Gaussian, and the edge
        // gradients, quadrupled and weighted by strength, give one circular mean whose spread
        // is the parcel's coherence.
        static bool ParcelHeading(SowArea parcel, out double heading)
        {
            heading = 0;
            if (parcel.Cells.Count < MinParcelCells) return false;
            const float sigma = 2f;
            // With sigma 2 cells, the reach is 6 and the kernel has 13 taps. The kernel is left
            // unnormalised because only angles and the ratio of strengths are used.
            int reach = (int)Math.Ceiling(3f * sigma);
            var kernel = new double[2 * reach + 1];
            for (int m = -reach; m <= reach; m++)
                kernel[m + reach] = Math.Exp(-m * m / (2f * sigma * sigma));
            // A pad wider than the reach leaves zeros around the mask, so the parcel's outer
            // boundary also produces edge gradients.
            int pad = reach + 1;
            int size = 2 * parcel.Half + 1 + 2 * pad;
            var mask = new double[size, size];
            foreach (SowCell cell in parcel.Cells)
                mask[cell.Row + pad, cell.Col + pad] = 1;

            // The Gaussian is separable, so it is applied as one pass along columns and then one
            // along rows; cells outside each pass's computed band stay zero.
            var across = new double[size, size];
            for (int r = 0; r < size; r++)
            {
                for (int c = reach; c < size - reach; c++)
                {
                    double sum = 0;
                    for (int k = -reach; k <= reach; k++)
                        sum += mask[r, c + k] * kernel[k + reach];
                    across[r, c] = sum;
                }
            }
            var smooth = new double[size, size];
            for (int r = reach; r < size - reach; r++)
            {
                for (int c = 0; c < size; c++)
                {
                    double sum = 0;
                    for (int k = -reach; k <= reach; k++)
                        sum += across[r + k, c] * kernel[k + reach];
                    smooth[r, c] = sum;
                }
            }

            double sumCos = 0, sumSin = 0, total = 0;
            for (int r = 1; r < size - 1; r++)
            {
                for (int c = 1; c < size - 1; c++)
                {
                    // gr is the gradient along rows (x) and gc along columns (z), so Atan2(gr, gc)
                    // uses the same convention as CropHeading.
                    double gr = smooth[r + 1, c] - smooth[r - 1, c];
                    double gc = smooth[r, c + 1] - smooth[r, c - 1];
                    double strength = Math.Sqrt(gr * gr + gc * gc);
                    if (strength < 1e-9) continue;
                    // A tilled rectangle's edge normals lie at the axis and the axis plus 90;
                    // after folding, they agree. An axis-aligned square gives heading 0 with
                    // coherence near 1, while a round parcel spreads evenly and falls below
                    // MinEdgeCoherence.
                    double a = 4 * Math.Atan2(gr, gc);
                    sumCos += strength * Math.Cos(a);
                    sumSin += strength * Math.Sin(a);
                    total += strength;
                }
            }
            if (total <= 0 || Math.Sqrt(sumCos * sumCos + sumSin * sumSin) / total < MinEdgeCoherence)
                return false;
            heading = Math.Atan2(sumSin, sumCos) / 4 * 180 / Math.PI;
            return true;
        }

        // Moves an unset centre onto the crops' own lattice: the spacing along each axis is the
        // median nearest-neighbour distance within 20 degrees of it, the phase a circular mean
        // over the crops, and of the lattice points within two cells of the centre the nearest
        // one on fitting ground is taken.
        static void SnapToCrops(List<SowPoint> crops, float angle, Func<float, float, SowGround> ground,
            ref float x, ref float z)
        {
            double a = angle * Math.PI / 180.0;
            double s = Math.Sin(a), co = Math.Cos(a);
            double ux = co, uz = -s, vx = s, vz = co;
            var alongV = new List<double>();
            var alongU = new List<double>();
            // This is cos 20°, about 0.94; a neighbour vector counts toward an axis only if it
            // lies within 20 degrees of it.
            double tolerance = Math.Cos(Math.PI / 9.0);
            for (int i = 0; i < crops.Count; i++)
            {
                if (!Nearest(crops, i, out double dx, out double dz)) continue;
                double length = Math.Sqrt(dx * dx + dz * dz);
                double onV = Math.Abs(dx * vx + dz * vz);
                double onU = Math.Abs(dx * ux + dz * uz);
                if (onV >= tolerance * length) alongV.Add(onV);
                else if (onU >= tolerance * length) alongU.Add(onU);
            }
            if (alongV.Count == 0 && alongU.Count == 0) return;
            // When only one axis has samples, its median serves for both steps.
            double colStep = alongV.Count > 0 ? Median(alongV) : Median(alongU);
            double rowStep = alongU.Count > 0 ? Median(alongU) : colStep;

            // The list holds at least MinCrops entries here, because CropHeading has already
            // succeeded on it.
            SowPoint origin = crops[0];
            double cosV = 0, sinV = 0, cosU = 0, sinU = 0;
            foreach (SowPoint p in crops)
            {
                double ox = p.X - origin.X;
                double oz = p.Z - origin.Z;
                // Each crop's position along an axis is turned into a phase over one step, so
                // crops on one lattice share a phase; for example, with step 1, projections of
                // 0.02, 1.0 and 1.98 all give a phase near 0.
                double phaseV = 2 * Math.PI * (ox * vx + oz * vz) / colStep;
                double phaseU = 2 * Math.PI * (ox * ux + oz * uz) / rowStep;
                cosV += Math.Cos(phaseV);
                sinV += Math.Sin(phaseV);
                cosU += Math.Cos(phaseU);
                sinU += Math.Sin(phaseU);
            }
            double offV = Math.Atan2(sinV, cosV) / (2 * Math.PI) * colStep;
            double offU = Math.Atan2(sinU, cosU) / (2 * Math.PI) * rowStep;
            // base is one lattice point implied by the crops, offset from crops[0] by the mean
            // phase along each axis.
            double baseX = origin.X + offV * vx + offU * ux;
            double baseZ = origin.Z + offV * vz + offU * uz;
            double relX = x - baseX;
            double relZ = z - baseZ;
            // These round to the lattice index nearest the current centre on each axis.
            double nearV = Math.Round((relX * vx + relZ * vz) / colStep);
            double nearU = Math.Round((relX * ux + relZ * uz) / rowStep);

            double best = double.MaxValue;
            float bestX = x, bestZ = z;
            for (int dv = -2; dv <= 2; dv++)
            {
                for (int du = -2; du <= 2; du++)
                {
                    float px = (float)(baseX + (nearV + dv) * colStep * vx + (nearU + du) * rowStep * ux);
                    float pz = (float)(baseZ + (nearV + dv) * colStep * vz + (nearU + du) * rowStep * uz);
                    double ddx = px - x, ddz = pz - z;
                    double d2 = ddx * ddx + ddz * ddz;
                    // The distance test comes first, so the ground callback is only queried for
                    // points that could win.
                    if (d2 >= best) continue;
                    SowGround g = ground(px, pz);
                    if (!g.Ok || !g.Cultivated || g.NormalY < MinNormalY) continue;
                    best = d2; bestX = px; bestZ = pz;
                }
            }
            // If none of the 25 points has fitting ground, the centre stays where it was.
            x = bestX;
            z = bestZ;
        }

        static double Median(List<double> v)
        {
            // The list is sorted in place; callers only pass non-empty lists.
            v.Sort();
            int n = v.Count;
            return n % 2 == 1 ? v[n / 2] : (v[n / 2 - 1] + v[n / 2]) / 2.0;
        }
    }

    /// <summary>
    /// A crop's position in world x and z, which is the input to crop-based heading and snapping.
    /// </summary>
    internal struct SowPoint
    {
        public float X;
        public float Z;

        public SowPoint(float x, float z)
        {
            X = x;
            Z = z;
        }
    }
}
