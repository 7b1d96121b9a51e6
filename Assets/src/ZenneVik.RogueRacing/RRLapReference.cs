using UnityEngine;

namespace ZenneVik.RogueRacing
{
    /// <summary>The flowing reference lap: the geometric pace of each point of the circuit, joined by braking
    /// into each bend and accelerating out of it, so it is one smooth line round the whole lap rather than a
    /// separate maximum at every point. Telemetry samples and the debrief compare driven speed with it.</summary>
    public class RRLapReference
    {
        /// <summary>Braking and acceleration of the flowing lap, m/s².</summary>
        public const float Braking = 7f, Acceleration = 4f;
        /// <summary>Reserve (0–100) assumed by the geometric pace: a typical mid-stint grip, never the car's own.</summary>
        public const float ReferenceGrip = 60f;
        public const float TopSpeed = 240f;
        readonly float lap;
        readonly float[] speeds;

        public RRLapReference(TrackDef track)
        {
            // At least 1 m, so the step size and the division in Speed never use a zero lap.
            lap = Mathf.Max(1f, track.lap);
            // One sample about every 2 m, clamped to 64..4096. A 5000 m lap gives 2500 samples 2 m
            // apart; a 300 m lap gives 64 samples about 4.7 m apart.
            int n = Mathf.Clamp(Mathf.CeilToInt(lap / 2f), 64, 4096);
            float step = lap / n;
            speeds = new float[n];
            // Converted to m/s because Braking and Acceleration are in m/s².
            for (int i = 0; i < n; i++) speeds[i] = Pace(track, i * step) / 3.6f;
            // Two turns of each pass carry braking and acceleration across the start line.
            for (int k = 2 * n - 1; k >= 0; k--) { int i = k % n, next = (i + 1) % n; speeds[i] = Mathf.Min(speeds[i], Mathf.Sqrt(speeds[next] * speeds[next] + 2f * Braking * step)); }
            // Forward pass applies the same cap from the previous point with 4 m/s², so exits
            // build speed gradually.
            for (int k = 1; k <= 2 * n; k++) { int i = k % n, last = (i + n - 1) % n; speeds[i] = Mathf.Min(speeds[i], Mathf.Sqrt(speeds[last] * speeds[last] + 2f * Acceleration * step)); }
            for (int i = 0; i < n; i++) speeds[i] *= 3.6f;
        }

        /// <summary>Reference speed (km/h) at a race distance.</summary>
        public float Speed(float distance)
        {
            // Repeat wraps negative and multi-lap distances into one lap. The last sample
            // interpolates towards the first.
            float p = Mathf.Repeat(distance, lap) / lap * speeds.Length;
            int i = Mathf.FloorToInt(p) % speeds.Length;
            return Mathf.Lerp(speeds[i], speeds[(i + 1) % speeds.Length], p - Mathf.Floor(p));
        }

        /// <summary>Geometric pace (km/h) at a distance: generated roads from curvature on the racing line,
        /// authored circuits from the corner the distance lies in.</summary>
        public static float Pace(TrackDef track, float distance)
        {
            if (track.Generated) return Mathf.Min(TopSpeed, track.GeneratedLimit(distance, ReferenceGrip, RRRacingLine.At(track, distance)));
            float pace = TopSpeed;
            if (track.corners != null)
                foreach (var c in track.corners)
                    if (Mathf.Repeat(distance - track.Entry(c), track.lap) <= RaceSimulation.CornerSpan(track, c)) pace = Mathf.Min(pace, c.max);
            return pace;
        }
    }
}
