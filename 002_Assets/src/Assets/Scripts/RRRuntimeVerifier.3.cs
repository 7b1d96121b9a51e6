using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public partial class RRRuntimeVerifier : MonoBehaviour
    {
        private sealed partial class gz : IEnumerator<object>, IEnumerator, System.IDisposable
        {
            bool IEnumerator.MoveNext() {
                int resumeAt = bon;
                RRRuntimeVerifier verifier = bop;
                TrackDef track;
                RRHillTunnelShape tunnelShape;
                RRTunnelLamp[] lamps;
                int pieceIndex;
                switch (resumeAt) {
                default:
                    return false;
                case 0:
                    bon = -1;
                    boq = new ex();
                    boq.ayy = bop;
                    boq.game = game;
                    boq.ayz(RRStintPreview.Enabled, "Local rule version active");
                    boq.game.validationFreeze = true;
                    boq.game.data.settings.master = 0f;
                    AudioListener.volume = 0f;
                    boq.game.profile.accessMode = RRAccessMode.Veteran;
                    boq.game.profile.tutorialComplete = true;
                    boq.game.StintReviewShop();
                    boo = verifier.Capture("01-packs-only");
                    bon = 1;
                    return true;
                case 1:
                    bon = -1;
                    boq.game.StintReviewUpgrade();
                    boo = verifier.Capture("02-upgrade-choice");
                    bon = 2;
                    return true;
                case 2:
                    bon = -1;
                    boq.ayz(boq.game.BuySelectedUpgrade(true), "Endurance purchase succeeds");
                    boq.ayz(boq.game.profile.run.drivers.First(new System.Func<CareerDriver, bool>(boq.aza)).owned.Contains("Grip [Endurance]"), "Purchase changes one collection copy");
                    boq.game.Go("modes");
                    boq.game.trackId = 2;
                    boq.game.series = 3;
                    boq.game.presentation = RRGame.Cockpit;
                    boq.game.StartRace(false, false);
                    boq.game.sim.state.obstaclesEnabled = false;
                    boq.game.sim.state.racers = boq.game.sim.state.racers.Take(1).ToList();
                    bor = boq.game.sim.state.racers[0];
                    bor.obstacles = null;
                    bor.hand = new System.Collections.Generic.List<string>
                    {
                        "Accelerate 20§101:4:6",
                        "Grip [Endurance]§102:3:4",
                        "Miracle§103:1:1",
                        "Pit Preparation§104:1:1",
                        "Service Kit§105:1:1"
                    };
                    bor.deck.RemoveAll(RRObstacles.Is);
                    bor.deck.AddRange(new[]{ "Accelerate 20§201:1:6", "Accelerate 20§202:2:6", "Accelerate 20§203:2:6" });
                    bor.discard.Add("Accelerate 20§204:4:6");
                    bor.energy = 5;
                    boq.game.world.Setup(boq.game.sim, boq.game.profile);
                    boq.game.world.Tick(0, false);
                    boo = verifier.Capture("03-uses-and-special-border");
                    bon = 3;
                    return true;
                case 3:
                    bon = -1;
                    boq.game.OpenCardPool();
                    boq.ayz(boq.game.modal == "CARD POOL", "Card tank opens the pool grid");
                    boo = verifier.Capture("03b-card-pool-stacks");
                    bon = 4;
                    return true;
                case 4:
                    bon = -1;
                    boq.game.modal = "";
                    boq.ayz(boq.game.sim.Play(bor, 0, false) && bor.discard.Any(t => Catalog.BaseCardName(t) == "Accelerate 20" && RRStintCards.Remaining(t) == 3), "Native card play spends one use");
                    bor.pos = boq.game.sim.track.lap - boq.game.sim.track.PitEntryOffset - 12f;
                    bor.speed = 80f;
                    bor.lane = 0f;
                    bor.grip = 100;
                    bor.pitArmed = true;
                    boq.game.sim.state.randomState = boq.game.sim.random.state;
                    bos = new RaceSimulation(JsonUtility.FromJson<RaceSave>(JsonUtility.ToJson(boq.game.sim.state)));
                    boq.game.world.Setup(boq.game.sim, boq.game.profile);
                    bot = boq.game.gameObject.AddComponent<RRPitContinuityProbe>();
                    bot.game = boq.game;
                    boq.game.validationFreeze = false;
                    boq.game.Resolve(false);
                    boo = new WaitForSecondsRealtime(2f);
                    bon = 5;
                    return true;
                case 5:
                    bon = -1;
                    bou = boq.game.sim.state.turn;
                    boq.ayz(bor.pit > 0, "Entered measured pit route");
                    boo = new WaitForSecondsRealtime(3f);
                    bon = 6;
                    return true;
                case 6:
                    bon = -1;
                    boq.ayz(boq.game.sim.state.turn > bou, "Pit progresses without another GO click");
                    boq.game.paused = true;
                    bov = boq.game.world.cars[0].localPosition;
                    bou = boq.game.sim.state.turn;
                    boo = new WaitForSecondsRealtime(2f);
                    bon = 7;
                    return true;
                case 7:
                    bon = -1;
                    boq.ayz(boq.game.sim.state.turn == bou && boq.game.world.cars[0].localPosition == bov, "Pause stops automatic pit progression and rendered movement");
                    boq.game.paused = false;
                    bow = Time.realtimeSinceStartup + 60f;
                    boy = false;
                    return WaitForPitExit(verifier);
                case 8:
                    bon = -1;
                    boo = null;
                    bon = 9;
                    return true;
                case 9:
                    bon = -1;
                    return WaitForPitExit(verifier);
                case 10:
                    bon = -1;
                    boq.game.Go("hex");
                    boq.game.hex.NewMap();
                    boz = boq.game.hex;
                    boq.ayz(boz.PlaceRoad(3, 3, 0, 3) && boz.PlaceRoad(4, 3, 0, 3) && boz.PlaceRoad(5, 3, -1, 3), "Three pieces placed as a detached connected section");
                    bpa = JsonUtility.ToJson(boz.draft);
                    for (pieceIndex = 5; pieceIndex < 8; pieceIndex++) boz.ToggleChunkPiece(pieceIndex);
                    boo = verifier.Capture("06a-selected-detached-section");
                    bon = 11;
                    return true;
                case 11:
                    bon = -1;
                    bpb = boz.camera.WorldToScreenPoint(RRHexEditor.Center(3, 3));
                    bpc = boz.camera.WorldToScreenPoint(RRHexEditor.Center(-3, 1));
                    boz.HandlePointer(bpb, true, false);
                    boz.RotateHeldChunk();
                    boz.HandlePointer(bpc, false, false);
                    boo = verifier.Capture("06b-rotated-section-ghost");
                    bon = 12;
                    return true;
                case 12:
                    bon = -1;
                    boz.HandlePointer(bpc, false, true);
                    boq.ayz(boz.draft.pieces[5].q == -3 && boz.draft.pieces[5].r == 1 && boz.draft.pieces[5].entry == 4, "Pointer drop moves and rotates the whole section");
                    boq.ayz(RRTrackChunks.Connected(boz.draft, new System.Collections.Generic.HashSet<int> { 5, 6, 7 }), "Dropped pieces keep their internal connections");
                    boo = verifier.Capture("06c-moved-section");
                    bon = 13;
                    return true;
                case 13:
                    bon = -1;
                    boz.Undo();
                    boq.ayz(JsonUtility.ToJson(boz.draft) == bpa, "Undo restores the whole chunk in one action");
                    boz.ToggleChunkPiece(5);
                    boz.ToggleChunkPiece(6);
                    boz.HandlePointer(bpb, true, false);
                    boz.CancelPlacement();
                    boz.Rebuild();
                    boq.ayz(JsonUtility.ToJson(boz.draft) == bpa, "Cancel leaves original pieces unchanged");
                    Store.Write("detached-chunk-test.json", boz.draft);
                    boq.ayz(JsonUtility.ToJson(Store.Read<HexDraft>("detached-chunk-test.json")) == bpa, "Unfinished detached draft saves and reloads");
                    bpd = RRCrossoverExamples.FigureEight(false);
                    boq.game.hex.draft = bpd;
                    boq.game.hex.Rebuild();
                    boo = verifier.Capture("06-bridge-editor");
                    bon = 14;
                    return true;
                case 14:
                    bon = -1;
                    bpe = bpd.pieces.Last(x => x.q == -1 && x.r == 1);
                    bpd.pieces.Remove(bpe);
                    bpd.pieces.First(x => x.q == -1 && x.r == 1).overpass = false;
                    boq.game.hex.Rebuild();
                    boq.game.hex.PlaceRoad(bpe.q, bpe.r, bpe.kind, bpe.entry);
                    boq.ayz(boq.game.hex.CrossingPrompt, "Dropping onto a road opens over-under choice");
                    boo = verifier.Capture("07-over-under-choice");
                    bon = 15;
                    return true;
                case 15:
                    bon = -1;
                    boq.ayz(boq.game.hex.PlaceCrossing(bpe, true, false, -1), "Crossing choice places a valid second route");
                    boq.ayz(RRHexEditor.Validate(boq.game.hex.draft).StartsWith("CONNECTED"), "Editor choice preserves connected loop");
                    boq.game.StartHexTest();
                    boq.ayz(boq.game.screen == "race", "Crossing draft starts playable race");
                    boq.t = boq.game.sim.track;
                    boq.center = RRHexEditor.Center(-1, 1);
                    boq.game.sim.state.racers = boq.game.sim.state.racers.Take(2).ToList();
                    boq.game.sim.state.racers[0].pos = boq.azb(true);
                    boq.game.sim.state.racers[1].pos = boq.azb(false);
                    boq.game.world.Setup(boq.game.sim, boq.game.profile);
                    boq.game.world.view = RRWorld.Chase;
                    boq.game.world.follow = false;
                    boq.game.world.focus = boq.center + Vector3.up;
                    boq.game.world.zoom = 10f;
                    boq.game.world.pitch = 42f;
                    boq.game.world.yaw = 20f;
                    boq.game.world.Tick(0, false);
                    boo = verifier.Capture("08-cars-over-under");
                    bon = 16;
                    return true;
                case 16:
                    bon = -1;
                    boq.ayz(Mathf.Abs(boq.game.world.cars[0].localPosition.y - boq.game.world.cars[1].localPosition.y) > 1.6f, "Rendered cars occupy separate levels");
                    boq.game.Go("hex");
                    boq.game.hex.draft = RRCrossoverExamples.FigureEight(true);
                    boq.game.hex.status = "Hill and lit tunnel test";
                    boq.game.hex.zoom = 70f;
                    boq.game.hex.Rebuild();
                    boo = verifier.Capture("08b-hill-tunnel-editor");
                    bon = 17;
                    return true;
                case 17:
                    bon = -1;
                    boq.game.StartHexTest();
                    boq.ayz(boq.game.screen == "race", "Hill tunnel draft starts playable race");
                    track = boq.game.sim.track;
                    bpf = track.crossingLayouts.Single();
                    tunnelShape = RRHillTunnelShape.FromTrack(track, bpf);
                    boq.ayz(tunnelShape.Valid, "Hill tunnel has a covered route");
                    lamps = boq.game.world.root.GetComponentsInChildren<RRTunnelLamp>();
                    boq.ayz(lamps.Length >= 3 && lamps.Length <= 6 && lamps.All(l => l.GetComponent<Light>().shadows == LightShadows.None), "Tunnel has bounded steady lighting without shadow-map cost");
                    boq.game.sim.state.racers = boq.game.sim.state.racers.Take(1).ToList();
                    bpg = boq.game.sim.state.racers[0];
                    bpg.pos = bpf.lower - 4f * track.lap / track.length;
                    bpg.lane = 0f;
                    boq.game.world.Setup(boq.game.sim, boq.game.profile);
                    boq.game.world.view = RRWorld.Chase;
                    boq.game.world.follow = false;
                    boq.game.world.focus = track.At(bpf.lower, 0f) + Vector3.up * .5f;
                    boq.game.world.zoom = 13f;
                    boq.game.world.pitch = 25f;
                    boq.game.world.yaw = Quaternion.LookRotation(track.Tangent(bpf.lower)).eulerAngles.y + 28f;
                    boq.game.world.Tick(0, false);
                    boo = verifier.Capture("08c-landscaped-tunnel-entrance");
                    bon = 18;
                    return true;
                case 18:
                    bon = -1;
                    boq.game.world.view = RRWorld.Chassis;
                    boq.game.world.Tick(0, false);
                    boo = verifier.Capture("08d-lit-tunnel-cockpit");
                    bon = 19;
                    return true;
                case 19:
                    bon = -1;
                    bpg.pos = bpf.lower;
                    boq.game.world.Setup(boq.game.sim, boq.game.profile);
                    boq.game.world.view = RRWorld.Chassis;
                    boq.game.world.Tick(0, false);
                    boo = verifier.Capture("08e-inside-lit-tunnel");
                    bon = 20;
                    return true;
                case 20:
                    bon = -1;
                    bph = QualitySettings.vSyncCount;
                    bpi = Application.targetFrameRate;
                    QualitySettings.vSyncCount = 0;
                    Application.targetFrameRate = -1;
                    bpj = boq.game.world.root.GetComponentsInChildren<RRTunnelLamp>().Select(l => l.GetComponent<Light>()).ToArray();
                    bpk = new System.Collections.Generic.List<string> { "mode,mean_frame_ms,frames" };
                    bpl = new[] { false, true };
                    bpm = 0;
                    return NextLightingMode(verifier);
                case 21:
                    bon = -1;
                    bpp++;
                    return WarmUpFrame(verifier);
                case 22:
                    bon = -1;
                    bpp++;
                    return TimedFrame(verifier);
                case 23:
                    bon = -1;
                    boq.game.helpIndex = 6;
                    boo = verifier.Capture("10-help-upgrades");
                    bon = 24;
                    return true;
                case 24:
                    bon = -1;
                    boq.game.helpIndex = 1;
                    boo = verifier.Capture("11-help-cards");
                    bon = 25;
                    return true;
                case 25:
                    bon = -1;
                    boq.game.helpIndex = 11;
                    boo = verifier.Capture("12-help-chunks");
                    bon = 26;
                    return true;
                case 26:
                    bon = -1;
                    return false;
                }
            }

            private bool WaitForPitExit(RRRuntimeVerifier verifier) {
                if ((bor.pit > 0 || boq.game.busy) && Time.realtimeSinceStartup < bow) {
                    if (!boy && bor.pitVisit?.phase == RRPit.Work) {
                        boy = true;
                        boo = verifier.Capture("04-service-bay");
                        bon = 8;
                        return true;
                    }
                    boo = null;
                    bon = 9;
                    return true;
                }
                boq.ayz(bor.pit == 0 && !boq.game.busy && bor.hand.Count == 5, "Automatic pit returns control with fresh five-card hand");
                boq.game.validationFreeze = true;
                bot.enabled = false;
                File.WriteAllLines(Path.Combine(verifier.output, "pit-frame-motion.csv"), bot.rows);
                File.WriteAllText(Path.Combine(verifier.output, "pit-continuity.txt"), $"moving frames {bot.movingFrames}; turn boundaries {bot.boundaryFrames}; speed ratio min {bot.minRatio:F5}, max {bot.maxRatio:F5}; maximum sampled frame {bot.maxFrameMs:F3} ms");
                boq.ayz(bot.boundaryFrames >= 3 && bot.minRatio > .9f && bot.maxRatio < 1.1f, "Pit car keeps steady travel speed across turn boundaries");
                while (bos.state.turn < boq.game.sim.state.turn) bos.Step(.5f, true);
                boq.ayz(bos.state.clock == boq.game.sim.state.clock && JsonUtility.ToJson(bos.state.racers[0]) == JsonUtility.ToJson(bor), "Continuous pit presentation preserves manual-turn timing, position and restored cards");
                Destroy(bot);
                boo = verifier.Capture("05-pit-exit");
                bon = 10;
                return true;
            }

            private bool NextLightingMode(RRRuntimeVerifier verifier) {
                if (bpm < bpl.Length) {
                    bpn = bpl[bpm];
                    foreach (Light light in bpj) light.enabled = bpn;
                    bpp = 0;
                    return WarmUpFrame(verifier);
                }
                bpl = null;
                QualitySettings.vSyncCount = bph;
                Application.targetFrameRate = bpi;
                File.WriteAllLines(Path.Combine(verifier.output, "tunnel-frame-times.csv"), bpk);
                boq.game.OpenHowToPlay();
                boq.game.helpIndex = 4;
                boo = verifier.Capture("09-help-pit");
                bon = 23;
                return true;
            }

            private bool WarmUpFrame(RRRuntimeVerifier verifier) {
                if (bpp < 30) {
                    boo = null;
                    bon = 21;
                    return true;
                }
                bpo = Time.realtimeSinceStartupAsDouble;
                bpp = 0;
                return TimedFrame(verifier);
            }

            private bool TimedFrame(RRRuntimeVerifier verifier) {
                if (bpp < 180) {
                    boo = null;
                    bon = 22;
                    return true;
                }
                bpk.Add((bpn ? "tunnel_lights_on" : "tunnel_lights_off") + "," + (((Time.realtimeSinceStartupAsDouble - bpo) * 1000d / 180d).ToString("F3")) + ",180");
                bpm++;
                return NextLightingMode(verifier);
            }

            object IEnumerator<object>.Current {
                [System.Diagnostics.DebuggerHidden]
                get {
                    return boo;
                }
            }
            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset() {
                throw new System.NotSupportedException();
            }
            object IEnumerator.Current {
                [System.Diagnostics.DebuggerHidden]
                get {
                    return boo;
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

        private sealed class hf : IEnumerator<object>, IEnumerator, System.IDisposable
        {
            private int state;
            private object current;
            public RRGame game;
            public RRRuntimeVerifier brc;
            private fe tutorial;
            private int pitStops;
            private int step;
            private Racer player;
            private int team;
            [System.Diagnostics.DebuggerHiddenAttribute]
            public hf(int a) {
                state = a;
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.IDisposable.Dispose() {
            }

            bool IEnumerator.MoveNext() {
                int resumeAt = state;
                RRRuntimeVerifier verifier = brc;
                switch (resumeAt) {
                default:
                    return false;
                case 0:
                    state = -1;
                    tutorial = new fe();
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
                    if (game.sim.track.laps != 2 || game.presentation != RRGame.Cockpit) throw new System.Exception("Two-lap cockpit training not started");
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
                    if (game.modal != "TUTORIAL COMPLETE" || !game.profile.tutorialComplete) throw new System.Exception("Tutorial completion did not interrupt at player finish");
                    current = verifier.Capture("17b-tutorial-complete");
                    state = 9;
                    return true;
                case 9:
                    state = -1;
                    game.SaveRace();
                    if (new RaceSimulation(Store.Read<PlayerData>("players.json").race).state.training.lap != 1) throw new System.Exception("Tutorial save/resume lost final phase");
                    team = 0;
                    return CaptureNextTeam(verifier);
                case 10:
                    state = -1;
                    team++;
                    return CaptureNextTeam(verifier);
                }
            }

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

            private bool PlayTrainingTurn(RRRuntimeVerifier verifier) {
                if (!tutorial.t.cardDone && tutorial.t.required != "" && player.pit == 0 && !player.off) {
                    int i = player.hand.FindIndex(tutorial.azv ?? (tutorial.azv = tutorial.azw));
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
                    game.busy = false;
                    if (tutorial.t.lap == 0 && Mathf.Abs(player.pos - start - expected) > .001f) throw new System.Exception("Yellow line mismatch expected=" + expected + " actual=" + (player.pos - start) + " step=" + step + " lesson=" + tutorial.t.lesson);
                }
                game.realRunning = false;
                game.TutorialTick();
                if (step % 20 == 0) {
                    current = null;
                    state = 7;
                    return true;
                }
                player = null;
                return NextTrainingStep(verifier);
            }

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
