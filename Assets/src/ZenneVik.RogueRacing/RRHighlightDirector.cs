/*
 * Turns a saved race into a short list of highlight clips and the rate at which to play them.
 * Build seeds an opening clip and a run-in to the finish. It then fills the remaining slots, first
 * from the narrative's anchor events and then from recorded moments ranked by importance, and adds
 * a mid-race filler when total footage is under 30 seconds. Extended decides whether the larger
 * limits apply (nine clips instead of six, up to 90 seconds instead of 60), and PlaybackRate uses
 * the same test to scale the summed clip length into that window. Clips are finally sorted, merged
 * where they overlap and tagged with the drivers they show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    [Serializable] public class DriverTelemetry { public string id; public List<TurnRecord> turns = new(); }
    /// <summary>Road frame recorded once with the simulation, independent of HUD and ownership regeneration.</summary>
    [Serializable]
    public class ReplayCar
    {
        public float pos, lane, speed;
        public bool off, dnf;
        public int pit, finished;
        /// <summary>Present only while this saved car is committed to a true pit visit.</summary>
        public PitVisit pitVisit;
        /// <summary>Present only for the committed record's anchored brake-to-stop route.</summary>
        public List<PitSample> pitSamples;
        public RunoffMotion runoff;
    }

    [Serializable]
    public class ReplayFrame
    {
        public int pathVersion;
        public float time;
        public int turn;
        public List<ReplayCar> cars = new();
    }

    /// <summary>
    /// Kind strings are matched literally by Caption, Extended and Build, and Build adds a player
    /// bonus on top of importance when ranking.
    /// </summary>
    [Serializable]
    public class RaceMoment
    {
        public string kind, driver, other;
        public float time;
        public int importance;
    }
    /// <summary>
    /// Times use the same clock as replay frames; Build fills subjects only after merging, with the
    /// clip's own driver first.
    /// </summary>
    [Serializable] public class HighlightClip
    {
        public float start, end;
        public string caption, driver;
        public List<string> subjects = new();
    }

    public static class RRHighlightDirector
    {
        /// <summary>
        /// Counts battle, off-track and retirement moments that fall at least 17 seconds after the
        /// recording starts and at least 15 seconds before the winner's finish (or the last frame
        /// if there is none). A moment is kept only if it comes 12 or more seconds after the
        /// previously kept one. Example: with a recording from 0 to 200 and qualifying moments at
        /// 20, 25, 40, 60, 80 and 100, the code keeps 20, 40, 60, 80 and 100 and returns true; 25
        /// is skipped as too close to 20.
        /// </summary>
        public static bool Extended(RaceSave race)
        {
            if (race.replayFrames == null || race.replayFrames.Count < 2) return false;
            float first = race.replayFrames[0].time, last = race.replayFrames.Last().time;
            string winner = RRCommentaryDirector.Winner(race);
            float flag = race.moments?.FirstOrDefault(m => m.kind == "finish" && m.driver == winner)?.time ?? last;
            // Major-sponsor broadcasts require five genuine recorded turning points.
            // Mid-path corners and infrastructure beats are never counted as storylines.
            float previous = float.MinValue; int count = 0;
            // previous starts at float.MinValue, so the first moment inside the window always
            // passes the spacing check.
            foreach (var e in (race.moments ?? new List<RaceMoment>()).Where(m =>
                m.kind == "battle" || m.kind == "off_track" || m.kind == "retirement")
                .OrderBy(m => m.time))
            {
                if (e.time < first + 17 || e.time > flag - 15 || e.time - previous < 12) continue;
                previous = e.time;
                if (++count >= 5) return true;
            }
            return false;
        }
        /// <summary>
        /// Divides the summed clip seconds by that same sum clamped to 30–60 seconds (30–90 when
        /// Extended). Footage inside the window plays at 1x, longer footage is sped up and shorter
        /// footage is slowed. Example: 120 s in an extended race gives 120/90 ≈ 1.33; 20 s gives
        /// 20/30 ≈ 0.67; an empty list gives 0.
        /// </summary>
        public static float PlaybackRate(RaceSave race, List<HighlightClip> clips)
        {
            float source = clips.Sum(c => c.end - c.start);
            return source / Mathf.Clamp(source, 30f, Extended(race) ? 90f : 60f);
        }
        /// <summary>
        /// Unknown or missing ids, including an empty other driver, fall back to the generic name.
        /// </summary>
        static string Name(RaceSave race, string id) => race.racers.FirstOrDefault(r => r.id == id)?.name ?? "A driver";
        /// <summary>
        /// The other driver's name is resolved even when the chosen template does not use it, and
        /// kinds without a template get a neutral line.
        /// </summary>
        public static string Caption(RaceSave race, RaceMoment e)
        {
            string d = Name(race, e.driver), o = Name(race, e.other);
            return e.kind switch
            {
                "battle" => $"{d} and {o} trade places again.",
                "pass" => $"{d} moves ahead of {o}.",
                "control_loss" => $"{d} loses control and scrubs speed.",
                "control_recovery" => $"{d} gets the car back under control.",
                "off_track" => $"{d} runs off track.",
                "recovery" => $"{d} rejoins after an off-track moment.",
                "retirement" => $"{d} retires from the race.",
                "finish" => $"{d} reaches the chequered flag.",
                _ => "The race continues.",
            };
        }

        /// <summary>
        /// Returns no clips when there are fewer than two frames or the recording spans under 0.01
        /// seconds. The finish reference prefers the winner's finish moment, then any finish, then
        /// the last frame.
        /// </summary>
        public static List<HighlightClip> Build(RaceSave race)
        {
            var clips = new List<HighlightClip>();
            if (race.replayFrames == null || race.replayFrames.Count < 2) return clips;
            float first = race.replayFrames[0].time, last = race.replayFrames.Last().time;
            if (last - first < .01f) return clips;
            string winner = RRCommentaryDirector.Winner(race);
            var flagEvent = race.moments?.FirstOrDefault(e => e.kind == "finish" && e.driver == winner)
                ?? race.moments?.FirstOrDefault(e => e.kind == "finish");
            float flag = flagEvent?.time ?? last;
            // Clamps every clip to the recording and drops any that end up empty, so callers may
            // pass ranges that run past either end.
            void Add(float start, float end, string caption, string driver = "")
            {
                start = Mathf.Max(first, start); end = Mathf.Min(last, end);
                if (end > start) clips.Add(new HighlightClip { start = start, end = end, caption = caption, driver = driver });
            }
            // Opening clip covers the first 12 seconds; the caption tells a recording that starts
            // at race start (time under 0.1) from one that starts later.
            Add(first, first + 12, first < .1f ? "The field heads into the opening corners." : "The available race recording begins here.");
            // Run-in spans 10 seconds before to 5 seconds after the finish reference; for example,
            // a flag at 180 gives 170–185.
            Add(Mathf.Max(first, flag - 10f), Mathf.Min(last, flag + 5f),
                "The run to the chequered flag.", flagEvent?.driver ?? "");

            int maximum = Extended(race) ? 9 : 6;
            var story = RRRaceNarrative.Observe(race);
            foreach (var e in story.anchors)
            {
                // Anchors after the flag are ignored unless they are finishes, and an anchor
                // already inside a clip adds nothing.
                if (clips.Count < maximum && (e.kind == "finish" || e.time < flag)
                    && !clips.Any(c => e.time >= c.start && e.time <= c.end))
                {
                    // Anchor window runs from 2 s before to 10 s after the event and must keep a 1
                    // s gap from every existing clip.
                    float start = Mathf.Max(first, e.time - 2), end = Mathf.Min(last, e.time + 10);
                    if (!clips.Any(c => start < c.end + 1 && end > c.start - 1)) Add(start, end, "", e.driver);
                }
            }
            // Remaining slots go to non-finish moments before the flag, ranked by importance plus
            // 6 when the player is the main driver or plus 3 when the player is the other party,
            // with earlier moments first on ties.
            foreach (var e in (race.moments ?? new List<RaceMoment>()).Where(e => e.kind != "finish" && e.time < flag)
                     .OrderByDescending(e => e.importance +
                     (e.driver == story.player ? 6 : e.other == story.player ? 3 : 0)).ThenBy(e => e.time))
            {
                if (clips.Count >= maximum) break;
                // Once six clips exist, only moments of importance 7 or more may take the extra
                // extended slots.
                if (clips.Count >= 6 && e.importance < 7) continue;
                // Window starts 2 s before the moment, runs 12 s, and must clear existing clips by
                // 2 s.
                float start = Mathf.Max(first, e.time - 2), end = Mathf.Min(last, start + 12);
                if (clips.Any(c => start < c.end + 2 && end > c.start - 2)) continue;
                Add(start, end, "", e.driver);
            }
            // When clips total under 30 seconds, a 10-second filler centred between the start and
            // the flag is added; it may overlap other clips and is merged below.
            if (clips.Sum(c => c.end - c.start) < 30) { float mid = (first + flag) * .5f; Add(mid - 5, mid + 5, "Through the middle stages of the race."); }
            // Sorting by start is what lets the single-pass merge work.
            clips = clips.OrderBy(c => c.start).ToList();
            var merged = new List<HighlightClip>();
            foreach (var clip in clips)
            {
                // Overlapping or touching clips fold into the earlier one, which keeps its caption
                // and driver and extends its end; the later clip's caption is dropped.
                if (merged.Count > 0 && clip.start <= merged.Last().end)
                    merged.Last().end = Mathf.Max(merged.Last().end, clip.end);
                else merged.Add(clip);
            }
            foreach (var clip in merged)
            {
                // Subjects are, without duplicates: the clip's driver, anchor participants within
                // the clip, the finish driver if the flag falls inside, and participants in
                // moments involving the clip driver.
                if (!string.IsNullOrEmpty(clip.driver)) clip.subjects.Add(clip.driver);
                foreach (var anchor in story.anchors.Where(m => m.time >= clip.start && m.time <= clip.end))
                    foreach (string id in new[] { anchor.driver, anchor.other })
                        if (!string.IsNullOrEmpty(id) && !clip.subjects.Contains(id)) clip.subjects.Add(id);
                if (flagEvent != null && clip.start <= flagEvent.time && clip.end >= flagEvent.time && !clip.subjects.Contains(flagEvent.driver))
                    clip.subjects.Add(flagEvent.driver);
                foreach (var moment in (race.moments ?? new List<RaceMoment>()).Where(m =>
                    m.time >= clip.start && m.time <= clip.end && m.kind != "finish" &&
                    (m.driver == clip.driver || m.other == clip.driver)))
                    foreach (string id in new[] { moment.driver, moment.other })
                        if (!string.IsNullOrEmpty(id) && !clip.subjects.Contains(id)) clip.subjects.Add(id);
            }
            return merged;
        }
    }
}
