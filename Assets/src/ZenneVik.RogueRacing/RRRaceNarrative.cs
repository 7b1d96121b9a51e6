/*
 * Builds a story about the player's racer from recorded race moments and turns it into commentary
 * facts, priorities and text options. Observe filters the moments that involve the player into a
 * static cached story, adding only moments appended since the last call, and then picks a theme
 * and anchor moments. Outcome, Connections and Options all go through Observe, so they share the
 * cache for the race object seen last. Connections uses Seen to link only events already shown in
 * earlier highlight clips. Options fills matching entries from a commentary bank, loaded lazily
 * from a resource, with the racer's name.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenneVik.RogueRacing {
    public static class RRRaceNarrative {
        /// <summary>
        /// source and cached hold the last observed race and its story; passing a different
        /// RaceSave instance makes Observe start a fresh story.
        /// </summary>
        static RaceSave source;
        static RRRaceStory cached;
        static RRCommentaryBank bank;
        public static RRCommentaryBank Bank {
            get {
                if (bank == null) {
                    var asset = Resources.Load<TextAsset>("Data/commentary-narrative");
                    // A missing resource gives a default-constructed bank rather than null, so the
                    // load is not retried on later accesses.
                    bank = asset == null ? new RRCommentaryBank() : JsonUtility.FromJson<RRCommentaryBank>(asset.text);
                }
                return bank;
            }
        }
        /// <summary>
        /// Uses the profile id when it belongs to a racer, else the first racer's id, else an empty
        /// string; e.g. profileId "p1" with racers [a, b] gives "a".
        /// </summary>
        public static string Player(RaceSave race) => race.racers.Any(r => r.id == race.profileId) ? race.profileId : race.racers.FirstOrDefault()?.id ?? "";
        public static RRRaceStory Observe(RaceSave race) {
            var moments = race.moments;
            var count = moments?.Count ?? 0;
            var player = Player(race);
            // Rebuilds when the race object changes, when moments shrank below the processed
            // count, or when the player changed; otherwise only new moments are scanned.
            if (source != race || cached == null || cached.processed > count || cached.player != player) {
                source = race;
                cached = new RRRaceStory { player = player };
            }
            // With no new moments, the theme and anchors from the previous call still hold.
            if (cached.processed == count) return cached;
            for (var i = cached.processed; i < count; i++) {
                var item = moments[i];
                if (item.driver == player || item.other == player) cached.events.Add(item);
            }
            cached.processed = count;
            // Theme and anchors are recomputed from all collected events on every update, so they
            // always reflect the whole moment list.
            cached.anchors.Clear();
            cached.theme = "race";
            var events = cached.events.OrderBy(m => m.time).ToList();
            // Each step of the chain must come later than the one before: an off_track, then a
            // player recovery after it, then a player pass after that recovery.
            var off = events.FirstOrDefault(m => m.driver == player && m.kind == "off_track");
            var recovery = off == null ? null : events.FirstOrDefault(m => m.driver == player && m.kind == "recovery" && m.time > off.time);
            var comeback = recovery == null ? null : events.FirstOrDefault(m => m.driver == player && m.kind == "pass" && m.time > recovery.time);
            // A rival is an opponent the player both passed and was passed by; the group with the
            // most passes wins, and ties go to the group whose first pass came earliest.
            var rival = events.Where(m => m.kind == "pass" && !String.IsNullOrEmpty(m.other))
                .GroupBy(m => m.driver == player ? m.other : m.driver)
                .Where(g => g.Any(m => m.driver == player) && g.Any(m => m.other == player))
                .OrderByDescending(g => g.Count()).ThenBy(g => g.First().time).FirstOrDefault();
            if (off != null) {
                // An off-track outranks a rivalry: off alone gives "setback", adding a recovery
                // gives "recovery", and a later pass as well gives "fightback".
                cached.theme = recovery == null ? "setback" : (comeback == null ? "recovery" : "fightback");
                cached.anchors.Add(off);
                if (recovery != null) cached.anchors.Add(recovery);
                if (comeback != null) cached.anchors.Add(comeback);
            } else if (rival != null) {
                cached.theme = "rivalry";
                var first = rival.First();
                cached.anchors.Add(first);
                // The group filter guarantees a pass made by the other side, so both directions of
                // the duel get an anchor.
                cached.anchors.Add(rival.First(m => m.driver != first.driver));
            } else {
                // With neither an off-track nor a rival, the earliest pass, retirement or battle
                // among the player's events becomes the only anchor.
                var moment = events.FirstOrDefault(m => m.kind == "pass" || m.kind == "retirement" || m.kind == "battle");
                if (moment != null) cached.anchors.Add(moment);
            }
            var finish = events.FirstOrDefault(m => m.driver == player && m.kind == "finish");
            if (finish != null) cached.anchors.Add(finish);
            return cached;
        }
        /// <summary>
        /// Opening and recording facts get 200 and winner gets 190 no matter who is involved;
        /// otherwise the base is raised by 50 when the player drives or 25 when the player is only
        /// the other party, e.g. 100 becomes 125.
        /// </summary>
        public static int Priority(RaceSave race, RRCommentaryFact fact) {
            if (fact.kind == "opening" || fact.kind == "recording") return 200;
            if (fact.kind == "winner") return 190;
            var player = Player(race);
            return fact.priority + (fact.driver == player ? 50 : (fact.other == player ? 25 : 0));
        }
        /// <summary>
        /// Checks run in order: no racer gives "", then a DNF, a win, a fightback only for a racer
        /// with finished above zero, then rivalry.
        /// </summary>
        public static string Outcome(RaceSave race) {
            var story = Observe(race);
            var racer = race.racers.FirstOrDefault(r => r.id == story.player);
            if (racer == null) return "";
            if (racer.dnf) return "retirement";
            if (RRCommentaryDirector.Winner(race) == story.player) return "win";
            if (racer.finished > 0 && story.theme == "fightback") return "fightback";
            return story.theme == "rivalry" ? "rivalry" : "";
        }
        /// <summary>
        /// True when a moment earlier than before (with 0.01 slack) lies inside a clip's time
        /// window and both its ids appear in that clip; empty ids always match, and the first clip
        /// accepts any ids. Passing float.MaxValue means shown in any clip.
        /// </summary>
        static bool Seen(RaceMoment moment, float before, List<HighlightClip> clips) {
            if (moment.time >= before - 0.01f) return false;
            for (var i = 0; i < clips.Count; i++) {
                var clip = clips[i];
                bool Has(string id) => String.IsNullOrEmpty(id) || i == 0 || clip.driver == id || clip.subjects.Contains(id);
                if (moment.time >= clip.start && moment.time <= clip.end && Has(moment.driver) && Has(moment.other)) return true;
            }
            return false;
        }
        public static List<RRCommentaryFact> Connections(RaceSave race, List<HighlightClip> clips) {
            var story = Observe(race);
            var events = story.events;
            var result = new List<RRCommentaryFact>();
            var p = story.player;
            // Every fact names the player as driver and copies the moment's other id and time.
            void add(string kind, RaceMoment m, int priority = 100) => result.Add(new RRCommentaryFact { kind = kind, driver = p, other = m.other, time = m.time, priority = priority });
            foreach (var m in events.Where(m => m.driver == p)) {
                if (m.kind == "off_track") {
                    // The comeback setup goes on the off_track moment only when a later recovery
                    // and a pass after that recovery were both shown in clips.
                    var recovered2 = events.FirstOrDefault(e => e.driver == p && e.kind == "recovery" && e.time > m.time && Seen(e, float.MaxValue, clips));
                    if (recovered2 != null && events.Any(e => e.driver == p && e.kind == "pass" && e.time > recovered2.time && Seen(e, float.MaxValue, clips))) add("story_comeback_setup", m, 112);
                }
                if (m.kind == "pass") {
                    // Requires the first pass between the player and this opponent, replay frames
                    // that start near time zero, and a later pass back by the opponent that was
                    // shown.
                    if (!events.Any(e => e.kind == "pass" && e.time < m.time && ((e.driver == p && e.other == m.other) || (e.driver == m.other && e.other == p))) && race.replayFrames.Count > 0 && race.replayFrames[0].time < 0.1f && events.Any(e => e.kind == "pass" && e.driver == m.other && e.other == p && e.time > m.time && Seen(e, float.MaxValue, clips))) add("story_duel_setup", m, 110);
                    // A reply means the opponent passed the player in a clip shown before this
                    // pass.
                    if (events.Any(e => e.kind == "pass" && e.driver == m.other && e.other == p && Seen(e, m.time, clips))) add("story_reply", m, 104);
                    if (events.Any(e => e.driver == p && e.kind == "off_track" && Seen(e, m.time, clips)) && events.Any(e => e.driver == p && e.kind == "recovery" && Seen(e, m.time, clips))) add("story_recovery_pass", m, 106);
                }
                if (m.kind == "recovery" && events.Any(e => e.driver == p && e.kind == "off_track" && Seen(e, m.time, clips))) add("story_recovered", m, 100);
                if (m.kind == "off_track" && events.Any(e => e.driver == p && e.kind == "pass" && Seen(e, m.time, clips))) add("story_setback", m, 100);
                if (m.kind == "finish") {
                    add("player_finish", m, 86);
                    if (events.Any(e => e.driver == p && e.kind == "off_track" && Seen(e, m.time, clips)) && events.Any(e => e.driver == p && e.kind == "recovery" && Seen(e, m.time, clips))) add("story_finish_recovery", m, 108);
                    // Uses the same both-directions grouping as the rival search in Observe,
                    // limited to passes shown before the finish.
                    if (events.Where(e => e.kind == "pass" && Seen(e, m.time, clips)).GroupBy(e => e.driver == p ? e.other : e.driver).Any(g => g.Any(e => e.driver == p) && g.Any(e => e.other == p))) add("story_finish_duel", m, 107);
                }
            }
            return result;
        }
        /// <summary>
        /// Yields nothing for facts about anyone but the player; only opening facts are matched
        /// against the Outcome context, and all other kinds need entries with an empty context.
        /// </summary>
        public static IEnumerable<RRCommentaryEntry> Options(RaceSave race, RRCommentaryFact fact) {
            if (fact.driver != Player(race)) yield break;
            var name = RRCommentaryNames.Match(race.racers.First(r => r.id == fact.driver).name);
            var context = fact.kind == "opening" ? Outcome(race) : "";
            foreach (var entry in Bank.items.Where(e => e.kind == fact.kind && (e.context ?? "") == context)) {
                // The JSON round trip makes a separate object, so the edits below leave the bank's
                // own entry unchanged.
                var clone = JsonUtility.FromJson<RRCommentaryEntry>(JsonUtility.ToJson(entry));
                if (name != null) {
                    clone.id += "_" + name.key;
                    clone.firstPrefix = name.michael;
                    clone.firstPrefixSeconds = name.michaelSeconds;
                    clone.michael = name.name + ". " + clone.michael;
                }
                yield return clone;
            }
        }
    }
}
