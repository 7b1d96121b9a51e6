/*
 * Runs two scripted verification passes as Unity coroutines, each written by hand as an enumerator
 * state machine. VerifyStint035Iterator takes the game through the shop and an upgrade purchase,
 * then a one-racer race with a scripted hand and an automatic pit stop compared against a cloned
 * reference simulation. It goes on to hex-editor chunk moves, undo, cancel and save, an over-under
 * crossing, a lit hill tunnel, tunnel frame timing with lights off and on, and help pages.
 * VerifyTrainingIterator plays the two-lap tutorial to the end, checks save/resume and captures
 * six team liveries. In each, MoveNext resumes at the stored state, does one step, stores what to
 * yield in current and the next state, and returns true; helper methods share those fields and
 * choose the next state themselves.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public partial class RRRuntimeVerifier : MonoBehaviour
    {
        private sealed partial class VerifyStint035Iterator : IEnumerator<object>, IEnumerator, System.IDisposable
        {
            /// <summary>
            /// Each case runs one step and then yields. Most states run in a straight line from one
            /// to the next. States 8 and 9 belong to the pit-exit polling loop, and states 21 and
            /// 22 belong to the frame-timing loops. Any state with no matching case, including -1
            /// while a step is running, ends the enumeration by returning false.
            /// </summary>
            bool IEnumerator.MoveNext() {
                // The state is copied into a local before each case sets it to -1. If a step
                // throws, the enumerator is then left finished rather than able to resume partway.
                int resumeAt = state;
                RRRuntimeVerifier verifier = owner;
                // These locals are used within a single case only. Values that must survive a
                // yield are kept in fields instead.
                TrackDef track;
                RRHillTunnelShape tunnelShape;
                RRTunnelLamp[] lamps;
                int pieceIndex;
                switch (resumeAt) {
                default:
                    return false;
                case 0:
                    state = -1;
                    // The closure is the shared context for Check and for the predicates used
                    // below. It holds the verifier, the game, and later the crossing track and
                    // centre.
                    closure = new GameCrossingClosure();
                    closure.verifier = owner;
                    closure.game = game;
                    closure.Check(RRStintPreview.Enabled, "Local rule version active");
                    // validationFreeze stays true through the scripted setup. It is cleared just
                    // before the pit resolve and set again once the pit ends.
                    closure.game.validationFreeze = true;
                    // Master volume and the AudioListener are both set to zero, so the automated
                    // run plays silently.
                    closure.game.data.settings.master = 0f;
                    AudioListener.volume = 0f;
                    // Veteran access and a completed tutorial let the shop and upgrade review open
                    // directly.
                    closure.game.profile.accessMode = RRAccessMode.Veteran;
                    closure.game.profile.tutorialComplete = true;
                    closure.game.StintReviewShop();
                    // The object returned by Capture is what Unity waits on before it resumes in
                    // the next state.
                    current = verifier.Capture("01-packs-only");
                    state = 1;
                    return true;
                case 1:
                    state = -1;
                    closure.game.StintReviewUpgrade();
                    current = verifier.Capture("02-upgrade-choice");
                    state = 2;
                    return true;
                case 2:
                    state = -1;
                    closure.Check(closure.game.BuySelectedUpgrade(true), "Endurance purchase succeeds");
                    // The purchase is checked on the player's driver in the run: the first driver
                    // accepted by closure.IsPlayer must now own the bought card name.
                    closure.Check(closure.game.profile.run.drivers.First(new System.Func<CareerDriver, bool>(closure.IsPlayer)).owned.Contains("Grip [Endurance]"), "Purchase changes one collection copy");
                    closure.game.Go("modes");
                    closure.game.trackId = 2;
                    closure.game.series = 3;
                    closure.game.presentation = RRGame.Cockpit;
                    closure.game.StartRace(false, false);
                    closure.game.sim.state.obstaclesEnabled = false;
                    // Only the first racer is kept. It is stored in a field because the pit states
                    // that follow read it across several yields.
                    closure.game.sim.state.racers = closure.game.sim.state.racers.Take(1).ToList();
                    racer = closure.game.sim.state.racers[0];
                    racer.obstacles = null;
                    // In the play check made after the card pool step, Remaining must return 3 for
                    // a discarded Accelerate 20 once hand index 0 is played. That hand entry
                    // carries 4. The entry added to the discard below also carries 4, so only the
                    // card that was just played can pass the check.
                    racer.hand = new System.Collections.Generic.List<string>
                    {
                        "Accelerate 20§101:4:6",
                        "Grip [Endurance]§102:3:4",
                        "Miracle§103:1:1",
                        "Pit Preparation§104:1:1",
                        "Service Kit§105:1:1"
                    };
                    // Obstacle cards are removed from the deck so that draws after the pit contain
                    // only the scripted cards.
                    racer.deck.RemoveAll(RRObstacles.Is);
                    racer.deck.AddRange(new[]{ "Accelerate 20§201:1:6", "Accelerate 20§202:2:6", "Accelerate 20§203:2:6" });
                    racer.discard.Add("Accelerate 20§204:4:6");
                    racer.energy = 5;
                    // The world is rebuilt from the edited simulation, and it is ticked once with
                    // zero time so the capture shows the new hand and state straight away.
                    closure.game.world.Setup(closure.game.sim, closure.game.profile);
                    closure.game.world.Tick(0, false);
                    current = verifier.Capture("03-uses-and-special-border");
                    state = 3;
                    return true;
                case 3:
                    state = -1;
                    closure.game.OpenCardPool();
                    closure.Check(closure.game.modal == "CARD POOL", "Card tank opens the pool grid");
                    current = verifier.Capture("03b-card-pool-stacks");
                    state = 4;
                    return true;
                case 4:
                    state = -1;
                    // An empty modal string closes the card pool before the card is played.
                    closure.game.modal = "";
                    // Because of the && operator, the discard is searched only if Play reports
                    // success.
                    closure.Check(closure.game.sim.Play(racer, 0, false) && racer.discard.Any(t => Catalog.BaseCardName(t) == "Accelerate 20" && RRStintCards.Remaining(t) == 3), "Native card play spends one use");
                    // The racer is placed 12 units short of the pit entry point. With a lap of
                    // 1000 and an entry offset of 50, for example, pos becomes 938. At speed 80
                    // and with the pit armed, the next resolve carries the car into the pit.
                    racer.pos = closure.game.sim.track.lap - closure.game.sim.track.PitEntryOffset - 12f;
                    racer.speed = 80f;
                    racer.lane = 0f;
                    racer.grip = 100;
                    racer.pitArmed = true;
                    // The random generator's current state is copied into the saved state first.
                    // This way the JSON clone made next draws the same random numbers as the live
                    // simulation.
                    closure.game.sim.state.randomState = closure.game.sim.random.state;
                    // A round trip through JsonUtility gives an independent deep copy.
                    // WaitForPitExit later steps this copy manually to the live turn and compares
                    // the results.
                    referenceSim = new RaceSimulation(JsonUtility.FromJson<RaceSave>(JsonUtility.ToJson(closure.game.sim.state)));
                    closure.game.world.Setup(closure.game.sim, closure.game.profile);
                    // The probe is added to the game's GameObject and records frame motion through
                    // the pit. Its rows and statistics are written out and checked once the pit
                    // ends.
                    probe = closure.game.gameObject.AddComponent<RRPitContinuityProbe>();
                    probe.game = closure.game;
                    closure.game.validationFreeze = false;
                    closure.game.Resolve(false);
                    // WaitForSecondsRealtime counts unscaled time, so the wait does not depend on
                    // Time.timeScale.
                    current = new WaitForSecondsRealtime(2f);
                    state = 5;
                    return true;
                case 5:
                    state = -1;
                    // The turn number is recorded here so the next state can show that turns
                    // advance with no further call to Resolve.
                    savedTurn = closure.game.sim.state.turn;
                    closure.Check(racer.pit > 0, "Entered measured pit route");
                    current = new WaitForSecondsRealtime(3f);
                    state = 6;
                    return true;
                case 6:
                    state = -1;
                    closure.Check(closure.game.sim.state.turn > savedTurn, "Pit progresses without another GO click");
                    closure.game.paused = true;
                    // Both the turn and the first car's rendered local position are recorded. The
                    // next state requires both to be unchanged after two seconds of pause.
                    pausedPosition = closure.game.world.cars[0].localPosition;
                    savedTurn = closure.game.sim.state.turn;
                    current = new WaitForSecondsRealtime(2f);
                    state = 7;
                    return true;
                case 7:
                    state = -1;
                    closure.Check(closure.game.sim.state.turn == savedTurn && closure.game.world.cars[0].localPosition == pausedPosition, "Pause stops automatic pit progression and rendered movement");
                    closure.game.paused = false;
                    // The pit polling loop gets a 60-second real-time limit. If the limit runs
                    // out, the loop falls through to the exit checks, which then report the state
                    // it was left in.
                    deadline = Time.realtimeSinceStartup + 60f;
                    serviceCaptured = false;
                    return WaitForPitExit(verifier);
                // After the service-bay capture, one extra null frame is yielded before polling
                // resumes in state 9.
                case 8:
                    state = -1;
                    current = null;
                    state = 9;
                    return true;
                case 9:
                    state = -1;
                    return WaitForPitExit(verifier);
                case 10:
                    state = -1;
                    closure.game.Go("hex");
                    closure.game.hex.NewMap();
                    editor = closure.game.hex;
                    // The three roads form a row at q 3, 4 and 5 with r equal to 3. The third road
                    // is placed with kind -1.
                    closure.Check(editor.PlaceRoad(3, 3, 0, 3) && editor.PlaceRoad(4, 3, 0, 3) && editor.PlaceRoad(5, 3, -1, 3), "Three pieces placed as a detached connected section");
                    // The snapshot is taken before any selection is made. The undo and cancel
                    // checks compare the draft's JSON against it.
                    draftJson = JsonUtility.ToJson(editor.draft);
                    // Indices 5, 6 and 7 are toggled into the chunk selection. The later checks
                    // treat index 5 as the piece placed at (3, 3).
                    for (pieceIndex = 5; pieceIndex < 8; pieceIndex++) editor.ToggleChunkPiece(pieceIndex);
                    current = verifier.Capture("06a-selected-detached-section");
                    state = 11;
                    return true;
                case 11:
                    state = -1;
                    // Grab and drop points are the screen projections of hex centres (3, 3) and
                    // (-3, 1), as seen by the editor camera.
                    grabPoint = editor.camera.WorldToScreenPoint(RRHexEditor.Center(3, 3));
                    dropPoint = editor.camera.WorldToScreenPoint(RRHexEditor.Center(-3, 1));
                    // The first call, with the second flag set, picks up the selected chunk at the
                    // grab point. After one rotation, a call with both flags clear hovers over the
                    // drop point so the ghost can be captured.
                    editor.HandlePointer(grabPoint, true, false);
                    editor.RotateHeldChunk();
                    editor.HandlePointer(dropPoint, false, false);
                    current = verifier.Capture("06b-rotated-section-ghost");
                    state = 12;
                    return true;
                case 12:
                    state = -1;
                    // Setting the third flag drops the chunk. Piece 5 was placed with entry 3, and
                    // after the single rotation it must read entry 4 at (-3, 1).
                    editor.HandlePointer(dropPoint, false, true);
                    closure.Check(editor.draft.pieces[5].q == -3 && editor.draft.pieces[5].r == 1 && editor.draft.pieces[5].entry == 4, "Pointer drop moves and rotates the whole section");
                    closure.Check(RRTrackChunks.Connected(editor.draft, new System.Collections.Generic.HashSet<int> { 5, 6, 7 }), "Dropped pieces keep their internal connections");
                    current = verifier.Capture("06c-moved-section");
                    state = 13;
                    return true;
                case 13:
                    state = -1;
                    // A single Undo must return the draft's JSON to the snapshot, even though
                    // three pieces moved.
                    editor.Undo();
                    closure.Check(JsonUtility.ToJson(editor.draft) == draftJson, "Undo restores the whole chunk in one action");
                    editor.ToggleChunkPiece(5);
                    editor.ToggleChunkPiece(6);
                    // Pieces are picked up again and then cancelled. Rebuilding and comparing JSON
                    // confirms that cancelling does not alter the stored pieces.
                    editor.HandlePointer(grabPoint, true, false);
                    editor.CancelPlacement();
                    editor.Rebuild();
                    closure.Check(JsonUtility.ToJson(editor.draft) == draftJson, "Cancel leaves original pieces unchanged");
                    // The draft is written and read back through Store. The reloaded JSON must
                    // match the snapshot, even though the section is still detached.
                    Store.Write("detached-chunk-test.json", editor.draft);
                    closure.Check(JsonUtility.ToJson(Store.Read<HexDraft>("detached-chunk-test.json")) == draftJson, "Unfinished detached draft saves and reloads");
                    figureEight = RRCrossoverExamples.FigureEight(false);
                    closure.game.hex.draft = figureEight;
                    closure.game.hex.Rebuild();
                    current = verifier.Capture("06-bridge-editor");
                    state = 14;
                    return true;
                case 14:
                    state = -1;
                    // The last piece at (-1, 1) is the one removed. The piece left at that hex has
                    // its overpass cleared, so placing the removed piece again has to raise the
                    // crossing prompt.
                    crossingPiece = figureEight.pieces.Last(x => x.q == -1 && x.r == 1);
                    figureEight.pieces.Remove(crossingPiece);
                    figureEight.pieces.First(x => x.q == -1 && x.r == 1).overpass = false;
                    closure.game.hex.Rebuild();
                    closure.game.hex.PlaceRoad(crossingPiece.q, crossingPiece.r, crossingPiece.kind, crossingPiece.entry);
                    closure.Check(closure.game.hex.CrossingPrompt, "Dropping onto a road opens over-under choice");
                    current = verifier.Capture("07-over-under-choice");
                    state = 15;
                    return true;
                case 15:
                    state = -1;
                    // The removed piece is placed again through the over-under choice, and the
                    // draft's validation text must still begin with CONNECTED.
                    closure.Check(closure.game.hex.PlaceCrossing(crossingPiece, true, false, -1), "Crossing choice places a valid second route");
                    closure.Check(RRHexEditor.Validate(closure.game.hex.draft).StartsWith("CONNECTED"), "Editor choice preserves connected loop");
                    closure.game.StartHexTest();
                    closure.Check(closure.game.screen == "race", "Crossing draft starts playable race");
                    closure.t = closure.game.sim.track;
                    closure.center = RRHexEditor.Center(-1, 1);
                    // Two racers are kept, and each is placed at the crossing from a different
                    // side of CrossingPos. Their rendered heights can then be compared.
                    closure.game.sim.state.racers = closure.game.sim.state.racers.Take(2).ToList();
                    closure.game.sim.state.racers[0].pos = closure.CrossingPos(true);
                    closure.game.sim.state.racers[1].pos = closure.CrossingPos(false);
                    closure.game.world.Setup(closure.game.sim, closure.game.profile);
                    // The camera is set to chase view, fixed rather than following, and aimed one
                    // unit above the crossing centre. This gives a stable frame for the capture
                    // and for the height check.
                    closure.game.world.view = RRWorld.Chase;
                    closure.game.world.follow = false;
                    closure.game.world.focus = closure.center + Vector3.up;
                    closure.game.world.zoom = 10f;
                    closure.game.world.pitch = 42f;
                    closure.game.world.yaw = 20f;
                    closure.game.world.Tick(0, false);
                    current = verifier.Capture("08-cars-over-under");
                    state = 16;
                    return true;
                case 16:
                    state = -1;
                    // The two cars must be more than 1.6 units apart in height. For example, a y
                    // of 0.2 against 2.0 gives 1.8 and passes.
                    closure.Check(Mathf.Abs(closure.game.world.cars[0].localPosition.y - closure.game.world.cars[1].localPosition.y) > 1.6f, "Rendered cars occupy separate levels");
                    closure.game.Go("hex");
                    closure.game.hex.draft = RRCrossoverExamples.FigureEight(true);
                    closure.game.hex.status = "Hill and lit tunnel test";
                    closure.game.hex.zoom = 70f;
                    closure.game.hex.Rebuild();
                    current = verifier.Capture("08b-hill-tunnel-editor");
                    state = 17;
                    return true;
                case 17:
                    state = -1;
                    closure.game.StartHexTest();
                    closure.Check(closure.game.screen == "race", "Hill tunnel draft starts playable race");
                    track = closure.game.sim.track;
                    // Single throws unless the track has exactly one crossing layout.
                    crossing = track.crossingLayouts.Single();
                    tunnelShape = RRHillTunnelShape.FromTrack(track, crossing);
                    closure.Check(tunnelShape.Valid, "Hill tunnel has a covered route");
                    lamps = closure.game.world.root.GetComponentsInChildren<RRTunnelLamp>();
                    // Every lamp must have a Light whose shadows are off. The lamp count must be
                    // between 3 and 6 inclusive.
                    closure.Check(lamps.Length >= 3 && lamps.Length <= 6 && lamps.All(l => l.GetComponent<Light>().shadows == LightShadows.None), "Tunnel has bounded steady lighting without shadow-map cost");
                    closure.game.sim.state.racers = closure.game.sim.state.racers.Take(1).ToList();
                    tunnelRacer = closure.game.sim.state.racers[0];
                    // The racer is placed 4 track-length units before the tunnel's lower entry.
                    // Those units are scaled into pos units by lap divided by length: with a lap
                    // of 1000 and a length of 500, pos moves back by 8.
                    tunnelRacer.pos = crossing.lower - 4f * track.lap / track.length;
                    tunnelRacer.lane = 0f;
                    closure.game.world.Setup(closure.game.sim, closure.game.profile);
                    closure.game.world.view = RRWorld.Chase;
                    closure.game.world.follow = false;
                    closure.game.world.focus = track.At(crossing.lower, 0f) + Vector3.up * .5f;
                    closure.game.world.zoom = 13f;
                    closure.game.world.pitch = 25f;
                    // The camera yaw is the heading of the tangent at the tunnel entry plus 28
                    // degrees, so the portal is seen at an angle.
                    closure.game.world.yaw = Quaternion.LookRotation(track.Tangent(crossing.lower)).eulerAngles.y + 28f;
                    closure.game.world.Tick(0, false);
                    current = verifier.Capture("08c-landscaped-tunnel-entrance");
                    state = 18;
                    return true;
                case 18:
                    state = -1;
                    closure.game.world.view = RRWorld.Chassis;
                    closure.game.world.Tick(0, false);
                    current = verifier.Capture("08d-lit-tunnel-cockpit");
                    state = 19;
                    return true;
                case 19:
                    state = -1;
                    // The racer is moved to the lower entry itself, and the world is rebuilt so
                    // the chassis view renders from inside the tunnel.
                    tunnelRacer.pos = crossing.lower;
                    closure.game.world.Setup(closure.game.sim, closure.game.profile);
                    closure.game.world.view = RRWorld.Chassis;
                    closure.game.world.Tick(0, false);
                    current = verifier.Capture("08e-inside-lit-tunnel");
                    state = 20;
                    return true;
                case 20:
                    state = -1;
                    // The current vSync and frame-rate settings are saved before they are turned
                    // off and uncapped. NextLightingMode restores them after both lighting modes
                    // have been timed.
                    savedVSyncCount = QualitySettings.vSyncCount;
                    savedTargetFrameRate = Application.targetFrameRate;
                    QualitySettings.vSyncCount = 0;
                    Application.targetFrameRate = -1;
                    tunnelLights = closure.game.world.root.GetComponentsInChildren<RRTunnelLamp>().Select(l => l.GetComponent<Light>()).ToArray();
                    frameTimeRows = new System.Collections.Generic.List<string> { "mode,mean_frame_ms,frames" };
                    // The lights-off timing runs first, then the lights-on timing. Each produces
                    // one CSV row.
                    lightingModes = new[] { false, true };
                    lightingModeIndex = 0;
                    return NextLightingMode(verifier);
                case 21:
                    state = -1;
                    // frameCount is incremented on each resumed frame, before the warm-up or timed
                    // check is made again.
                    frameCount++;
                    return WarmUpFrame(verifier);
                case 22:
                    state = -1;
                    frameCount++;
                    return TimedFrame(verifier);
                case 23:
                    state = -1;
                    // Help pages are captured in the order of index 6, then 1, then 11. Page 4 was
                    // already captured when the timing finished.
                    closure.game.helpIndex = 6;
                    current = verifier.Capture("10-help-upgrades");
                    state = 24;
                    return true;
                case 24:
                    state = -1;
                    closure.game.helpIndex = 1;
                    current = verifier.Capture("11-help-cards");
                    state = 25;
                    return true;
                case 25:
                    state = -1;
                    closure.game.helpIndex = 11;
                    current = verifier.Capture("12-help-chunks");
                    state = 26;
                    return true;
                case 26:
                    state = -1;
                    return false;
                }
            }

            /// <summary>
            /// This method polls once per frame until the car has left the pit and the game is no
            /// longer busy, or until the deadline passes. The first time the pit visit is in the
            /// Work phase, it captures the service bay through state 8. Otherwise it yields null
            /// and stays in state 9. When polling ends, it checks the hand, writes the probe
            /// results, replays the reference simulation to the same turn, and compares the two.
            /// </summary>
            private bool WaitForPitExit(RRRuntimeVerifier verifier) {
                if ((racer.pit > 0 || closure.game.busy) && Time.realtimeSinceStartup < deadline) {
                    if (!serviceCaptured && racer.pitVisit?.phase == RRPit.Work) {
                        serviceCaptured = true;
                        current = verifier.Capture("04-service-bay");
                        state = 8;
                        return true;
                    }
                    current = null;
                    state = 9;
                    return true;
                }
                closure.Check(racer.pit == 0 && !closure.game.busy && racer.hand.Count == 5, "Automatic pit returns control with fresh five-card hand");
                // The game is frozen again before the results are compared, so the live simulation
                // cannot advance while the reference copy catches up.
                closure.game.validationFreeze = true;
                probe.enabled = false;
                File.WriteAllLines(Path.Combine(verifier.output, "pit-frame-motion.csv"), probe.rows);
                File.WriteAllText(Path.Combine(verifier.output, "pit-continuity.txt"), $"moving frames {probe.movingFrames}; turn boundaries {probe.boundaryFrames}; speed ratio min {probe.minRatio:F5}, max {probe.maxRatio:F5}; maximum sampled frame {probe.maxFrameMs:F3} ms");
                // At least three turn boundaries must have been sampled. The ratio of the car's
                // speed across those boundaries must stay strictly between 0.9 and 1.1.
                closure.Check(probe.boundaryFrames >= 3 && probe.minRatio > .9f && probe.maxRatio < 1.1f, "Pit car keeps steady travel speed across turn boundaries");
                while (referenceSim.state.turn < closure.game.sim.state.turn) referenceSim.Step(.5f, true);
                closure.Check(referenceSim.state.clock == closure.game.sim.state.clock && JsonUtility.ToJson(referenceSim.state.racers[0]) == JsonUtility.ToJson(racer), "Continuous pit presentation preserves manual-turn timing, position and restored cards");
                Destroy(probe);
                current = verifier.Capture("05-pit-exit");
                state = 10;
                return true;
            }

            /// <summary>
            /// This method runs once for each lighting mode. It switches every tunnel light to the
            /// mode's setting, resets the frame count and starts a warm-up. When both modes are
            /// done, it restores the frame settings, writes the CSV file and opens the pit help
            /// page.
            /// </summary>
            private bool NextLightingMode(RRRuntimeVerifier verifier) {
                if (lightingModeIndex < lightingModes.Length) {
                    lightsOn = lightingModes[lightingModeIndex];
                    foreach (Light light in tunnelLights) light.enabled = lightsOn;
                    frameCount = 0;
                    return WarmUpFrame(verifier);
                }
                lightingModes = null;
                QualitySettings.vSyncCount = savedVSyncCount;
                Application.targetFrameRate = savedTargetFrameRate;
                File.WriteAllLines(Path.Combine(verifier.output, "tunnel-frame-times.csv"), frameTimeRows);
                closure.game.OpenHowToPlay();
                closure.game.helpIndex = 4;
                current = verifier.Capture("09-help-pit");
                state = 23;
                return true;
            }

            /// <summary>
            /// This method yields null for 30 frames so that the timing that follows does not
            /// include frames just after the change in lighting. It then records the start time and
            /// starts the timed run.
            /// </summary>
            private bool WarmUpFrame(RRRuntimeVerifier verifier) {
                if (frameCount < 30) {
                    current = null;
                    state = 21;
                    return true;
                }
                timingStart = Time.realtimeSinceStartupAsDouble;
                frameCount = 0;
                return TimedFrame(verifier);
            }

            /// <summary>
            /// This method yields 180 frames and then records the mean frame time. For example, 3.0
            /// seconds elapsed gives 3.0 × 1000 / 180, written as 16.667.
            /// </summary>
            private bool TimedFrame(RRRuntimeVerifier verifier) {
                if (frameCount < 180) {
                    current = null;
                    state = 22;
                    return true;
                }
                frameTimeRows.Add((lightsOn ? "tunnel_lights_on" : "tunnel_lights_off") + "," + (((Time.realtimeSinceStartupAsDouble - timingStart) * 1000d / 180d).ToString("F3")) + ",180");
                lightingModeIndex++;
                return NextLightingMode(verifier);
            }

            object IEnumerator<object>.Current {
                [System.Diagnostics.DebuggerHidden]
                get {
                    return current;
                }
            }
            /// <summary>
            /// Reset cannot restart the script; a new iterator instance has to be created to run it
            /// again.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset() {
                throw new System.NotSupportedException();
            }
            object IEnumerator.Current {
                [System.Diagnostics.DebuggerHidden]
                get {
                    return current;
                }
            }
        }
        private struct ej
        {
            public RRRuntimeVerifier axv;
            public RRHexEditor e;
        }

        private struct el
        {
            public Racer p;
            public RRGame game;
            public RaceSimulation sim;
        }

        private struct em
        {
            public Rect bounds;
        }

        /// <summary>
        /// This iterator drives the tutorial. Its training steps cycle between NextTrainingStep,
        /// AcknowledgeBriefing and PlayTrainingTurn, and its final stage loops through
        /// CaptureNextTeam.
        /// </summary>
        private sealed class VerifyTrainingIterator : IEnumerator<object>, IEnumerator, System.IDisposable
        {
            private int state;
            private object current;
            public RRGame game;
            public RRRuntimeVerifier owner;
            /// <summary>
            /// The closure holds the current training state t and caches the predicate that finds
            /// the card the current lesson requires.
            /// </summary>
            private TrainingProgressClosure tutorial;
            private int pitStops;
            /// <summary>
            /// The step counter is shared across yields. It limits the training loop to 12000
            /// steps.
            /// </summary>
            private int step;
            private Racer player;
            private int team;
            [System.Diagnostics.DebuggerHiddenAttribute]
            public VerifyTrainingIterator(int a) {
                state = a;
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.IDisposable.Dispose() {
            }

            bool IEnumerator.MoveNext() {
                int resumeAt = state;
                RRRuntimeVerifier verifier = owner;
                switch (resumeAt) {
                default:
                    return false;
                case 0:
                    state = -1;
                    tutorial = new TrainingProgressClosure();
                    game.Go("tutorial-offer");
                    current = verifier.Capture("13-two-lap-training-offer");
                    state = 1;
                    return true;
                case 1:
                    state = -1;
                    game.BeginTutorial();
                    current = verifier.Capture("14-training-welcome");
                    state = 2;
                    return true;
                case 2:
                    state = -1;
                    pitStops = 0;
                    tutorial.t = game.sim.state.training;
                    game.AcknowledgeTutorial();
                    // Any failure in this iterator is raised as an exception rather than recorded
                    // as a check, so the coroutine stops at that point.
                    if (game.sim.track.laps != 2 || game.presentation != RRGame.Cockpit) throw new System.Exception("Two-lap cockpit training not started");
                    // Switching to the overhead view must show an enabled LineRenderer named
                    // "Tutorial yellow GO distance". Switching back to the cockpit must leave none
                    // of them enabled.
                    game.ToggleRaceView();
                    game.TutorialTick();
                    if (game.presentation != RRGame.Overhead || !game.world.GetComponentsInChildren<LineRenderer>().Any(line => line.name == "Tutorial yellow GO distance" && line.enabled)) throw new System.Exception("Optional overhead preview unavailable");
                    current = verifier.Capture("14-training-optional-overhead");
                    state = 3;
                    return true;
                case 3:
                    state = -1;
                    game.ToggleRaceView();
                    game.TutorialTick();
                    if (game.presentation != RRGame.Cockpit || game.world.GetComponentsInChildren<LineRenderer>().Any(line => line.name == "Tutorial yellow GO distance" && line.enabled)) throw new System.Exception("Optional view did not restore cockpit");
                    current = verifier.Capture("14-training-cockpit-start");
                    state = 4;
                    return true;
                case 4:
                    state = -1;
                    step = 0;
                    return NextTrainingStep(verifier);
                case 5:
                    state = -1;
                    return AcknowledgeBriefing(verifier);
                case 6:
                    state = -1;
                    return PlayTrainingTurn(verifier);
                case 7:
                    state = -1;
                    player = null;
                    return NextTrainingStep(verifier);
                case 8:
                    state = -1;
                    // This check expects the completion modal to appear, with tutorialComplete set
                    // on the profile, once the loop has ended and one frame has passed.
                    if (game.modal != "TUTORIAL COMPLETE" || !game.profile.tutorialComplete) throw new System.Exception("Tutorial completion did not interrupt at player finish");
                    current = verifier.Capture("17b-tutorial-complete");
                    state = 9;
                    return true;
                case 9:
                    state = -1;
                    game.SaveRace();
                    // The saved race is read back from players.json into a new simulation, and its
                    // training lap must be 1.
                    if (new RaceSimulation(Store.Read<PlayerData>("players.json").race).state.training.lap != 1) throw new System.Exception("Tutorial save/resume lost final phase");
                    team = 0;
                    return CaptureNextTeam(verifier);
                case 10:
                    state = -1;
                    team++;
                    return CaptureNextTeam(verifier);
                }
            }

            /// <summary>
            /// Because step is incremented after the comparison, at most 12000 steps run. A "pit"
            /// briefing is captured with a running pit number before it is acknowledged. Any other
            /// non-empty briefing is acknowledged at once, and an empty briefing plays a turn.
            /// After the loop, the race must be complete with exactly one pit stop, a crash and a
            /// recovery, and every lesson card done.
            /// </summary>
            private bool NextTrainingStep(RRRuntimeVerifier verifier) {
                if (!game.sim.Complete && step++ < 12000) {
                    tutorial.t = game.sim.state.training;
                    player = game.sim.state.racers[0];
                    if (tutorial.t.briefing != "") {
                        if (tutorial.t.briefing == "pit") {
                            current = verifier.Capture("14-training-pit-" + (++pitStops));
                            state = 5;
                            return true;
                        }
                        return AcknowledgeBriefing(verifier);
                    }
                    return PlayTrainingTurn(verifier);
                }
                tutorial.t = game.sim.state.training;
                if (!game.sim.Complete || pitStops != 1 || !tutorial.t.crashSeen || !tutorial.t.recovered || tutorial.t.lesson != RRTraining.Cards.Length) throw new System.Exception("Tutorial incomplete: stops=" + pitStops + " lesson=" + tutorial.t.lesson + " crash=" + tutorial.t.crashSeen + " recovered=" + tutorial.t.recovered + " pos=" + game.sim.state.racers[0].pos);
                game.validationFreeze = false;
                current = null;
                state = 8;
                return true;
            }

            /// <summary>
            /// After the briefing is acknowledged, the simulation is replaced by one rebuilt from a
            /// JSON copy of its own state, and the world is pointed at it. This keeps the rest of
            /// the tutorial running on state that has been through serialization. Whenever exactly
            /// one pit stop has been seen, a final-lap capture is taken before the next turn.
            /// </summary>
            private bool AcknowledgeBriefing(RRRuntimeVerifier verifier) {
                game.AcknowledgeTutorial();
                RaceSave save = JsonUtility.FromJson<RaceSave>(JsonUtility.ToJson(game.sim.state));
                game.sim = new RaceSimulation(save);
                game.world.simulation = game.sim;
                tutorial.t = game.sim.state.training;
                player = game.sim.state.racers[0];
                if (game.presentation != RRGame.Cockpit || game.sim.state.realTime) throw new System.Exception("Tutorial mode transition mismatch");
                if (pitStops == 1) {
                    current = verifier.Capture("16-training-cockpit-final-lap");
                    state = 6;
                    return true;
                }
                return PlayTrainingTurn(verifier);
            }

            /// <summary>
            /// If a lesson card is pending and the player is neither in the pit nor off the track,
            /// the card is played by selecting the same index twice. A real-time phase advances by
            /// 0.1. A turn-based phase must move the player by exactly the previewed distance on
            /// lap 0, within 0.001.
            /// </summary>
            private bool PlayTrainingTurn(RRRuntimeVerifier verifier) {
                if (!tutorial.t.cardDone && tutorial.t.required != "" && player.pit == 0 && !player.off) {
                    // The predicate is created once and then cached in the closure, so later
                    // lookups reuse it.
                    int i = player.hand.FindIndex(tutorial.requiredCardPredicate ?? (tutorial.requiredCardPredicate = tutorial.IsRequiredCard));
                    if (i < 0) throw new System.Exception("Scripted lesson card missing: " + tutorial.t.required);
                    game.SelectCard(i);
                    game.SelectCard(i);
                    if (!tutorial.t.cardDone) throw new System.Exception("Required lesson card did not play");
                }
                if (game.sim.state.realTime) {
                    game.world.BeginMove();
                    game.sim.RealStep(0.1f);
                } else {
                    float expected = RRTraining.Preview(game.sim);
                    float start = player.pos;
                    if (!game.TutorialCanGo()) throw new System.Exception("Tutorial cannot advance: " + tutorial.t.required);
                    game.Resolve(false);
                    // busy is cleared right after Resolve, so the next step can run without
                    // waiting for any presentation.
                    game.busy = false;
                    if (tutorial.t.lap == 0 && Mathf.Abs(player.pos - start - expected) > .001f) throw new System.Exception("Yellow line mismatch expected=" + expected + " actual=" + (player.pos - start) + " step=" + step + " lesson=" + tutorial.t.lesson);
                }
                game.realRunning = false;
                game.TutorialTick();
                // The method yields a frame on every 20th step, such as 20 and 40. Between those,
                // steps run straight into the next one, so at most 19 run in a single frame.
                if (step % 20 == 0) {
                    current = null;
                    state = 7;
                    return true;
                }
                player = null;
                return NextTrainingStep(verifier);
            }

            /// <summary>
            /// Captures a livery preview for teams 0 to 5, one per frame. After the sixth team it
            /// adds a summary line to the verifier's checks and returns false, which ends the
            /// coroutine.
            /// </summary>
            private bool CaptureNextTeam(RRRuntimeVerifier verifier) {
                if (team < 6) {
                    game.Go("livery");
                    game.editedLivery = Catalog.TeamLivery(team);
                    game.liveryName = game.editedLivery.name;
                    game.world.ApplyPreview(game.editedLivery);
                    current = verifier.Capture("18-team-" + team);
                    state = 10;
                    return true;
                }
                verifier.checks.Add("Two-lap cockpit tutorial: optional overhead/preview toggle, 8 card lessons, exact GO preview, controlled crash/recovery, one paused pit, final cockpit lap and save/resume");
                return false;
            }

            object IEnumerator<object>.Current {
                [System.Diagnostics.DebuggerHidden]
                get {
                    return current;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset() {
                throw new System.NotSupportedException();
            }

            object IEnumerator.Current {
                [System.Diagnostics.DebuggerHidden]
                get {
                    return current;
                }
            }
        }

        private struct ep
        {
            public Rect bounds;
        }
    }
}
