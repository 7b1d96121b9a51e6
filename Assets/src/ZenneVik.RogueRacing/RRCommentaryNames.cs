/*
 * Resolves driver names to recorded spoken-name clips and turns them into commentary entries,
 * previews one name aloud, and captures mixer output to a WAV file. The name library is read from
 * a JSON resource the first time Bank is read, and that read also builds the key-indexed lookups
 * that Match relies on. Roster racers only use exact library entries. The player's free-typed name
 * is matched word by word and spliced into generic call templates.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    /// <summary>
    /// One recorded name: display text, normalized lookup key, a clip resource path for each of the
    /// two voices, and each clip's expected length in seconds.
    /// </summary>
    [System.Serializable] public class RRSpokenName { public string name, key, michael, emma; public float michaelSeconds, emmaSeconds; }
    /// <summary>
    /// In pair calls, the nameJoin clip is placed between the two names, and its length is given in
    /// nameJoinSeconds.
    /// </summary>
    [System.Serializable] public class RRNameLibrary { public List<RRSpokenName> firstNames = new List<RRSpokenName>(); public List<RRSpokenName> surnames = new List<RRSpokenName>(); public List<RRSpokenName> rosterNames = new List<RRSpokenName>(); public List<RRCommentaryEntry> fixedCalls = new List<RRCommentaryEntry>(); public List<RRCommentaryEntry> playerCalls = new List<RRCommentaryEntry>(); public string nameJoin; public float nameJoinSeconds; }

    public static class RRCommentaryNames
    {
        static RRNameLibrary bank;
        /// <summary>
        /// Keyed by RRSpokenName.key; ToDictionary throws if two first names or two surnames share
        /// a key.
        /// </summary>
        static Dictionary<string, RRSpokenName> first, last;
        public static RRNameLibrary Bank
        {
            get
            {
                if (bank != null) return bank;
                var asset = Resources.Load<TextAsset>("Data/commentary-names");
                // A missing resource yields an empty library, so later lookups find nothing
                // instead of failing.
                bank = asset ? JsonUtility.FromJson<RRNameLibrary>(asset.text) : new RRNameLibrary();
                first = bank.firstNames.ToDictionary(n => n.key); last = bank.surnames.ToDictionary(n => n.key);
                return bank;
            }
        }

        /// <summary>
        /// Decomposes accents, lowercases, and keeps only letters and digits, so "José O'Neil" and
        /// "jose oneil" both give "joseoneil"; null gives an empty key.
        /// </summary>
        public static string Key(string name) => new string((name ?? "").Normalize(NormalizationForm.FormD).ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) && CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());

        public static RRSpokenName Match(string display)
        {
            // Reading Bank ensures the first and last dictionaries exist before use.
            _ = Bank;
            var words = (display ?? "").Trim().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return null;
            // Surnames are tried longest first over at most the last three words, never including
            // the first word. "Ana de la Cruz" tries "delacruz", then "lacruz", then "cruz", then
            // falls back to "ana" as a first name. A single word is tried as a first name, then as
            // a surname.
            if (words.Length > 1)
                for (var i = System.Math.Min(3, words.Length - 1); i >= 1; i--)
                    if (last.TryGetValue(Key(string.Join(" ", words.Skip(words.Length - i))), out var surname)) return surname;
            if (first.TryGetValue(Key(words[0]), out var given)) return given;
            return words.Length == 1 && last.TryGetValue(Key(words[0]), out var only) ? only : null;
        }

        public static RRSpokenName ForRacer(RaceSave race, string id)
        {
            var racer = race.racers.FirstOrDefault(r => r.id == id);
            if (racer == null) return null;
            // Roster racers need a library entry for their whole name; only the player's name goes
            // through word matching.
            if (id != RRRaceNarrative.Player(race)) return Bank.rosterNames.FirstOrDefault(n => n.key == Key(racer.name));
            return Match(racer.name);
        }

        public static IEnumerable<RRCommentaryEntry> Options(RaceSave race, RRCommentaryFact fact)
        {
            var index = race.racers.FindIndex(r => r.id == fact.driver);
            if (index < 0) yield break;
            var racer = race.racers[index];
            if (racer.id != RRRaceNarrative.Player(race))
            {
                // Non-player racers only get fixed calls written for their exact display name.
                foreach (var entry in Bank.fixedCalls.Where(e => e.kind == fact.kind && e.driverName == racer.name)) yield return entry;
                yield break;
            }
            var name = Match(racer.name);
            if (name == null) yield break;
            foreach (var template in Bank.playerCalls.Where(e => e.kind == fact.kind))
            {
                // The JSON round trip gives an independent copy, so the library's template stays
                // unchanged.
                var entry = JsonUtility.FromJson<RRCommentaryEntry>(JsonUtility.ToJson(template));
                entry.id += "_" + name.key;
                // The voice named by prefixSpeaker says the name before its line, and its caption
                // gains "Name. " to match. Any value other than "michael" puts the name on the
                // second voice.
                if (template.prefixSpeaker == "michael") { entry.firstPrefix = name.michael; entry.firstPrefixSeconds = name.michaelSeconds; entry.michael = name.name + ". " + entry.michael; }
                else { entry.secondPrefix = name.emma; entry.secondPrefixSeconds = name.emmaSeconds; entry.emma = name.name + ". " + entry.emma; }
                yield return entry;
            }
        }
    }

    /// <summary>
    /// Previews one spoken name through both voices as a clip from RRCommentaryTrack.Build, only
    /// while the game's screen is "create-driver".
    /// </summary>
    public sealed class RRNamePreview : MonoBehaviour
    {
        AudioSource source; AudioClip prepared; RRGame game;
        public bool Speaking => source != null && source.isPlaying && source.volume > 0 && AudioListener.volume > 0;
        void Awake() { game = GetComponent<RRGame>(); source = gameObject.AddComponent<AudioSource>(); source.playOnAwake = false; source.spatialBlend = 0; source.loop = false; }
        public void Play(RRSpokenName name)
        {
            Stop();
            if (name == null) return;
            var entry = new RRCommentaryEntry { first = name.michael, second = name.emma, firstSeconds = name.michaelSeconds, secondSeconds = name.emmaSeconds };
            List<RRCommentaryCue> accepted;
            // A single cue from zero to the entry's duration, with 0.05 s of extra track so
            // Build's end-of-track check has room.
            prepared = RRCommentaryTrack.Build(new[] { new RRCommentaryCue { entry = entry, start = 0, end = entry.Duration } }, entry.Duration + .05f, out accepted);
            // If Build rejected the cue because clips were missing or mismatched, the silent clip
            // is destroyed and nothing plays.
            if (accepted.Count == 0) { Stop(); return; }
            source.clip = prepared; source.volume = game.data.settings.commentary; source.Play();
        }
        void Update()
        {
            if (game != null && game.screen != "create-driver") Stop();
            if (source && game) source.volume = game.data.settings.commentary;
        }
        /// <summary>
        /// The clip from Build is owned here and destroyed on every Stop, so each Play releases the
        /// previous one.
        /// </summary>
        public void Stop() { if (source) { source.Stop(); source.clip = null; } if (prepared) { Destroy(prepared); prepared = null; } }
        void OnDisable() { Stop(); }
        void OnDestroy() { Stop(); if (source) Destroy(source); }
    }

    /// <summary>
    /// Records what passes through this audio filter as mono samples while muting it, then writes
    /// the capture as a 16-bit mono WAV.
    /// </summary>
    public sealed class RRCommentaryOutputProbe : MonoBehaviour
    {
        float[] pcm;
        volatile int count;
        /// <summary>
        /// Call before capture; capacity is the most mono samples kept, and later audio is dropped.
        /// </summary>
        public void Prepare(int capacity) { pcm = new float[capacity]; count = 0; }

        /// <summary>
        /// Runs on the audio thread: each interleaved frame is averaged into one sample (stereo 0.4
        /// and 0.2 store 0.3). count is volatile so the main thread sees progress.
        /// </summary>
        void OnAudioFilterRead(float[] data, int channels)
        {
            var target = pcm; var n = count;
            if (target != null) for (var i = 0; i < data.Length && n < target.Length; i += channels)
            {
                var sum = 0f; for (var c = 0; c < channels; c++) sum += data[i + c];
                target[n++] = sum / channels;
            }
            count = n; System.Array.Clear(data, 0, data.Length);
        }

        public void Write(string path, int rate)
        {
            var rendered = count;
            // Needs at least one second of samples with some louder than 0.0001, otherwise it
            // throws instead of writing silence.
            if (rendered < rate || !pcm.Take(rendered).Any(x => Mathf.Abs(x) > .0001f)) throw new System.Exception("Mixer capture contains no speech");
            using (var writer = new System.IO.BinaryWriter(System.IO.File.Create(path)))
            {
                // PCM WAV header: RIFF size is 36 plus data bytes (48000 samples give 96000 and
                // 96036), then a 16-byte fmt chunk with format 1, one channel, the rate, rate×2
                // bytes per second, 2-byte blocks and 16 bits.
                writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + rendered * 2); writer.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16);
                writer.Write((short)1); writer.Write((short)1); writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(rendered * 2);
                for (var i = 0; i < rendered; i++) writer.Write((short)Mathf.RoundToInt(Mathf.Clamp(pcm[i], -1, 1) * 32767));
            }
        }
    }
}
