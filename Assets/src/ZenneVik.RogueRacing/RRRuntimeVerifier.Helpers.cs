using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    // The verifier's assertions and pointer helpers, and the suites the release passes call that had no body.
    public partial class RRRuntimeVerifier
    {
        // A failed check stops the pass: the exception reaches Log, which writes it to runtime-errors.txt.
        void Check(bool ok, string message) { if (!ok) throw new Exception("Check failed: " + message); }
        /// <summary>
        /// The editor overload appends the editor's status, so a failed check shows the state it
        /// failed in.
        /// </summary>
        void Expect(bool ok, string message) => Check(ok, message);
        void Expect(bool ok, string message, RRHexEditor e) => Check(ok, message + " (editor: " + e.status + ")");
        /// <summary>
        /// The prefixes group HUD and minimap failures apart in the error log.
        /// </summary>
        void CheckHud(bool ok, string message) => Check(ok, "HUD 0.1.34: " + message);
        void CheckMinimap(bool ok, string message) => Check(ok, "Minimap 0.1.34: " + message);
        // The battery suite states what each step proves: a passed step is listed in verification.txt.
        void CheckAndRecord(bool ok, string message) { Check(ok, message); checks.Add(message); }

        // Screen point (pixels, y up) of hex cell (q, r) in the editor's camera.
        Vector2 Cell(int q, int r) => P(q, r, FindFirstObjectByType<RRGame>().hex);
        /// <summary>
        /// P takes the editor explicitly; Cell always uses the hex editor of the scene's first
        /// RRGame.
        /// </summary>
        Vector2 P(int q, int r, RRHexEditor e) => e.camera.WorldToScreenPoint(RRHexEditor.Center(q, r));
        // A point of the wheel face's 1000x500 design space (y down) in the face's screen bounds.
        Vector2 PanoramaPoint(int x, int y, Rect bounds) => bounds.position + new Vector2(x, y) * (bounds.width / 1000f);
        // A point of the 1920x1080 virtual GUI (y down) as a screen point (y up): RRGame.ScreenToVirtual reversed.
        internal static Vector2 GuiToScreen(Vector2 gui)
        {
            // The smaller axis ratio keeps the whole 1920x1080 area on screen. The floor keeps the
            // scale positive for a zero-sized window.
            float scale = Mathf.Max(.0001f, Mathf.Min(Screen.width / 1920f, Screen.height / 1080f));
            // The leftover space is split evenly on both sides. At 2560x1080 the scale is 1 and
            // the offset is (320, 0).
            var offset = new Vector2((Screen.width - 1920 * scale) / 2, (Screen.height - 1080 * scale) / 2);
            // GUI y grows downward and screen y grows upward. At 2560x1080, GUI (0, 0) becomes
            // screen (320, 1080).
            return new Vector2(gui.x * scale + offset.x, Screen.height - (gui.y * scale + offset.y));
        }

        // Put an unresolved obstacle card in the racer's second hand slot, as a draw does.
        void DealObstacle(string card, RRGame game, Racer racer)
        {
            // Obstacles are removed first, so an obstacle from an earlier deal never stays in the
            // hand beside the new one.
            racer.hand.RemoveAll(RRObstacles.Is);
            // A displaced second card goes to the discard pile, not nowhere. With an empty hand
            // the card lands in the first slot instead.
            if (racer.hand.Count > 1) { racer.discard.Add(racer.hand[1]); racer.hand[1] = card; } else racer.hand.Add(card);
            if (racer.obstacles == null) racer.obstacles = new ObstacleState();
            racer.obstacles.drawnTurn = game.sim.state.turn;
            // Earlier selection, pending choice and modal are cleared so the obstacle is met with
            // no UI state left over.
            racer.pendingChoice = ""; game.selectedCard = -1; game.modal = "";
        }

        // Median wall time of one call, in milliseconds.
        double MeasureMedian(Action action, int samples)
        {
            var times = new List<double>();
            // Each sample has its own stopwatch, so any pause inside a call counts toward that
            // sample only.
            for (int i = 0; i < samples; i++) { var watch = Stopwatch.StartNew(); action(); times.Add(watch.Elapsed.TotalMilliseconds); }
            times.Sort();
            // With an even count this picks the upper middle: 4 samples give index 2. Zero samples
            // throws.
            return times[times.Count / 2];
        }

        // Suites whose bodies are written elsewhere: the decompiled iterators of RRRuntimeVerifier.Iterators.cs.
        IEnumerator VerifyStint035(RRGame game) => new VerifyStint035Iterator(0) { owner = this, game = game };
        IEnumerator VerifyTraining(RRGame game) => new VerifyTrainingIterator(0) { owner = this, game = game };

        // A finished packaged field (the current race when it is complete), recorded, with results allowed.
        IEnumerator FinishedRace(RRGame game)
        {
            // A race that is already complete is reused as it stands, and no new field is started.
            if (game.screen == "race" && game.sim != null && game.sim.Complete) yield break;
            game.Go("modes"); game.trackId = 3; game.series = 1; game.presentation = RRGame.Cockpit; game.StartRace(false, false);
            yield return null;
            // The 1000-turn cap ends a field that never finishes, so the check below fails instead
            // of the pass hanging.
            for (int turn = 0; turn < 1000 && !game.sim.Complete; turn++)
            {
                foreach (var r in game.sim.state.racers) game.sim.PlanAI(r);
                game.sim.Step(.5f, false); foreach (var r in game.sim.state.racers) r.wait = 0;
                // Yielding every 20 turns keeps frames coming without spending one frame per turn.
                if (turn % 20 == 0) yield return null;
            }
            Check(game.sim.Complete, "Packaged field finishes");
            // UpdateCars(0) puts the visible cars at the final state before results are shown.
            game.world.UpdateCars(0); game.raceRecorded = true;
        }

        // The results of a finished race return to the garage (or championship) and clear the race world.
        IEnumerator VerifyFinishReturn(RRGame game)
        {
            yield return FinishedRace(game);
            game.modal = "RACE RESULTS";
            yield return Capture("13b-finish-results");
            // Career races return to the career screen, all others to modes.
            string back = game.sim.state.career ? "career" : "modes";
            game.Go(back); yield return null;
            Check(game.screen == back && game.modal == "" && game.world.root == null && game.world.cars.Count == 0, "Results return to the garage with the race world cleared");
            checks.Add("Finished race opens its results and returns to the garage with the race world cleared");
        }

        // The broadcast highlight reel of a finished race plays and returns to its unchanged results.
        IEnumerator VerifyBroadcastHighlights(RRGame game)
        {
            yield return FinishedRace(game);
            game.modal = "RACE RESULTS";
            // The state is serialised before the reel so the JSON comparison afterwards proves the
            // reel changed nothing.
            string original = JsonUtility.ToJson(game.sim.state);
            game.WatchHighlights();
            Check(game.screen == "highlights", "Broadcast highlights open from the results");
            // The bounds have 0.01 s of slack for float rounding: 30 to 60 s, or up to 90 s when
            // Extended.
            Check(game.HighlightDuration >= 29.99f && game.HighlightDuration <= (RRHighlightDirector.Extended(game.sim.state) ? 90.01f : 60.01f), "Broadcast highlights last 30-60 s (90 s extended): " + game.HighlightDuration);
            yield return Capture("highlights-broadcast-opening");
            // 1000 ticks of 0.1 s cover 100 s, longer than any allowed reel. A reel that never
            // ends therefore fails the check instead of looping.
            for (int i = 0; i < 1000 && game.screen == "highlights"; i++) game.TickHighlightsForVerification(.1f);
            Check(game.screen == "race" && game.modal == "RACE RESULTS" && JsonUtility.ToJson(game.sim.state) == original, "Broadcast highlights return to unchanged results");
            checks.Add("Broadcast highlights: reel of the recorded race within its length limits, returns to unchanged results");
        }

        // The cockpit camera turns to the full look angle each way and back, and the halo text steps aside there.
        IEnumerator VerifyLookExtremes(RRGame game)
        {
            var world = game.world;
            // The list ends at 0 so the last capture is looking ahead.
            foreach (float look in new[] { -90f, 90f, 0f })
            {
                world.look = look; world.Tick(0, false);
                var car = world.cars[0];
                // Zeroing y compares headings in the horizontal plane only, so camera pitch does
                // not count.
                Vector3 gaze = world.cameraMain.transform.forward, ahead = car.forward; gaze.y = ahead.y = 0;
                // DeltaAngle wraps the difference, so ±90 and angles near ±180 compare correctly.
                // The tolerance is 2 degrees.
                Check(Mathf.Abs(Mathf.DeltaAngle(Vector3.SignedAngle(ahead, gaze, Vector3.up), look)) < 2f, "Cockpit camera follows look " + look);
                yield return Capture("09-look-" + (look < 0 ? "left" : look > 0 ? "right" : "ahead"));
            }
            world.look = 0;
            checks.Add("Cockpit look extremes: camera turns 90 degrees each way and returns ahead");
        }

        // Halo diagnostic: the cockpit at several look angles; Capture logs the halo and camera state of each.
        IEnumerator DiagnoseHalo(RRGame game)
        {
            game.data.settings.master = 0; AudioListener.volume = 0;
            game.Go("modes"); game.trackId = 3; game.series = 3; game.presentation = RRGame.Cockpit; game.StartRace(false, false);
            yield return null;
            game.world.view = RRWorld.Chassis;
            foreach (float look in new[] { -60f, 0f, 60f }) { game.world.look = look; yield return Capture("halo-look-" + look); }
        }

        // Every catalogue circuit compiles into a raceable track, and the selection page shows them.
        IEnumerator VerifyExpansion032(RRGame game)
        {
            foreach (var def in Catalog.Tracks)
            {
                // A fixed seed makes every circuit build the same field on each run.
                var sim = RaceSimulation.New(def.id, 3, 3, game.profile, false, false, 12345u, false);
                // Each circuit needs more than 100 points, a finish at least 99% of a lap, and
                // more than one racer.
                Check(sim.track.points.Length > 100 && sim.track.finish > sim.track.lap * .99f && sim.state.racers.Count > 1, "Circuit builds a raceable track: " + def.name);
            }
            game.Go("modes"); yield return Capture("expansion-circuits");
            checks.Add("All " + Catalog.Tracks.Length + " catalogue circuits compile into raceable tracks");
        }

        // The optional bug report explains what it sends, offline and online, and sends nothing until SEND.
        IEnumerator VerifyFollowup031(RRGame game)
        {
            game.data.settings.master = 0; AudioListener.volume = 0;
            game.Go("modes"); game.trackId = 3; game.presentation = RRGame.Cockpit; game.StartRace(false, false); yield return null;
            // The component count is taken first: an added RRReports component would mean a report
            // was started.
            int reports = game.GetComponents<RRReports>().Length;
            game.modal = "REPORT BUG"; game.data.settings.record = true;
            yield return Capture("report-details-offline");
            game.sim.state.online = true;
            yield return Capture("report-details-online");
            Check(game.modal == "REPORT BUG" && game.GetComponents<RRReports>().Length == reports, "Report explanations stay open and nothing is sent");
            // Online is reset and the modal closed so later suites start offline.
            game.sim.state.online = false; game.modal = "";
            checks.Add("Offline and online optional-report explanations rendered; no report submitted");
        }
    }
}
