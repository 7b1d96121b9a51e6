/*
 * Generates a pit lane as 121 points and samples positions along it. The lane leaves the road at
 * the entry, curves out to a straight that is offset sideways, then curves back to the exit.
 * PoseWithRoadApproach follows the ordinary road for negative distances and the sampled lane
 * otherwise.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public static class RRPitRoute
    {
        /// <summary>
        /// Offsets the lane six units along the track's pit side direction.
        /// </summary>
        public static List<Vector3> Build(TrackDef track, float entry, float exit)
        {
            return Build(track.At(entry), track.At(exit), track.Tangent(entry), track.Tangent(exit),
                track.PitSideDirection * 6f);
        }

        public static List<Vector3> Build(Vector3 a, Vector3 b, Vector3 entryHeading,
            Vector3 exitHeading, Vector3 side)
        {
            var points = new List<Vector3>();
            Vector3 laneA = Vector3.Lerp(a, b, .25f) + side;
            Vector3 laneB = Vector3.Lerp(a, b, .75f) + side;
            var lane = (b - a).normalized;
            // Curve handle length is one twelfth of the entry-to-exit span; for example, a
            // 120-unit span gives 10, and the straight runs from 25% to 75% of the span.
            float scale = Vector3.Distance(a, b) / 12f;
            for (int i = 0; i <= 120; i++)
            {
                float t = i / 120f;
                Vector3 point;
                // The first quarter of samples is a cubic Bezier from the entry along the entry
                // heading into laneA, the last quarter mirrors it into the exit, and the middle
                // half is straight.
                if (t < .25f) point = Curve(a, a + entryHeading * scale, laneA - lane * scale, laneA, t * 4f);
                else if (t > .75f) point = Curve(laneB, laneB + lane * scale, b - exitHeading * scale, b, (t - .75f) * 4f);
                else point = Vector3.Lerp(laneA, laneB, (t - .25f) * 2f);
                points.Add(point);
            }
            return points;
        }

        private static Vector3 Curve(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
        {
            float u = 1 - t;
            return a * u * u * u + b * 3 * u * u * t + c * 3 * u * t * t + d * t * t * t;
        }

        /// <summary>
        /// lengths must be ascending cumulative distances, one per path point. The binary search
        /// finds the first point at or past the distance. Clamping the index, together with
        /// InverseLerp's 0–1 clamp, pins distances before the start or past the end to the end
        /// points.
        /// </summary>
        public static Vector3 Sample(List<Vector3> path, float[] lengths, float distance, out Vector3 tangent)
        {
            int index = Array.BinarySearch(lengths, distance);
            if (index < 0) index = ~index;
            index = Mathf.Clamp(index, 1, path.Count - 1);
            tangent = (path[index] - path[index - 1]).normalized;
            return Vector3.Lerp(path[index - 1], path[index],
                Mathf.InverseLerp(lengths[index - 1], lengths[index], distance));
        }

        public static RRCarPose PoseWithRoadApproach(TrackDef track, List<Vector3> path,
            float[] lengths, float distance, float entry)
        {
            // A negative distance means the car has not reached the entry yet, so it is placed on
            // the road that far before the entry, scaled by lap/length into track position.
            if (distance < 0f)
            {
                Vector3 position, tangent;
                RRReplayMotion.Pose(track, entry + distance * track.lap / track.length,
                    0f, out position, out tangent);
                return new RRCarPose(position, tangent, true, false);
            }
            var pose = Sample(path, lengths, distance, out var heading);
            return new RRCarPose(pose, heading, true, false);
        }
    }
}
