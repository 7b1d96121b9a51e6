/*
 * Interpolation and track-pose helpers shared by replays and the racing line. Sample is a cubic
 * Hermite interpolation between two keyed values with limited slopes, Center smooths the
 * centerline with a 1-2-1 average of three points, and Pose shifts that smoothed center sideways
 * along a tangent taken from Center.
 */
using UnityEngine;

namespace ZenneVik.RogueRacing {
    public static class RRReplayMotion {
        /// <summary>
        /// A weighted harmonic mean of the two slopes; it is zero when they differ in sign or
        /// either is zero, which flattens the curve at local peaks.
        /// </summary>
        static float Slope(float left, float right, float leftTime, float rightTime) {
            if (left * right <= 0f) return 0f;
            var a = 2f * rightTime + leftTime;
            var b = rightTime + 2f * leftTime;
            return (a + b) / (a / left + b / right);
        }
        public static float Sample(float before, float a, float b, float after, float beforeTime, float aTime, float bTime, float afterTime, float time) {
            var dt = bTime - aTime;
            // Keys at almost the same time return b directly.
            if (dt <= .00001f) return b;
            var u = Mathf.Clamp01((time - aTime) / dt);
            var secant = (b - a) / dt;
            // Without a strictly earlier or later neighbour key, that side uses the secant slope.
            var left = beforeTime < aTime ? Slope((a - before) / (aTime - beforeTime), secant, aTime - beforeTime, dt) : secant;
            var right = afterTime > bTime ? Slope(secant, (after - b) / (afterTime - bTime), dt, afterTime - bTime) : secant;
            float u2 = u * u, u3 = u2 * u;
            // Clamping between a and b keeps the curve from overshooting either key.
            return Mathf.Clamp(
                (2f * u3 - 3f * u2 + 1f) * a + (u3 - 2f * u2 + u) * dt * left
                + (-2f * u3 + 3f * u2) * b + (u3 - u2) * dt * right,
                Mathf.Min(a, b), Mathf.Max(a, b));
        }
        public static Vector3 Center(TrackDef track, float distance) {
            // The fixed spacing is scaled by lap over length so the smoothing window is in
            // distance units.
            var sample = .38f * track.lap / track.length;
            return (track.At(distance - sample, 0f) + track.At(distance, 0f) * 2f + track.At(distance + sample, 0f)) * .25f;
        }
        public static void Pose(TrackDef track, float distance, float lane, out Vector3 position, out Vector3 tangent) {
            var sample = .65f * track.lap / track.length;
            tangent = (Center(track, distance + sample) - Center(track, distance - sample)).normalized;
            // A near-zero tangent from the smoothed centers falls back to the track's own tangent.
            if (tangent.sqrMagnitude < .01f) tangent = track.Tangent(distance);
            position = Center(track, distance) + new Vector3(-tangent.z, 0f, tangent.x) * lane;
        }
    }
}
