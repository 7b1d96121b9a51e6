using UnityEngine;

namespace ZenneVik.RogueRacing
{
    /// <summary>Where a car is between two simulation states: on the road (the racing-line travel), sliding
    /// off along its recorded runoff, parked at its runoff stop, or recovering from that stop to the road.
    /// The simulation tests traffic with these poses, so live view, replay and collisions share one path.</summary>
    public static class RRProgressiveMotion
    {
        /// <param name="t">Fraction of the move: of its seconds for a timed runoff, else of its path.</param>
        public static RRCarPose Pose(TrackDef track, float fromPos, float toPos, float fromLane, float toLane,
            RunoffMotion fromRunoff, RunoffMotion toRunoff, bool fromOff, bool toOff, float t)
        {
            t = Mathf.Clamp01(t);
            // stopped means the state starts at a runoff stop, and sliding means it ends off the
            // road on a runoff.
            bool stopped = fromOff && Valid(fromRunoff), sliding = toOff && Valid(toRunoff);
            // Off to off: the car moves straight between the two stop points.
            if (stopped && sliding)
            {
                var a = Stop(fromRunoff); var b = Stop(toRunoff);
                return new RRCarPose(Vector3.Lerp(a.position, b.position, t), Vector3.Slerp(a.forward, b.forward, t));
            }
            if (sliding && !fromOff) return Runoff(track, fromPos, fromLane, toRunoff, t);
            if (stopped && !toOff) return Recovery(track, fromPos, toPos, fromLane, toLane, fromRunoff, t);
            // Everything else, including an off-road state whose runoff is not valid, follows the
            // racing line.
            return RRRacingLine.Travel(track, fromPos, toPos, fromLane, toLane, t);
        }

        /// <summary>The track distance whose cross-section through the centre line passes through a runoff
        /// stop point, searched between the gate where the car left the road and end.</summary>
        public static float ProjectStop(TrackDef track, Vector3 stop, float gate, float end)
        {
            // An empty or reversed range returns the gate.
            if (end <= gate + 0.0001f) return gate;
            // Signed horizontal distance of the stop ahead of the centre point at d. A change from
            // positive to non-positive brackets the cross-section that passes through the stop.
            float Along(float d) { RRReplayMotion.Pose(track, d, 0f, out var centre, out var tangent); var v = stop - centre; v.y = 0f; return Vector3.Dot(v, tangent); }
            float Away(float d) { RRReplayMotion.Pose(track, d, 0f, out var centre, out _); var v = stop - centre; v.y = 0f; return v.sqrMagnitude; }
            // Samples roughly every 2 units, with 4 to 64 steps: a range of 50 gives 25 steps, and
            // 300 gives 64.
            int steps = Mathf.Clamp(Mathf.CeilToInt((end - gate) / 2f), 4, 64);
            float best = gate, bestAway = float.MaxValue;
            float previous = Along(gate);
            if (previous <= 0f) return gate;
            for (int i = 1; i <= steps; i++)
            {
                float lo = gate + (end - gate) * (i - 1) / steps, hi = gate + (end - gate) * i / steps, along = Along(hi);
                if (previous > 0f && along <= 0f)
                {
                    // Twenty-four halvings shrink the bracket by a factor of 2^24.
                    for (int n = 0; n < 24; n++) { float mid = (lo + hi) * 0.5f; if (Along(mid) > 0f) lo = mid; else hi = mid; }
                    float at = (lo + hi) * 0.5f, away = Away(at);
                    // Several crossings are possible, and the one whose centre lies nearest the
                    // stop wins.
                    if (away < bestAway) { bestAway = away; best = at; }
                }
                previous = along;
            }
            if (bestAway < float.MaxValue) return best;
            // No crossing: the stop still ahead at end gives end, and otherwise the gate.
            return previous > 0f ? end : gate;
        }

        /// <summary>
        /// Timed runoffs need a path; untimed ones need a start or stop other than Vector3.zero.
        /// </summary>
        static bool Valid(RunoffMotion m) => m != null && (m.timed ? m.path != null && m.path.Length > 0 : m.start != Vector3.zero || m.stop != Vector3.zero);

        static Vector3 Bezier(RunoffMotion m, float u) => (1 - u) * (1 - u) * m.start + 2 * (1 - u) * u * m.control + u * u * m.stop;

