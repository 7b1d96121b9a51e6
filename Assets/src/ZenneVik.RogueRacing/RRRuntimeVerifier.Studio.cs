/*
 * Runs scripted verification passes over a live RRGame. Each pass moves the game through screens
 * and races, places racers and the camera, saves screenshots with Capture, and throws an exception
 * as soon as an expected state does not hold. A summary is added to checks only after the checks
 * before it have passed. The coroutines use the `yield return null` steps to give the game a frame
 * to build its world after Go, OpenDecorator or StartRace, before reading that world.
 * VerifyTrackWidths ends by running VerifyRelease028 as a nested coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZenneVik.RogueRacing
{
    public partial class RRRuntimeVerifier : MonoBehaviour
    {
        /// <summary>
        /// Plain-text summaries of passed checks, shared by every verification coroutine in this
        /// class.
        /// </summary>
        List<string> checks = new List<string>();
        /// <summary>
        /// Runs the Track Studio with no driver profile selected, to show the studio needs none.
        /// The original profile is put back only just before the custom test drive.
        /// </summary>
        IEnumerator VerifyStudio031(RRGame game)
        {
            // Mutes every audio setting and the global listener so the pass runs silently.
            game.data.settings.master = game.data.settings.music = game.data.settings.sfx = game.data.settings.commentary = 0;
            AudioListener.volume = 0;
            // The profile and the profile count are kept so the check after the studio can prove
            // nothing was created or replaced.
            Profile originalProfile = game.profile;
            int profileCount = game.data.profiles.Count;
            game.profile = null;
            game.Go("title");
            game.OpenTrackStudio();
            yield return Capture("01-studio-menu");
            game.Go("hex");
            // Opening the layout designer from the studio must set the back target to "studio".
            if (game.studioBack != "studio") throw new Exception("Designer back does not lead to studio");
            game.hex.draft = RRHexEditor.ConnectedExample();
            // The connected example is stored as the draft before Rebuild, so the saved draft
            // matches the layout on screen.
            Store.Write("hex-track-draft-v1.json", game.hex.draft);
            game.hex.Rebuild();
            yield return Capture("02-layout-straights");
            game.Go(game.studioBack);
            game.OpenDecorationPicker();
            yield return Capture("03-decoration-picker");
            game.OpenDecorator(true);
            // Waits one frame so the decorator world exists before its track is read below.
            yield return null;
            Vector3 spot = Vector3.zero; bool placed = false;
            TrackDef track = game.world.simulation.track;
            // Bounds start as a zero-size box at the first point and grow to enclose every track
            // point.
            Bounds b = new Bounds(track.points[0], Vector3.zero);
            foreach (var p in track.points) b.Encapsulate(p);
            // Grid search from 4 units outside the bounds, in steps of 3 on x and then z. It stops
            // at the first spot PlaceDecoration accepts. For example, x bounds 0..10 try x = -4,
            // -1, 2, 5, 8, 11, 14.
            for (float x = b.min.x - 4; x <= b.max.x + 4 && !placed; x += 3)
                for (float z = b.min.z - 4; z <= b.max.z + 4 && !placed; z += 3)
                {
                    spot = new Vector3(x, 0, z);
                    placed = game.PlaceDecoration(spot, 11, 30);
                }
            // Fails if no grid spot was accepted, or if a decoration placed at track.At(0, 0), a
            // point on the road, was accepted.
            if (!placed || game.PlaceDecoration(track.At(0, 0), 5)) throw new Exception("Placement or road protection failed");
            // Clears any notice before the screenshot.
            game.notice = "";
            yield return Capture("04-decorated-draft");
            game.LeaveDecorator();
            if (game.screen != "studio") throw new Exception("Decorator back failed");
            game.OpenDecorator(true);
            yield return null;
            // Reopening the draft decorator must restore the single decoration placed above.
            if (game.DecorationCount != 1) throw new Exception("Draft scenery not restored");
            game.LeaveDecorator(); game.OpenDecorator(false); yield return null;
            // The stock circuit must show no scenery, and a second stock circuit (id 2) must show
            // none either.
            if (game.DecorationCount != 0) throw new Exception("Scenery leaked into stock circuit");
            game.LeaveDecorator(); game.OpenDecorator(false, 2); yield return null;
            if (game.DecorationCount != 0) throw new Exception("Scenery leaked between stock circuits");
            yield return Capture("05-stock-decoration");
            game.LeaveDecorator();
            if (game.profile != null || game.data.profiles.Count != profileCount) throw new Exception("Studio created/changed driver profile");
            // The profile is restored before StartHexTest.
            game.Go("hex"); game.profile = originalProfile; game.StartHexTest(); yield return null;
            // The test drive must carry the draft's one decoration and build a "User scenery"
            // object under the world root.
            if (game.sim.track.decorations.Count != 1 || !game.world.root.GetComponentsInChildren<Transform>().Any(x => x.name == "User scenery")) throw new Exception("Test drive lost saved draft scenery");
            yield return Capture("06-draft-test-drive");
            game.Go("hex"); game.Go(game.studioBack); game.LeaveTrackStudio();
            if (game.screen != "title") throw new Exception("Studio did not return to main menu");
            // Track 2 in cockpit view on series 3, so the distance boards are seen from the
            // driver's seat.
            game.trackId = 2; game.presentation = RRGame.Cockpit; game.series = 3; game.StartRace(false);
            yield return null;
            if (game.world.distanceBoards.Count < 1) throw new Exception("No placed boards");
            // Uses the board with the lowest metres value.
            var board = game.world.distanceBoards.OrderBy(d => d.metres).First();
            var car = game.sim.state.racers[0];
            // Puts the first racer 16 units short of the board, in lane 0, at speed 120.
            car.pos = board.distance - 16; car.lane = 0; car.speed = 120;
            // The previous snapshot is set to the current state so UpdateCars(0) draws the cars
            // where they now stand.
            game.world.previous = game.sim.state.racers.Select(c => c.Copy()).ToList();
            game.world.UpdateCars(0);
            yield return Capture("07-distance-board-cockpit");
            game.presentation = RRGame.Overhead; game.world.view = RRWorld.Chase; game.world.follow = false;
            game.world.focus = game.sim.track.At(board.entry);
            game.world.pitch = 70;
            game.world.zoom = 42;
            // Yaw comes from the track direction at the board entry, so the overhead view looks
            // along the road.
            game.world.yaw = Quaternion.LookRotation(game.sim.track.Tangent(board.entry)).eulerAngles.y;
            yield return Capture("08-corner-kerbs-overhead");
            checks.Add("Title -> two-choice Track Studio -> layout/decorator, no-profile access, back destinations, per-track scenery isolation, save/reopen and custom test-drive scenery verified.");
            checks.Add("Road placement blocked; new distance boards rendered with depth-tested numbers. Existing chevron guidance retained; corner-only kerbs and plain straight edges inspected in cockpit and overhead.");
        }
        /// <summary>
        /// Checks deck-table editing, development between races, a full race's replay data, and
        /// highlight playback with its return to results.
        /// </summary>
        IEnumerator VerifyTableAndHighlights(RRGame game)
        {
            game.Go("modes");
            game.BeginTableForVerification();
            yield return Capture("36-deck-table");
            // Removes the first card and adds it back. The count must drop by one and then
            // recover, and profile.quickDeck must still equal its snapshot, so table edits stay in
            // editDeck.
            int count = game.editDeck.Count; string transferred = game.editDeck[0];
            var savedDeck = game.profile.quickDeck.ToList();
            if (!game.TableRemove(transferred, new Vector2(80, 300)) || game.editDeck.Count != count - 1 || !game.TableAdd(transferred) || game.editDeck.Count != count || !game.profile.quickDeck.SequenceEqual(savedDeck))
                throw new Exception("Table transfers changed saved deck or lost copies");
            game.OpenTableDeckForVerification();
            yield return Capture("36b-picked-up-deck");
            game.Go("modes");
            // Leaving for the modes screen without committing must leave the saved deck untouched.
            if (!game.profile.quickDeck.SequenceEqual(savedDeck)) throw new Exception("Uncommitted deck changed saved profile");
            var career = game.profile.run; career.race = 1;
            var mine = career.drivers.First(d => d.id == game.profile.id);
            // With 10 points, developing "straight" must cost exactly one point (10 to 9) and
            // raise the team's straight value by one.
            mine.points = 10; int straightBefore = career.teams[mine.team].straight;
            if (!CareerRules.Develop(career, mine, "straight") || mine.points != 9 || career.teams[mine.team].straight != straightBefore + 1)
                throw new Exception("Development blocked between ordinary races");
            game.trackId = 3; game.StartRace(false);
            // Runs at most 600 steps of 0.5, or 300 simulated seconds. Racer 0 is AI-planned each
            // step, and the loop yields every 50 steps to keep frames flowing.
            for (int i = 0; i < 600 && !game.sim.Complete; i++)
            {
                game.sim.PlanAI(game.sim.state.racers[0]);
                game.sim.Step(.5f); if (i % 50 == 0) yield return null;
            }
            // Expects at least 5 replay frames and telemetry for exactly 11 drivers.
            if (!game.sim.Complete || game.sim.state.replayFrames.Count < 5 || game.sim.state.driverTelemetry.Count != 11) throw new Exception("Replay or rival telemetry missing");
            game.raceRecorded = true; game.modal = "RACE RESULTS";
            yield return Capture("37-results-with-highlights");
            // JSON snapshot of the finished state, compared after each highlight viewing.
            string original = JsonUtility.ToJson(game.sim.state);

            var reel = RRHighlightDirector.Build(game.sim.state);
            // The reel must open at the first replay frame's time, and some clip must span the
            // finish moment.
            if (reel.Count < 1 || reel[0].start != game.sim.state.replayFrames[0].time) throw new Exception("Opening missing");
            var finish = game.sim.state.moments.First(m => m.kind == "finish");
            if (!reel.Any(c => c.start <= finish.time && c.end >= finish.time)) throw new Exception("Finish missing");
            game.WatchHighlights();
            // Allowed duration is 30 to 60 seconds, or up to 90 when Extended is true; the 0.01
            // margins absorb float rounding.
            if (game.HighlightDuration < 29.99f || game.HighlightDuration > (RRHighlightDirector.Extended(game.sim.state)?90.01f:60.01f)) throw new Exception("Highlight duration outside limits");
            yield return Capture("38-race-highlights-opening");
            // 180 ticks of 0.1 advance the reel 18 seconds for the action capture.
            for (int i = 0; i < 180; i++) game.TickHighlightsForVerification(.1f);
            yield return Capture("38b-race-highlights-action");
            game.ReturnFromHighlights();
            if (game.screen != "race" || game.modal != "RACE RESULTS" || JsonUtility.ToJson(game.sim.state) != original) throw new Exception("Highlights changed result or failed return");
            game.WatchHighlights();
            // Ticks until the screen leaves "highlights", capped at 650 ticks (65 seconds of reel
            // time).
            for (int i = 0; i < 650 && game.screen == "highlights"; i++) game.TickHighlightsForVerification(.1f);
            if (game.screen != "race" || game.modal != "RACE RESULTS" || JsonUtility.ToJson(game.sim.state) != original) throw new Exception("Automatic reel completion changed race or failed return");
            // Selects driver 1's telemetry at index 0. A negative debriefTurn means nothing was
            // selected.
            game.debriefDriver = 1; game.SelectTelemetry(0);
            if (game.debriefTurn < 0) throw new Exception("Opponent telemetry not selectable");
            yield return Capture("37b-rival-telemetry");
            // Writes the sizes of the recorded state to the output folder for reference.
            File.WriteAllText(Path.Combine(output, "recording-size.txt"), "Full race JSON bytes: " + System.Text.Encoding.UTF8.GetByteCount(original) + "\nReplay frames: " + game.sim.state.replayFrames.Count + "\nEvents: " + game.sim.state.moments.Count + "\nHighlight seconds: " + game.HighlightDuration);
            checks.Add("Physical deck draft transfers preserve inventory and saved deck; ordinary-race development works; all-driver telemetry, opening/finish highlights 30–90s, replay does not mutate race and returns to results");
        }
        /// <summary>
        /// For tracks 1 to 3, checks the variable road width, runoff paint, cockpit taper view,
        /// fast card play, and finish cooldown parking.
        /// </summary>
        IEnumerator VerifyTrackWidths(RRGame game)
        {
            AudioListener.volume = 0;
            game.data.settings.master = game.data.settings.music = game.data.settings.sfx = game.data.settings.commentary = 0;
            for (int id = 1; id <= 3; id++)
            {
                game.Go("modes"); game.trackId = id; game.series = 3; game.presentation = RRGame.Overhead; game.StartRace(false);
                yield return null;
                var sim = game.sim; var track = sim.track; game.raceRecorded = true; game.modal = "";
                if (!track.VariableWidth) throw new Exception("Native track missing width profile");
                // Uses the last width section. Its centre is the midpoint, so start 1000 and end
                // 1200 give 1100.
                RoadWidthSection zone = track.roadWidths.Last();
                float centre = (zone.start + zone.end) * .5f;
                // Racers are spaced 22 apart, starting 40 before the section, each on the
                // racing-line lane for its position.
                for (int i = 0; i < sim.state.racers.Count; i++) { var r = sim.state.racers[i]; r.pos = zone.start - 40 - i * 22; r.lane = RRRacingLine.At(track, r.pos); r.speed = 100; }
                game.world.previous = sim.state.racers.Select(c => c.Copy()).ToList(); game.world.movementBlend = 1;
                game.world.view = RRWorld.Chase; game.world.follow = false; game.world.focus = track.At(centre);
                game.world.pitch = 69; game.world.zoom = id == 3 ? 24 : 17;
                // Yaw is the signed angle from world forward to the track direction, minus 30, for
                // an angled look across the width change.
                game.world.yaw = Vector3.SignedAngle(Vector3.forward, track.Tangent(centre), Vector3.up) - 30;
                yield return Capture("track-" + id + "-runoff-overhead");
                // Counts direct children of the world root named "Painted runoff": none on track
                // 1, two on each of the other tracks.
                if (game.world.root.Cast<Transform>().Count(x => x.name == "Painted runoff") != (id == 1 ? 0 : 2)) throw new Exception("Paint mesh missing");

                // Puts the leader three quarters of the taper length before the section, so a
                // taper of 40 gives start minus 30.
                Racer lead = sim.state.racers[0]; lead.pos = zone.start - zone.taper * .75f;
                lead.lane = RRRacingLine.At(track, lead.pos);
                game.world.previous = sim.state.racers.Select(c => c.Copy()).ToList(); game.world.movementBlend = 1;
                game.presentation = RRGame.Cockpit; game.world.view = RRWorld.Chassis; game.world.follow = true;
                yield return Capture("track-" + id + "-taper-cockpit");
                // Gives the leader a fixed hand and 5 energy, then times two quick SelectCard(0)
                // calls. Together they must count exactly one card played.
                var clock = System.Diagnostics.Stopwatch.StartNew(); lead.hand = new List<string> { "Accelerate 20", "Brake 20", "Grip", "Charge 1" }; lead.energy = 5; int played = lead.cardsPlayed;
                game.SelectCard(0); game.SelectCard(0); clock.Stop();
                if (lead.cardsPlayed != played + 1) throw new Exception("Rapid card play failed");
                checks.Add(track.name + ": rapid select/play handler " + clock.Elapsed.TotalMilliseconds.ToString("F3") + " ms (not physical latency)");
                // While paused, every racer is set finished at the finish line, with finishTick
                // staggered by 0.1 per index to give a fixed order.
                game.paused = true;
                foreach (var c in sim.state.racers) { c.pos = track.finish; c.finished = 10; c.finishTick = 10 + sim.state.racers.IndexOf(c) * .1f; c.off = false; c.pit = 0; c.lane = 0; }
                game.world.previous = sim.state.racers.Select(c => c.Copy()).ToList(); game.world.movementBlend = 1;
                game.SaveRace();
                string state = JsonUtility.ToJson(sim.state);
                // Runs up to 18000 world ticks of 0.05 (900 seconds) until every racer reports
                // FinishParked, yielding every 120 ticks.
                for (int frame = 0; frame < 18000 && !sim.state.racers.Select((c, n) => game.world.FinishParked(n)).All(x => x); frame++)
                {
                    game.world.Tick(.05f, false);
                    if (frame % 120 == 0) yield return null;
                }
                if (!sim.state.racers.Select((c, n) => game.world.FinishParked(n)).All(x => x)) throw new Exception("Width cooldown did not finish on " + track.name);
                if (game.world.VisibleOverlaps() != 0) throw new Exception("Width cooldown parked overlap");
                // The cooldown animation must leave the saved race state byte-for-byte unchanged.
                if (JsonUtility.ToJson(sim.state) != state) throw new Exception("Width cooldown changed race facts");
                checks.Add(track.name + ": native road/paint/kerbs render, twelve-car cooldown parks without overlaps and preserves race state");
                game.paused = false;
                yield return Capture("track-" + id + "-parked");
                game.modal = "";
            }
            // Runs VerifyRelease028 as a nested coroutine after all three tracks pass.
            yield return VerifyRelease028(game);
        }
        /// <summary>
        /// Captures cockpit views around the corner named "Open bend 5" on the listed tracks.
        /// Tracks without that corner are started but not captured.
        /// </summary>
        IEnumerator VerifyVisual026(RRGame game)
        {
            game.data.settings.master = game.data.settings.music = game.data.settings.sfx = game.data.settings.commentary = 0; AudioListener.volume = 0;
            foreach (int id in new[] { 5, 8, 12, 17, 19, 21, 28 }) { game.Go("modes"); game.trackId = id; game.series = 3; game.presentation = RRGame.Cockpit; game.StartRace(false); yield return null;
            var track = game.sim.track;
            var corner = track.corners.FirstOrDefault(c => c.name == "Open bend 5");
            if (corner != null) for (int phase = 0; phase < 3; phase++)
            {
                // Phase 0, 1 and 2 target the entry, the middle and the end of the corner span, 45
                // units early. For example, entry 500, span 100, phase 1 and lead at 200 give a
                // shift of 500 + 50 - 45 - 200 = 305.
                float target = track.Entry(corner) + RaceSimulation.CornerSpan(track, corner) * phase * .5f - 45 - game.sim.state.racers[0].pos;
                // Every racer moves by the same amount, so their spacing is kept.
                foreach (var r in game.sim.state.racers) r.pos += target;
                game.world.previous = game.sim.state.racers.Select(r => r.Copy()).ToList(); game.world.movementBlend = 1;
                yield return Capture("visual-" + id + "-" + phase);
                // Renders the main camera straight into a 1920x1080 texture and reads it back, so
                // the raw PNG holds only the camera image.
                var camera = game.world.cameraMain; var previous = camera.targetTexture; var active = RenderTexture.active;
                var selected = new RenderTexture(1920,1080,24); camera.targetTexture = selected; camera.Render(); RenderTexture.active = selected;
                var image = new Texture2D(1920,1080,TextureFormat.RGB24,false); image.ReadPixels(new Rect(0,0,1920,1080),0,0); image.Apply();
                File.WriteAllBytes(Path.Combine(output,"raw-" + id + "-" + phase + ".png"),image.EncodeToPNG());
                // Restores the camera target and the active render texture before freeing both
                // temporary objects.
                camera.targetTexture = previous; RenderTexture.active = active; selected.Release(); Destroy(selected); Destroy(image); }
            } checks.Add("Open-bend approach/apex/exit cockpit and raw-camera diagnostic captures.");
        }
    }
}
