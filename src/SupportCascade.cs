/*
 * Models support as a fixed-point iteration. Pass recomputes each piece from its contacts' current
 * values, and Run repeats that until nothing moves or falls. Removed and fallen pieces are held as
 * NaN, so they give no support. Predict first pins pieces whose modelled support does not
 * reproduce their start value. It then runs the iteration with and without the removal and marks
 * which pieces the removal reached. TakenFrom, Dropped and Truncated only read what Pass and
 * Predict produced.
 */
using System;
using System.Collections.Generic;

namespace ValheimMCP
{
    // One piece another piece rests on.
    internal sealed class SupportContact
    {
        /// <summary>
        /// Piece is an index into the support values handed to Pass, so it must lie inside that
        /// list.
        /// </summary>
        public int Piece;
        public float Distance;
        public bool Below;
        /// <summary>
        /// NaN means there is no angled path; a number gives a second, angled loss, which is used
        /// only when Below is set.
        /// </summary>
        public float AngledLoss = float.NaN;
    }

    // How one piece takes support from its contacts.
    internal sealed class SupportGeometry
    {
        /// <summary>
        /// Pass caps every result at MaxSupport, and a grounded piece always takes exactly
        /// MaxSupport. Run drops a piece when its value falls below MinSupport.
        /// </summary>
        public float MaxSupport;
        public float MinSupport;
        /// <summary>
        /// Losses apply per unit of distance and scale with the source: value = from × (1 − loss ×
        /// distance).
        /// </summary>
        public float HorizontalLoss;
        public float VerticalLoss;
        public bool Grounded;
        public readonly List<SupportContact> Contacts = new List<SupportContact>();
        /// <summary>
        /// Pairs of contact indices on opposite sides, which can bridge between them. Opposite is
        /// read two entries at a time as indices into Contacts; an odd trailing entry is ignored.
        /// </summary>
        public readonly List<int> Opposite = new List<int>();
    }

    // Predicts how support settles and which pieces fall once some pieces are removed.
    internal static class SupportCascade
    {
        /// <summary>
        /// Ground is what TakenFrom reports for a grounded piece; -1 cannot collide with a piece
        /// index.
        /// </summary>
        public const int Ground = -1;
        /// <summary>
        /// TieTolerance is an absolute slack for equal contact values, ConvergenceFraction is a
        /// fraction of each piece's MaxSupport, and PinTolerance is an absolute gap used for
        /// pinning and drops.
        /// </summary>
        public const float TieTolerance = 0.01f;
        public const float ConvergenceFraction = 1e-05f;
        public const float PinTolerance = 0.01f;

        /// <summary>
        /// ThreadStatic gives each thread its own scratch list. It is created lazily in Pass
        /// because a field initialiser would run on only one thread.
        /// </summary>
        [ThreadStatic]
        private static List<float> _vertical;

        public static bool RunsSupportPass(bool enabled, bool noSupportWear, bool outsideActiveArea)
        {
            return enabled && noSupportWear && !outsideActiveArea;
        }

        // One piece's support from the current support of its contacts. bridgeLeft and bridgeRight name
        // the contact pair that bridged, or -1.
        public static float Pass(SupportGeometry g, IList<float> support, float[] contactValues, out int bridgeLeft, out int bridgeRight)
        {
            // -1 lets a caller tell "no bridge" apart from a bridge between contacts 0 and 1.
            bridgeLeft = bridgeRight = -1;
            var vertical = _vertical ?? (_vertical = new List<float>());
            vertical.Clear();
            float best = 0f;

            // A NaN source (a removed or fallen piece) gives NaN for both values of that contact.
            // Example: from 100, HorizontalLoss 0.1 and distance 2 give 80.
            for (int i = 0; i < g.Contacts.Count; i++)
            {
                var contact = g.Contacts[i];
                float from = support[contact.Piece];
                if (float.IsNaN(from))
                {
                    vertical.Add(float.NaN);
                    if (contactValues != null)
                    {
                        contactValues[i] = float.NaN;
                    }

                    continue;
                }

                float value = from - g.HorizontalLoss * contact.Distance * from;
                best = Max(best, value);
                float down = float.NaN;
                // Only contacts below get an angled alternative and a vertical value. For the
                // others down stays NaN, so they never bridge.
                if (contact.Below)
                {
                    if (!float.IsNaN(contact.AngledLoss))
                    {
                        float angled = from - contact.AngledLoss * contact.Distance * from;
                        best = Max(best, angled);
                        // value keeps the better of the straight and angled paths, so
                        // contactValues holds the figure that raised best.
                        value = Max(value, angled);
                    }

                    down = from - g.VerticalLoss * contact.Distance * from;
                }

                // vertical has one entry per contact, NaN ones included, so Opposite indices line
                // up with it.
                vertical.Add(down);
                if (contactValues != null)
                {
                    contactValues[i] = value;
                }
            }

            // The grounded check comes after the loop, so contactValues is filled either way.
            if (g.Grounded)
            {
                return g.MaxSupport;
            }

            // A bridge is the mean of an opposite pair's vertical values. For example, 60 and 80
            // give 70, which beats a best of 65 and records the pair. A tie keeps the earlier
            // best.
            for (int k = 0; k + 1 < g.Opposite.Count; k += 2)
            {
                int left = g.Opposite[k];
                int right = g.Opposite[k + 1];
                float a = vertical[left];
                float b = vertical[right];
                if (float.IsNaN(a) || float.IsNaN(b))
                {
                    continue;
                }

                float bridge = (a + b) * 0.5f;
                if (!(bridge <= best))
                {
                    best = bridge;
                    bridgeLeft = left;
                    bridgeRight = right;
                }
            }

            // best starts at 0 and only rises, so for a non-negative MaxSupport the result lies
            // between 0 and MaxSupport.
            return Min(best, g.MaxSupport);
        }

