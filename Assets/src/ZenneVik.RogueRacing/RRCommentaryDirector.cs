/*
 * Turns a recorded race into timed commentary. Facts scans the race's moments, its replay frames
 * and per-turn telemetry for notable events, each tagged with a kind, a time and a priority. Plan
 * matches those facts to highlight clips in order and picks a spoken entry for each. The entries
 * come from narrative and name options first and then from a JSON bank loaded once. It places each
 * cue on the playback timeline so that cues don't overlap and stay inside their clip. Facts and
 * FitsShot assume that each frame's car list is indexed in the same order as race.racers.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
    public static class RRCommentaryDirector {
        static RRCommentaryBank bank;
        /// <summary>
        /// Cached after the first access; when the resource is absent an empty bank is used, so
        /// bank lookups find no entries instead of failing.
        /// </summary>
        public static RRCommentaryBank Bank => bank ?? (bank = Resources.Load<TextAsset>("Data/commentary") ? JsonUtility.FromJson<RRCommentaryBank>(Resources.Load<TextAsset>("Data/commentary").text) : new RRCommentaryBank());
        /// <summary>
        /// The classified winner is ranked by ClassifiedTick, with ties broken by the larger pos;
        /// it is "" when no one has finished.
        /// </summary>
        public static string Winner (RaceSave race) => race.racers.Where (r => !r.dnf && r.finished > 0).OrderBy (RaceSimulation.ClassifiedTick).ThenByDescending (r => r.pos).FirstOrDefault ()?.id ?? "";
        /// <summary>
        /// Unlike Winner this orders purely by finishTick, so the two can disagree when
        /// classification differs from crossing order.
        /// </summary>
        public static string FirstAcross (RaceSave race) => race.racers.Where (r => !r.dnf && r.finished > 0).OrderBy (r => r.finishTick).FirstOrDefault ()?.id ?? "";
        /// <summary>
        /// A car counts as running only while it is on track, out of the pits and not yet finished.
        /// </summary>
        static bool Running (ReplayCar car) => !car.dnf && !car.off && car.pit == 0 && car.finished == 0;
        /// <summary>
        /// Position is 1 plus the number of other non-retired cars further along; with two cars
        /// ahead the rank is 3. Pitting or finished cars still count.
        /// </summary>
        static int Rank (ReplayFrame f, int i) => 1 + f.cars.Where ((c, j) => j != i && !c.dnf && c.pos > f.cars [i].pos).Count ();
        /// <summary>
        /// Binary search for the first frame at or after time, with a small tolerance; it needs
        /// frames sorted by time. Past the end it returns the last index, so for times 0, 0.5 and
        /// 1.0 a query of 0.7 gives 2 and 5.0 gives 2.
        /// </summary>
        static int FrameAt (List<ReplayFrame> frames, float time) {
            int lo = 0, hi = frames.Count - 1;
            while (lo < hi) { int mid = (lo + hi) / 2; if (frames [mid].time < time - 0.0001f) lo = mid + 1; else hi = mid; }
            return lo;
        }
        /// <summary>
        /// Collects every fact in three passes (scripted moments, frame-to-frame changes, telemetry
        /// cards) and returns them sorted by time.
        /// </summary>
        public static List<RRCommentaryFact> Facts (RaceSave race, TrackDef track) {
            var facts = new List<RRCommentaryFact> ();
            void Add (string kind, float time, int priority, string driver = "", string other = "") => facts.Add (new RRCommentaryFact { kind = kind, time = time, priority = priority, driver = driver, other = other });
            var frames = race.replayFrames;
            // At least two frames are needed both for the pairwise pass and so that FrameAt always
            // has a frame to return.
            if (frames == null || frames.Count < 2)
                return facts;
            var moments = race.moments ?? new List<RaceMoment> ();
            string winner = Winner (race);
            foreach (var m in moments.OrderBy (m => m.time)) {
                // The driver's index is also used as the car index in each frame; the other driver
                // may be missing (-1).
                int i = race.racers.FindIndex (r => r.id == m.driver), o = race.racers.FindIndex (r => r.id == m.other);
                if (i < 0)
                    continue;
                int index = FrameAt (frames, m.time);
                var frame = frames [index];
                if (i >= frame.cars.Count)
                    continue;
                switch (m.kind) {
                case "finish":
                    // Only a winner who also crossed first is called "winner"; the classified
                    // winner keeps priority 100 even when labelled "finish".
                    Add (m.driver == winner && winner == FirstAcross (race) ? "winner" : "finish", m.time, m.driver == winner ? 100 : 85, m.driver);
                    // A finish moment that already names another driver gets no separate
                    // close-finish search.
                    if (o >= 0)
                        continue;
                    // A close finish needs another finisher within 0.08 ticks whose own finish
                    // moment came no later, so the fact is raised when the second car of the pair
                    // is processed.
                    var other = race.racers.Where (r => r.id != m.driver && !r.dnf && r.finished > 0 && Mathf.Abs (r.finishTick - race.racers [i].finishTick) <= .08f).FirstOrDefault (r => moments.Any (e => e.kind == "finish" && e.driver == r.id && e.time <= m.time));
                    if (other != null)
                        Add ("close_finish", m.time, 90, m.driver, other.id);
                    break;
                case "off_track": Add ("off_track", m.time, 65, m.driver, m.other); break;
                case "recovery": Add ("recovery", m.time, 65, m.driver, m.other); break;
                case "retirement": Add ("retirement", m.time, 65, m.driver, m.other); break;
                case "battle": Add ("battle", m.time, 72, m.driver, m.other); break;
                case "pass":
                    Add ("pass", m.time, 48, m.driver, m.other);
                    // The derived pass facts are skipped when either car has already finished in
                    // that frame.
                    if (o >= 0 && o < frame.cars.Count && frame.cars [i].finished <= 0 && frame.cars [o].finished <= 0) {
                        int rank = Rank (frame, i);
                        var before = frames [Mathf.Max (0, index - 1)];
                        // The lead counts only while nobody has finished, so passes on the
                        // run-down after the flag don't claim the lead.
                        if (rank == 1 && !frame.cars.Any (c => c.finished > 0))
                            Add ("lead", m.time, 80, m.driver, m.other);
                        // A podium pass means rank 3 now and worse than 3 one frame earlier.
                        if (rank == 3 && Rank (before, i) > 3)
                            Add ("podium_pass", m.time, 71, m.driver, m.other);
                        // A counterpass answers a reverse pass between the same pair within the
                        // previous 30 seconds.
                        if (moments.Any (e => e.kind == "pass" && e.driver == m.other && e.other == m.driver && e.time < m.time && m.time - e.time < 30f))
                            Add ("counterpass", m.time, 73, m.driver, m.other);
                        if (race.racers [i].team >= 0 && race.racers [i].team == race.racers [o].team)
                            Add ("teammates", m.time, 58, m.driver, m.other);
                        var setup = moments.LastOrDefault (e => e.kind == "recovery" && e.driver == m.driver && e.time < m.time);
                        // A comeback means at least two places gained since the driver's last
                        // recovery, for example rank 6 at the recovery and rank 4 now.
                        if (setup != null && Rank (frames [FrameAt (frames, setup.time)], i) - rank >= 2)
                            Add ("comeback", m.time, 70, m.driver, m.other);
                    }
                    break;
                }
            }
            // Time of the last closing or escaping fact per driver, which limits them to one per
            // 10 seconds.
            var lastFeud = new Dictionary<string, float> ();
            for (int i = 1; i < frames.Count; i++) {
                var before = frames [i - 1];
                var frame = frames [i];
                // Frames whose car count doesn't match the racer list are skipped, because car
                // indexes would no longer line up with racers.
                if (before.cars.Count != race.racers.Count || frame.cars.Count != race.racers.Count)
                    continue;
                for (int j = 0; j < frame.cars.Count; j++) {
                    var cur = before.cars [j];
                    var car = frame.cars [j];
                    string id = race.racers [j].id;
                    if (cur.pit == 0 && car.pit > 0 && !car.dnf)
                        Add ("pit_in", frame.time, 44, id);
                    if (cur.pit > 0 && car.pit == 0 && Running (car))
                        Add ("pit_out", frame.time, 42, id);
                    if (Running (car) && track != null) {
                        // final_lap fires when pos crosses the start of the last lap (finish minus
                        // one lap length), and only on tracks with more than one lap.
                        if (track.laps > 1 && cur.pos < track.finish - track.lap && car.pos >= track.finish - track.lap)
                            Add ("final_lap", frame.time, 55, id);
                        if (!track.OnFinalStraight (cur.pos) && track.OnFinalStraight (car.pos))
                            Add ("final_straight", frame.time, 60, id);
                    }
                    // No gap facts for cars that aren't running, in the first two seconds, or
                    // within 10 seconds of the previous one.
                    if (!Running (car) || frame.time < frames [0].time + 2 || lastFeud.TryGetValue (id, out var last) && frame.time - last < 10)
                        continue;
                    // Nearest running car ahead by less than 55 units, or -1 when there is none.
                    int ahead = Enumerable.Range (0, frame.cars.Count).Where (n => n != j && Running (frame.cars[n]) && frame.cars [n].pos > car.pos && frame.cars [n].pos - car.pos < 55).OrderBy (n => frame.cars [n].pos - car.pos).DefaultIfEmpty (-1).First ();
                    // Both cars must be on the same lap number, so a lapped car sitting just
                    // behind a leader doesn't count as a battle.
                    if (ahead < 0 || track == null || Mathf.FloorToInt (car.pos / track.lap) != Mathf.FloorToInt (frame.cars [ahead].pos / track.lap))
                        continue;
                    int start = FrameAt (frames, frame.time - 2);
                    if (start >= i) continue;
                    var old = frames [start];
                    var runner = old.cars [j];
                    var swarm = old.cars [ahead];
                    float gap = frame.cars [ahead].pos - car.pos;
                    float earlier = swarm.pos - runner.pos;
                    // The window must show both cars running and the same car ahead throughout,
                    // and the gap must change by at least 10; for example 40 earlier and 25 now is
                    // a change of 15, so this is "closing".
                    if (!Running (runner) || !Running (swarm) || earlier <= 0 || Enumerable.Range (start, i - start + 1).Any (n => !Running (frames[n].cars[j]) || !Running (frames[n].cars[ahead]) || frames[n].cars[ahead].pos <= frames[n].cars[j].pos) || Mathf.Abs (gap - earlier) < 10) continue;
                    // The chaser is the driver and the car ahead is the other; "escaping" means
                    // the gap to the car ahead has grown.
                    Add (gap < earlier ? "closing" : "escaping", frame.time, 30, id, race.racers [ahead].id);
                    lastFeud [id] = frame.time;
                }
            }
            for (int i = 0; i < race.racers.Count; i++) {
                // Racer 0 reads race.telemetry; every other racer looks up driverTelemetry by id.
                var turns = i == 0 ? race.telemetry : race.driverTelemetry?.FirstOrDefault (d => d.id == race.racers [i].id)?.turns;
                if (turns == null)
                    continue;
                foreach (var record in turns) {
                    if (record.cards == null)
                        continue;
                    // A card play is timed at the first frame of its turn, not counting the very
                    // first frame.
                    var frame = frames.FirstOrDefault (v => v.turn == record.turn && v.time > frames [0].time);
                    if (frame == null)
                        continue;
                    // Card facts have the lowest priority (12), so they mostly fill clips that
                    // have nothing else.
                    if (record.cards.Any (c => c == "Charge" || c == "Charge 1"))
                        Add ("charge", frame.time, 12, race.racers [i].id);
                    if (record.cards.Contains ("Grip"))
                        Add ("grip", frame.time, 12, race.racers [i].id);
                }
            }
            // OrderBy is stable, so facts with equal times keep the order in which they were
            // added.
            return facts.OrderBy (f => f.time).ToList ();
        }
        /// <summary>
        /// Decides whether a fact can be voiced over a clip; facts without a driver always fit.
        /// </summary>
        static bool FitsShot (RRCommentaryFact fact, HighlightClip clip, int index, RaceSave race) {
            if (string.IsNullOrEmpty (fact.driver))
                return true;
            var frame = race.replayFrames [FrameAt (race.replayFrames, fact.time)];

            bool Visible (string id) {
                if (string.IsNullOrEmpty (id))
                    return true;
                int i = race.racers.FindIndex (r => r.id == id);
                return i >= 0 && i < frame.cars.Count && frame.cars [i].pit == 0;
            }
            bool Has (string id) => string.IsNullOrEmpty (id) || clip.subjects.Contains (id) || clip.driver == id;
            // A named driver or other car in the pits at the fact's time rules the fact out, even
            // for the opening clip.
            if (!Visible (fact.driver) || !Visible (fact.other))
                return false;
            // The opening names the driver(s) in a still frame; later cues describe cars on screen.
            return index == 0 || Has (fact.driver) && Has (fact.other);
        }
        /// <summary>
        /// Builds cues in playback time: each clip lasts (end - start) / rate seconds, and elapsed
        /// adds these lengths in clip order. The fixed seed makes line choice repeatable.
        /// </summary>
        public static List<RRCommentaryCue> Plan (RaceSave race, TrackDef track, List<HighlightClip> clips, float rate, int seed = 1801) {
            var cues = new List<RRCommentaryCue> ();
            if (rate <= 0f)
                return cues;
            var facts = Facts(race, track);
            facts.AddRange(RRRaceNarrative.Connections(race, clips));
            // Without a winner fact the cutoff is infinite and no fact is dropped.
            float winningFlag = facts.FirstOrDefault (f => f.kind == "winner")?.time ?? float.MaxValue;
            // After the winner's flag only finishing stories stay, so later overtakes aren't
            // called.
            facts = facts.Where (f => f.time <= winningFlag || f.kind == "finish" || f.kind == "close_finish" || f.kind == "player_finish" || f.kind.StartsWith ("story_finish_")).ToList ();
            // used stops any entry id from being spoken twice, and doneKinds limits each fact kind
            // to one cue per plan.
            var used = new HashSet<string> ();
            var doneKinds = new HashSet<string> ();
            var random = new System.Random (seed);
            float elapsed = 0f;
            for (int i = 0; i < clips.Count; i++) {
                var clip = clips [i];
                // For example, a clip from 10 to 16 at rate 2 lasts 3 seconds on screen.
                float length = (clip.end - clip.start) / rate;
                var local = facts.Where (f => f.time >= clip.start && f.time <= clip.end && FitsShot (f, clip, i, race)).ToList ();
                // The first clip always gets a top-priority opening fact for the player; a replay
                // starting after 0.1 is treated as a recording.
                if (i == 0)
                    local.Add (new RRCommentaryFact { kind = race.replayFrames [0].time < .1f ? "opening" : "recording", time = clip.start, priority = 110, driver = RRRaceNarrative.Player (race) });
                else if (local.Count == 0)
                    local.Add (new RRCommentaryFact { kind = "midrace", time = clip.start, priority = 1 });
                foreach (var fact in local.OrderByDescending (f => RRRaceNarrative.Priority (race, f)).ThenBy (f => f.time)) {
                    if (doneKinds.Contains (fact.kind))
                        continue;
                    // At most two cues per clip, and only one per driver per instant, so related
                    // facts from one pass (pass, lead, counterpass) yield a single line.
                    if (cues.Count (c => c.clip == i) >= 2 || cues.Any (c => c.fact.driver == fact.driver && Mathf.Abs (c.fact.time - fact.time) < .01f))
                        continue;

                    // The race time is mapped onto the playback timeline with a 0.08 second
                    // lead-in.
                    float at = elapsed + (fact.time - clip.start) / rate + .08f;
                    // Narrative and name lines come first in random order, and bank lines of the
                    // matching kind follow only as a fallback.
                    var candidates = RRRaceNarrative.Options(race, fact).Concat(RRCommentaryNames.Options(race, fact))
                    .Where(e => !used.Contains(e.id))
                    .OrderBy(a => random.Next()).Concat(Bank.items.Where(e => e.kind == fact.kind && !used.Contains(e.id)).OrderBy(a => random.Next()));
                    foreach (var item in candidates.ToList()) {
                        var entry = RRCommentaryIdentity.Prepare (item, race, fact);
                        if (entry == null)
                            continue;
                        // The start is pushed past each earlier overlapping cue with a 0.22 second
                        // gap; a cue at 5.08 meeting one that ends at 5.5 moves to 5.72.
                        float start = at;
                        foreach (var prior in cues.OrderBy (c => c.start))
                            if (start < prior.end + .22f && start + entry.Duration + .22f > prior.start)
                                start = prior.end + .22f;
                        float end = start + entry.Duration;
                        // The candidate is dropped if this pushed it more than 1.5 seconds late or
                        // if it would run into the last 0.2 seconds of the clip.
                        if (start - at > 1.5f || end > elapsed + length - .2f)
                            continue;
                        cues.Add (new RRCommentaryCue { entry = entry, fact = fact, clip = i, start = start, end = end });
                        used.Add (entry.id);
                        doneKinds.Add (fact.kind);
                        break;
                    }
                }
                // A clip left silent may take one random bank midrace line, and only one such line
                // is used in the whole plan.
                if (!cues.Any (c => c.clip == i) && !doneKinds.Contains ("midrace")) {
                    var entry = Bank.items.Where (e => e.kind == "midrace").OrderBy (e => random.Next ()).FirstOrDefault (e => RRCommentaryIdentity.Valid (e) && e.Duration < length - .3f);
                    if (entry != null) {
                        cues.Add (new RRCommentaryCue { entry = entry, clip = i, start = elapsed + .08f, end = elapsed + .08f + entry.Duration, fact = new RRCommentaryFact { kind = "midrace", time = clip.start } });
                        doneKinds.Add ("midrace");
                    }
                }
                // Later clips start where this one ends on the playback timeline.
                elapsed += length;
            }
            // Cues are built clip by clip, so they are sorted again to give the player one ordered
            // timeline.
            return cues.OrderBy (c => c.start).ToList ();
        }
    }
}
