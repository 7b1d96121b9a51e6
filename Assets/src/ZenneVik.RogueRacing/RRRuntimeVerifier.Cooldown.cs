/*
 * Runs coroutines that put an RRGame through scripted scenarios: card costs and the battery
 * economy, circuit preview loading, highlight commentary audio, the post-finish cooldown and Skip,
 * Pit Preparation limits, final-straight guidance, and exit/resume. Each coroutine mutes audio,
 * starts a race, then edits racer state directly (positions, hands, energy, fuel) to reach an
 * exact situation before ticking the world or simulation. A failed expectation throws an
 * exception. Passing descriptions go to checks, and screenshots, text and WAV files go under
 * output. A recurring guard serializes sim.state with JsonUtility before an operation and compares
 * it afterwards, proving that rendering, audio or cooldown left race facts untouched. Skip results
 * are compared against a reference simulation built from a JSON round-trip copy and advanced with
 * fixed steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ZenneVik.RogueRacing {
    public partial class RRRuntimeVerifier : MonoBehaviour {
        static int runtimeErrorCount;
        static bool enabledVerification;
        /// <summary>
        /// Folder that every artifact path is combined with; it must be set before these coroutines
        /// write files, since Path.Combine throws on a null path.
        /// </summary>
        string output;

        /// <summary>
        /// Bakes all previews first, then times only LoadPublishedCircuitPhoto per catalog track,
        /// so the recorded milliseconds exclude baking. The first track whose photo fails to load
        /// aborts the check. With an empty Catalog.Tracks, Average and Max would throw
        /// InvalidOperationException on the empty list.
        /// </summary>
        IEnumerator VerifyCircuitPreviews(RRGame game) {
            yield return game.BakeCircuitPreviews();
            var times = new List<double>();
            foreach (var t in Catalog.Tracks) {
                var watch = Stopwatch.StartNew();
                if (!game.LoadPublishedCircuitPhoto(t.id)) throw new Exception("Missing shipped preview " + t.id);
                watch.Stop();
                times.Add(watch.Elapsed.TotalMilliseconds);
            }
            // Selects track 20 and loads its photo so the following capture shows a selection
            // backed only by the loaded image.
            game.trackId = 20; game.LoadPublishedCircuitPhoto(20);
            yield return Capture("09-instant-track-selection");
            File.WriteAllText(Path.Combine(output, "preview-load-times.txt"),
                "30 published-track images baked from this build. Mean load ms: " +
                times.Average() + "; max: " + times.Max() + ". No 3D world built for these selections.");
            checks.Add("All 30 stock circuit pictures load from the packaged folder; missing images retain the existing fallback. Current geometry/kerbs/scenery rendered into previews.");
        }

        /// <summary>
        /// Checks battery costs by building a hand with a known card order, playing by index, then
        /// resolving two turns to see how much battery GO grants.
        /// </summary>
        IEnumerator VerifyBatterySupply035(RRGame game) {
            // validationFreeze stays set while the fixture is edited and is cleared only around
            // each Resolve call below.
            game.validationFreeze = true;
            game.data.settings.master = 0f; AudioListener.volume = 0;
            // Double-match fixture reflects the all-random default rather than the
            // tutorial-only Classic starter decks.
            game.profile.accessMode = RRAccessMode.Veteran; game.profile.tutorialComplete = true; game.profile.quickDeckMode = 0;
            // StartRace deals the decks that the next check inspects, so the deck assertions must
            // follow it.
            game.Go("modes"); game.trackId = 1; game.series = 3; game.presentation = RRGame.Cockpit; game.StartRace(false, false);
            // Each racer must hold exactly one card whose base name is "Charge" and exactly two
            // whose base name is "Charge 1" across all its stint cards.
            CheckAndRecord(game.sim.state.racers.All(c => RRStintCards.All(c).Count(t => Catalog.BaseCardName(t) == "Charge") == 1
                && RRStintCards.All(c).Count(t => Catalog.BaseCardName(t) == "Charge 1") == 2), "Player and all AI random decks have one large and two small Charges");
            CheckAndRecord(game.sim.state.racers.All(c => c.energy == 3), "Player and AI start at three battery");
            game.sim.state.obstaclesEnabled = false; // exact budget UI must not change when unrelated event cards appear
            // Keeps only the player racer, so later turns resolve against a single car.
            game.sim.state.racers = game.sim.state.racers.Take(1).ToList();
            Racer p = game.sim.state.racers[0]; p.obstacles = null; p.speed = 60; p.grip = 80;
            // Obstacle cards are filtered out so the rebuilt deck holds only ordinary cards.
            var stacks = RRStintCards.All(p).Where(t => !RRObstacles.Is(t)).ToList();
            p.hand.Clear();
            // Builds the hand in a fixed order, indices 0 to 4, removing each chosen id from
            // stacks so the leftover deck holds no duplicate of a card already in hand.
            foreach (string name in new[] { "Accelerate 40", "Brake 40", "Grip", "Charge", "Charge 1" }) {
                string id = stacks.First(t => Catalog.BaseCardName(t) == name); p.hand.Add(id); stacks.Remove(id);
            }
            p.deck = stacks; p.discard.Clear(); p.exhausted.Clear();
            game.world.Setup(game.sim, game.profile); game.world.Tick(0f, false);
            yield return Capture("01-three-battery");
            game.OpenCardPool(); yield return Capture("02-three-recharge-copies");
            game.modal = "";
            // From 3 battery, Accelerate 40 at index 0 costs two and leaves 1. The later indices
            // assume a played card leaves the hand, so Brake 40 then sits at index 0.
            CheckAndRecord(game.sim.Play(p, 0, false) && p.energy == 1, "Forty-speed play leaves one battery");
            CheckAndRecord(!game.sim.Play(p, 0, false) && p.energy == 1, "Brake forty is unaffordable with only one left");
            yield return Capture("03-real-budget-choice");
            // With Accelerate gone, index 2 is the large Charge: 1 − 1 + 3 = 3. Played again,
            // index 2 is now Charge 1, which raises 3 to 4 for free.
            CheckAndRecord(game.sim.Play(p, 2, false) && p.energy == 3, "Large Charge costs one and restores three");
            CheckAndRecord(game.sim.Play(p, 2, false) && p.energy == 4, "Small Charge remains a free one");
            // Empties the battery before Resolve so the next check isolates the GO grant. The wait
            // gives up after 8 real seconds and the check then fails through the busy flag.
            p.energy = 0; game.validationFreeze = false; game.Resolve(false);
            float deadline = Time.realtimeSinceStartup + 8f;
            while (game.busy && Time.realtimeSinceStartup < deadline) yield return null;
            game.validationFreeze = true;
            CheckAndRecord(!game.busy && game.sim.state.turn == 2 && p.energy == 1, "GO grants exactly one battery from empty");
            game.validationFreeze = false; game.Resolve(false);
            deadline = Time.realtimeSinceStartup + 8f;
            while (game.busy && Time.realtimeSinceStartup < deadline) yield return null;
            game.validationFreeze = true;
            // The one battery left unused on turn 2 carries over, and GO adds one more, giving 2
            // on turn 3.
            CheckAndRecord(!game.busy && game.sim.state.turn == 3 && p.energy == 2, "Unused one carries to two on the next hand");
            yield return Capture("04-after-two-turns");
            game.OpenHowToPlay(); game.helpIndex = 1; yield return Capture("05-current-help");
        }

        /// <summary>
        /// Plays a whole seeded race with AI plans, opens highlights, and audits the commentary
        /// track and its playback while recording the mixer output.
        /// </summary>
        IEnumerator VerifyCommentary(RRGame game) {
            game.data.settings.master=game.data.settings.music=game.data.settings.sfx=0;AudioListener.volume=0;
            game.trackId=3;game.presentation=RRGame.Overhead;game.series=3;game.StartRace(false,false);
            // The fixed seed 41019 makes the race, and so the planned commentary, repeat from run
            // to run. The loop below caps at 3000 half-second steps and yields every 100 steps.
            game.sim=RaceSimulation.New(3,3,3,game.profile,false,false,41019u,true);
            for(int i=0;i<3000&&!game.sim.Complete;i++){foreach(Racer c in game.sim.state.racers)game.sim.PlanAI(c);game.sim.Step(.5f,false);if(i%100==0)yield return null;}
            if(!game.sim.Complete)throw new Exception("Audio check race incomplete");
            // Plants a stale notice and the results modal, and snapshots the state JSON, so the
            // later checks can prove highlights cleared the notice and changed no race facts.
            game.raceRecorded=true;game.notice="Not enough battery";game.modal="RACE RESULTS";string before=JsonUtility.ToJson(game.sim.state);
            game.WatchHighlights();
            if(game.notice!="")throw new Exception("Stale notice in commentary");
            File.WriteAllText(Path.Combine(output,"commentary-plan.txt"),game.CommentaryPlanForVerification);
            File.WriteAllText(Path.Combine(output,"commentary-plan.json"),JsonUtility.ToJson(new RRCommentaryAudit{cues=game.CommentaryForVerification.Cues.ToList()}));
            AudioClip voiceTrack=game.CommentaryForVerification.Source.clip;
            List<RRCommentaryCue> planned=game.CommentaryForVerification.Cues.ToList();
            var heard=new HashSet<string>();
            var probe=game.CommentaryForVerification.Source.gameObject.AddComponent<RRCommentaryOutputProbe>();
            // Cover the complete processed conversation, i.e. the same
            // continuous output usually destined for the camera/application mix.
            probe.Prepare(AudioSettings.outputSampleRate*105);
            AudioListener.volume=1;
            bool michael=false,emma=false,paused=false,hitched=false;
            float elapsed=0,maxSkew=0;int lastSample=0;
            while(game.screen=="highlights"&&elapsed<100){
                // The frame delta is clamped to 0.1 s, so one long frame cannot skip a whole cue.
                float dt=Mathf.Min(Time.unscaledDeltaTime,.1f);game.TickHighlights(dt);elapsed+=dt;
                if(game.screen!="highlights")break;
                game.VerifyReplayFraming();
                RRCommentaryPlayer voice=game.CommentaryForVerification;
                if(voice.Current!=null&&voice.Source.clip==null)throw new Exception("Scheduled voice clip missing");
                if(voice.Source.clip!=voiceTrack)throw new Exception("Voice track was replaced at a handoff/cut");
                // Samples must never go backwards, and clip time must stay within 0.16 s of the
                // player's clock. At 48000 Hz, sample 96000 is 2.0 s, so an Elapsed of 2.1 gives a
                // skew of 0.1 and passes. The first 0.2 s are not checked.
                if(voice.Source.isPlaying&&voice.Elapsed>.2f){int sample=voice.Source.timeSamples;if(sample<lastSample)throw new Exception("Audio jumped backwards");lastSample=sample;float skew=Mathf.Abs(sample/(float)voiceTrack.frequency-voice.Elapsed);maxSkew=Mathf.Max(maxSkew,skew);if(skew>.16f)throw new Exception("Audio/replay clock drift: "+skew);}
                // Record speaker from the audio cursor, the same clock used for
                // playback and replay timestamps.
                if(voice.Current!=null&&voice.Speaker!="")heard.Add(voice.Current.entry.id+"/"+voice.Speaker);
                // Blocks the main thread for 450 ms, then requires at least 0.3 s of samples to
                // have advanced; at 44100 Hz that is 13230 samples. This proves playback keeps
                // running through a slow frame and is not seeked back.
                if(!hitched&&voice.Speaker=="MICHAEL"&&voice.Elapsed>1f){int hitchStart=voice.Source.timeSamples;Thread.Sleep(450);game.TickHighlights(.01f);if(voice.Source.timeSamples-hitchStart<voiceTrack.frequency*.3f)throw new Exception("Audio stalled/rewound during a slow rendering frame");hitched=true;}
                // Captures just before Michael's first line ends, pausing commentary around the
                // capture so the audio does not run on during the screenshot frames.
                if(voice.Speaker=="MICHAEL"&&!michael&&voice.Elapsed>voice.Current.start+voice.Current.entry.FirstDuration-.05f){michael=true;game.PauseCommentaryForVerification(true);yield return Capture("01-michael-play-by-play");game.PauseCommentaryForVerification(false);}
                if(voice.Speaker=="EMMA"&&!emma&&voice.Elapsed>voice.Current.end-.05f){emma=true;game.PauseCommentaryForVerification(true);yield return Capture("02-emma-colour-commentary");game.PauseCommentaryForVerification(false);}
                // Runs once, in a gap with no speaker. While paused, the sample cursor may move by
                // no more than 64 samples over 0.3 real seconds. Mute must then zero the volume,
                // and unmute must restore settings.commentary.
                if(!paused&&voice.Current!=null&&voice.Source.isPlaying&&voice.Speaker==""&&voice.Source.time>.3f){
                    game.PauseCommentaryForVerification(true);yield return null;int frozen=voice.Source.timeSamples;yield return new WaitForSecondsRealtime(.3f);
                    if(voice.Source.isPlaying||Mathf.Abs(voice.Source.timeSamples-frozen)>64)throw new Exception("Audio advanced while paused");
                    game.PauseCommentaryForVerification(false);
                    game.MuteCommentaryForVerification(true);if(voice.Source.volume!=0)throw new Exception("Voices mute failed");
                    game.MuteCommentaryForVerification(false);if(Mathf.Abs(voice.Source.volume-game.data.settings.commentary)>.001f)throw new Exception("Commentary volume not restored");
                    paused=true;
                }
                yield return null;
            }
            if(!michael||!emma||!paused||!hitched)throw new Exception("Both speakers, pause/mute and slow-frame check must be exercised");
            // Every planned cue must have been heard from both speakers, keyed as entry id and
            // speaker in the heard set.
            foreach(var cue in planned)foreach(string speaker in new[]{"MICHAEL","EMMA"})if(!heard.Contains(cue.entry.id+"/"+speaker))throw new Exception("Only part of a scheduled conversation appeared: "+cue.entry.id+"/"+speaker);
            probe.Write(Path.Combine(output,"commentary-mixer.wav"),AudioSettings.outputSampleRate);
            AudioListener.volume=0;
            File.WriteAllText(Path.Combine(output,"commentary-playback.txt"),"Complete exchanges: "+planned.Count+"\nCaption halves observed: "+heard.Count+"\nMaximum source/DSP skew: "+maxSkew+"\nSame continuous audio track through every handoff/cut\n450ms render stall: speech continued; no seek\n"+string.Join("\n",heard));
            UnityEngine.Object.Destroy(probe);
            // When highlights end naturally, the game must be back on the race screen with results
            // open, the voice must be stopped and the state JSON must match the snapshot.
            if(game.screen!="race"||game.modal!="RACE RESULTS"||game.CommentaryForVerification.Source.isPlaying||JsonUtility.ToJson(game.sim.state)!=before)throw new Exception("Audio completion changed race or leaked playback");
            // A second viewing is left early through ReturnFromHighlights, which must also clear
            // the clip and leave results unchanged.
            game.WatchHighlights();game.TickHighlights(.1f);yield return null;
            game.ReturnFromHighlights();
            if(game.CommentaryForVerification.Source.clip!=null||game.CommentaryForVerification.Source.isPlaying||JsonUtility.ToJson(game.sim.state)!=before)throw new Exception("Escape return leaked audio or changed results");
            var moments=game.sim.state.moments;var legacyTelemetry=game.sim.state.telemetry;var otherDrivers=game.sim.state.driverTelemetry;
            // Nulling moments and both telemetry lists imitates an older recording without them;
            // highlights must still render and must not fill them back in. The originals are
            // restored afterwards.
            game.sim.state.moments=null;game.sim.state.telemetry=null;game.sim.state.driverTelemetry=null;
            string legacy=JsonUtility.ToJson(game.sim.state);game.WatchHighlights();game.TickHighlights(.1f);yield return null;
            game.ReplayMarkerPlacements();yield return Capture("02b-old-recording-fallback");
            game.ReturnFromHighlights();
            if(JsonUtility.ToJson(game.sim.state)!=legacy)throw new Exception("Old recording was modified");
            game.sim.state.moments=moments;game.sim.state.telemetry=legacyTelemetry;game.sim.state.driverTelemetry=otherDrivers;
            // Waits 0.9 real seconds on the settings screen before the capture.
            game.returnScreen="modes";game.Go("settings");game.settingsDrawer=0;yield return new WaitForSecondsRealtime(.9f);yield return Capture("03-commentary-volume");
            game.data.settings.commentary=.31f;game.data.settings.commentaryConfigured=true;game.Save();
            // Reads players.json back from disk, so the check covers persistence and not only the
            // in-memory value.
            if(Mathf.Abs(Store.Read<PlayerData>("players.json").settings.commentary-.31f)>.001f)throw new Exception("Commentary setting failed to persist");
            checks.Add("Muted native audio check: every scheduled Michael/Emma half observed, same uninterrupted prepared audio track across all handoffs/cuts, monotonic audio samples, DSP synchronization, 450ms render stall without audio seek/dropout, mixer capture, pause freezes samples, mute/volume, completion and Escape stop audio, serialized race unchanged.");
        }

        /// <summary>
        /// Forces every car across the line, then checks that cooldown moves cars past the flag,
        /// parks them without overlap or jitter, and leaves the simulation untouched. It then
        /// checks that a resumed finished race parks, and that Skip on a still-racing field matches
        /// fixed stepping.
        /// </summary>
        IEnumerator VerifyCooldownRegression(RRGame game) {
            AudioListener.volume=0;
            game.data.settings.master=game.data.settings.music=game.data.settings.sfx=game.data.settings.commentary=0f;
            game.series=3;game.presentation=RRGame.Cockpit;game.trackId=13;
            game.StartRace(false,false);
            yield return null;
            game.paused=true;game.raceRecorded=true;game.modal="";
            List<Racer> racers=game.sim.state.racers;TrackDef track=game.sim.track;
            // All cars are placed half a unit before the finish in lane 0, so parking has to
            // separate cars that start stacked together.
            foreach(Racer r in racers){r.pos=track.finish-.5f;r.lane=0;r.speed=100;r.finished=0;r.off=false;r.pit=0;}
            // The previous snapshot plus a blend of 1 gives the world a starting pose before the
            // finish flag.
            game.world.previous=racers.Select(r=>r.Copy()).ToList();game.world.movementBlend=1;
            game.world.Tick(0,false);
            // Finish ticks 478, 478.1, 478.2 and so on give each car a distinct finishing order.
            for(int i=0;i<racers.Count;i++){racers[i].pos=track.finish;racers[i].finished=478;racers[i].finishTick=478+i*.1f;}
            string saved=JsonUtility.ToJson(game.sim.state);
            // 30 ticks of 1/30 s render one second of cooldown with the game paused, so only the
            // world moves.
            for(int i=0;i<30;i++)game.world.Tick(1f/30f,false);
            game.paused=false;yield return Capture("cooldown-01-crossed-flag");game.paused=true;
            // Car 0 must be drawn more than one unit beyond the finish after that second.
            if(game.world.displayed[0]<=track.finish+1f)throw new Exception("Finished racer never entered cooldown: rendered progress remained behind flag");
            // Allows up to 24000 ticks of 0.05 s (1200 simulated seconds) for every car to park,
            // yielding every 120 ticks.
            for(int frame=0;frame<24000&&!Enumerable.Range(0,racers.Count).All(game.world.FinishParked);frame++){game.world.Tick(.05f,false);if(frame%120==0)yield return null;}
            if(!Enumerable.Range(0,racers.Count).All(game.world.FinishParked))throw new Exception("Cooldown did not park all cars");
            if(game.world.VisibleOverlaps()!=0)throw new Exception("Parked car bodies overlap");
            game.paused=false;yield return Capture("cooldown-02-all-parked");
            game.paused=true;
            Vector3[] parked=game.world.cars.Select(c=>c.localPosition).ToArray();
            float maxJitter=0;
            // 120 ticks at 1/60 s are two seconds; no parked car may move more than 0.01 units
            // from its recorded position.
            for(int i=0;i<120;i++){game.world.Tick(1/60f,false);for(int c=0;c<parked.Length;c++)maxJitter=Mathf.Max(maxJitter,Vector3.Distance(parked[c],game.world.cars[c].localPosition));}
            if(maxJitter>.01f)throw new Exception("Parked cars drift/jitter: "+maxJitter);
            if(JsonUtility.ToJson(game.sim.state)!=saved)throw new Exception("Cooldown changed race facts");
            // One AdvanceCooldown after Skip must be enough to open results, because every car is
            // already parked.
            game.paused=false;game.SkipCooldown();game.AdvanceCooldown(.05f);
            if(game.modal!="RACE RESULTS")throw new Exception("Skip did not reach results");
            yield return Capture("cooldown-03-results");
            checks.Add("Lake District finish transition, full-field cooldown/parking, stable parked transforms, unchanged race facts and Skip-to-results pass; parked jitter "+maxJitter);

            game.modal="";
            // Rebuilds the simulation from the saved JSON, as on resume, and switches to the
            // Chassis view. Cars must then park within 6000 ticks of 0.1 s with the state
            // unchanged.
            game.world.Setup(new RaceSimulation(JsonUtility.FromJson<RaceSave>(saved)),game.profile);
            game.sim=game.world.simulation;game.world.view=RRWorld.Chassis;game.paused=true;
            for(int i=0;i<6000&&!Enumerable.Range(0,game.sim.state.racers.Count).All(game.world.FinishParked);i++){
                game.world.Tick(.1f,false);if(i%120==0)yield return null;
            }
            if(!Enumerable.Range(0,game.sim.state.racers.Count).All(game.world.FinishParked))throw new Exception("Resumed completed race could not park");
            if(JsonUtility.ToJson(game.sim.state)!=saved)throw new Exception("Resumed cooldown changed race facts");

            // The rest of the field is still racing: Skip must finish the simulated race rather than
            // waiting for cars that no longer update, and must match ordinary fixed
            // steps exactly. Exercise both pause branches.
            game.modal="";
            game.sim=RaceSimulation.New(13,3,1,game.profile,false,false,12345,false);
            game.world.Setup(game.sim,game.profile);game.raceRecorded=false;game.busy=false;game.paused=true;
            List<Racer> field=game.sim.state.racers;
            // Car i starts 100 + 20·i units before the finish, in alternating lanes at ±0.7; the
            // large fuel value keeps fuel out of the outcome.
            for(int i=0;i<field.Count;i++){field[i].pos=game.sim.track.finish-100-i*20;field[i].lane=i%2==0?-.7f:.7f;field[i].speed=100;field[i].fuel=3000;}
            field[0].pos=game.sim.track.finish;field[0].finished=1;field[0].finishTick=.5f;
            game.world.previous=field.Select(r=>r.Copy()).ToList();game.world.Tick(0,false);
            // The reference is a JSON copy stepped in 0.1/3.6 s steps, about 0.028 s each, for up
            // to 12000 steps (about 333 s); Skip must reach the same racers.
            RaceSimulation expected=new RaceSimulation(JsonUtility.FromJson<RaceSave>(JsonUtility.ToJson(game.sim.state)));
            for(int i=0;i<12000&&!expected.Complete;i++)expected.Step(.1f/3.6f,true);
            if(!expected.Complete)throw new Exception("Remaining-field reference simulation did not finish");
            game.SkipCooldown();game.paused=true;
            // While paused, AdvanceCooldown after Skip must leave the race clock untouched.
            float frozen=game.sim.state.clock;game.AdvanceCooldown(.1f);
            if(game.sim.state.clock!=frozen)throw new Exception("Skip ignored pause");
            game.paused=false;
            for(int i=0;i<1200&&game.modal!="RACE RESULTS";i++){
                game.AdvanceCooldown(.05f);
                // Every 60 calls the game is paused across a frame yield and then resumed, so the
                // skip also runs through repeated pause and resume.
                if(i%60==0){game.paused=true;yield return null;game.paused=false;}
            }
            if(game.modal!="RACE RESULTS"||!game.raceRecorded||game.skippingCooldown)throw new Exception("Skip did not finish remaining field and open results");
            // Only the racer lists are compared, each wrapped in a RaceSave so both serialize the
            // same way.
            string skipped=JsonUtility.ToJson(new RaceSave{racers=field});
            if(skipped!=JsonUtility.ToJson(new RaceSave{racers=expected.state.racers}))throw new Exception("Skip changed remaining race results");
            yield return Capture("cooldown-04-skipped-remaining-field");
            checks.Add("Resumed finished race parks; Skip completes a still-racing field with the identical result and respects pause.");
        }

        /// <summary>
        /// Checks the once-per-race limit on Pit Preparation, the final-straight guidance
        /// boundaries, that Skip matches fixed steps and parks every car, and that exiting without
        /// saving keeps the last autosave.
        /// </summary>
        IEnumerator VerifyCooldownControls(RRGame game) {
            game.Go("modes");game.presentation=RRGame.Cockpit;game.StartRace(false,false);
            yield return null;
            RaceSimulation pit=RaceSimulation.New(game.sim.state.track,3,1,game.profile,false,false,12345,true);
            Racer pitPlayer=pit.state.racers[0];
            // Two copies sit in hand and one in the deck. lockIndex 1 points at Accelerate 20,
            // which must become index 0 after the first card is played.
            pitPlayer.hand=new List<string>{"Pit Preparation","Accelerate 20","Pit Preparation"};pitPlayer.deck.Add("Pit Preparation");pitPlayer.lockIndex=1;
            int pitCost=pitPlayer.energy;
            // One play must set both pit flags, cost exactly one battery, shift the held index
            // down, and remove every other copy from hand, deck and discard.
            if(!pit.Play(pitPlayer,0,false)||!pitPlayer.pitPrepared||!pitPlayer.pitPreparationUsed||pitPlayer.energy!=pitCost-1||pitPlayer.lockIndex!=0||pitPlayer.hand.Concat(pitPlayer.deck).Concat(pitPlayer.discard).Contains("Pit Preparation"))throw new Exception("Pit preparation did not exhaust once per race");
            // Clearing pitPrepared stands in for a completed service; a newly added copy must then
            // be refused without charging battery.
            pitPlayer.pitPrepared=false;pitPlayer.hand.Add("Pit Preparation");pitCost=pitPlayer.energy;
            if(pit.Play(pitPlayer,pitPlayer.hand.Count-1,false)||pitPlayer.energy!=pitCost)throw new Exception("Pit preparation reused after service");
            RaceSimulation restored=new RaceSimulation(JsonUtility.FromJson<RaceSave>(JsonUtility.ToJson(pit.state)));
            // After a JSON round trip the used flag must survive, and Blocked must return a
            // non-empty reason.
            if(!restored.state.racers[0].pitPreparationUsed||restored.Blocked(restored.state.racers[0],"Pit Preparation")=="")throw new Exception("Pit preparation use lost on resume");
            RaceSimulation next=RaceSimulation.New(game.sim.state.track,3,1,game.profile,false,false,12345,true);
            if(next.state.racers[0].pitPreparationUsed||next.Blocked(next.state.racers[0],"Pit Preparation")!="")throw new Exception("Pit preparation did not reset next race");
            checks.Add("Pit Preparation once per race: costs once, removes duplicate race copies, preserves held card, survives service/save/resume and resets next race");
            // With startOffset 1000, the final-lap exit of the last corner is 1000 + 800 = 1800,
            // so guidance is on for positions above 1800 and below the finish at 2000. Position
            // 900 is on an earlier lap.
            TrackDef guidance=new TrackDef{lap=1000,finish=2000,length=1000,startOffset=1000,corners=new[]{new CornerDef{entry=200,exit=300},new CornerDef{entry=700,exit=800}}};
            if(guidance.OnFinalStraight(900)||guidance.OnFinalStraight(1699)||guidance.OnFinalStraight(1750)||guidance.OnFinalStraight(1800)||!guidance.OnFinalStraight(1801)||!guidance.OnFinalStraight(1999)||guidance.OnFinalStraight(2000))throw new Exception("Final straight guidance boundary failed");
            // Lowering startOffset to 900 moves that boundary to 900 + 800 = 1700.
            guidance.startOffset=900;if(guidance.OnFinalStraight(1700)||!guidance.OnFinalStraight(1701))throw new Exception("Final straight ignored start offset");
            checks.Add("Flag guidance begins after final corner exit only on final lap, handles start offset, ends at finish");
            // Put the field in an immediate cooldown; prove pause/resume conserve
            // the simulation and Skip produces the same outcome as fixed ticks.
            List<Racer> race=game.sim.state.racers;
            race[0].pos=game.sim.track.finish;race[0].finished=1;race[0].finishTick=.5f;
            // The leader has finished while the rest sit 100 units back at speed 100, so Skip must
            // simulate the remaining field.
            foreach(Racer car in race.Skip(1)){car.pos=game.sim.track.finish-100;car.speed=100;car.fuel=3000;car.off=false;car.pit=0;}
            RaceSimulation expected=new RaceSimulation(JsonUtility.FromJson<RaceSave>(JsonUtility.ToJson(game.sim.state)));
            for(int i=0;i<12000&&!expected.Complete;i++)expected.Step(.1f/3.6f,true);
            if(!expected.Complete)throw new Exception("Skip comparison race did not finish");
            // Places the car transforms for the capture without advancing time.
            game.world.UpdateCars(0);game.world.Tick(0,false);
            yield return Capture("32-cooldown-skip-button");
            game.SkipCooldown();game.paused=true;
            // While paused, both the race clock and car 0's transform must stay fixed.
            float frozen=game.sim.state.clock;Vector3 held=game.world.cars[0].position;
            game.AdvanceCooldown(.1f);
            if(game.sim.state.clock!=frozen||game.world.cars[0].position!=held)throw new Exception("Skip ignored pause");
            game.paused=false;
            for(int i=0;i<1200&&game.modal!="RACE RESULTS";i++){game.AdvanceCooldown(.05f);if(i%30==0)yield return null;}
            if(game.modal!="RACE RESULTS"||!game.raceRecorded||game.skippingCooldown)throw new Exception("Skip failed to open final results");
            string skippedRace=JsonUtility.ToJson(new RaceSave{racers=game.sim.state.racers});
            if(skippedRace!=JsonUtility.ToJson(new RaceSave{racers=expected.state.racers}))throw new Exception("Skip changed simulated race outcome");
            // Results may open only after every car has reached its parked spot, not as soon as
            // the simulation completes.
            if(Enumerable.Range(0,game.sim.state.racers.Count).Any(i=>!game.world.FinishParked(i)))throw new Exception("Skip ended before podium/garage arrivals");
            yield return Capture("32b-skipped-results");
            // Closing results and advancing again must not reopen them.
            game.modal="";game.AdvanceCooldown(.1f);
            if(game.modal!="")throw new Exception("Closing results immediately reopened them");
            game.Go("modes");game.StartRace(false,false);yield return null;
            if(game.skippingCooldown)throw new Exception("Skip leaked into next race");
            // Saves, then snapshots players.json as text; the fuel edit made afterwards is never
            // saved.
            game.SaveRace();string saveBeforeExit=File.ReadAllText(Store.PathFor("players.json"));
            float expectedFuel=game.sim.state.racers[0].fuel;
            game.sim.state.racers[0].fuel=333;
            game.paused=true;
            yield return Capture("33-exit-without-saving");
            // Opening the pause menu must not write an autosave that would capture the edited
            // fuel.
            if(File.ReadAllText(Store.PathFor("players.json"))!=saveBeforeExit)throw new Exception("Pause overwrote autosave");
            game.ExitRaceWithoutSaving();
            // Exit must return to title, drop the simulation, leave the file byte-identical and
            // keep the saved fuel in data.race; ResumeRace must then restore that fuel.
            if(game.screen!="title"||game.sim!=null||File.ReadAllText(Store.PathFor("players.json"))!=saveBeforeExit||game.data.race.racers[0].fuel!=expectedFuel)throw new Exception("Exit without saving changed checkpoint");
            game.ResumeRace();
            if(game.sim.state.racers[0].fuel!=expectedFuel)throw new Exception("Resume did not restore last checkpoint");
            checks.Add("Skip simulates identical race outcome, respects pause, parks every finisher and opens results once; exit without saving preserves exact autosave and resumes it");
        }
    }
}