        static Vector3 BezierForward(RunoffMotion m, float u)
        {
            var f = 2 * (1 - u) * (m.control - m.start) + 2 * u * (m.stop - m.control);
            if (f.sqrMagnitude < 1e-8f) f = m.stop - m.start;
            if (m.spin)
            {
                // Turns the heading by up to 65° by the stop, in the direction the curve bends;
                // the 1e-6 makes a straight curve count as positive.
                float side = Mathf.Sign(Vector3.Cross(m.control - m.start, m.stop - m.control).y + 1e-6f);
                f = Quaternion.AngleAxis(Mathf.SmoothStep(0, 1, u) * 65f * side, Vector3.up) * f;
            }
            return f;
        }

        static RRCarPose Stop(RunoffMotion m)
        {
            if (m.timed) return new RRCarPose(m.path[m.path.Length - 1], m.directions != null && m.directions.Length > 0 ? m.directions[m.directions.Length - 1] : m.heading);
            return new RRCarPose(m.stop, BezierForward(m, 1f));
        }

        // Road travel up to the gate, bent so that it ends exactly where the runoff starts.
        static RRCarPose ToGate(TrackDef track, float fromPos, float fromLane, RunoffMotion m, Vector3 gatePoint, float u)
        {
            var road = RRRacingLine.Travel(track, fromPos, m.gate, fromLane, m.gateLane, u);
            var end = RRRacingLine.Travel(track, fromPos, m.gate, fromLane, m.gateLane, 1f).position;
            // The offset grows with u, so the start stays put and u = 1 lands exactly on
            // gatePoint.
            return new RRCarPose(road.position + (gatePoint - end) * u, road.forward);
        }

        static RRCarPose Runoff(TrackDef track, float fromPos, float fromLane, RunoffMotion m, float t)
        {
            if (m.timed)
            {
                float time = t * m.moveSeconds;
                if (time < m.gateSeconds && m.gateSeconds > 0f) return ToGate(track, fromPos, fromLane, m, m.path[0], time / m.gateSeconds);
                var times = m.times; int last = m.path.Length - 1;
                for (int i = 0; i < last && i + 1 < times.Length; i++)
                    if (time < times[i + 1])
                    {
                        float s = Mathf.InverseLerp(times[i], times[i + 1], time);
                        var f = m.directions != null && m.directions.Length > i + 1 ? Vector3.Slerp(m.directions[i], m.directions[i + 1], s) : m.path[i + 1] - m.path[i];
                        return new RRCarPose(Vector3.Lerp(m.path[i], m.path[i + 1], s), f);
                    }
                return Stop(m);
            }
            // Road distance is converted to world units, and slide averages the control-polygon
            // length and the chord. Time is split in proportion: road 30 and slide 10 give split
            // 0.75.
            float road = Mathf.Max(0f, m.gate - fromPos) * track.length / track.lap;
            float slide = (Vector3.Distance(m.start, m.control) + Vector3.Distance(m.control, m.stop) + Vector3.Distance(m.start, m.stop)) * 0.5f;
            float split = road + slide > 1e-5f ? road / (road + slide) : 0f;
            if (t < split) return ToGate(track, fromPos, fromLane, m, m.start, t / split);
            float v = split < 1f ? (t - split) / (1f - split) : 1f;
            return new RRCarPose(Bezier(m, v), BezierForward(m, v));
        }

        // From the runoff stop back onto the road: the road travel, offset by the remaining gap to the stop.
        static RRCarPose Recovery(TrackDef track, float fromPos, float toPos, float fromLane, float toLane, RunoffMotion m, float t)
        {
            var stop = Stop(m);
            var road = RRRacingLine.Travel(track, fromPos, toPos, fromLane, toLane, t);
            var start = RRRacingLine.Travel(track, fromPos, toPos, fromLane, toLane, 0f).position;
            float blend = Mathf.SmoothStep(0f, 1f, t);
            // The gap to the stop fades out along a smoothstep, so the car leaves the stop without
            // a jump.
            return new RRCarPose(road.position + (stop.position - start) * (1f - blend), Vector3.Slerp(stop.forward, road.forward, blend));
        }
    }
}
