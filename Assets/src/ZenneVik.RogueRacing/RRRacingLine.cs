/*
 * Computes a sideways racing-line offset along a track and uses it to move cars between lanes. At
 * builds one offset table per track by relaxing offsets from the centerline, sampled through
 * RRReplayMotion.Pose, against a fourth-difference bending penalty within per-sample limits. It
 * then smooths the table, stores it on the track and in a keyed dictionary, and interpolates it.
 * Travel blends a car from one lane to another relative to that line and takes its tangent from
 * nearby samples.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace ZenneVik.RogueRacing {
    public static class RRRacingLine {
        public const float RoadLimit = 1.55f;
        /// <summary>
        /// Keyed by the track's JSON form; the whole dictionary is cleared once it reaches 64
        /// entries.
        /// </summary>
        static readonly Dictionary<string, float[]> cache = new Dictionary<string, float[]>();
        public static float At(TrackDef track, float distance) {
            // Tracks without geometry or with a nonpositive length or lap give a zero offset.
            if (track.points == null || track.lengths == null || track.length <= 0f || track.lap <= 0f) return 0f;
            var guide = track.racingGuide;
            if (guide == null) {
                var key = JsonUtility.ToJson(track);
                if (cache.TryGetValue(key, out guide)) {
                    // A hit stores the table on the track and recurses, so the second call takes
                    // the fast path.
                    track.racingGuide = guide;
                    return At(track, distance);
                }
                // About one sample per 0.55 length units, clamped to 256..2048; e.g. length 300
                // gives ceil(545.45) = 546.
                var n = Mathf.Clamp(Mathf.CeilToInt(track.length / 0.55f), 256, 2048);
                guide = new float[n];
                var center = new Vector3[n];
                var normal = new Vector3[n];
                var tension = new Vector3[n];
                var update = new float[n];
                var limit = new float[n];
                for (var i = 0; i < n; i++) {
                    limit[i] = track.LineLimit((float)i / n * track.lap);
                    RRReplayMotion.Pose(track, (float)i / n * track.lap, 0f, out center[i], out var tangent);
                    // The tangent turned a quarter turn in the horizontal plane, so a positive
                    // offset always lies on the same side.
                    normal[i] = new Vector3(-tangent.z, 0f, tangent.x);
                }
                const float baseCost = 0.00015f, tensionCost = 0.055f;
                for (var iteration = 0; iteration < 700; iteration++) {
                    for (var i = 0; i < n; i++) tension[i] = center[i] + normal[i] * guide[i];
                    for (var i = 0; i < n; i++) {
                        // The 1, -4, 6, -4, 1 fourth difference wraps around the closed lap and
                        // measures bending; stepping against its normal part straightens the line,
                        // baseCost pulls slightly toward center, and the clamp keeps within the
                        // limit.
                        var velocity = tension[(i + n - 2) % n] - 4f * tension[(i + n - 1) % n] + 6f * tension[i] - 4f * tension[(i + 1) % n] + tension[(i + 2) % n];
                        update[i] = Mathf.Clamp(guide[i] - tensionCost * Vector3.Dot(velocity, normal[i]) - baseCost * guide[i], -limit[i], limit[i]);
                    }
                    (guide, update) = (update, guide);
                }
                for (var iteration = 0; iteration < 12; iteration++) {
                    // Twelve passes of a 1-2-1 average remove leftover ripple while keeping the
                    // same limits.
                    for (var i = 0; i < n; i++) update[i] = Mathf.Clamp((guide[(i + n - 1) % n] + guide[i] * 2f + guide[(i + 1) % n]) * 0.25f, -limit[i], limit[i]);
                    (guide, update) = (update, guide);
                }
                if (cache.Count >= 64) cache.Clear();
                cache[key] = guide;
                track.racingGuide = guide;
            }
            var lapPosition = (double)distance / track.lap;
            // Floor wraps any distance, negative ones included, into one lap; the next check
            // catches rounding up to Length.
            var position = (float)((lapPosition - Math.Floor(lapPosition)) * guide.Length);
            if (position >= guide.Length) position = 0f;
            var index = Mathf.FloorToInt(position);
            var u = position - index;
            var a = guide[(index + guide.Length - 1) % guide.Length];
            var b = guide[index];
            var c = guide[(index + 1) % guide.Length];
            var d = guide[(index + 2) % guide.Length];
            // Catmull-Rom between b and c with neighbours a and d, clamped to the line limit at
            // the exact distance.
            return Mathf.Clamp(0.5f * (2f * b + (-a + c) * u + (2f * a - 5f * b + 4f * c - d) * u * u + (-a + 3f * b - 3f * c + d) * u * u * u), -track.LineLimit(distance), track.LineLimit(distance));
        }
        public static RRCarPose Travel(TrackDef track, float from, float to, float startLane, float endLane, float t) {
            // Variable-width tracks with both end lanes inside their limits use the per-distance
            // lane limit; otherwise the limit is at least RoadLimit and wide enough for both end
            // lanes.
            var road = track.VariableWidth && Mathf.Abs(startLane) <= track.LaneLimit(from) + .001f && Mathf.Abs(endLane) <= track.LaneLimit(to) + .001f;
            Vector3 Point(float u) {
                var distance = Mathf.Lerp(from, to, u);
                // The offset is measured from the racing line and eased by SmoothStep, so the car
                // follows the line's shape while moving from its start offset to its end offset.
                var offset = Mathf.Lerp(startLane - At(track, from), endLane - At(track, to), Mathf.SmoothStep(0f, 1f, u));
                var limit = road ? track.LaneLimit(distance) : Mathf.Max(RoadLimit, Mathf.Abs(startLane), Mathf.Abs(endLane));
                var lane = Mathf.Clamp(At(track, distance) + offset, -limit, limit);
                RRReplayMotion.Pose(track, distance, lane, out var position, out _);
                return position;
            }
            var p = Point(t);
            var w = 0.004f;
            // Central difference over 0.004 of t on each side, clamped to [0, 1] at the ends.
            var tangent = Point(Mathf.Min(1f, t + w)) - Point(Mathf.Max(0f, t - w));
            // Zero-length travel or a vanishing difference falls back to the Pose tangent at the
            // linearly interpolated point.
            if (Mathf.Abs(to - from) < .001f || tangent.sqrMagnitude < 1e-6f) {
                RRReplayMotion.Pose(track, Mathf.Lerp(from, to, t), Mathf.Lerp(startLane, endLane, t), out var _, out tangent);
            }
            return new RRCarPose(p, tangent, true, false);
        }
    }
}