        // The pieces a support value was taken from: the ground, the bridging pair, and every
        // contact that gives as much.
        public static void TakenFrom(SupportGeometry g, float value, float[] contactValues, int bridgeLeft, int bridgeRight, List<int> into)
        {
            // contactValues, value and the bridge indices must all come from one Pass on this same
            // geometry.
            into.Clear();
            if (g.Grounded)
            {
                into.Add(Ground);
                return;
            }

            // A zero, negative or NaN value is taken from nothing, so into stays empty.
            if (!(value > 0f))
            {
                return;
            }

            if (bridgeLeft >= 0)
            {
                AddOnce(into, g.Contacts[bridgeLeft].Piece);
                AddOnce(into, g.Contacts[bridgeRight].Piece);
            }

            for (int i = 0; i < g.Contacts.Count; i++)
            {
                float v = contactValues[i];
                // A contact counts when its capped value comes within TieTolerance of value. With
                // value 70, contacts giving 69.995 or 75 count, while one giving 69 does not.
                if (!float.IsNaN(v) && Min(v, g.MaxSupport) >= value - TieTolerance)
                {
                    AddOnce(into, g.Contacts[i].Piece);
                }
            }
        }

        private static void AddOnce(List<int> list, int v)
        {
            if (!list.Contains(v))
            {
                list.Add(v);
            }
        }

        // Runs the cascade with and without the removal. Pieces past 'simulated', and pieces whose
        // support the model does not reproduce, are pinned at their start value.
        public static Result Predict(IList<SupportGeometry> geometry, IList<float> start, IList<bool> removed, IList<bool> canFall, int maxRounds, int simulated = -1)
        {
            int count = start.Count;
            // With count 10 and simulated 6, pieces 0–5 are modelled, and 6–9 keep their start
            // value without being counted as pinned.
            int limit = simulated < 0 ? count : Math.Min(simulated, count);
            // The copy lets entries be nulled without altering the caller's list.
            var live = new List<SupportGeometry>(geometry);
            var pinned = new bool[count];
            int pinnedCount = 0;

            for (int i = limit; i < count; i++)
            {
                live[i] = null;
            }

            for (int i = 0; i < limit; i++)
            {
                if (removed[i])
                {
                    continue;
                }

                int l, m;
                // Self-check: one Pass on the start values must reproduce start[i] within
                // PinTolerance, or the piece loses its geometry. Run then carries it unchanged.
                // Removed pieces are never pinned.
                if (live[i] != null && Math.Abs(Pass(live[i], start, null, out l, out m) - start[i]) > PinTolerance)
                {
                    live[i] = null;
                }

                if (live[i] == null)
                {
                    pinned[i] = true;
                    pinnedCount++;
                }
            }

            // Both runs share live and canFall, so the only difference between them is the
            // removal.
            var result = Run(live, start, removed, canFall, maxRounds);
            var reference = Run(live, start, new bool[count], canFall, maxRounds);
            result.Pinned = pinned;
            result.PinnedCount = pinnedCount;
            result.Reference = reference;
            result.Reached = new bool[count];

            for (int i = 0; i < limit; i++)
            {
                // Only pieces that survive the reference run are judged. They are reached when the
                // removal makes them fall, or settles them more than PinTolerance away from the
                // reference.
                if (!removed[i] && reference.Round[i] <= 0)
                {
                    result.Reached[i] = result.Round[i] > 0 || Math.Abs(result.Final[i] - reference.Final[i]) > PinTolerance;
                }
            }

            return result;
        }

