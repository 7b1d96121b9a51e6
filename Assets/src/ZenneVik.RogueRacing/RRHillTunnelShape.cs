/*
 * Builds a height field for a rock hill that encloses an upper lane and opens a tunnel over a
 * lower lane, from two sampled polylines. The constructor finds the lower-lane stretch where the
 * hill rises above 2.11, extends it each way by a fixed path length, and keeps it as the tunnel
 * path. RawHeight and Height combine rock around the upper lane with a raised band along the
 * tunnel, using Nearest for horizontal distances. Blocks and Visible query the same field, while
 * FromTrack and FromDraft supply the lanes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    /// <summary>Hill tunnel cell as a continuous surface: rock encloses the upper lane,
    /// while a tunnel opens along the lower lane between the portals.</summary>
    public sealed class RRHillTunnelShape
    {
        public const float Roof = 1.95f, HalfOpening = 3.10f;
        public readonly List<Vector3> upper, lower, tunnel;
        public readonly Bounds bounds;
        public bool Valid => tunnel.Count >= 4;
        public RRHillTunnelShape(List<Vector3> high, List<Vector3> low)
        {
            upper = high; lower = low;
            // Bounds start from the upper lane only and are widened by 21 horizontally and 5
            // vertically.
            var b = new Bounds(high[0], Vector3.zero); foreach (var p in high) b.Encapsulate(p); b.Expand(new Vector3(21, 5, 21)); bounds = b;
            // The apex is the lower sample under the highest rock; start and end walk outward
            // while the rock there stays above 2.11.
            int apex = Enumerable.Range(0, low.Count).OrderByDescending(i => CoreHeight(low[i])).First(), start = apex, end = apex;
            while (start > 0 && CoreHeight(low[start - 1]) > 2.11f) start--;
            while (end < low.Count - 1 && CoreHeight(low[end + 1]) > 2.11f) end++;
            // The closure length is about 5.196, so each end is pushed on until at least that much
            // path is walked or the lane runs out.
            float closure = Mathf.Sqrt(3) * 6f * 0.5f, path = 0f;
            while (start > 0 && path < closure) { path += Vector3.Distance(low[start], low[start - 1]); start--; }
            path = 0f;
            while (end < low.Count - 1 && path < closure) { path += Vector3.Distance(low[end], low[end + 1]); end++; }
            // If even the apex is not above 2.11, the tunnel is empty and Valid is false.
            tunnel = CoreHeight(low[apex]) > 2.11f ? low.Skip(start).Take(end - start + 1).ToList() : new List<Vector3>();
            if (Valid) { foreach (var p in tunnel) b.Encapsulate(p); b.Expand(new Vector3(12, 0, 12)); bounds = b; }
        }
        /// <summary>
        /// Returns the horizontal (XZ) distance to the polyline, with the closest 3D point in at; a
        /// single-point path returns the square root of float.MaxValue and at = path[0].
        /// </summary>
        public static float Nearest(IList<Vector3> path, Vector3 p, out Vector3 at)
        {
            float best = float.MaxValue; at = path[0];
            for (int i = 1; i < path.Count; i++)
            {
                var a = path[i-1]; var dir = path[i]-a; dir.y = 0;
                var dp = p-a; dp.y = 0; float t = Mathf.Clamp01(Vector3.Dot(dp,dir)/Mathf.Max(1e-5f,dir.sqrMagnitude));
                var q = Vector3.Lerp(a, path[i], t); float d = new Vector2(p.x-q.x,p.z-q.z).sqrMagnitude;
                if (d < best) { best = d; at = q; }
            }
            return Mathf.Sqrt(best);
        }
        /// <summary>
        /// Rock sits 0.1 below the upper lane, full height out to 3.25 and fading to zero at 10.25;
        /// at d = 6.75 it is half.
        /// </summary>
        float CoreHeight(Vector3 p) { Vector3 q; float d = Nearest(upper,p,out q); return Mathf.Max(0f,q.y-.1f)*(1-Mathf.SmoothStep(0,1,(d-3.25f)/7f)); }
        public float RawHeight(Vector3 p)
        {
            float f = CoreHeight(p); if (!Valid) return f;
            // The tunnel band stands 2.30 above the tunnel path, full within 3.35 and gone by
            // 10.85.
            Vector3 q; float d = Nearest(tunnel,p,out q); f = Mathf.Max(f,(2.30f+q.y)*(1-Mathf.SmoothStep(0,1,(d-HalfOpening-.25f)/7.5f)));
            float ud = Nearest(upper, p, out Vector3 uq);
            // Within 2.7 of the upper lane the height is capped at 0.08 below that lane; beyond
            // 4.0 the cap no longer applies.
            float outer = 1f - Mathf.SmoothStep(0f, 1f, (ud - 2.7f) / 1.3f);
            return Mathf.Lerp(f, Mathf.Min(f, Mathf.Max(0f, uq.y - .08f)), outer);
        }
        bool AlongTunnel(Vector3 p)
        {
            if (!Valid) return false;
            // Inside means between the planes through both end points, facing along the end
            // segments, with 0.15 of slack.
            Vector3 a = tunnel[0], b = tunnel.Last(), da = (tunnel[1] - a).normalized, db = (b - tunnel[tunnel.Count - 2]).normalized;
            return Vector3.Dot(p - a, da) >= -.15f && Vector3.Dot(p - b, db) <= .15f;
        }
        public float Height(Vector3 p)
        {
            float f = RawHeight(p);
            // Between the portals a narrower band 2.12 above the tunnel path is added, fading over
            // 3.3.
            if (Valid && AlongTunnel(p)) { Vector3 q; float d=Nearest(tunnel,p,out q); f=Mathf.Max(f,(2.12f+q.y)*(1-Mathf.SmoothStep(0,1,(d-HalfOpening-.2f)/3.3f))); }
            return f;
        }
        public bool Blocks(Vector3 p, float radius)
        {
            // Cheap reject using only the XZ bounds widened by the radius.
            if (p.x < bounds.min.x - radius || p.x > bounds.max.x + radius || p.z < bounds.min.z - radius || p.z > bounds.max.z + radius) return false;
            Vector3 q; return RawHeight(p) >= .04f || Nearest(upper, p, out q) < HalfOpening + radius || (Valid && Nearest(tunnel, p, out q) < HalfOpening + radius);
        }
        public bool Visible(Vector3 p)
        {
            // Rock shows wherever it exists except within 3.2 of the lower lane outside the tunnel
            // span.
            Vector3 q; return RawHeight(p)>=.04f && (Nearest(lower,p,out q)>3.2f || AlongTunnel(p));
        }
        public static RRHillTunnelShape FromTrack(TrackDef t, RRCrossingLayout crossing)
        {
            List<Vector3> sample(float at, float span)
            {
                // For span 29 this gives 153 steps, samples spaced about 0.38 apart from -span to
                // +span around at.
                int n = Mathf.CeilToInt(span * 2f / .38f);
                return Enumerable.Range(0, n + 1).Select(i => t.At(at + ((i / (float)n - .5f) * span * 2f) * t.lap / t.length, 0f)).ToList();
            }
            return new RRHillTunnelShape(sample(crossing.upper, 29f), sample(crossing.lower, 22f));
        }
        public static RRHillTunnelShape FromDraft(HexDraft d, HexPiece high)
        {
            List<Vector3> path(HexPiece p)
            {
                var x = new List<HexPiece> { p }; var first = p;
                // Walks back at most three pieces, stopping on a missing piece or on a loop back
                // to the start.
                for (int i = 0; i < 3; i++) { first = RRCrossovers.Next(d, first, true); if (first == null || first == p) break; x.Insert(0, first); }
                var last = p;
                for (int i = 0; i < 3; i++) { last = RRCrossovers.Next(d, last, false); if (last == null || last == p) break; x.Add(last); }
                return x.SelectMany(v => RRCrossovers.Path(d, v)).ToList();
            }
            // First throws if no ground-level piece shares the overpass cell.
            var low = d.pieces.First(p => !p.overpass && RRCrossovers.SameCell(p, high));
            return new RRHillTunnelShape(path(high), path(low));
        }
    }
}
