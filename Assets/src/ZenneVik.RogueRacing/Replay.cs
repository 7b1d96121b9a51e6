/*
 * Holds replay records, pit-lane playback and helpers for editing hex track layouts.
 * RRTimedPitPath builds a pit route for one visit, with cumulative lengths in track-distance
 * units. RRPitPlayback.Timed maps a replay frame's time onto a distance along that route and
 * caches one route per visit key for each track. RRTrackChunks moves a selection of hex pieces as
 * one block: Expand grows the selection, Transform moves a copy of the draft and Issue checks the
 * result. The checks rely on RRTrackFlow to orient pieces so that each exit feeds the next entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
    [Serializable] public class SpeedSample {
        public float distance, speed, target;
        public SpeedSample(float d, float s, float t) { distance = d; speed = s; target = t; }
    }

    [Serializable] public class TurnRecord {
        public int turn, lap, grip, battery;
        public float start, end, fuel;
        public bool service, recovery;
        public string outcome = "";
        public List<string> cards = new List<string>();
        public List<SpeedSample> samples = new List<SpeedSample>();
    }

    [Serializable] public sealed class PitVisit {
        public float entry, exit, lane, distance, service, serviceTotal, elapsed;
        public int team, phase;
        public bool separateBay, restored;
        /// <summary>
        /// A visit counts only if it leaves at a later track distance than it enters and has some
        /// service time, and Timed returns null otherwise.
        /// </summary>
        public bool Valid => exit > entry && serviceTotal > 0f;
        public PitVisit Copy() => (PitVisit)MemberwiseClone();
    }

    // Sparse samples of the real pit phase; playback interpolates between their timestamps.
    [Serializable] public sealed class PitSample {
        public float time, distance;
        public int phase;
        public PitSample(float t, PitVisit v) { time = t; distance = v.distance; phase = v.phase; }
    }

    /// <summary>
    /// Its points come from RRPitRoute, and lengths holds the cumulative distance at each point,
    /// scaled by lap/length into the same units as track distances.
    /// </summary>
    public sealed class RRTimedPitPath {
        public readonly List<Vector3> points;
        public readonly float[] lengths;
        public readonly float bay, bayExit, total, finishLine;
        private readonly TrackDef track;
        private readonly PitVisit visit;
        public RRTimedPitPath(TrackDef t, PitVisit v) {
            track = t; visit = v.Copy();
            points = RRPitRoute.Build(t, v.entry, v.exit);
            RRReplayMotion.Pose(t, v.entry, v.lane, out Vector3 lanePoint, out _);
            Vector3 offset = lanePoint - points[0];
            // Blends the first 31 points toward the car's lane position at entry so the route
            // starts where the car is: point 0 takes the full offset, point 15 half of it and
            // point 30 none.
            for (int i = 0; i < 31; i++) points[i] += offset * (1f - Mathf.SmoothStep(0f, 1f, i / 30f));
            if (v.separateBay) {
                int active = RRPitTransition.BayIndex(v.team);
                for (int i = 0; i < points.Count; i++) {
                    // Points within ten indices of the team's bay are pushed sideways by up to 2
                    // units, tapering by SmoothStep away from the bay index.
                    float influence = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Abs(i - active) / 10f);
                    points[i] += t.PitSideDirection * (2f * influence);
                }
            }
            lengths = new float[points.Count];
            // lengths[0] stays 0. For example, with lap 5000 and length 2500 a 1-unit segment adds
            // 2.
            for (int i = 1; i < points.Count; i++) lengths[i] = lengths[i - 1] + Vector3.Distance(points[i - 1], points[i]) * t.lap / t.length;
            bay = lengths[RRPitTransition.BayIndex(v.team)];
            bayExit = lengths[Mathf.Min(119, RRPitTransition.BayIndex(v.team) + 12)];
            total = lengths.Last();
            finishLine = total;
            Vector3 finishPoint = t.At(t.finish, 0f), finishTangent = t.Tangent(t.finish);
            for (int i = 1; i < points.Count; i++) {
                float before = Vector3.Dot(points[i - 1] - finishPoint, finishTangent), after = Vector3.Dot(points[i] - finishPoint, finishTangent);
                if (before <= 0f && after > 0f) { finishLine = Mathf.Lerp(lengths[i - 1], lengths[i], -before / (after - before)); break; }
            }
        }
        private Vector3 Point(float metres) {
            if (metres < 0) return RRTrafficGeometry.Road(track, visit.entry + metres, visit.lane).position;
            return RRPitRoute.Sample(points, lengths, metres, out _);
        }
        public RRCarPose At(float metres) {
            // This is 0.18 world units in the scaled length units, and the tangent is a central
            // difference over that span, clamped to the route ends.
            float ahead = 0.18f * track.lap / track.length;
            Vector3 p = Point(metres), tangent = Point(Mathf.Min(total, metres + ahead)) - Point(Mathf.Max(0, metres - ahead));
            // At the ends a clamped difference would be one-sided, so the track's own tangent at
            // entry or exit is used instead.
            if (metres <= 0.001f) tangent = track.Tangent(visit.entry);
            if (metres >= total - 0.001f) tangent = track.Tangent(visit.exit);
            return new RRCarPose(p, tangent, true, false) {
                routeBehind = behind => At(metres - behind * track.lap / track.length)
            };
        }
    }

    public static class RRPitPlayback {
        /// <summary>
        /// Returns null when the pit pose does not apply. fraction is the blend between the old and
        /// new states, and seconds is the frame's duration.
        /// </summary>
        public static RRCarPose? Timed(TrackDef track, Racer old, Racer now, float fraction, float seconds) {
            PitVisit visit = now.pitVisit ?? old.pitVisit;
            // Also returns null once the car has left, that is, when the old state was in phase 3
            // and the new one has no visit.
            if (visit == null || !visit.Valid || old.pitVisit?.phase == 3 && now.pitVisit == null) return null;
            if (old.pitVisit?.phase == 3 && now.pitVisit?.phase == 3 && old.pos != now.pos) return null;
            float t = Mathf.Clamp01(fraction) * seconds;
            List<PitSample> samples = now.pitSamples;
            // Before the first sample of a visit that has just started, the car travels along the
            // racing line from its old position to pit entry, changing lane over that time.
            if (samples != null && samples.Count > 0 && old.pitVisit == null && t < samples[0].time)
                return RRRacingLine.Travel(track, old.pos, visit.entry, old.lane, visit.lane, samples[0].time > 0 ? t / samples[0].time : 1);
            float distance = now.pitVisit?.distance ?? old.pitVisit.distance;
            // Samples are walked in order. A t past the last sample keeps the last distance, and a
            // single sample gives its own distance. For example, samples 0s/10 and 2s/30 with t =
            // 0.5s give 15.
            if (samples != null && samples.Count > 0) {
                distance = samples[0].distance;
                for (int i = 1; i < samples.Count; i++) {
                    distance = samples[i].distance;
                    if (t <= samples[i].time) { distance = Mathf.Lerp(samples[i - 1].distance, samples[i].distance, Mathf.InverseLerp(samples[i - 1].time, samples[i].time, t)); break; }
                }
            } else if (old.pitVisit != null && now.pitVisit != null) distance = Mathf.Lerp(old.pitVisit.distance, now.pitVisit.distance, fraction);
            return Path(track, visit).At(distance);
        }
        private static readonly Dictionary<string, RRTimedPitPath> paths = new Dictionary<string, RRTimedPitPath>();
        private static TrackDef lastTrack;
        private static RRTimedPitPath Path(TrackDef track, PitVisit visit) {
            // Cached paths belong to one track object, so the cache is emptied whenever a
            // different track is passed.
            if (!ReferenceEquals(lastTrack, track)) { paths.Clear(); lastTrack = track; }
            string key = visit.entry + ":" + visit.lane + ":" + visit.team + ":" + visit.separateBay;
            if (!paths.TryGetValue(key, out RRTimedPitPath path)) {
                path = new RRTimedPitPath(track, visit);
                paths[key] = path;
            }
            return path;
        }
    }

    public static class RRTrackChunks {
        /// <summary>
        /// Rotates an axial hex offset in 60-degree steps, with turns reduced to 0..5 so that -1
        /// acts as 5. One step takes (1,0) to (0,1), the next entry in RRTrackFlow's direction
        /// table, so adding turns to a port index stays consistent.
        /// </summary>
        public static Vector2Int Rotate(Vector2Int p, int turns) { for (int i = 0; i < ((turns % 6) + 6) % 6; i++) p = new Vector2Int(-p.y, p.x + p.y); return p; }
        public static HashSet<int> ExpandStart(IEnumerable<int> indices) { var s = new HashSet<int>(indices); if (s.Any(i => i < 5)) for (int i = 0; i < 5; i++) s.Add(i); return s; }
        public static HashSet<int> Expand(HexDraft d, IEnumerable<int> indices) {
            // Repeats until the set stops growing. Each pass adds the start group and every piece
            // that shares a non-empty sectionId with a selected piece. Out-of-range indices are
            // dropped first.
            var s = new HashSet<int>(indices.Where(i => i >= 0 && i < d.pieces.Count)); int old; do { old = s.Count; s = ExpandStart(s);
                var ids = new HashSet<string>(s.Select(i => d.pieces[i].sectionId).Where(id => !string.IsNullOrEmpty(id)));
                for (int i = 0; i < d.pieces.Count; i++) if (ids.Contains(d.pieces[i].sectionId ?? "")) s.Add(i); } while (s.Count != old); return s; }
        public static bool Connected(HexDraft d, HashSet<int> selected) {
            if (selected.Count == 0 || selected.Any(i => i < 0 || i >= d.pieces.Count)) return false;
            // Breadth-first search: Neighbours scans the whole draft, but only selected pieces can
            // be removed from remaining and enqueued, so the walk stays inside the selection.
            var remaining = new HashSet<HexPiece>(selected.Select(i => d.pieces[i])); var q = new Queue<HexPiece>(); var start = remaining.First(); q.Enqueue(start); remaining.Remove(start);
            while (q.Count > 0) { var p = q.Dequeue(); foreach (var n in RRTrackFlow.Neighbours(d, p)) if (remaining.Remove(n)) q.Enqueue(n); }
            return remaining.Count == 0;
        }
        public static HexDraft Transform(HexDraft source, IEnumerable<int> indices, Vector2Int pivot, Vector2Int delta, int turns) {
            // The JSON round trip gives a separate draft, so source is left unchanged.
            var selected = Expand(source, indices); var t = JsonUtility.FromJson<HexDraft>(JsonUtility.ToJson(source)); turns = ((turns % 6) + 6) % 6;
            // Each selected cell is rotated about pivot and then shifted by delta, and its ports
            // rotate by the same steps. For example, with pivot (0,0), delta (2,0) and one turn,
            // (1,0) goes to (2,1) and entry 0 becomes 1.
            foreach (int i in selected) { var p = t.pieces[i]; var v = pivot + delta + Rotate(new Vector2Int(p.q, p.r) - pivot, turns); p.q = v.x; p.r = v.y; p.entry = (p.entry + turns) % 6; p.exit = (p.exit + turns) % 6; }
            foreach (var p in t.pieces.Where(p => p.overpass).ToList()) if (t.pieces.Count(x => RRCrossovers.SameCell(x, p)) < 2) p.overpass = false;
            return t;
        }
        /// <summary>
        /// Offsets from piece 2 are rotated so that piece 0's exit direction becomes direction 0.
        /// The reserved zone is then rows -1 and -2 with |x| at most 2, which is ten cells.
        /// </summary>
        public static bool PitReserved(HexDraft d, Vector2Int point) { var origin = new Vector2Int(d.pieces[2].q, d.pieces[2].r); var v = Rotate(point - origin, (6 - d.pieces[0].exit) % 6); return v.y is -1 or -2 && Mathf.Abs(v.x) <= 2; }
        /// <summary>
        /// Checks run in order and the first failing check's message is returned. Connected is
        /// tested on the old draft, while every later check uses the moved one.
        /// </summary>
        public static string Issue(HexDraft old, HexDraft moved, HashSet<int> selected) {
            if (!Connected(old, selected)) return "Select one connected section. Shift-click neighbouring pieces to add them.";
            if (!RRTrackFlow.Orient(moved, out string orientIssue)) return orientIssue;
            foreach (var p in moved.pieces) { var c = RRHexEditor.Center(p.q, p.r); if (Mathf.Abs(c.x) > 90 || Mathf.Abs(c.z) > 75) return "Keep the section on the design table."; }
            for (int i = 5; i < moved.pieces.Count; i++) if (PitReserved(moved, new Vector2Int(moved.pieces[i].q, moved.pieces[i].r))) return "Leave space for the start and pit assembly.";
            foreach (int i in selected) for (int j = 0; j < moved.pieces.Count; j++) if (i != j && !selected.Contains(j)) {
                var a = moved.pieces[i]; var b = moved.pieces[j];
                if (RRCrossovers.SameCell(a, b)) return "Place crossover pieces individually to choose which road goes over or under.";
                if (!RRTrackFlow.Joined(a, b) && RRHexEditor.RoadFootprintsOverlap(RRHexEditor.Path(a), RRHexEditor.Path(b))) return "This section overlaps another road. Move it apart or align its open ends.";
            }
            return RRCrossovers.Validate(moved);
        }
    }

    public static class RRTrackFlow {
        /// <summary>
        /// Axial neighbour offsets indexed by edge. The opposite edge is (e + 3) % 6.
        /// </summary>
        static readonly Vector2Int[] dirs = { new(1, 0), new(0, 1), new(-1, 1), new(-1, 0), new(0, -1), new(1, -1) };
        public static bool HasPort(HexPiece p, int edge) { return p.entry == edge || p.exit == edge; }
        /// <summary>
        /// b must sit in a's neighbouring cell across edge e, with a port on e in a and a port on
        /// the opposite edge in b. Direction of travel is not compared.
        /// </summary>
        public static bool Joined(HexPiece a, HexPiece b) { int e = System.Array.IndexOf(dirs, new Vector2Int(b.q - a.q, b.r - a.r)); return e >= 0 && HasPort(a, e) && HasPort(b, (e + 3) % 6); }
        public static IEnumerable<HexPiece> Neighbours(HexDraft d, HexPiece p) { return d.pieces.Where(n => n != p && Joined(p, n)); }
        public static void Reverse(HexPiece p) { int e = p.entry; p.entry = p.exit; p.exit = e; p.kind = -p.kind; }
        public static bool Orient(HexDraft d, out string issue) {
            issue = "";
            if (d?.pieces == null) { issue = "Invalid road pieces."; return false; }
            if (d.pieces.Any(p => p == null || p.entry < 0 || p.entry > 5 || p.exit < 0 || p.exit > 5 || Math.Abs(p.kind) > 2 || RRHexEditor.Piece(p.q, p.r, p.kind, p.entry).exit != p.exit)) { issue = "Invalid tile ports."; return false; }
            var done = new HashSet<HexPiece>(); var q = new Queue<HexPiece>();
            // Each connected group is searched breadth-first from its first piece in list order,
            // whose direction is kept while its neighbours are flipped to match. This changes d in
            // place.
            foreach (var start in d.pieces) if (done.Add(start)) { q.Enqueue(start); while (q.Count > 0) { var p = q.Dequeue();
                foreach (int port in new[] { p.entry, p.exit }) { Vector2Int at = new Vector2Int(p.q, p.r) + dirs[port]; int opp = (port + 3) % 6; var hits = d.pieces.Where(n => n.q == at.x && n.r == at.y && HasPort(n, opp)).ToList();
                    if (hits.Count > 1) { issue = "More than one road connects to the same end."; return false; } if (hits.Count == 0) continue; var n = hits[0];
                    // If p's exit feeds n, n must enter there, and if p's entry faces n, n must
                    // exit there. A mismatched neighbour is reversed unless it is already settled
                    // or is one of the first five pieces.
                    if (!(port == p.exit ? n.entry == opp : n.exit == opp)) { if (done.Contains(n) || d.pieces.IndexOf(n) < 5) { issue = "The joined roads conflict with the start/pit direction."; return false; } Reverse(n); }
                    if (done.Add(n)) q.Enqueue(n); } } }
            return true;
        }
        public static HexDraft CopyOriented(HexDraft source) { var d = JsonUtility.FromJson<HexDraft>(JsonUtility.ToJson(source)); if (!Orient(d, out string issue)) throw new InvalidOperationException(issue); return d; }
    }

    [Serializable] public class GeneratedCorner { public string name; public float entry, span; public float[] apexes; public int reversals; }
    [Serializable] public class GeneratedGate { public int group, phase; public float distance; public string label; }
    public sealed class RRTrackGeneration {
        public TrackDef track;
        public Vector3[] rawPoints;
        public string sequence;
        public float maxShift;
        public string[] warnings;
    }
}