        public static bool Dropped(Result r, int i)
        {
            // Reached and Reference come only from Predict. A fallen piece's Final is NaN, so the
            // fall is tested through Round rather than through the value.
            return r.Reached[i] && (r.Round[i] > 0 || r.Final[i] < r.Reference.Final[i] - PinTolerance);
        }

        // Whether the prediction may be cut short: it did not converge, or a piece near the edge
        // of what was loaded dropped.
        public static bool Truncated(Result r, IList<float> distance, bool cut, float radius, float margin)
        {
            if (!r.Converged)
            {
                return true;
            }

            // Without cut the edge is radius; with cut it is the farthest listed distance. With
            // radius 30, margin 2 and no cut, any dropped piece beyond 28 truncates.
            float edge = radius;
            if (cut)
            {
                edge = 0f;
                for (int i = 0; i < distance.Count; i++)
                {
                    edge = Max(edge, distance[i]);
                }
            }

            for (int i = 0; i < distance.Count; i++)
            {
                if (distance[i] > edge - margin && Dropped(r, i))
                {
                    return true;
                }
            }

            return false;
        }

        public static Result Run(IList<SupportGeometry> geometry, IList<float> start, IList<bool> removed, IList<bool> canFall, int maxRounds)
        {
            int count = start.Count;
            // Round is 0 for a piece that never fell, -1 for a removed one, and n for one that
            // fell in round n. FellAt stays NaN unless the piece fell.
            var result = new Result { Round = new int[count], FellAt = new float[count], Final = new float[count] };
            var current = new float[count];
            var next = new float[count];

            for (int i = 0; i < count; i++)
            {
                result.FellAt[i] = float.NaN;
                current[i] = start[i];
                if (removed[i])
                {
                    current[i] = float.NaN;
                    result.Round[i] = -1;
                }
            }

            // Every next value reads only current, so the order of pieces within a round does not
            // change the outcome.
            for (int round = 1; round <= maxRounds; round++)
            {
                result.Rounds = round;
                bool moved = false;

                for (int i = 0; i < count; i++)
                {
                    var g = geometry[i];
                    // Null geometry (pinned, or past the simulated range) and NaN pieces carry
                    // over unchanged.
                    if (g == null || float.IsNaN(current[i]))
                    {
                        next[i] = current[i];
                        continue;
                    }

                    int l, m;
                    next[i] = Pass(g, current, null, out l, out m);
                    // Movement is relative to each piece's MaxSupport: with 1000, changes up to
                    // 0.01 count as settled.
                    if (Math.Abs(next[i] - current[i]) > ConvergenceFraction * g.MaxSupport)
                    {
                        moved = true;
                    }
                }

                var swap = current;
                current = next;
                next = swap;

                bool fell = false;
                for (int i = 0; i < count; i++)
                {
                    var g = geometry[i];
                    // Falls are checked after the swap, and the fallen value becomes NaN, so it
                    // stops supporting others from the next round. A piece with canFall false
                    // keeps its low value and still gives support.
                    if (g != null && canFall[i] && !float.IsNaN(current[i]) && !(current[i] >= g.MinSupport))
                    {
                        result.Round[i] = round;
                        result.FellAt[i] = current[i];
                        current[i] = float.NaN;
                        fell = true;
                    }
                }

                // The loop stops only when a round neither moved nor dropped anything. Reaching
                // maxRounds leaves Converged false; a maxRounds of 0 or less leaves Rounds at 0.
                if (!fell && !moved)
                {
                    result.Converged = true;
                    break;
                }
            }

            // Final holds NaN for removed and fallen pieces.
            Array.Copy(current, result.Final, count);
            return result;
        }

        /// <summary>
        /// If either argument is NaN the comparison fails and b is returned.
        /// </summary>
        private static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        private static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        /// <summary>
        /// Pinned, PinnedCount, Reference and Reached are filled only by Predict; a Result straight
        /// from Run leaves them unset.
        /// </summary>
        internal sealed class Result
        {
            public int[] Round;
            public float[] FellAt;
            public float[] Final;
            public int Rounds;
            public bool Converged;
            public bool[] Pinned;
            public int PinnedCount;
            public Result Reference;
            public bool[] Reached;
        }
    }
}
