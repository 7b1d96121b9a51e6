/*
 * Assembles pre-recorded voice clips into one mono track and plays it on the DSP clock, exposing
 * the current cue, speaker and caption. Build reads each cue's two speaker lines, with optional
 * spoken-name prefixes, places them at the cue's start, and keeps only cues whose clips load and
 * fit. RRCommentaryPlayer.Begin builds and schedules that track, and Tick must be called regularly
 * to apply pause, volume and the current cue. RRCommentaryIdentity checks that lines using
 * pronouns or pair words are preceded by the right driver names, and Prepare rewrites an entry to
 * carry them.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public static class RRCommentaryTrack
    {
        /// <summary>
        /// Every voice clip must be mono at this rate, and the built track uses it too.
        /// </summary>
        public const int Rate = 24000;

        static float[] Read(string path, float seconds)
        {
            var clip = Resources.Load<AudioClip>(path);
            // Rejects clips more than 15 ms off their recorded length. For example, 1.2 s expects
            // 28800 samples and accepts roughly 28440 to 29160.
            if (clip == null || clip.channels != 1 || clip.frequency != Rate || Mathf.Abs(clip.samples / (float)Rate - seconds) > 0.015f) return null;
            // Clips not yet loaded are loaded here; if loading has still not finished, the clip
            // counts as missing.
            if (clip.loadState != AudioDataLoadState.Loaded) clip.LoadAudioData();
            if (clip.loadState != AudioDataLoadState.Loaded) return null;
            var samples = new float[clip.samples];
            return clip.GetData(samples, 0) ? samples : null;
        }

        /// <summary>
        /// Returns one speaker's full line: optional name prefix, 0.16 s of silence (3840 samples),
        /// then the line. Any missing or mismatched piece makes the whole speaker null.
        /// </summary>
        public static float[] ReadSpeaker(RRCommentaryEntry entry, bool michael)
        {
            var voice = Read(michael ? entry.first : entry.second, michael ? entry.firstSeconds : entry.secondSeconds);
            if (voice == null) return null;
            var prefixPath = michael ? entry.firstPrefix : entry.secondPrefix;
            if (string.IsNullOrEmpty(prefixPath)) return voice;
            var prefix = Read(prefixPath, michael ? entry.firstPrefixSeconds : entry.secondPrefixSeconds);
            if (prefix == null) return null;
            // Only the first speaker names a pair: prefix, 0.08 s (1920 samples) of silence, the
            // join clip, another 1920 samples, then the partner's name.
            if (michael && !string.IsNullOrEmpty(entry.firstPartnerPrefix))
            {
                var join = Read(entry.firstJoin, entry.firstJoinSeconds);
                var partner = Read(entry.firstPartnerPrefix, entry.firstPartnerPrefixSeconds);
                if (join == null || partner == null) return null;
                var h = Mathf.RoundToInt(Rate * .08f);
                var joined = new float[prefix.Length + join.Length + partner.Length + h * 2];
                System.Array.Copy(prefix, joined, prefix.Length);
                System.Array.Copy(join, 0, joined, prefix.Length + h, join.Length);
                System.Array.Copy(partner, 0, joined, prefix.Length + join.Length + h * 2, partner.Length);
                prefix = joined;
            }
            var silence = Mathf.RoundToInt(Rate * .16f);
            var output = new float[prefix.Length + silence + voice.Length];
            System.Array.Copy(prefix, output, prefix.Length);
            System.Array.Copy(voice, 0, output, prefix.Length + silence, voice.Length);
            return output;
        }

        /// <summary>
        /// Returns a new clip that the caller must destroy. accepted lists only the cues actually
        /// written, in start order.
        /// </summary>
        public static AudioClip Build(System.Collections.Generic.IEnumerable<RRCommentaryCue> plan, float duration, out System.Collections.Generic.List<RRCommentaryCue> accepted)
        {
            // Length rounds up and is at least one sample, so zero duration still gives a valid
            // clip.
            var pcm = new float[Mathf.Max(1, Mathf.CeilToInt(duration * Rate))];
            accepted = new System.Collections.Generic.List<RRCommentaryCue>();
            var next = 0;
            // Ordering by start lets the overlap check compare only with the end of the last
            // accepted cue.
            foreach (var cue in plan.OrderBy(c => c.start))
            {
                if (!RRCommentaryIdentity.Valid(cue.entry)) continue;
                var michael = ReadSpeaker(cue.entry, true);
                var emma = ReadSpeaker(cue.entry, false);
                // Both speakers are required; a cue with either voice missing is skipped entirely.
                if (michael == null || emma == null) continue;
                var start = Mathf.RoundToInt(cue.start * Rate);
                // Example: start 2.0 s is sample 48000. A 1.5 s first speaker (36000 samples) plus
                // this 5280-sample gap puts the second at 89280. A 1.0 s second speaker ends at
                // 113280 (4.72 s), so cue.end must lie within 0.06 s of that.
                var gap = Mathf.RoundToInt(Rate * .22f);
                var second = start + michael.Length + gap;
                var end = second + emma.Length;
                // Skips cues that start before the previous accepted end or before zero, run past
                // the track, or miss their planned end. Because accepted cues never overlap, plain
                // copies are enough.
                if (start < next || start < 0 || end > pcm.Length || Mathf.Abs(end / (float)Rate - cue.end) > .06f) continue;
                System.Array.Copy(michael, 0, pcm, start, michael.Length);
                System.Array.Copy(emma, 0, pcm, second, emma.Length);
                accepted.Add(cue);
                next = end;
            }
            var clip = AudioClip.Create("Prepared highlight commentary", pcm.Length, 1, Rate, false);
            clip.SetData(pcm, 0);
            return clip;
        }
    }

    /// <summary>
    /// Timing comes from the audio DSP clock rather than frame time, so captions follow what is
    /// actually heard.
    /// </summary>
    public sealed class RRCommentaryPlayer : MonoBehaviour
    {
        AudioSource source;
        AudioClip track;
        bool paused, stopped = true;
        /// <summary>
        /// epoch is the DSP time of sample 0, shifted after pauses; held freezes elapsed time while
        /// paused; lead is the delay still left before a scheduled start.
        /// </summary>
        double epoch;
        float duration, held, lead;
        System.Collections.Generic.List<RRCommentaryCue> cues = new System.Collections.Generic.List<RRCommentaryCue>();
        public RRCommentaryCue Current { get; private set; }
        public string Speaker { get; private set; } = "";
        public string Caption { get; private set; } = "";
        /// <summary>
        /// Clamped to [0, duration], so it reads 0 before the scheduled start.
        /// </summary>
        public float Elapsed => stopped ? 0 : paused ? held : Mathf.Clamp((float)(AudioSettings.dspTime - epoch), 0, duration);
        public bool Speaking => !stopped && !paused && Speaker != "" && source != null && source.isPlaying && source.volume > 0 && AudioListener.volume > 0;
        public AudioSource Source => source;
        public System.Collections.Generic.IReadOnlyList<RRCommentaryCue> Cues => cues;

        void Awake()
        {
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 0;
            source.priority = 0;
            // Starts silent; Tick sets the real volume.
            source.volume = 0;
        }

        public void Begin(System.Collections.Generic.List<RRCommentaryCue> plan, float seconds)
        {
            Stop();
            duration = seconds;
            // cues becomes Build's accepted subset, not the plan passed in.
            track = RRCommentaryTrack.Build(plan, duration, out cues);
            source.clip = track;
            source.timeSamples = 0;
            held = 0;
            lead = .15f;
            // epoch records the instant playback is scheduled for, 0.15 s ahead, so Elapsed counts
            // from the first audible sample.
            epoch = AudioSettings.dspTime + lead;
            stopped = false;
            source.PlayScheduled(epoch);
        }

        public void Tick(bool pause, bool voices, float volume)
        {
            if (stopped) return;
            if (pause != paused)
            {
                if (pause)
                {
                    // Pausing before the scheduled start keeps the remaining delay in lead;
                    // pausing after it leaves lead at 0.
                    held = Elapsed;
                    lead = Mathf.Max(0, (float)(epoch - AudioSettings.dspTime));
                    source.Pause();
                }
                else
                {
                    // Moving epoch back by held resumes Elapsed where it stopped; held 3.0 s and
                    // lead 0 give epoch = now − 3. If the pause came before playback began, the
                    // source is rescheduled from sample 0 instead of unpaused.
                    epoch = AudioSettings.dspTime + lead - held;
                    if (lead > 0)
                    {
                        source.Stop();
                        source.timeSamples = 0;
                        source.PlayScheduled(epoch);
                    }
                    else source.UnPause();
                }
                paused = pause;
            }
            // Turning voices off mutes the source, but the track keeps running so timing stays
            // aligned.
            source.volume = voices ? Mathf.Clamp01(volume) : 0;
            var elapsed = Elapsed;
            // The first cue whose [start, end) contains the elapsed time; speaker and caption are
            // empty between cues.
            Current = cues.FirstOrDefault(c => elapsed >= c.start && elapsed < c.end);
            Speaker = Current?.Speaker(elapsed) ?? "";
            Caption = Current?.Caption(elapsed) ?? "";
        }

        public void Stop()
        {
            if (source != null) { source.Stop(); source.clip = null; }
            // Stop runs at the start of Begin, so each new track releases the previous one.
            if (track != null) { Destroy(track); track = null; }
            stopped = true;
            paused = false;
            Current = null;
            Speaker = Caption = "";
        }

        void OnDisable() { Stop(); }
        void OnDestroy() { Stop(); if (source != null) Destroy(source); }
    }

    public static class RRCommentaryIdentity
    {
        /// <summary>
        /// Whole-word, case-insensitive matches for pronouns and pair words that need a named
        /// subject.
        /// </summary>
        static readonly Regex references = new Regex(@"\b(they|them|their|theirs|he|him|his|she|her|hers|both|neither|these two|those two)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static bool HasReference(RRCommentaryEntry entry) => references.IsMatch(entry.michael + " " + entry.emma);

        /// <summary>
        /// Accepts the "objects" scope for one exact entry only, matched by its id and both lines.
        /// </summary>
        static bool Objects(RRCommentaryEntry entry) => entry.id == "charge_01"
            && entry.michael == "A charge card was part of that plan." && entry.emma == "Battery gives you options. You still have to choose them.";

        /// <summary>
        /// Lines without reference words are valid. Driver scope needs matching reference and
        /// prefix drivers, a prefix clip and name, and no partner. Pair scope also needs a
        /// different partner driver and name, a partner clip and a join clip. The first speaker's
        /// text must begin with the names, such as "Ana. " or "Ana and Ben. ".
        /// </summary>
        public static bool Valid(RRCommentaryEntry entry)
        {
            if (entry == null) return false;
            if (!HasReference(entry)) return true;
            if (entry.referenceScope == "objects") return Objects(entry);
            if (entry.referenceScope != "driver" && entry.referenceScope != "pair") return false;
            if (string.IsNullOrEmpty(entry.referenceDriver) || entry.referenceDriver != entry.firstPrefixDriver || string.IsNullOrEmpty(entry.firstPrefix) || string.IsNullOrEmpty(entry.firstPrefixName)) return false;
            var prefixName = entry.firstPrefixName;
            if (entry.referenceScope == "pair")
            {
                if (string.IsNullOrEmpty(entry.referenceOther) || entry.referenceDriver == entry.referenceOther || entry.referenceOther != entry.firstPartnerDriver || string.IsNullOrEmpty(entry.firstPartnerPrefix) || string.IsNullOrEmpty(entry.firstPartnerName) || entry.firstPrefixName == entry.firstPartnerName || string.IsNullOrEmpty(entry.firstJoin)) return false;
                prefixName += " and " + entry.firstPartnerName;
            }
            else if (!string.IsNullOrEmpty(entry.firstPartnerPrefix)) return false;
            return (entry.michael ?? "").StartsWith(prefixName + ". ", System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the entry unchanged, a copy named for the fact's drivers, or null when the names
        /// cannot be resolved.
        /// </summary>
        public static RRCommentaryEntry Prepare(RRCommentaryEntry source, RaceSave race, RRCommentaryFact fact)
        {
            if (!HasReference(source)) return source;
            if (source.referenceScope == "objects") return Valid(source) ? source : null;
            if (fact == null || source.referenceScope != "driver" && source.referenceScope != "pair") return null;
            var first = RRCommentaryNames.ForRacer(race, fact.driver);
            if (first == null) return null;
            var second = source.referenceScope == "pair" ? RRCommentaryNames.ForRacer(race, fact.other) : null;
            // Pair calls need two different driver ids with different spoken names.
            if (source.referenceScope == "pair" && (second == null || second.key == first.key || fact.driver == fact.other)) return null;
            var runtime = JsonUtility.FromJson<RRCommentaryEntry>(JsonUtility.ToJson(source));
            // An existing prefix must be this driver's clip and name; the name is stripped so it
            // is not doubled when rebuilt below.
            if (!string.IsNullOrEmpty(runtime.firstPrefix))
            {
                if (runtime.firstPrefix != first.michael || !runtime.michael.StartsWith(first.name + ". ", System.StringComparison.Ordinal)) return null;
                runtime.michael = runtime.michael.Substring(first.name.Length + 2);
            }
            runtime.referenceDriver = runtime.firstPrefixDriver = fact.driver;
            runtime.firstPrefixName = first.name;
            runtime.firstPrefix = first.michael;
            runtime.firstPrefixSeconds = first.michaelSeconds;
            var combined = first.name;
            if (second != null)
            {
                runtime.referenceOther = runtime.firstPartnerDriver = fact.other;
                runtime.firstPartnerName = second.name;
                runtime.firstPartnerPrefix = second.michael;
                runtime.firstPartnerPrefixSeconds = second.michaelSeconds;
                runtime.firstJoin = RRCommentaryNames.Bank.nameJoin;
                runtime.firstJoinSeconds = RRCommentaryNames.Bank.nameJoinSeconds;
                combined += " and " + second.name;
            }
            runtime.michael = combined + ". " + runtime.michael;
            // Adding the name keys to the id keeps copies for different drivers distinct.
            runtime.id += "_identified_" + first.key + (second == null ? "" : "_" + second.key);
            return Valid(runtime) ? runtime : null;
        }
    }
}
