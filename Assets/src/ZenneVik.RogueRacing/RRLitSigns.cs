using UnityEngine;

namespace ZenneVik.RogueRacing
{
    /// <summary>Lit distance boards before a bend. Each board holds the pace for its own position: the speed
    /// from which braking still meets the bend's geometric pace. Its lamp compares the car's raw speed with
    /// that pace: blue below, neutral near it, red above; the colour strengthens with the adjustment needed.
    /// Geometry only: current grip never changes the advice.</summary>
    public static class RRLitSigns
    {
        /// <summary>Speed difference (km/h) still shown as neutral.</summary>
        public const float Neutral = 8f;
        static readonly Color Unlit = new Color(.05f, .06f, .07f), White = new Color(.92f, .95f, 1f);

        public static float ApproachTarget(TrackDef track, float boardDistance, CornerDef corner, float entry)
        {
            // ahead is the distance from the board to the bend entry, wrapped so a board before
            // the start line still sees a bend after it.
            float ahead = Mathf.Repeat(entry - boardDistance, track.lap), span = RaceSimulation.CornerSpan(track, corner), best = float.MaxValue;
            // Every metre of the bend is checked, and the lowest speed that still brakes down to
            // the pace there wins.
            for (float d = 0f; d <= span; d += 1f)
            {
                // Authored circuits use the corner's own max across the whole span. Generated
                // roads read the pace point by point.
                float pace = (track.Generated ? RRLapReference.Pace(track, entry + d) : Mathf.Min(RRLapReference.TopSpeed, corner.max)) / 3.6f;
                // Example: pace 60 km/h (16.7 m/s) with 100 m ahead gives √(278 + 1400) ≈ 41 m/s,
                // about 147 km/h.
                best = Mathf.Min(best, Mathf.Sqrt(pace * pace + 2f * RRLapReference.Braking * (ahead + d)));
            }
            return Mathf.Min(RRLapReference.TopSpeed, best * 3.6f);
        }

        /// <summary>-1 below the board's pace (blue), 0 near it, +1 above it (red).</summary>
        public static int Direction(float speed, float target)
        {
            float difference = speed - target;
            return Mathf.Abs(difference) <= Neutral ? 0 : difference < 0f ? -1 : 1;
        }

        public static Color Colour(float speed, float target, bool active)
        {
            if (!active) return Unlit;
            int direction = Direction(speed, target);
            if (direction == 0) return White;
            // Strength is 0 at 8 km/h off target and 1 at 80 km/h or more, because InverseLerp
            // clamps.
            float strength = Mathf.InverseLerp(Neutral, 80f, Mathf.Abs(speed - target));
            return direction < 0 ? Color.Lerp(new Color(.55f, .75f, 1f), new Color(.05f, .35f, 1f), strength)
                : Color.Lerp(new Color(1f, .62f, .55f), new Color(1f, .08f, .05f), strength);
        }
    }
}
