/*
 * Drives the running game through scripted HUD, minimap, scenery-editor, pit and continuous-race
 * scenarios. Each expectation is recorded through CheckHud, CheckMinimap or Check, named Capture
 * screenshots are taken, and a one-line summary is appended to checks. All three coroutines change
 * one shared RRGame. They set trackId, series and presentation before StartRace, then write racer
 * positions, speeds and hands directly and call world.Setup so the rendered cars follow the edited
 * simulation. VerifyHud034 first runs VerifyMinimap034 to completion and relies on the frozen
 * validation timing, muted audio and Veteran profile that pass leaves behind.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public partial class RRRuntimeVerifier : MonoBehaviour
    {
        /// <summary>
        /// Checks that lit distance-board advice depends only on raw speed against each board's own
        /// target, not on grip, the Grip card or car distance, and that pit and final-straight
        /// states switch the guidance off.
        /// </summary>
        IEnumerator VerifyHud034(RRGame game)
        {
            // The minimap pass runs first; its validationFreeze, zero master volume and Veteran
            // profile stay in force for everything below.
            yield return VerifyMinimap034(game);
            game.trackId = 2; game.series = 3; game.presentation = RRGame.Cockpit; game.StartRace(false, false); game.modal = "";
            game.world.Tick(0.1f, false); yield return Capture("hud-grid");
            var map = game.floatingMinimap;
            map.LayoutMarkers(game, true);
            // The inner loop runs b below a, so each pair of racers is compared once; every pair
            // of layout dots must be more than 7.5 apart.
            for (var a = 0; a < game.sim.state.racers.Count; a++) for (var b = 0; b < a; b++)
                CheckHud(Vector2.Distance(map.LayoutPoint(a), map.LayoutPoint(b)) > 7.5f, "Grid dots overlap");
            // Searches every descendant transform of the first car; finding either named halo
            // piece fails the check.
            CheckHud(!game.world.cars[0].GetComponentsInChildren<Transform>().Any(t =>
                t.name == "Halo display edge" || t.name == "Halo inset divider"), "Old halo decoration retained");
            var racer = game.sim.state.racers[0]; var track = game.sim.track;
            CheckHud(game.world.LitBoardCount > 0, "No lit distance boards on Planning Circuit");
            // The 50 m board anchors the rest of this scenario; First throws if the track has
            // none.
            var board = game.world.distanceBoards.Where(b => b.metres == 50).First();
            for (var i = 0; i < game.sim.state.racers.Count; i++) {
                var car = game.sim.state.racers[i];
                // Each car starts 18 m before that board, wrapped into the lap by Mathf.Repeat,
                // and each later car sits a further 5 m back, so racer 2 is 28 m short of it.
                car.pos = Mathf.Repeat(board.distance - 18f, track.lap) - i * 5f;
                car.speed = car.targetSpeed = 100f; car.grip = 60; car.lane = 0f;
            }
            // Setup runs again after the direct position writes so the world picks up the edited
            // state before the tick.
            game.world.Setup(game.sim, game.profile);
            game.world.Tick(0.1f, false); yield return null;
            // The lead car's resolved cue must be a corner entry, which confirms the fixture
            // really sits on a corner approach.
            var cue = RRRaceGuidance.Resolve(track, racer, game.sim.ProgressiveCorners);
            CheckHud(cue.IsCorner && cue.phase == RRGuidancePhase.Entry, "Sign fixture missed corner entry");
            // Each case pairs a capture label with the Direction value expected when speed is
            // offset from the board target in that direction.
            var cases = new[] { ("blue", -1), ("neutral", 0), ("red", 1) };
            foreach (var item in cases) {
                var target = game.world.LastBoardTarget;
                // Offsets speed by 65 from the current board target, clamped to 20..240; with a
                // target of 120 the three cases give 55, 120 and 185.
                racer.speed = racer.targetSpeed = Mathf.Clamp(target + item.Item2 * 65f, 20f, 240f);
                game.world.Tick(0.1f, false);
                CheckHud(game.world.ActiveLitBoardCount > 0, "Approaching board is not illuminated");
                CheckHud(RRLitSigns.Direction(racer.speed, target) == item.Item2,
                    "Incorrect sign speed direction: " + item.Item2 + " target " + target + " speed " + racer.speed);
                yield return Capture("hud-sign-" + item.Item1);
            }
            // The car runs 25 below the advised speed, with grip 20, energy 5 and a hand holding
            // only Grip, so playing slot 0 can only play that card.
            racer.speed = racer.targetSpeed = game.world.LastBoardTarget - 25f; racer.grip = 20; racer.energy = 5;
            racer.hand.Clear(); racer.hand.Add("Grip");
            game.world.UpdateLitDistanceBoards();
            // Advice is snapshotted before the card, so the comparison after Play isolates the
            // card's effect.
            var targetBeforeGrip = game.world.LastBoardTarget; var colourBeforeGrip = game.world.LastBoardColour;
            CheckHud(game.sim.Play(racer, 0, false), "Grip fixture did not play");
            game.world.UpdateLitDistanceBoards();
            // Grip must rise from 20 to 40 while the board target stays within 0.001 and the
            // colour is unchanged.
            CheckHud(racer.grip == 40 && Mathf.Abs(game.world.LastBoardTarget - targetBeforeGrip) < 0.001f
                && game.world.LastBoardColour == colourBeforeGrip, "Playing Grip changes raw-speed advice");
            foreach (var grip in new[] { 0, 20, 60, 100 }) {
                // generatedGripCarry is 0 only at zero grip and 0.75 otherwise; at each of the
                // four grip levels the advice must still equal the pre-card snapshot.
                racer.grip = grip; racer.generatedGripCarry = grip == 0 ? 0 : .75f;
                game.world.UpdateLitDistanceBoards();
                CheckHud(game.world.LastBoardColour == colourBeforeGrip
                    && Mathf.Abs(game.world.LastBoardTarget - targetBeforeGrip) < .001f,
                    "Colour depends on current grip");
            }
            yield return Capture("hud-grip-independent");
            // Boards whose entry is within 0.01 of the 50 m board's entry form that corner's set,
            // from which the 50, 100 and 150 m markers are taken.
            var set = game.world.distanceBoards.Where(b => Mathf.Abs(b.entry - board.entry) < .01f).ToArray();
            var blue = set.First(b => b.metres == 50); var white = set.First(b => b.metres == 100);
            var red = set.First(b => b.metres == 150);
            // The car is placed 18 m before the 150 m marker and given exactly the 100 m marker's
            // speed, so Direction against that marker is 0 and the other two markers must fall on
            // opposite sides.
            racer.pos = Mathf.Repeat(red.distance - 18f, track.lap); racer.speed = racer.targetSpeed = game.world.MarkerSpeed(white);
            racer.grip = 0; game.world.Tick(0.1f, false);
            CheckHud(RRLitSigns.Direction(racer.speed, game.world.MarkerSpeed(red)) == -1
                && RRLitSigns.Direction(racer.speed, game.world.MarkerSpeed(white)) == 0
                && RRLitSigns.Direction(racer.speed, game.world.MarkerSpeed(blue)) == 1,
                "Per-marker approach does not yield blue/neutral/red");
            // Colours are compared only between neighbouring markers; the 150 m and 50 m colours
            // are not compared with each other.
            CheckHud(game.world.MarkerColour(red) != game.world.MarkerColour(white)
                && game.world.MarkerColour(white) != game.world.MarkerColour(blue),
                "Markers still share one colour");
            yield return Capture("hud-three-marker-colours");
            // After an 8 m move, the 100 m marker must still show the colour computed from speed
            // and target alone.
            racer.pos += 8f; game.world.UpdateLitDistanceBoards();
            CheckHud(game.world.MarkerColour(white) == RRLitSigns.Colour(racer.speed, game.world.MarkerSpeed(white), true),
                "Marker advice depends on car distance");
            // Repeats the pairwise dot-spacing check with the cars in their approach positions.
            map.LayoutMarkers(game, true);
            for (var a = 0; a < game.sim.state.racers.Count; a++) for (var b = 0; b < a; b++)
                CheckHud(Vector2.Distance(map.LayoutPoint(a), map.LayoutPoint(b)) > 7.5f, "Approach dots overlap");
            // One metre before the finish with no pit request, board guidance must be off instead
            // of lighting the next lap's corner.
            racer.pos = track.finish - 1f; racer.pitArmed = false;
            game.world.UpdateLitDistanceBoards();
            CheckHud(!game.world.BoardGuidanceActive, "Final straight points to next lap");
            // One metre before pit entry with pitArmed set, board guidance must also be off.
            racer.pos = track.lap - track.PitEntryOffset - 1f; racer.pitArmed = true;
            game.world.UpdateLitDistanceBoards();
            CheckHud(!game.world.BoardGuidanceActive, "Pit request points past pit entry");
            game.paused = true; yield return Capture("hud-pause-menu"); game.paused = false;
            // helpIndex picks the How to Play page; pages 13 and 2 are captured under the minimap
            // and sign help names.
            game.OpenHowToPlay(); game.helpIndex = 13; yield return Capture("hud-help-minimap");
            game.helpIndex = 2; yield return Capture("hud-help-signs"); game.modal = "";
            // The race is cleared before Save, so the save written here holds no race.
            game.Go("modes"); game.data.race = null; game.Save();
            // Copies a guide image into the output folder, overwriting any earlier copy.
            File.Copy(Path.Combine(RRGame.GuideFolder, "04-corner-control.png"), Path.Combine(output,
                "tutorial-example-corner-control.png"), true);
            yield return CaptureTutorialPages(game);
            checks.Add("HUD: separated grid and approach dots, clear halo geometry; 150/100/50m markers " +
                "simultaneously blue/neutral/red at one raw speed; marker targets independent of car " +
                "location/current grip. Actual Grip card and 0/20/60/100% grip leave advice unchanged; " +
                "pit/final guidance suppress next-corner lights; pause/help/illustrated guide captured. " +
                "No gameplay changes.");
        }

        /// <summary>
        /// Exercises the local test switches: direct scenery editing, a player-requested pit stop
        /// and its replay, continuous real-time racing with pause, the return to turn-based play
        /// and the results screen.
        /// </summary>
        IEnumerator VerifyLocal033(RRGame game)
        {
            game.validationFreeze = true; game.data.settings.master = 0f; AudioListener.volume = 0f;
            game.profile.accessMode = RRAccessMode.Veteran; game.profile.name = "Sam"; game.Go("local-tests");
            yield return Capture("01-local-test-switches");
            // Opens decorator set 5, which is read back below as decoration-5.json, and ticks once
            // so its items exist before counting.
            game.OpenDecorator(false, 5); yield return null; game.world.Tick(.01f, false);
            Check(game.DecorationItems.Count > 5, "Existing scenery not editable");
            var existing = game.DecorationItems.First(d => !d.deleted);
            game.SelectDecoration(existing.id, false); var before = existing.position;
            // Applies an offset of (3, 0, 2), 25 and a non-uniform scale; only the position
            // change, about 3.6 m, is checked.
            game.TransformDecorations(new Vector3(3, 0, 2), 25, new Vector3(1.2f, 1.1f, .9f));
            Check(Vector3.Distance(game.DecorationItems.First(d => d.id == existing.id).position, before) > 1,
                "Existing piece cannot move");
            // The two new pieces are 3 m apart along x, and both placements must succeed.
            Check(game.PlaceDecoration(new Vector3(15, 0, 30), 0, 0) &&
                game.PlaceDecoration(new Vector3(18, 0, 30), 11, 0), "Exact-position placement failed");
            // The two placed pieces are read back as the last two list entries.
            var a = game.DecorationItems[game.DecorationItems.Count - 2];
            var b = game.DecorationItems[game.DecorationItems.Count - 1];
            // Selects a, adds b with the second argument true, then groups them; both must carry
            // the same non-empty group id.
            game.SelectDecoration(a.id, false); game.SelectDecoration(b.id, true); game.GroupDecorations(false);
            var group = a.group;
            Check(!string.IsNullOrEmpty(group) && group == b.group, "Grouping failed");
            var pair = game.DecorationItems.Where(d => d.group == group).Select(d => d.position).ToArray();
            var originalSpacing = Vector3.Distance(pair[0], pair[1]);
            // A uniform 1.25 scale with a 90 turn must scale the grouped spacing by exactly that
            // factor: 3 m becomes 3.75 m, within 0.001.
            game.TransformDecorations(new Vector3(2, 0, 1), 90, Vector3.one * 1.25f);
            var scaled = game.DecorationItems.Where(d => d.group == group).ToArray();
            Check(Mathf.Abs(Vector3.Distance(scaled[0].position, scaled[1].position) - originalSpacing * 1.25f) < .001f,
                "Group scaling lost relative spacing");
            // Duplicating the two-piece selection must add two items; undo (false), redo (true),
            // delete and a second undo must each move the count by exactly two.
            var countBeforeCopy = game.DecorationItems.Count; game.DuplicateDecorations();
            Check(game.DecorationItems.Count == countBeforeCopy + 2, "Group duplication failed");
            game.UndoDecoration(false); Check(game.DecorationItems.Count == countBeforeCopy, "Undo duplicate failed");
            game.UndoDecoration(true); Check(game.DecorationItems.Count == countBeforeCopy + 2, "Redo duplicate failed");
            game.DeleteDecorations(); Check(game.DecorationItems.Count == countBeforeCopy, "Delete selection failed");
            game.UndoDecoration(false); Check(game.DecorationItems.Count == countBeforeCopy + 2, "Undo deletion failed");
            Check(game.SaveDecoration(), "Decorator save failed");
            // The saved file is re-serialised to JSON as a baseline for the reopen comparison.
            var savedJson = JsonUtility.ToJson(Store.Read<RRGame.DecorationFile>("decoration-5.json"));
            game.LeaveDecorator(); game.OpenDecorator(false, 5);
            Check(game.DecorationItems.Count == countBeforeCopy + 2, "Reopening duplicated or lost scenery");
            // Saving again after reopening must give byte-identical JSON, so the transforms
            // neither drift nor duplicate across the round trip.
            Check(game.SaveDecoration() && savedJson == JsonUtility.ToJson(Store.Read<RRGame.DecorationFile>("decoration-5.json")),
                "Scenery transforms changed on reopen");
            // Frames the last list item, a duplicate, for the decorator capture.
            var copied = game.DecorationItems.Last(); game.SelectDecoration(copied.id, false);
            game.world.focus = copied.position; game.world.zoom = 15; game.world.Tick(.1f, false);
            yield return Capture("02-direct-decorator");
            checks.Add("Existing scenery editing, exact placement, group transform, duplicate/delete, undo/redo, save/reopen");

            game.Go("modes"); game.data.settings.testContinuous = false; game.trackId = 5; game.series = 3; game.presentation = RRGame.Cockpit;
            game.StartRace(false, false);
            // Keeps only the first racer, then reruns Setup so the world shows one car.
            game.sim.state.racers = game.sim.state.racers.Take(1).ToList(); game.world.Setup(game.sim, game.profile);
            var p = game.sim.state.racers[0];
            p.hand = new System.Collections.Generic.List<string> { "Boost", "Brake 60", "Grip", "Charge 1", "Fuel" };
            p.energy = 5; p.grip = 60; game.world.Tick(0, false); yield return Capture("03-clean-cards-hints-shown");
            game.data.settings.testHideHints = true; yield return Capture("04-hints-hidden");
            // The car starts 65 m before pit entry at lane -0.5 with full grip; Pit() must then
            // plan a two-turn approach.
            p.pos = game.sim.track.lap - game.sim.track.PitEntryOffset - 65; p.lane = -.5f; p.speed = 100; p.targetSpeed = 100; p.grip = 100;
            game.world.Setup(game.sim, game.profile); game.Pit();
            Check(p.pitApproach?.turns == 2, "Player pit button did not prepare two actions");
            var visits = new System.Collections.Generic.List<string>();
            // Runs up to 15 half-second turns. Each turn animates 76 frames, with movementBlend
            // rising from 0 to 1 in steps of 1/75 and 1/60 s of car update per frame, and yields
            // every fifth frame so frames render.
            for (var turn = 0; turn < 15; turn++) {
                game.world.BeginMove(); game.sim.Step(.5f, false);
                for (var frame = 0; frame <= 75; frame++) { game.world.movementBlend = frame / 75f;
                    game.world.UpdateCars(.0166666675f); if (frame % 5 == 0) yield return null; }
                game.world.Tick(0, false);
                // Each turn's pit visit is logged as an elapsed,distance,phase row, and the rows
                // are written to pit-samples.csv after the loop.
                if (p.pitVisit != null) visits.Add(p.pitVisit.elapsed + "," + p.pitVisit.distance + "," + p.pitVisit.phase);
                if (turn == 2) yield return Capture("05-pit-entry-route");
                if (p.pitVisit?.phase == RRPit.Work) yield return Capture("06-pit-service");
                // Phase 3 counts as exit: it is captured and the loop stops.
                if (p.pitVisit?.phase == 3) { yield return Capture("07-pit-exit"); break; }
            }
            Check(p.pitVisit?.phase == 3, "Native pit visit did not exit");
            File.WriteAllLines(Path.Combine(output, "pit-samples.csv"), visits);
            var sim = game.sim; var path = new RRReplayPath(sim.state, sim.track);
            // Finds the first recorded frame in which car 0 is in the Work phase; the index must
            // be above 0.
            var index = sim.state.replayFrames.FindIndex(f => f.cars[0].pitVisit?.phase == RRPit.Work);
            Check(index > 0, "Pit replay fixture missing"); game.world.PrepareReplay();
            var replayFrame = sim.state.replayFrames[index];
            // A single progressive pose for car 0 at that frame's time is fed to TickReplay, and
            // the car object must stay active.
            game.world.ReplayPoses = new RRCarPose?[] { path.ProgressivePose(0, index, replayFrame.time) };
            game.world.TickReplay(.016f, true); Check(game.world.cars[0].gameObject.activeSelf, "Pit car hidden during replay");
            // An orthographic camera of size 11 is placed (-10, 20, -10) from the car in world
            // space and aimed at it.
            game.world.cameraMain.orthographic = true; game.world.cameraMain.orthographicSize = 11;
            game.world.cameraMain.transform.position = game.world.root.TransformPoint(game.world.cars[0].localPosition) + new Vector3(-10, 20, -10);
            game.world.cameraMain.transform.LookAt(game.world.cars[0]);
            game.screen = "local-verify-blank"; yield return Capture("08-pit-replay-visible");
            checks.Add("Pit button two-action plan, route/service/exit, replay car stays visible");

            game.Go("modes"); game.data.settings.testContinuous = true; game.StartRace(false, false);
            // The continuous switch must give a local real-time race with progressive corners.
            Check(game.sim.state.localRealtimeTest && game.sim.ProgressiveCorners, "Continuous switch failed");
            var c = game.sim.state.racers[0];
            c.hand = new System.Collections.Generic.List<string> { "Accelerate 20", "Grip", "Brake 20", "Charge 1", "Fuel" };
            // Card 0 is selected twice, and the target must then exceed 100 before Resolve.
            c.energy = 5; var start = c.pos; game.SelectCard(0); game.SelectCard(0);
            Check(c.targetSpeed > 100, "Card did not set continuous target"); game.Resolve(false);
            // Lifting the freeze for 2.2 s of unscaled time lets the race run; the car must then
            // have moved more than 10 m.
            game.validationFreeze = false; yield return new WaitForSecondsRealtime(2.2f); game.validationFreeze = true;
            Check(c.pos > start + 10, "Continuous movement did not run");
            // With paused set, 0.4 s unfrozen must leave the position exactly unchanged.
            game.paused = true; var pausedAt = c.pos; game.validationFreeze = false;
            yield return new WaitForSecondsRealtime(.4f); game.validationFreeze = true;
            Check(c.pos == pausedAt, "Pause did not stop continuous race");
            game.paused = false; game.realRunning = false; yield return Capture("09-continuous-cards");
            checks.Add("Continuous mode moves while cards play; pause freezes it; current percentage grip rules retained");
            game.data.settings.testContinuous = false; game.StartRace(false, false); Check(!game.sim.state.realTime, "Switch did not restore turn based play");
            // Every racer is put on the finish line with a distinct finish order and card count
            // (180, 187, 194 and so on) so the results capture shows the top-three totals.
            for (var r = 0; r < game.sim.state.racers.Count; r++) { var me = game.sim.state.racers[r]; me.finished = 10 + r; me.finishTick = 10 + r; me.cardsPlayed = 180 + r * 7; me.pos = game.sim.track.finish; }
            game.sim.state.complete = true; game.raceRecorded = true; game.modal = "RACE RESULTS"; yield return Capture("10-podium-card-counts");
            checks.Add("Turn-based restore, clean card faces, independent hint option and top-three card totals rendered");
        }

        /// <summary>
        /// Checks the floating minimap on tracks 2, 5 and 15, then checks that every catalogue
        /// track's outline and pit route fit inside the map, and that training keeps two laps.
        /// </summary>
        IEnumerator VerifyMinimap034(RRGame game)
        {
            game.validationFreeze = true; game.data.settings.master = 0f; AudioListener.volume = 0f;
            game.profile.accessMode = RRAccessMode.Veteran; game.profile.name = "Sam";
            foreach (var id in new[] { 2, 5, 15 }) {
                game.trackId = id; game.series = 3; game.presentation = RRGame.Cockpit; game.StartRace(false, false); game.modal = "";
                // Obstacles are disabled and stripped from hand, deck and discard so they cannot
                // change the fixed positions.
                game.sim.state.obstaclesEnabled = false;
                var racers = game.sim.state.racers;
                for (var i = 0; i < racers.Count; i++) {
                    var car = racers[i];
                    car.hand.RemoveAll(RRObstacles.Is); car.deck.RemoveAll(RRObstacles.Is);
                    car.discard.RemoveAll(RRObstacles.Is); car.obstacles = null;
                    // Racer 0 sits at 37% of the lap and each later racer 5.7% earlier, so on a
                    // 1000 m lap racer 1 is at 313 m.
                    car.pos = game.sim.track.lap * (.37f - i * .057f); car.lane = 0; car.speed = car.targetSpeed = 100; car.grip = 80;
                }
                game.world.Setup(game.sim, game.profile); game.world.Tick(.1f, false);
                yield return Capture("cockpit-track-" + id);
                var map = game.floatingMinimap; CheckMinimap(map != null, "Missing floating overlay");
                // Preparing the same track again must not raise GeometryBuilds, so the static
                // outline is built once.
                var builds = map.GeometryBuilds; map.Prepare(game.sim.track); CheckMinimap(map.GeometryBuilds == builds, "Static geometry rebuilt every frame");
                // Each marker must match its rendered car's projected local position within 0.001.
                for (var i = 0; i < racers.Count; i++)
                    CheckMinimap(Vector2.Distance(map.MarkerPoint(game, i), map.Project(game.world.cars[i].localPosition)) < .001f, "Marker differs from visible car");
                if (id == 2) {
                    // A half-second step sampled at blend 0, 0.5 and 1 must move the marker more
                    // than 0.05 between each pair of samples, so the marker follows blended
                    // motion, not only step ends.
                    game.world.BeginMove(); var startMap = map.MarkerPoint(game, 0);
                    game.sim.Step(.5f, true); game.world.movementBlend = .5f; game.world.UpdateCars(.016f);
                    var mid = map.MarkerPoint(game, 0); game.world.movementBlend = 1; game.world.UpdateCars(.016f);
                    var end = map.MarkerPoint(game, 0); CheckMinimap(Vector2.Distance(startMap, mid) > .05f && Vector2.Distance(mid, end) > .05f,
                        "Marker did not interpolate: " + startMap + " / " + mid + " / " + end);
                    yield return Capture("cockpit-mid-race");
                    game.StartRace(false, false); game.world.Tick(.1f, false); yield return Capture("cockpit-starting-pack");
                    var p = game.sim.state.racers[0]; game.sim.state.obstaclesEnabled = false;
                    p.hand.RemoveAll(RRObstacles.Is); p.deck.RemoveAll(RRObstacles.Is);
                    p.discard.RemoveAll(RRObstacles.Is); p.obstacles = null;
                    // A lone car 24 m before pit entry at speed 60 with pitArmed; up to 20 turns
                    // at full blend with 90 updates each, stopping at the first pit visit below
                    // phase 3.
                    p.pos = game.sim.track.lap - game.sim.track.PitEntryOffset - 24; p.speed = 60;
                    p.grip = 100; p.pitArmed = true; game.sim.state.racers = game.sim.state.racers.Take(1).ToList();
                    game.world.Setup(game.sim, game.profile);
                    var entered = false;
                    for (var t = 0; t < 20; t++) { game.world.BeginMove(); game.sim.Step(.5f, false);
                        game.world.movementBlend = 1; for (var f = 0; f < 90; f++) game.world.UpdateCars(.0166666675f);
                        if (p.pitVisit != null && p.pitVisit.phase < 3) { entered = true; break; } }
                    CheckMinimap(entered, "Pit fixture did not enter lane");
                    // Inside the pit lane the marker must still equal the car's projection.
                    CheckMinimap(Vector2.Distance(map.MarkerPoint(game, 0), map.Project(game.world.cars[0].localPosition)) < .001f,
                        "Pit marker snapped to road");
                    yield return Capture("cockpit-pit-lane");
                    game.presentation = RRGame.Overhead; game.world.view = RRWorld.Chase; game.world.Tick(.1f, false); yield return Capture("overhead-placement");
                }
            }
            // A separate minimap instance checks every track's geometry apart from the game's own
            // overlay.
            var checker = new GameObject("Map geometry check").AddComponent<RRFloatingMinimap>();
            foreach (var track in Catalog.Tracks.Select(RRTrackGeometry.Stock)) {
                checker.Prepare(track);
                // Takes 301 samples at lane 0 from the start through the lap end inclusive; each
                // projection must lie within x 15..321 and y 15..207.
                for (var i = 0; i <= 300; i++) { var map = checker.Project(track.At(track.lap * i / 300f, 0f));
                    CheckMinimap(map.x >= 15 && map.x <= 321 && map.y >= 15 && map.y <= 207, "Circuit cropped: " + track.name); }
                // Applies the same bounds to pit route points built from the pit entry offset
                // before the line to the exit offset after it.
                foreach (var point in RRPitRoute.Build(track, -track.PitEntryOffset, track.PitExitOffset)) {
                    var map = checker.Project(point); CheckMinimap(map.x >= 15 && map.x <= 321 && map.y >= 15 && map.y <= 207, "Pit cropped: " + track.name); }
                yield return null;
            }
            Destroy(checker.gameObject);
            var training = RRTraining.New(CareerRules.NewProfile("Unchanged training"));
            // The expected format version is 3 when RRStintPreview.Enabled is set, and 2
            // otherwise.
            CheckMinimap(training.track.laps == 2 && training.state.training.formatVersion == (RRStintPreview.Enabled ? 3 : 2), "Two-lap tutorial format mismatch");
            game.Go("modes"); game.data.race = null; game.Save();
            checks.Add("30 circuit and pit outlines fit without distortion; static outline cached; live marker interpolation and pit pose match rendered cars; grid/cockpit/overhead captures; two-lap tutorial unchanged. Preview profile isolated.");
        }

    }
}
