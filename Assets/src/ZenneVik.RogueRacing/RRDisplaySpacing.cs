/*
 * Moves displayed replay cars apart so their bodies never visibly overlap. RRCarPose describes one
 * car body. RRTrafficGeometry tests two oriented car rectangles for overlap and builds road poses.
 * RRDisplaySpacing.Solve places cars one at a time, parked cars first and then by previous
 * progress, and pushes each later car back along its route in 0.04-unit steps until it clears
 * every car already placed. Delays persist between calls and decay over time, so a car that was
 * held back creeps forward again instead of jumping. Solve overwrites the poses and distances
 * arrays it is given.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    /// <summary>One traffic pose: position and heading of a car body.</summary>
    public struct RRCarPose
    {
        public Vector3 position;
        public Vector3 forward;
        public bool visible;
        public bool parked;
        /// <summary>
        /// When set, Candidate calls this to get the pose a given amount behind, instead of
        /// stepping along the road or straight back.
        /// </summary>
        public Func<float, RRCarPose> routeBehind;

        public RRCarPose(Vector3 p, Vector3 f, bool show = true, bool parked = false)
        {
            position = p;
            // Near-zero headings fall back to Vector3.forward, so the overlap axes derived from
            // forward stay unit length.
            forward = f.sqrMagnitude > 1e-10f ? f.normalized : Vector3.forward;
            visible = show;
            this.parked = parked;
            routeBehind = null;
        }
    }

    public static class RRTrafficGeometry
    {
        public const float HalfLength = 0.98f;
        public const float HalfWidth = 0.39f;

        public static float LaneBlend(float t)
        {
            // Ramps from 0 to 1 over t in 0..0.25 with smoothing, and stays at 1 after that. For
            // example, t = 0.125 gives 0.5.
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t * 4f));
        }

        /// <summary>Separating-axis test on the four directions of both cars; the
        /// returned vector has the smallest penetration of their overlap.</summary>
        public static bool Overlap(RRCarPose a, RRCarPose b, out Vector3 push, float clearance = 0f)
        {
            push = Vector3.zero;
            // Hidden cars never collide, and neither do cars more than 1.1 apart in height.
            if (!a.visible || !b.visible || Mathf.Abs(a.position.y - b.position.y) > 1.1f) return false;
            float hl = HalfLength + clearance, hw = HalfWidth + clearance;
            var d = b.position - a.position; d.y = 0f;
            // This is a quick reject: the centres are farther apart than the two bounding circles
            // combined. With no clearance the limit is √(4·1.11) ≈ 2.11.
            if (d.sqrMagnitude > 4f * (hl * hl + hw * hw)) return false;
            var ar = Vector3.Cross(Vector3.up, a.forward);
            var br = Vector3.Cross(Vector3.up, b.forward);
            float best = float.MaxValue;
            for (int i = 0; i < 4; i++)
            {
                var axis = i == 0 ? a.forward : i == 1 ? ar : i == 2 ? b.forward : br;
                // Half-extents of each rectangle projected onto the current axis.
                float ra = hl * Mathf.Abs(Vector3.Dot(a.forward, axis)) + hw * Mathf.Abs(Vector3.Dot(ar, axis));
                float rb = hl * Mathf.Abs(Vector3.Dot(b.forward, axis)) + hw * Mathf.Abs(Vector3.Dot(br, axis));
                float dist = Vector3.Dot(d, axis);
                float overlap = ra + rb - Mathf.Abs(dist);
                // A gap on any single axis proves the rectangles are separate.
                if (overlap <= 0.00001f) return false;
                // Push points from a toward b along the axis of least overlap, 0.002 longer than
                // the overlap.
                if (overlap < best) { best = overlap; push = axis * (dist < 0f ? -1f : 1f) * (overlap + 0.002f); }
            }
            return true;
        }

        public static RRCarPose Road(TrackDef track, float distance, float lane)
        {
            Vector3 p, f;
            RRReplayMotion.Pose(track, distance, track.Lane(distance, lane), out p, out f);
            return new RRCarPose(p, f);
        }
    }

    /// <summary>Continuous pursuit spacing: each car is held back along its
    /// route until it clears the cars already placed.</summary>
    public sealed class RRDisplaySpacing
    {
        float[] delays = Array.Empty<float>();
        float[] acceptedProgress = Array.Empty<float>();
        public float LargestCorrection { get; private set; }

        public void Solve(TrackDef track, RRCarPose[] poses, float[] distances, float dt, bool cut)
        {
            // Stored delays restart when the car count changes or on a cut, with progress seeded
            // from the incoming distances.
            if (delays.Length != poses.Length || cut)
            {
                delays = new float[poses.Length];
                acceptedProgress = distances.ToArray();
            }
            LargestCorrection = 0f;
            var original = poses.ToArray();
            var progress = distances.ToArray();
            var accepted = new System.Collections.Generic.List<int>();
            float metresPerWorld = track.lap / track.length;
            // Parked cars go first, then the cars that were furthest ahead last time, so trailing
            // cars are the ones that yield.
            foreach (int i in Enumerable.Range(0, poses.Length).OrderByDescending(k => poses[k].parked)
                .ThenByDescending(k => acceptedProgress[k]))
            {
                // Hidden cars are not added to accepted, so they block nobody.
                if (!poses[i].visible)
                {
                    delays[i] = 0f; acceptedProgress[i] = progress[i];
                    continue;
                }
                // Parked cars keep their exact pose but still act as obstacles for later cars.
                if (poses[i].parked)
                {
                    delays[i] = 0f; acceptedProgress[i] = progress[i]; accepted.Add(i);
                    continue;
                }
                Vector3 roadPos, dir; RRReplayMotion.Pose(track, progress[i], 0f, out roadPos, out dir);
                float localLateral = Vector3.Dot(original[i].position - roadPos, new Vector3(-dir.z, 0f, dir.x));
                // A car counts as on the road when it lies inside the half width plus 0.2 and
                // within 3 units of the centreline point.
                bool road = Mathf.Abs(localLateral) < track.HalfWidth(progress[i]) + 0.2f && (original[i].position - roadPos).sqrMagnitude < 9f;
                // The offset is measured from the racing line so a car moved back keeps the same
                // offset at its new distance.
                float relative = localLateral - RRRacingLine.At(track, progress[i]);
                // The previous delay decays by exp(-1.5·dt): at dt = 0.5, a delay of 1.0 becomes
                // about 0.47, and the car then only steps back as far as it still needs to.
                float behind = delays[i] * Mathf.Exp(-Mathf.Max(0f, dt) * 1.5f);
                RRCarPose candidate = Candidate(track, original[i], progress[i], metresPerWorld, behind, road, relative, dir);
                // The loop caps out at 1600 steps (64 units). If the car still overlaps after
                // that, its last candidate is kept anyway.
                for (int iteration = 0; iteration < 1600; iteration++)
                {
                    if (accepted.All(j => !RRTrafficGeometry.Overlap(candidate, poses[j], out _))) break;
                    behind += 0.04f;
                    candidate = Candidate(track, original[i], progress[i], metresPerWorld, behind, road, relative, dir);
                }
                poses[i] = candidate;
                // The delay is converted from world units back to track distance.
                distances[i] = progress[i] - behind * metresPerWorld;
                acceptedProgress[i] = distances[i];
                delays[i] = behind;
                LargestCorrection = Mathf.Max(LargestCorrection, behind);
                accepted.Add(i);
            }
        }

        RRCarPose Candidate(TrackDef track, RRCarPose original, float progress, float metresPerWorld, float behind,
            bool road, float relative, Vector3 direction)
        {
            if (behind < 0.00001f) return original;
            if (original.routeBehind != null) return original.routeBehind(behind);
            // Off-road cars slide straight back along their own heading.
            if (!road) return new RRCarPose(original.position - original.forward * behind, original.forward);
            float d = progress - behind * metresPerWorld;
            // The lane is clamped to the allowed limit at the new distance.
            float lane = Mathf.Clamp(RRRacingLine.At(track, d) + relative, -track.LaneLimit(d), track.LaneLimit(d));
            Vector3 p, f; RRReplayMotion.Pose(track, d, lane, out p, out f);
            // The car keeps its heading deviation from the road, capped at ±12° and applied to the
            // new road direction. For example, a car 20° off the road direction ends up 12° off.
            float shortest = Mathf.Clamp(Vector3.SignedAngle(direction, original.forward, Vector3.up), -12f, 12f);
            return new RRCarPose(p, Quaternion.AngleAxis(shortest, Vector3.up) * f);
        }
    }
}
