/*
 * Zone arithmetic for how far loaded terrain reaches. Positions map to 64 m zones, a zone counts
 * as loaded when it is close enough to a reference zone, and LoadedRadius scans nearby zones for
 * the nearest one that is not.
 */
using System;

namespace ValheimMCP
{
    // Zone math: a zone of index zz spans [zz*64-32, zz*64+32).
    internal static class NearbyLoadCore
    {
        public const float ZoneSize = 64f;

        /// <summary>
        /// For example, 31.9 gives 0, 32 gives 1, -32 gives 0 and -32.1 gives -1.
        /// </summary>
        public static int ZoneOf(float coord)
        {
            return (int)Math.Floor((coord + ZoneSize / 2.0) / ZoneSize);
        }

        // A zone counts as loaded within `near` zones of the reference: the whole square in classic mode,
        // otherwise only inside the circle of radius near*64+32.
        public static bool NearZoneLoaded(int cx, int cz, int zx, int zz, int near, bool classic)
        {
            int dx = zx - cx;
            int dz = zz - cz;
            // With near = 2 the circle radius is 160: offset (2, 1) gives 128² + 64² = 20480 <
            // 25600 and is loaded, while the corner (2, 2) gives 32768 and is not.
            if (Math.Max(Math.Abs(dx), Math.Abs(dz)) > near) return false;
            if (classic) return true; // the whole square
            float r = near * ZoneSize + ZoneSize / 2f;
            return dx * ZoneSize * (dx * ZoneSize) + dz * ZoneSize * (dz * ZoneSize) < r * r; // the grid's circle
        }

        // Distance from a position to the nearest zone that is not loaded, capped at radius.
        public static float LoadedRadius(float px, float pz, float refX, float refZ, int near, bool classic, float radius)
        {
            int cx = ZoneOf(refX);
            int cz = ZoneOf(refZ);
            // Only zones overlapping the square of half-side radius around the position are
            // scanned; the result is 0 when the position lies in an unloaded zone.
            int minX = ZoneOf(px - radius), maxX = ZoneOf(px + radius);
            int minZ = ZoneOf(pz - radius), maxZ = ZoneOf(pz + radius);
            float best = radius;
            for (int zx = minX; zx <= maxX; zx++)
                for (int zz = minZ; zz <= maxZ; zz++)
                {
                    if (NearZoneLoaded(cx, cz, zx, zz, near, classic))
                        continue;
                    float d = DistanceToZone(px, pz, zx, zz);
                    if (d < best) best = d;
                }
            return best;
        }

        /// <summary>
        /// Distance from a point to the zone's square, 0 inside it.
        /// </summary>
        private static float DistanceToZone(float px, float pz, int zx, int zz)
        {
            float minX = zx * ZoneSize - ZoneSize / 2f;
            float maxX = minX + ZoneSize;
            float minZ = zz * ZoneSize - ZoneSize / 2f;
            float maxZ = minZ + ZoneSize;
            float dx = Math.Max(Math.Max(minX - px, 0f), px - maxX);
            float dz = Math.Max(Math.Max(minZ - pz, 0f), pz - maxZ);
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }
}
