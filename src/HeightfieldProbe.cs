/*
 * Predicts where a pickaxe swing lands using only a ground-height function. Predict sweeps rays
 * across the swing arc from an eye point offset to the right of the stand, and Cast marches each
 * ray until it meets ground. HitPoint chooses which result is reported: the nearest ray's hit, the
 * first hit, or the mean of all hits. Ground passes the same function straight through, so the
 * planner's stands and the predicted hits use one terrain.
 */
using System;

namespace ValheimMCP
{
    internal sealed class HeightfieldProbe : ISwingProbe
    {
        private readonly SwingSpec _s; private readonly Func<float,float,float> _ground;
        public HeightfieldProbe(SwingSpec spec, Func<float,float,float> ground) { _s = spec; _ground = ground; }
        public float Ground(float x, float z) { return _ground(x, z); }

        public bool Predict(float sx, float sz, float feetY, float yawDeg, out float hx, out float hy, out float hz)
        {
            hx = hy = hz = float.NaN;
            double y = yawDeg * Math.PI / 180.0;
            float fx = (float)Math.Sin(y), fz = (float)Math.Cos(y);   // forward, +Z is yaw 0
            float rx = fz, rz = -fx;                                  // right
            // The eye sits Offset metres to the right of the stand and Height above the feet.
            float ex = sx + rx * _s.Offset, ey = feetY + _s.Height, ez = sz + rz * _s.Offset;
            float half = _s.Angle / 2f, rr = _s.RayWidth;
            // With a ray width, the march stops RayWidth short of Range, since the sphere samples
            // reach that far beyond each point.
            float len = rr > 0 ? Math.Max(0f, _s.Range - rr) : _s.Range;
            float sumX=0, sumY=0, sumZ=0; float minDist=float.MaxValue; float pX=0,pY=0,pZ=0;
            int hits = 0;
            // Angle 90 with StepDeg 15 casts 7 rays, from -45° to 45°.
            for (float a = -half; a <= half; a += _s.StepDeg)
            {
                double h = a * Math.PI / 180.0;
                float dx, dy, dz;
                if (_s.Vertical)
                {
                    // Pitch sweep in the facing plane.
                    float c = (float)Math.Cos(h);
                    dx = fx * c; dz = fz * c;
                    // Positive sweep angles pitch the ray downward.
                    dy = (float)(-Math.Sin(h));
                }
                else
                {
                    // Positive sweep angles turn the ray to the left of the facing.
                    float c = (float)Math.Cos(-h), s = (float)Math.Sin(-h);
                    dx = fx * c + rx * s; dz = fz * c + rz * s; dy = 0f;
                }
                float cx,cy,cz,toHit;
                bool ok = Cast(ex,ey,ez, dx,dy,dz, rr, len, out cx,out cy,out cz,out toHit);
                if (ok)
                {
                    // Hits behind the player's facing are ignored.
                    if (_s.Angle < 180f && (cx-ex)*fx + (cz-ez)*fz <= 0f) continue;
                    if (hits == 0 && _s.HitPoint == 2) { hx=cx; hy=cy; hz=cz; return true; } // first hit only
                    hits++; sumX+=cx; sumY+=cy; sumZ+=cz;
                    if (toHit < minDist) { minDist = toHit; pX=cx; pY=cy; pZ=cz; }
                }
            }
            if (hits == 0) return false;
            // HitPoint 0 reports the hit nearest the eye; any value other than 0 or 2 reports the
            // mean of all hits.
            if (_s.HitPoint == 0)      { hx = pX; hy = pY; hz = pZ; }
            else
                                       { hx = sumX/hits; hy = sumY/hits; hz = sumZ/hits; }
            return true;
        }

        // Marches along the ray every 2 cm and keeps the deepest ground point among the samples.
        // With RayWidth > 0 each sample is widened to a set of points on a sphere about it.
        private bool Cast(float ox,float oy,float oz, float dx,float dy,float dz, float r, float len,
                          out float px,out float py,out float pz,out float tHit)
        {
            px=py=pz=tHit=float.NaN;
            for (float t = 0f; t <= len + 1e-4f; t += 0.02f)
            {
                float ccx = ox + dx*t, ccy = oy + dy*t, ccz = oz + dz*t;
                float best = 0f; bool any = false;
                foreach (float[] dir in (r > 0 ? Dirs : new[]{ new float[]{0,0,0} }))
                {
                    float tx = ccx + dir[0]*r, ty = ccy + dir[1]*r, tz = ccz + dir[2]*r;
                    // No ground off the sampled terrain: the probe reports nothing there.
                    float gy = _ground(tx, tz);
                    if (float.IsNaN(gy)) continue;
                    float depth = gy - ty;
                    if (depth < 0f) continue;
                    if (!any || depth > best) { any = true; best = depth; px = tx; py = gy; pz = tz; }
                }
                if (any)
                {
                    // When ground already covers the eye, the point at full Range along the ray is
                    // reported instead, with tHit 0.
                    if (t == 0) { px = ox + dx*_s.Range; pz = oz + dz*_s.Range; py = oy + dy*_s.Range; }
                    tHit = t; return true;
                }
            }
            return false;
        }

        // Twenty-five directions covering the lower hemisphere, from straight down to the horizontal.
        private static float[][] SphereDirs()
        {
            var list = new System.Collections.Generic.List<float[]>();
            for (int ph = -90; ph <= 0; ph += 30)
            {
                double p = ph * Math.PI / 180.0;
                // The -90° band contributes a single straight-down direction, and each of the
                // other three bands contributes eight.
                int n = ph == -90 ? 1 : 8;
                for (int i = 0; i < n; i++)
                {
                    double t = i * 2 * Math.PI / n;
                    list.Add(new[]{ (float)(Math.Cos(p) * Math.Sin(t)),
                                    (float)Math.Sin(p),
                                    (float)(Math.Cos(p) * Math.Cos(t)) });
                }
            }
            return list.ToArray();
        }
        private static readonly float[][] Dirs = SphereDirs();
    }
}
