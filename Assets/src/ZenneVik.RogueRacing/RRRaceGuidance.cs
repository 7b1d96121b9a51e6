/*
 * Chooses the single target shown to the driver and the distance to it. Resolve handles finished
 * and pit states first, then starts from the next corner, optionally swaps in the progressive or
 * generated control, and lets a nearer pit entry or a reachable finish override it. The cue's
 * Label and DistanceText turn that choice into HUD text.
 */
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    [System.Serializable]
    public class CornerControl
    {
        /// <summary>Stable race-local index for tracks without authored entries.</summary>
        public string key;
        /// <summary>Grip the driver has used — worn over this corner, or held for a later one.</summary>
        public float strain;
        /// <summary>Whether a Perfect line has already been granted to this control.</summary>
        public bool awarded;
        public int wear, temporaryGrip;
        public int generatedSign;
        public bool clean = true;
    }

    [System.Serializable]
    public class RunoffMotion
    {
        public bool timed, crossedLimits;
        public float moveSeconds, gateSeconds, rejoinSpeed, excursionSeconds;
        public Vector3 heading;
        public float[] times;
        public Vector3[] path;
        public Vector3[] directions;
        public float gate, end, gateLane, endLane;
        public Vector3 start, control, stop;
        public bool spin;
    }

    public struct RRGuidanceCue
    {
        public RRGuidanceTarget target;
        public CornerDef corner;
        public float distance;
        public int phase;

        public bool IsCorner => target == RRGuidanceTarget.Corner && corner != null;
        /// <summary>
        /// Corner cues have no label here.
        /// </summary>
        public string Label => target switch
        {
            RRGuidanceTarget.PitEntry => "PIT ENTRY",
            RRGuidanceTarget.Finish => "CHEQUERED FLAG",
            RRGuidanceTarget.PitService => "PIT SERVICE",
            RRGuidanceTarget.Complete => "RACE COMPLETE",
            _ => ""
        };
        /// <summary>
        /// Distance is clamped at zero and rounded up; for example, 12.2 gives "13 m".
        /// </summary>
        public string DistanceText => target switch
        {
            RRGuidanceTarget.Complete => "",
            RRGuidanceTarget.PitService => "IN PIT LANE",
            _ => $"{Mathf.CeilToInt(Mathf.Max(0, distance))} m"
        };
    }

    /// <summary>Single owner for the one distance and target the pilot sees.</summary>
    public static class RRRaceGuidance
    {
        /// <summary>
        /// A small offset, so that a corner whose entry equals the current position counts as
        /// passed and the next one is chosen.
        /// </summary>
        private const float PassedEntry = .001f;

        public static RRGuidanceCue Resolve(TrackDef track, Racer racer, bool progressive = false)
        {
            // A racer past the finish with no pit pending is treated as complete even before
            // finished is set.
            if (racer.finished > 0 || racer.dnf || (racer.pos >= track.finish && racer.pit == 0))
                return new RRGuidanceCue { target = RRGuidanceTarget.Complete };
            if (racer.pit > 0)
                return new RRGuidanceCue { target = RRGuidanceTarget.PitService };

            var cue = new RRGuidanceCue { target = RRGuidanceTarget.Corner, distance = float.MaxValue };
            if (track.corners != null && track.corners.Length > 0)
            {
                cue.corner = track.Next(racer.pos + PassedEntry, out _);
                // Distance wraps within one lap; for example, with a lap of 1000, an entry at 50
                // and a position of 980, it gives 70.
                cue.distance = Mathf.Repeat(track.Entry(cue.corner) - Mathf.Repeat(racer.pos, track.lap), track.lap);
            }
            // Progressive stretches and generated roads select their controls from
            // arc length, independent of lap index, race length and entry cadence.
            if (progressive && cue.corner != null)
            {
                cue.corner = RaceSimulation.NextControl(track, racer.pos, out cue.distance, out cue.phase);
            }
            // On generated tracks, the chosen corner's max is rewritten from the limit at the
            // control point and its min is set to zero, which changes that CornerDef object
            // itself.
            if (track.Generated && cue.corner != null)
            {
                float controlProgress = racer.pos + cue.distance;
                cue.corner.max = track.GeneratedLimit(controlProgress,
                    racer.grip - racer.generatedGripCarry,
                    RRRacingLine.At(track, controlProgress));
                cue.corner.min = 0;
            }

            // A pit entry replaces the corner cue only when it is strictly closer.
            if (racer.pitArmed && track.CanPlanPit(racer.pos,
                racer.requiredPit && racer.completedPitStops == 0))
            {
                float pit = track.PitAhead(racer.pos);
                if (pit < cue.distance) cue = new RRGuidanceCue { target = RRGuidanceTarget.PitEntry, distance = pit };
            }

            float finish = Mathf.Max(0, track.finish - racer.pos);
            // On the final lap, the finish wins when it is no farther than the current cue plus
            // 0.01.
            if (racer.pos >= track.finish - track.lap && finish <= cue.distance + .01f)
                cue = new RRGuidanceCue { target = RRGuidanceTarget.Finish, distance = finish };
            return cue;
        }
    }
}
