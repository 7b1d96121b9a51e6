/*
 * Turns a circuit definition into a scaled, corner-annotated copy, and runs a local lab screen for
 * previewing and driving generated tracks. RRTrackGeometry.Stock rescales a deep copy of a
 * TrackDef, samples its signed curvature around the lap, groups curved samples into corner
 * complexes with entry, apex and exit gates, then hands the result to RRTrackGenerator for
 * profiling and validation, caching it by track id. RRTrackLab is enabled before scene load by a
 * command-line flag or marker file, creates itself after load, and switches the shared RRGame
 * between a top-down preview and real races built by Session. When a verify directory is set,
 * RRTrackLabVerifier drives the lab through a scripted run, saving screenshots and a PASS/FAIL
 * file before quitting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    /// <summary>
    /// Static helper whose results are memoised per track id for the life of the process.
    /// </summary>
    public static class RRTrackGeometry
    {
        /// <summary>
        /// Rescales the track so its stored length equals lap metres divided by
        /// RRTrackGenerator.MetresPerWorld. It samples curvature about every 1.5 m and closes short
        /// straights between curved samples. Each resulting run of curved samples becomes one
        /// corner complex with ENTRY, APEX and EXIT gates and a matching CornerDef, before
        /// profiling and road validation. Throws InvalidOperationException when nothing exceeds the
        /// curvature threshold. Every return, cached or fresh, is a separate JSON round-trip copy,
        /// so callers can change it without altering the cached instance.
        /// </summary>
        public static TrackDef Stock(TrackDef original)
        {
            TrackDef cached;
            // The cache is keyed by the input's id alone, so a later call with a different
            // TrackDef carrying the same id gets the first result.
            if (cache.TryGetValue(original.id, out cached))
            {
                return UnityEngine.JsonUtility.FromJson<TrackDef>(UnityEngine.JsonUtility.ToJson(cached));
            }

            // A JSON round-trip gives a deep copy, so the caller's original arrays are never
            // rescaled in place.
            TrackDef t = UnityEngine.JsonUtility.FromJson<TrackDef>(UnityEngine.JsonUtility.ToJson(original));
            // Example: lap 3000, length 60 and MetresPerWorld 10 give scale 5, so points, segment
            // lengths and startOffset grow fivefold and length becomes 300.
            float scale = t.lap / t.length / RRTrackGenerator.MetresPerWorld;
            t.points = t.points.Select(p => p * scale).ToArray();
            t.lengths = t.lengths.Select(d => d * scale).ToArray();
            t.length *= scale;
            t.startOffset *= scale;
            RRTrackWidths.Configure(t);

            // A missing or non-positive half width falls back to 2.1 and is written back so
            // Profile and later readers see the same value.
            float halfWidth = t.roadHalfWidth > 0f ? t.roadHalfWidth : 2.1f;
            t.roadHalfWidth = halfWidth;
            // step is lap divided by a whole sample count, so steps × step covers the lap exactly.
            // Example: lap 1000 gives 667 samples about 1.4993 apart.
            float step = t.lap / Mathf.CeilToInt(t.lap / 1.5f);
            int steps = Mathf.CeilToInt(t.lap / 1.5f);
            float[] sides = new float[steps];
            for (int s = 0; s < steps; s++)
            {
                // Each sample compares points 3 before and 3 after it along the centreline, at
                // lateral offset zero.
                float d = s * step;
                Vector3 before = t.At(d - 3f, 0f);
                Vector3 here = t.At(d, 0f);
                Vector3 after = t.At(d + 3f, 0f);
                float da = Vector3.Distance(before, here);
                float db = Vector3.Distance(here, after);
                float dc = Vector3.Distance(before, after);
                // Curvature through three points is twice the triangle's signed area over the
                // product of its sides. The sign of the cross product's y part tells left from
                // right, and the 0.000001 floor stops a zero denominator when points coincide.
                sides[s] = 2f * Vector3.Cross(here - before, after - before).y
                           / Mathf.Max(0.000001f, da * db * dc) / RRTrackGenerator.MetresPerWorld;
            }

            // raw marks samples whose curvature magnitude exceeds 0.004, i.e. tighter than a
            // radius of about 250 in the units of the line above.
            bool[] raw = sides.Select(v => Mathf.Abs(v) > 0.004f).ToArray();
            // turning starts as a copy so gap filling below can widen runs while raw keeps the
            // measured flags for phase detection.
            bool[] turning = (bool[])raw.Clone();
            for (int i = 0; i < steps; i++)
            {
                // Only the last curved sample before a straight starts a scan. straight ends at
                // the offset of the next curved sample, wrapping round the lap, or at steps if
                // none follows.
                if (!raw[i] || raw[(i + 1) % steps]) continue;
                int straight = 1;
                while (straight < steps && !raw[(i + straight) % steps]) straight++;
                // Straights shorter than 60 m are absorbed into the corner around them. Example:
                // step 1.5 and straight 30 make 45 m, so the 29 samples in between are marked
                // turning.
                if (straight * step < 60f)
                {
                    for (int fill = 1; fill < straight; fill++) turning[(i + fill) % steps] = true;
                }
            }

            // The walk starts just after a straight sample so a corner crossing the lap's index
            // zero stays one group. If every sample turns, first stays 0 and the single group
            // starts at index 1.
            int first = Array.FindIndex(turning, b => !b);
            if (first < 0) first = 0;
            List<List<int>> groups = new List<List<int>>();
            List<int> current = new List<int>();
            // n runs 1..steps, so index first is visited last and each index exactly once.
            for (int n = 1; n <= steps; n++)
            {
                int i = (first + n) % steps;
                if (turning[i]) current.Add(i);
                else if (current.Count > 0)
                {
                    groups.Add(current);
                    current = new List<int>();
                }
            }
            if (current.Count > 0) groups.Add(current);
            // A circuit with no sample over the curvature threshold cannot be annotated, so it
            // fails here before any corner data is written.
            if (groups.Count == 0) throw new InvalidOperationException("Circuit has no measurable corners: " + t.name);

            List<GeneratedCorner> generated = new List<GeneratedCorner>();
            List<GeneratedGate> gates = new List<GeneratedGate>();
            foreach (List<int> group in groups)
            {
                List<List<int>> phases = new List<List<int>>();
                List<int> phase = new List<int>();
                // last holds the previous non-neutral direction, changes counts left/right
                // reversals, and neutral counts consecutive filled samples inside the group.
                int last = 0, changes = 0, neutral = 0;
                foreach (int i in group)
                {
                    // Filled straight samples count as neutral, so they never add to a phase or
                    // change its direction.
                    int signed = raw[i] ? Math.Sign(sides[i]) : 0;
                    if (signed == 0) { neutral++; continue; }
                    // A phase closes on a direction change or after at least 8 m of neutral
                    // samples. Two same-direction arcs split by a filled straight become a linked
                    // turn instead of one long turn.
                    if (phase.Count > 0 && (signed != last || neutral * step >= 8f))
                    {
                        phases.Add(phase);
                        phase = new List<int>();
                    }
                    // Only real reversals count. The first signed sample of a group sets last
                    // without adding a change.
                    if (last != 0 && signed != last) changes++;
                    last = signed;
                    neutral = 0;
                    phase.Add(i);
                }
                if (phase.Count > 0) phases.Add(phase);
                float[] apexes = phases.Select(l =>
                {
                    // The apex is the middle of the samples within 90% of the phase's peak
                    // curvature, not the single peak. A broad constant-radius arc therefore gets a
                    // centred apex.
                    float max = l.Max(i => Mathf.Abs(sides[i]));
                    var candidates = l.Where(i => Mathf.Abs(sides[i]) >= max * 0.9f).ToList();
                    // Indices here are sample positions, so multiplying by step gives a lap
                    // distance measured from distance zero, not from the start offset.
                    return candidates[candidates.Count / 2] * step;
                }).ToArray();
                // Entry sits 5 m before the group's first sample, wrapped into 0..lap, so a corner
                // at sample 0 starts near the end of the lap.
                float start = Mathf.Repeat(group[0] * step - 5f, t.lap);
                // span adds 5 m on each side. Example: 11 samples at step 1.5 give 10 × 1.5 + 10 =
                // 25 m, capped just under one lap so entry and exit never coincide.
                float span = Mathf.Min(t.lap - 0.01f, (group.Count - 1) * step + 10f);
                int number = generated.Count;
                // Two or more reversals make a chicane, one an S-bend. With no reversal, several
                // phases make a linked turn and one phase a continuous turn.
                string kind = changes > 1 ? "Chicane" : changes == 1 ? "S-bend" : phases.Count > 1 ? "Linked turn" : "Continuous turn";
                string name = kind + " " + (number + 1);
                generated.Add(new GeneratedCorner { name = name, entry = start, span = span, apexes = apexes, reversals = changes });
                // Gate phase 0 is entry, 1 an apex and 2 the exit. The lab UI draws phase 1 in
                // amber and the others in cyan.
                gates.Add(new GeneratedGate { group = number, phase = 0, distance = start, label = "ENTRY" });
                for (int al = 0; al < apexes.Length; al++)
                    gates.Add(new GeneratedGate { group = number, phase = 1, distance = apexes[al], label = apexes.Length > 1 ? "APEX " + (al + 1) : "APEX" });
                gates.Add(new GeneratedGate { group = number, phase = 2, distance = Mathf.Repeat(start + span, t.lap), label = "EXIT" });
            }

            t.generatedCorners = generated.ToArray();
            // Gates are sorted by lap distance across all corners, so consumers filter by group to
            // get one corner's gates.
            t.generatedGates = gates.OrderBy(g => g.distance).ToArray();
            // Shifts corner positions by the share of the lap remaining after the start offset.
            // Example: length 100, startOffset 25 and lap 400 give offset 300, so a corner
            // entering at 50 gets entry 350.
            float offset = (t.length - t.startOffset) / t.length * t.lap;
            // CornerDefs are built in the same order as generatedCorners. The lab indexes both
            // arrays with one corner number.
            t.corners = generated.Select(c => new CornerDef
            { name = c.name, entry = Mathf.Repeat(c.entry + offset, t.lap), exit = Mathf.Repeat(c.entry + c.span + offset, t.lap), min = 0f, max = 240f }).ToArray();
            RRTrackGenerator.Profile(t, halfWidth, RRTrackWidths.Supported(t.id));
            RRTrackGenerator.ValidateRoad(t);
            // The cache keeps the processed instance itself; only copies leave this method.
            cache[original.id] = t;
            return UnityEngine.JsonUtility.FromJson<TrackDef>(UnityEngine.JsonUtility.ToJson(t));
        }

        /// <summary>
        /// Keyed by TrackDef.id and never cleared, so each id is processed at most once per run.
        /// </summary>
        static readonly Dictionary<int, TrackDef> cache = new Dictionary<int, TrackDef>();
    }

    /// <summary>
    /// Lab screen component living on its own GameObject. It borrows the scene's RRGame for world
    /// rendering, UI drawing and races, and records itself in game.trackLab.
    /// </summary>
    public sealed class RRTrackLab : MonoBehaviour
    {
        /// <summary>
        /// Decided once before the first scene loads; gates creating the lab object after load.
        /// </summary>
        public static bool Active;
        public RRGame game;
        public RRTrackGeneration generation;
        public int selected, corner;
        public bool showPieces = true;
        public string status = "", stats = "";
        /// <summary>
        /// One compiled generation per example index 0..4, filled lazily by Open.
        /// </summary>
        readonly RRTrackGeneration[] cache = new RRTrackGeneration[5];
        GameObject rawLine, line;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Prepare()
        {
            // Lab mode requires a client that is neither server nor test client, plus the
            // --rr-track-lab argument or an RR-TRACK-LAB.txt file beside the data folder.
            Active = !RROnlineServer.IsServer && !RROnlineServer.IsTestClient &&
                     (Environment.GetCommandLineArgs().Contains("--rr-track-lab") ||
                      File.Exists(Path.Combine(Application.dataPath, "..", "RR-TRACK-LAB.txt")));
            if (!Active) return;
            string dir = Environment.GetEnvironmentVariable("RR_TRACK_LAB_VERIFY_DIR");
            // Lab runs keep their save data apart: a fixed subfolder of persistent data, or a
            // profile folder inside the verify directory when one is set.
            Store.OverridePath = string.IsNullOrEmpty(dir) ?
                Path.Combine(Application.persistentDataPath, "TrackGeneratorLab030") :
                Path.Combine(dir, "profile");
            Directory.CreateDirectory(Store.Root);
            RRReports.SuppressNetwork = true;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin() { if (Active) new GameObject("Track generator lab").AddComponent<RRTrackLab>(); }

        /// <summary>
        /// Waits one frame before looking up RRGame, then sets up a muted, windowed, non-sharing
        /// test profile if none exists, opens example 0, and chains to the verifier when the verify
        /// variable is set.
        /// </summary>
        IEnumerator Start()
        {
            yield return null;
            game = FindFirstObjectByType<RRGame>();
            game.trackLab = this;
            if (game.profile == null)
            {
                game.profile = CareerRules.NewProfile("Track Test Driver");
                game.profile.accessMode = 2;
                game.profile.tutorialComplete = true;
                game.data.profiles.Add(game.profile);
                game.data.active = game.profile.id;
            }
            // Every volume setting is zeroed and the listener muted as well.
            game.data.settings.master = game.data.settings.music = game.data.settings.sfx = game.data.settings.commentary = 0f;
            AudioListener.volume = 0f;
            game.data.settings.fullscreen = false;
            game.data.settings.shareReports = false;
            Open(0);
            string verify = Environment.GetEnvironmentVariable("RR_TRACK_LAB_VERIFY_DIR");
            if (!string.IsNullOrEmpty(verify))
                yield return gameObject.AddComponent<RRTrackLabVerifier>().Run(this);
        }

        /// <summary>
        /// Builds a race on the given track with the first count racers placed on a staggered
        /// two-wide grid behind the line. Each racer has full fuel, grip 60, speed 80 and a freshly
        /// shuffled starter deck with a drawn hand. count must not exceed the racers
        /// RaceSimulation.New creates.
        /// </summary>
        public static RaceSimulation Session(TrackDef track, Profile profile, int count, uint seed = 1301)
        {
            RaceSimulation sim = RaceSimulation.New(1, 3, 3, profile, false, false, seed, false);
            sim.track = track;
            sim.state.track = track.id;
            sim.state.customTrack = track;
            sim.state.racers = sim.state.racers.Take(count).ToList();
            for (int i = 0; i < count; i++)
            {
                Racer r = sim.state.racers[i];
                // Rows are 2.6 m apart and the second car of a row starts 0.35 m further back,
                // converted into track units by lap/length. Example: i = 3 is row 1, odd slot, so
                // -2.95 m.
                r.pos = -((i / 2) * 2.6f + (i % 2) * 0.35f) * track.lap / track.length;
                r.lane = i % 2 == 0 ? -0.72f : 0.72f;
                r.speed = 80f;
                r.fuel = RaceSimulation.FuelCapacity;
                r.grip = 60;
                // With stint batteries enabled, the deck comes from RREnduranceBattery's generated
                // deck built on the starter cards; otherwise a copy of the starter list.
                r.deck = new List<string>(sim.StintBattery ? RREnduranceBattery.GeneratedDeck(Catalog.Starter) : Catalog.Starter);
                r.stintCards = false;
                r.exhausted.Clear();
                r.hand.Clear();
                r.discard.Clear();
                sim.random.Shuffle(r.deck);
                sim.Draw(r);
            }
            // Runs after all racers are set up.
            sim.SyncRequiredPits();
            return sim;
        }

        /// <summary>
        /// Leaves the current screen without losing work: the hex draft is written and the creator
        /// closed, or a running race saved. It then shows the lab for example index. Compilation
        /// failures are caught, logged and shown as the status, leaving generation null so the
        /// drive buttons disable.
        /// </summary>
        public void Open(int index)
        {
            if (game.screen == "hex")
            {
                Store.Write("hex-track-draft-v1.json", game.hex.draft);
                game.hex.Close();
            }
            if (game.screen == "race") game.SaveRace();
            game.GetComponent<RRCommentaryPlayer>()?.Stop();
            game.Go("track-lab");
            game.paused = game.busy = game.realRunning = false;
            game.modal = "";
            selected = index;
            corner = 0;
            try
            {
                // Compiles an example only on its first visit; later visits reuse the cached
                // generation.
                generation = cache[index] = cache[index] ?? RRTrackGenerator.Compile(RRTrackGenerator.Example(index));
                Preview();
                status = RRTrackGenerator.Descriptions[index];
            }
            catch (Exception e)
            {
                generation = null;
                status = e.Message;
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Sets up a one-car session purely for the world and switches to a straight-down overhead
        /// camera centred on the track's bounds. It adds two line overlays and rebuilds the stats
        /// text. Requires a non-null generation.
        /// </summary>
        public void Preview()
        {
            TrackDef t = generation.track;
            game.sim = Session(t, game.profile, 1);
            game.world.Setup(game.sim, game.profile);
            game.world.cockpitWheel.gameObject.SetActive(false);
            game.world.hudWheel.gameObject.SetActive(false);
            game.world.follow = false;
            game.world.pitch = 90f;
            game.world.yaw = 0f;
            game.world.view = 3;
            Bounds b = new Bounds(t.points[0], Vector3.zero);
            foreach (Vector3 p in t.points) b.Encapsulate(p);
            game.world.focus = b.center;
            // Width-to-height ratio of the 1485×616 preview viewport in virtual pixels.
            float aspect = 1485f / 616f;
            // Zoom fits whichever axis is tighter for that viewport, with a floor of 15. Example:
            // bounds 100 wide and 20 deep give max(14.4, about 29.9, 15) ≈ 29.9.
            game.world.zoom = Mathf.Max(b.size.z * 0.72f, b.size.x / aspect * 0.72f, 15f);
            // The camera viewport is placed before the overlay lines are built.
            TickPreview();
            rawLine = Line("Placed piece centreline", generation.rawPoints, new Color(1f, 0.65f, 0.15f), 0.14f, 0.19f);
            rawLine.SetActive(showPieces);
            // Samples the reference line once per lap metre at the racing line's lateral offset,
            // then repeats distance 0 to close the loop.
            Vector3[] fine = Enumerable.Range(0, Mathf.CeilToInt(t.lap)).Select(i => t.At(i, RRRacingLine.At(t, i))).Concat(new[] { t.At(0, RRRacingLine.At(t, 0)) }).ToArray();
            line = Line("Generated reference line", fine, Color.cyan, 0.085f, 0.21f);
            stats = string.Format("{0:0} m per lap  ·  {1} laps  ·  {2:0} m race\n{3} corner complexes  ·  30 m straight pieces\nFuel before cards / pits: {4:0} m of {5:0} m", t.lap, t.laps, t.finish, t.generatedCorners.Length, t.finish, RaceSimulation.FuelCapacity);
        }
        /// <summary>
        /// Each call creates a new material from the UnlitEditor resource, builds a road strip
        /// under the world root, and returns it by looking up its name.
        /// </summary>
        GameObject Line(string name, Vector3[] points, Color colour, float width, float height)
        {
            Material m = new Material(Resources.Load<Material>("UnlitEditor"));
            m.color = colour;
            game.world.Road(name, points, width, m, height);
            return game.world.root.Find(name).gameObject;
        }
        /// <summary>
        /// Replaces the current simulation with a count-car race on the current generation, stores
        /// it as the test race, opens the race screen with view 1, and saves it so it can be
        /// restored.
        /// </summary>
        public void Drive(int count)
        {
            game.sim = Session(generation.track, game.profile, count);
            game.data.testRace = game.sim.state;
            game.screen = "race";
            game.modal = "";
            game.raceRecorded = false;
            game.busy = game.paused = game.realRunning = false;
            game.selectedCard = -1;
            game.series = 3;
            game.presentation = 1;
            game.world.Setup(game.sim, game.profile);
            game.world.view = 1;
            game.sim.state.view = 1;
            game.SaveRace();
        }

        /// <summary>
        /// Compiles before saving, so an invalid draft only shows a message in the creator. A
        /// failed save also stays in the creator with the store's error, and only success closes it
        /// and starts a six-car race.
        /// </summary>
        public void TestDraft()
        {
            try
            {
                RRTrackGeneration g = RRTrackGenerator.Compile(game.hex.draft);
                if (!Store.Write("hex-track-draft-v1.json", game.hex.draft))
                {
                    game.hex.status = Store.Error;
                    return;
                }
                game.hex.Close();
                generation = g;
                Drive(6);
            }
            catch (Exception e)
            {
                game.hex.status = "Cannot test this layout yet: " + e.Message;
            }
        }

        /// <summary>
        /// Fits a 1920×1080 virtual canvas into the screen with letterboxing. The camera gets the
        /// area right of the 435-wide side panel, between the 140-high top panel and the 324-high
        /// bottom panel. Example: at 1920×1080, u = 1 and the rect is (435, 324, 1485, 616).
        /// </summary>
        void TickPreview()
        {
            float u = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f);
            float left = (Screen.width - 1920 * u) / 2f, bottom = (Screen.height - 1080 * u) / 2f;
            game.world.cameraMain.pixelRect = new Rect(left + 435 * u, bottom + 324 * u, 1485 * u, 616 * u);
            game.world.Tick(0, false);
            // The nudge along the camera's up axis scales with zoom, so the framing shift stays
            // proportional at any zoom.
            game.world.cameraMain.transform.position += game.world.cameraMain.transform.up * game.world.zoom * .18f;
        }

        void Update()
        {
            if (game == null) return;
            // Reapplies the viewport and camera every frame while the preview shows, so window
            // resizes are followed.
            if (game.screen == "track-lab" && generation != null) TickPreview();
        }

        /// <summary>
        /// Draws the lab screen in virtual 1920×1080 coordinates: track list, toggles and
        /// navigation on the left, title and status on top. The stats, corner browser and labels
        /// for the selected corner's gates appear only when a generation exists.
        /// </summary>
        public void DrawUI()
        {
            game.Panel(new Rect(0, 0, 435, 1080), 1);
            game.Panel(new Rect(435, 0, 1485, 140), 1);
            game.Panel(new Rect(435, 756, 1485, 324), 1);
            game.Text(new Rect(30, 28, 370, 55), "TRACK GENERATOR", 28);
            game.Text(new Rect(30, 85, 370, 65), "LOCAL PLAYABLE TEST\nNew geometry and corner rules", 18, Color.cyan);
            for (int i = 0; i < RRTrackGenerator.Names.Length; i++)
                if (game.Button(new Rect(25, 175 + i * 83, 385, 66), (selected == i ? "●  " : "") + RRTrackGenerator.Names[i].ToUpper()))
                {
                    // Returns at once, since Open replaces the generation and world this pass was
                    // drawing.
                    Open(i);
                    return;
                }
            if (game.Button(new Rect(25, 625, 385, 62), showPieces ? "HIDE PLACED PIECES" : "SHOW PLACED PIECES"))
            {
                showPieces = !showPieces;
                if (rawLine != null) rawLine.SetActive(showPieces);
            }
            if (game.Button(new Rect(25, 715, 385, 68), "DRIVE SOLO", generation != null)) Drive(1);
            if (game.Button(new Rect(25, 802, 385, 68), "RACE SIX CARS", generation != null)) Drive(6);
            if (game.Button(new Rect(25, 890, 385, 60), "OPEN CREATOR")) { game.Go("hex"); return; }
            if (game.Button(new Rect(25, 975, 185, 60), "MAIN MENU")) game.Go("title");
            if (game.Button(new Rect(225, 975, 185, 60), "EXIT")) Application.Quit();

            game.Text(new Rect(465, 25, 1390, 48), generation == null ? "COULD NOT GENERATE TRACK" : generation.track.name.ToUpper(), 32);
            game.Text(new Rect(465, 82, 1390, 50), status, 21);
            if (generation == null) return;
            TrackDef t = generation.track;
            game.Text(new Rect(465, 777, 680, 110), stats, 22);
            game.Text(new Rect(1155, 779, 710, 90), "CYAN  ·  Generated driving line\nAMBER  ·  Original piece centreline", 20);
            // Adding Length - 1 before the modulo wraps from the first corner to the last without
            // going negative.
            if (game.Button(new Rect(465, 918, 90, 50), "←")) corner = (corner + t.generatedCorners.Length - 1) % t.generatedCorners.Length;
            if (game.Button(new Rect(1750, 918, 90, 50), "→")) corner = (corner + 1) % t.generatedCorners.Length;
            GeneratedCorner g = t.generatedCorners[corner];
            // t.corners[corner] matches generatedCorners[corner] because Stock builds both in the
            // same order.
            game.Text(new Rect(580, 908, 1140, 85), string.Format("{0}  ·  {1:0} m  ·  {2} apex zone(s)\nLowest reference limit at 60% grip: {3:0} km/h", g.name.ToUpper(), g.span, g.apexes.Length, t.corners[corner].max), 22, null, true);
            game.Text(new Rect(465, 1020, 1390, 40), "Limits depend on your line and remaining grip. Private test only; no circuit is published from here.", 18);
            foreach (var gate in t.generatedGates.Where(x => x.group == corner))
            {
                Vector3 s = game.world.cameraMain.WorldToScreenPoint(game.world.root.TransformPoint(t.At(gate.distance, 0f)));
                // A non-positive depth means the gate is behind the camera, so its projected point
                // is meaningless.
                if (s.z <= 0) continue;
                Vector2 v = RRGame.ScreenToVirtual(s, Screen.width, Screen.height);
                game.Text(new Rect(v.x - 85, v.y - 30, 170, 28), gate.label, 18, Color.white, true);
                game.Rect(new Rect(v.x - 3, v.y + 2, 6, 6), gate.phase == 1 ? new Color(1f, .73f, .22f) : Color.cyan);
            }
        }

        /// <summary>
        /// Draws a return button on every screen except the lab itself, using the same letterboxed
        /// 1920×1080 scaling through GUI.matrix. The matrix is restored afterwards so other OnGUI
        /// code is unaffected.
        /// </summary>
        void OnGUI()
        {
            if (game == null || game.screen == "track-lab") return;
            float u = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f);
            Matrix4x4 old = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(new Vector3((Screen.width - 1920 * u) / 2f, (Screen.height - 1080 * u) / 2f), Quaternion.identity, Vector3.one * u);
            if (game.Button(new Rect(18, 145, 245, 48), "RETURN TO TRACK LAB"))
                Open(selected);
            GUI.matrix = old;
        }
    }

    /// <summary>
    /// Scripted check for lab mode. It counts logged errors, stops on the first exception from the
    /// script, and exits the application with code 0 or 1.
    /// </summary>
    public sealed class RRTrackLabVerifier : MonoBehaviour
    {
        string folder;
        int errors;

        /// <summary>
        /// Steps the Verify iterator by hand so an exception inside it can be caught, which a
        /// try/catch around a yield cannot do. On failure it writes FAIL with the exception and
        /// quits with code 1. Otherwise PASS requires zero logged errors or exceptions.
        /// </summary>
        public IEnumerator Run(RRTrackLab lab)
        {
            folder = Environment.GetEnvironmentVariable("RR_TRACK_LAB_VERIFY_DIR");
            Directory.CreateDirectory(folder);
            Application.logMessageReceived += Log;
            IEnumerator sequence = Verify(lab);
            while (true)
            {
                bool more = false;
                Exception failure = null;
                object current = null;
                try
                {
                    more = sequence.MoveNext();
                    if (more) current = sequence.Current;
                }
                catch (Exception e) { failure = e; }
                if (failure != null) { File.WriteAllText(Path.Combine(folder, "verification.txt"), "FAIL\n" + failure); Application.Quit(1); yield break; }
                if (!more) break;
                yield return current;
            }
            File.WriteAllText(Path.Combine(folder, "verification.txt"), errors == 0 ? "PASS\nFive previews, five cockpit starts, generated save/restore, immediate select/play and animated six-car moves.\n" : "FAIL: runtime errors " + errors);
            Application.Quit(errors == 0 ? 0 : 1);
        }
        /// <summary>
        /// Each Error or Exception log entry is counted and appended to runtime-errors.txt.
        /// </summary>
        void Log(string message, string trace, LogType type)
        {
            if (type == LogType.Exception || type == LogType.Error) { errors++; File.AppendAllText(Path.Combine(folder, "runtime-errors.txt"), message + "\n" + trace + "\n"); }
        }
        /// <summary>
        /// For each of the five examples: preview and screenshot, start a six-car race and
        /// screenshot the cockpit, check that two SelectCard calls play exactly one card, and
        /// confirm the saved race restores as a generated track. It then animates 16 AI turns.
        /// Afterwards it checks a mirrored layout, the creator's test path and three online ballot
        /// states, capturing screenshots.
        /// </summary>
        IEnumerator Verify(RRTrackLab lab)
        {
            RRGame game = lab.game;
            game.ValidationMode = true;
            AudioListener.volume = 0f;
            for (int i = 0; i < 5; i++)
            {
                lab.Open(i);
                if (lab.generation == null) throw new Exception("Preview failed " + i);
                yield return new WaitForSecondsRealtime(.6f);
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(folder, "preview-" + i + ".png"));
                yield return new WaitForSecondsRealtime(.25f);
                lab.Drive(6);
                game.paused = false;
                yield return new WaitForSecondsRealtime(.5f);
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(folder, "cockpit-" + i + ".png"));
                yield return new WaitForSecondsRealtime(.25f);
                game.paused = false;
                Racer player = game.sim.state.racers[0];
                player.hand = new List<string> { "Accelerate 20", "Brake 20", "Grip" };
                int played = player.cardsPlayed;
                // Two calls on the same index must together play exactly one card; anything else
                // fails the run.
                game.SelectCard(0);
                game.SelectCard(0);
                if (player.cardsPlayed != played + 1) throw new Exception("Select/play delayed or blocked");
                game.SaveRace();
                PlayerData saved = Store.Read<PlayerData>("players.json");
                // Reads players.json back, because SaveRace went through the Store.
                if (saved.testRace?.customTrack == null || !new RaceSimulation(saved.testRace).track.Generated) throw new Exception("Generated race not restored");
                game.paused = true;
                // Each turn plans, steps the simulation half a second, then renders 20 frames at
                // 1/60 s before settling the world.
                for (int turn = 0; turn < 16; turn++)
                {
                    game.sim.PlanAI(player);
                    game.world.BeginMove();
                    game.sim.Step(.5f, true);
                    for (int frame = 0; frame < 20; frame++) { game.world.Tick(1f / 60f, true); yield return null; }
                    game.world.Tick(0, false);
                }
            }
            lab.Open(0);
            HexDraft hint = RRTrackGenerator.Example(0);
            // Mirrors the example in axial hex coordinates: q becomes q + r, r is negated, turn
            // kind is negated and edge directions are reflected. Example: entry 1 becomes 5, while
            // 0 and 3 stay.
            foreach (HexPiece p in hint.pieces)
            {
                p.q += p.r;
                p.r = -p.r;
                p.kind = -p.kind;
                p.entry = (6 - p.entry) % 6;
                p.exit = (6 - p.exit) % 6;
            }
            lab.generation = RRTrackGenerator.Compile(hint);
            lab.Drive(1);
            yield return new WaitForSecondsRealtime(.6f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, "hint-right-cockpit.png"));
            yield return new WaitForSecondsRealtime(.25f);
            game.presentation = game.world.view = game.sim.state.view = 3;
            yield return new WaitForSecondsRealtime(.4f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, "hint-right-overhead.png"));
            yield return new WaitForSecondsRealtime(.25f);
            lab.Open(0);
            game.Go("hex");
            game.hex.draft = RRTrackGenerator.Example(4);
            game.hex.Rebuild();
            // Starting a test from the creator must land on the race screen with a generated
            // track, or the run fails.
            game.StartHexTest();
            if (game.screen != "race" || !game.sim.track.Generated) throw new Exception("Creator did not use shared generator");
            yield return new WaitForSecondsRealtime(.3f);
            lab.Open(0);
            game.Go("online");
            game.online = game.gameObject.AddComponent<RROnlineClient>();
            game.online.game = game;
            game.online.connected = true;
            OnlineAccount me = new OnlineAccount { id = "native-ballot", name = "Track Test Driver" };
            // Gives tracks 1 to 3 distinct best times, e.g. track 2 gets 90246 ms.
            foreach (int id in new[] { 1, 2, 3 }) me.Track(id).bestMilliseconds = 90000 + id * 123;
            // Fakes a ballot reply with 30 000 of server time left, so the ballot screen renders
            // without a network connection.
            game.online.view = new OnlineReply { account = me, phase = "ballot", match = "native-preview", trackChoices = new List<int> { 2, 1, 3 }, serverNow = 100000, deadline = 130000 };
            game.online.receivedAt = Time.unscaledTime;
            yield return new WaitForSecondsRealtime(.6f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, "online-ballot.png"));
            yield return new WaitForSecondsRealtime(.3f);
            game.online.view.trackVote = 1;
            game.online.view.otherVoted = true;
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, "online-ballot-locked.png"));
            yield return new WaitForSecondsRealtime(.3f);
            game.online.view.phase = "results";
            game.online.view.done = true;
            game.online.view.outcome = "Circuit selection timed out. No rating or cash changes.";
            // Passes the final results through the game's normal online handler before capturing
            // the cancelled state.
            game.ReceiveOnline(game.online.view);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, "online-ballot-cancelled.png"));
            yield return new WaitForSecondsRealtime(.3f);
        }
    }
}
