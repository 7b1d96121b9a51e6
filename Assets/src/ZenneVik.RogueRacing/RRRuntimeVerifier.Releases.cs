/*
 * Runs scripted release checks as Unity coroutines that drive a live RRGame directly: they set up
 * fixtures, step the simulation and world by hand, capture screenshots, and report failures
 * through Check or by throwing. Each release routine first sets validationFreeze and then chains
 * its sub-checks with yield return, so one finishes before the next begins. VerifyRelease036 ends
 * by swapping in a fresh profile and running VerifyRelease035. Results collect in the shared
 * checks list and in files under output. Later steps depend on state left by earlier ones, such as
 * a selection built before a transform or a duplicate made before an undo, so reordering them
 * changes the counts being checked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ZenneVik.RogueRacing
{
    public partial class RRRuntimeVerifier : MonoBehaviour
    {
        /// <summary>
        /// Runs decorator editing, turn-based pit handling with replay, a full field race to
        /// results, responsiveness, and help and tutorial captures, in that order, on one game
        /// instance.
        /// </summary>
        private IEnumerator VerifyRelease033(RRGame game)
        {
            // The freeze stays on for most of the routine. It is lifted only around
            // VerifyResponsiveness and before VerifyTraining, so those two run unfrozen.
            game.validationFreeze = true;
            game.data.settings.master = 0f;
            AudioListener.volume = 0f;
            game.profile.accessMode = RRAccessMode.ExtraGarages;
            game.profile.name = "Robin";

            Check(!RRLocalPlaytest.Enabled, "Experimental controls enabled in public build");
            game.Go("home");
            yield return Capture("01-public-menu");

            // Decorator: edit existing scenery, place, group, undo/redo and save.
            game.OpenDecorator(false, 5);
            yield return null;
            // One world tick after opening the decorator lets any race overlay switch on, so a
            // leaked corner highlight is caught by the next check.
            game.world.Tick(0.01f, false);
            Check(!game.world.GetComponentsInChildren<LineRenderer>().Any(line => line.name == "Next corner highlight" && line.enabled), "Race corner overlay leaked into decorator");
            Check(game.DecorationItems.Count > 5, "Existing scenery not editable");
            // The predicate shows that DecorationItems can hold deleted entries, so the first live
            // piece is picked.
            RRGame.Decoration existing = game.DecorationItems.First(d => !d.deleted);
            game.SelectDecoration(existing.id, false);
            Vector3 oldPosition = existing.position;
            // The translation (3, 0, 2) has a length of about 3.61, well over the one-unit move
            // the next check requires.
            game.TransformDecorations(new Vector3(3f, 0f, 2f), 25f, new Vector3(1.2f, 1.1f, .9f));
            Check(Vector3.Distance(game.DecorationItems.First(d => d.id == existing.id).position, oldPosition) > 1f, "Existing piece cannot move");
            // && short-circuits, so if the first placement fails the second never runs. Both
            // pieces are appended to the list, which the next line relies on by reading the last
            // two entries.
            Check(game.PlaceDecoration(new Vector3(15, 0, 30), 0, 0) && game.PlaceDecoration(new Vector3(18, 0, 30), 11, 0), "Exact-position placement failed");
            RRGame.Decoration first = game.DecorationItems[game.DecorationItems.Count - 2], second = game.DecorationItems[game.DecorationItems.Count - 1];
            game.SelectDecoration(first.id, false);
            // The second call passes true and the first call passes false. The group check below
            // needs both pieces to end up in the same non-empty group.
            game.SelectDecoration(second.id, true);
            game.GroupDecorations(false);
            string group = first.group;
            Check(!string.IsNullOrEmpty(group) && group == second.group, "Grouping failed");
            Vector3[] before = game.DecorationItems.Where(d => d.group == group).Select(d => d.position).ToArray();
            float distanceBefore = Vector3.Distance(before[0], before[1]);
            // A uniform 1.25 scale must scale the spacing by the same factor, while a 90 degree
            // turn leaves distances unchanged. For example, if the pieces are 3 units apart before
            // the transform, they must end up 3.75 apart within 0.001.
            game.TransformDecorations(new Vector3(2f, 0f, 1f), 90f, Vector3.one * 1.25f);
            RRGame.Decoration[] after = game.DecorationItems.Where(d => d.group == group).ToArray();
            Check(Mathf.Abs(Vector3.Distance(after[0].position, after[1].position) - distanceBefore * 1.25f) < .001f, "Group scaling lost relative spacing");
            // Each step in the undo/redo chain below is checked against this count. Duplicate adds
            // 2, undo returns to the count, redo (true) adds 2, delete removes 2, and undo
            // restores them, leaving the count plus 2 at save time.
            int countBeforeDuplicate = game.DecorationItems.Count;
            game.DuplicateDecorations();
            Check(game.DecorationItems.Count == countBeforeDuplicate + 2, "Group duplication failed");
            game.UndoDecoration(false);
            Check(game.DecorationItems.Count == countBeforeDuplicate, "Undo duplicate failed");
            game.UndoDecoration(true);
            Check(game.DecorationItems.Count == countBeforeDuplicate + 2, "Redo duplicate failed");
            game.DeleteDecorations();
            Check(game.DecorationItems.Count == countBeforeDuplicate, "Delete selection failed");
            game.UndoDecoration(false);
            Check(game.DecorationItems.Count == countBeforeDuplicate + 2, "Undo deletion failed");
            Check(game.SaveDecoration(), "Decorator save failed");
            // This snapshots the saved file as JSON. Reopening and saving again must produce an
            // identical string, which catches any drift in stored transforms.
            string exactJson = JsonUtility.ToJson(Store.Read<RRGame.DecorationFile>("decoration-5.json"));
            game.LeaveDecorator();
            game.OpenDecorator(false, 5);
            Check(game.DecorationItems.Count == countBeforeDuplicate + 2, "Reopening duplicated or lost scenery");
            Check(game.SaveDecoration() && exactJson == JsonUtility.ToJson(Store.Read<RRGame.DecorationFile>("decoration-5.json")), "Scenery transforms changed on reopen");
            // This frames the camera on the last piece at zoom 15 before the decorator capture.
            RRGame.Decoration focus = game.DecorationItems.Last(); game.SelectDecoration(focus.id, false); game.world.focus = focus.position; game.world.zoom = 15f; game.world.Tick(.1f, false); yield return Capture("02-direct-decorator");
            checks.Add("Existing scenery editing, exact placement, group transform, duplicate/delete, undo/redo, save/reopen");

            // Top series uses the released turn-based pit rules.
            game.Go("modes"); game.series = 1; game.StartRace(false, false);
            // Series 1 is checked only for turn mode and pit rules version 1. The detailed pit
            // fixture then uses series 3 on track 5.
            Check(!game.sim.state.realTime && game.sim.state.pitRulesVersion == 1, "Top series did not use released turn-based pit rules");
            game.data.settings.testContinuous = false;
            game.trackId = 5; game.series = 3; game.presentation = RRGame.Cockpit; game.StartRace(false, false);
            // The field is cut down to the player alone, and the world is set up again so it
            // matches the one-car list.
            game.sim.state.racers = game.sim.state.racers.Take(1).ToList();
            game.world.Setup(game.sim, game.profile);
            var p = game.sim.state.racers[0];
            // A fixed hand, energy 5 and grip 60 make the card capture repeatable.
            p.hand = new List<string> { "Boost", "Brake 60", "Grip", "Charge 1", "Fuel" };
            p.energy = 5; p.grip = 60;
            game.world.Tick(0f, false);
            yield return Capture("03-clean-cards-hints-shown");
            Check(game.sim.state.pitRulesVersion == 1 && !game.sim.state.realTime, "New offline pit rules or turn mode incorrect");

            // Deterministic fixture: no obstacle cards.
            game.sim.state.obstaclesEnabled = false;
            // Obstacle cards are removed from the deck, discard and hand so no obstacle card can
            // be drawn into the fixture.
            p.obstacles = null;
            p.deck.RemoveAll(RRObstacles.Is);
            p.discard.RemoveAll(RRObstacles.Is);
            p.hand.RemoveAll(RRObstacles.Is);

            // Full visible pit from the player's control, through service/exit, and during replay.
            p.pos = game.sim.track.lap - game.sim.track.PitEntryOffset - 65f;
            p.lane = -.5f; p.speed = p.targetSpeed = 100f; p.grip = 100;
            game.world.Setup(game.sim, game.profile);
            // This presses pit from the player's control. The check requires a two-turn approach
            // plan.
            game.Pit();
            Check(p.pitApproach?.turns == 2, "Player pit button did not prepare two actions");
            var samples = new List<string>();
            // The loop runs for at most 15 turns and breaks as soon as phase 3 is captured. Each
            // turn steps the sim by 0.5, then animates 76 frames with blend 0 to 1 at 1/60 s,
            // yielding on every fifth frame.
            for (int turn = 0; turn < 15; turn++)
            {
                game.world.BeginMove(); game.sim.Step(.5f, false);
                for (int f = 0; f <= 75; f++) { game.world.movementBlend = f / 75f; game.world.UpdateCars(1f / 60f); if (f % 5 == 0) yield return null; }
                game.world.Tick(0f, false);
                // Each CSV row is elapsed, distance and phase for every turn the car is in a pit
                // visit.
                if (p.pitVisit != null) samples.Add(p.pitVisit.elapsed + "," + p.pitVisit.distance + "," + p.pitVisit.phase);
                if (turn == 2) yield return Capture("05-pit-entry-route");
                if (p.pitVisit?.phase == RRPit.Work) yield return Capture("06-pit-service");
                // Phase 3 is the value this routine treats as the pit exit, both for the capture
                // and for the check after the loop.
                if (p.pitVisit?.phase == 3) { yield return Capture("07-pit-exit"); break; }
            }
            Check(p.pitVisit?.phase == 3, "Native pit visit did not exit");
            File.WriteAllLines(Path.Combine(output, "pit-samples.csv"), samples);
            var sim = game.sim; var replay = new RRReplayPath(sim.state, sim.track);
            // This finds the first replay frame where car 0 is in the Work phase. The check needs
            // an index above 0, so a match at frame 0 does not count.
            int pitFrame = sim.state.replayFrames.FindIndex(f => f.cars[0].pitVisit?.phase == RRPit.Work); Check(pitFrame > 0, "Pit replay fixture missing");
            game.world.PrepareReplay(); var frame = sim.state.replayFrames[pitFrame];
            // Only car 0 gets a pose, taken from the replay path at that frame's time, and the
            // single replay tick must leave its object active.
            game.world.ReplayPoses = new RRCarPose?[] { replay.ProgressivePose(0, pitFrame, frame.time) };
            game.world.TickReplay(.016f, true);
            Check(game.world.cars[0].gameObject.activeSelf, "Pit car hidden during replay");
            game.world.cameraMain.orthographic = true; game.world.cameraMain.orthographicSize = 11f;
            // The orthographic camera sits at an offset of (-10, 20, -10) from the car in world
            // space and looks at it, so the replayed pit car fills the shot.
            game.world.cameraMain.transform.position = game.world.root.TransformPoint(game.world.cars[0].localPosition) + new Vector3(-10f, 20f, -10f);
            game.world.cameraMain.transform.LookAt(game.world.cars[0]);
            game.screen = "local-verify-blank"; // a local automation screen adds no production UI
            yield return Capture("08-pit-replay-visible");
            checks.Add("Pit button two-action plan, route/service/exit, replay car stays visible");

            // Full turn-based field race through to the results screen.
            game.Go("modes");
            game.data.settings.testContinuous = false;
            game.StartRace(false, false);
            Check(!game.sim.state.realTime, "Switch did not restore turn based play");
            // The field is set to recorded so this test race is not written as a real result.
            game.raceRecorded = true; // offline result fixture; must never be saved to a real profile
            // Every car, including the player, is planned by AI. The race stops when complete or
            // after 600 turns, and yields once every 20 turns (after turn index 19, 39 and so on).
            for (int turn = 0; !game.sim.Complete && turn < 600; turn++)
            {
                foreach (var car in game.sim.state.racers) game.sim.PlanAI(car);
                game.sim.Step(.5f, false);
                if ((turn + 1) % 20 == 0) yield return null;
            }
            Check(game.sim.Complete, "Debrief fixture field did not finish");
            game.modal = "RACE RESULTS";
            yield return Capture("10-podium-card-counts");
            checks.Add("Public turn-based mode, clean card faces and top-three card totals rendered from completed race");
            game.modal = "";
            // The freeze is cleared for the responsiveness pass and set again for the help
            // captures afterwards.
            game.validationFreeze = false;
            yield return VerifyResponsiveness(game);
            game.validationFreeze = true;

            // Help pages and tutorial captures.
            game.OpenHowToPlay(); game.helpIndex=0; yield return Capture("help-two-lap-training");
            game.helpIndex=4; yield return Capture("help-pits"); game.helpIndex=12; yield return Capture("help-decorator"); game.modal="";
            yield return CaptureTutorialPages(game);
            game.validationFreeze = false;
            yield return VerifyTraining(game);
        }

        // Release 0.1.35 gates, also run as part of the 0.1.36 checks.
        private IEnumerator VerifyRelease035(RRGame game)
        {
            // The routine throws at once unless the app version is one of the two listed and the
            // stint preview flags are in the released state.
            if ((Application.version != "0.1.35" && Application.version != "0.1.36") || !RRStintPreview.Enabled || RRStintPreview.IsPreview) throw new Exception("Release feature gate mismatch");
            // In the guide-only mode, this regenerates the corner guide image and ends the
            // coroutine with yield break, skipping all the other checks.
            if (Environment.GetEnvironmentVariable("RR_RELEASE035_GUIDE_ONLY") == "1")
            {
                game.validationFreeze=true; game.raceRecorded=true; game.modal=""; game.tutorialPage=null;
                game.sim=RaceSimulation.New(1,3,3,game.profile,false,false,12345,false); game.sim.state.racers=game.sim.state.racers.Take(1).ToList();
                var guideCar=game.sim.state.racers[0]; var guideCorner=game.sim.track.corners[0];
                // The car starts 2 units before the first corner's entry at speed 240 with zero
                // grip, so a single 0.5 step should put it off track with a recorded runoff. The
                // next line throws if it does not.
                guideCar.pos=game.sim.track.Entry(guideCorner)-2; guideCar.speed=guideCar.targetSpeed=240; guideCar.grip=0;
                game.world.Setup(game.sim,game.profile); game.world.view=RRWorld.Chase; game.world.BeginMove(); game.sim.Step(.5f,false);
                if(!guideCar.off || guideCar.runoff==null)throw new Exception("Corner guide needs an actual recorded runoff");
                yield return MakeCornerExample(game, guideCorner);
                // This overwrites any existing guide image with the new capture.
                File.Copy(Path.Combine(output,"tutorial-example-corner-control.png"),Path.Combine(RRGame.GuideFolder,"04-corner-control.png"),true);
                checks.Add("Corner guide regenerated with current card costs, use marks and no clean-corner battery reward");
                yield break;
            }
            game.validationFreeze = true;
            game.StintReviewShop(); game.StintReviewUpgrade();
            // Give every saved team upgrades; the test stint must ignore them.
            foreach(var t in game.profile.run.teams)
            {
                t.straight = 20;
                t.recharge = 15;
            }
            game.modal="";
            game.StartTestStint();
            if(game.sim.state.racers.Any(c=>c.straightTier!=0 || c.rechargeTier!=0))throw new Exception("Practice inherited retired team bonuses");
            game.ReturnFromTestStint();
            checks.Add("Deck test stint also ignores saved team upgrades");
            yield return VerifyBatterySupply035(game);
            game.modal="";
            yield return VerifyStint035(game);
            game.modal="";
            yield return VerifySections035(game);
            game.modal="";
            yield return VerifyHud034(game);
            game.modal="";
            game.validationFreeze=true;
            yield return VerifyTraining(game);
            game.modal="";
            game.StintReviewShop();
            yield return Capture("release-packs-only");
            game.OpenHowToPlay(); game.helpIndex=7; yield return Capture("release-career-help");
            checks.Add("Published feature gates, automatic pits/card pool, editor groups/tunnels, HUD, current driving guide and two-lap training verified together");
        }

        // Release 0.1.36 gates: Hybrid starter, required pit decision, and the
        // prior 0.1.35 gates run again on a fresh profile.
        private IEnumerator VerifyRelease036(RRGame game)
        {
            // This throws unless the version and all three preview flags match the public setup.
            if(Application.version!="0.1.36"||RRStintPreview.IsPreview||RRLocalPlaytest.Enabled||!RRRequiredPitPreview.Enabled)throw new Exception("036 public gates");
            game.validationFreeze=true;
            game.profile.tutorialComplete=true; game.profile.accessMode=RRAccessMode.ExtraGarages;
            CareerRules.Begin(game.profile,3);
            game.Go("career"); yield return Capture("036-career");
            game.ReviewHybridStarter(); yield return Capture("036-hybrid-starter");
            // The Hybrid starter review must leave exactly 25 cards in editDeck.
            if(game.editDeck.Count!=25)throw new Exception("Public career did not grant Hybrid 25");
            game.Go("modes");
            yield return VerifyPitDeck036(game);
            // The race and sim are cleared, and the profile list is reduced to one new active
            // profile, so VerifyRelease035 starts with no earlier career state.
            game.sim=null; game.data.race=null;
            game.profile=CareerRules.NewProfile("Unity Test Driver");
            game.profile.accessMode=RRAccessMode.ExtraGarages; game.profile.tutorialComplete=true;
            game.data.profiles.Clear(); game.data.profiles.Add(game.profile); game.data.active=game.profile.id;
            game.Go("modes");
            yield return VerifyRelease035(game);
            checks.Add("Public036 Hybrid25 career, required pit completion, no comparison profiles or real-time; integrated prior resource/editor/HUD/tutorial checks");
        }

        /// <summary>
        /// This measures frame and handler timings in two fixtures and writes them to
        /// responsiveness.txt. It then checks off-track recovery in a clear gap and in a blocked
        /// gap.
        /// </summary>
        private IEnumerator VerifyResponsiveness(RRGame game)
        {
            UnityEngine.AudioListener.volume = 0f;
            game.data.settings.commentary = game.data.settings.sfx = game.data.settings.music = game.data.settings.master = 0;
            game.series=3; game.presentation=RRGame.Cockpit; game.trackId=1; game.StartRace(false,false);
            // The race is set to recorded so SaveRace timing below does not serialise this fixture
            // as a real result.
            game.raceRecorded=true; game.modal=""; // never serialise the performance fixture
            // Optionally apply the published renderer profile.
            if(System.Environment.GetEnvironmentVariable("RR_HIGH_DETAIL_REVIEW")=="1")RRDisplay.Apply(game.data.settings);
            // Sixty frames let the scene settle before any timing starts.
            for(int f=0; f<60; f++) yield return null;
            var results=new List<string>();
            var wheel=game.world.GetComponentsInChildren<RRWheelScreen>().First(c=>!c.overlay);
            // LateUpdate is non-public, so it is fetched by reflection and invoked directly to
            // time it on its own.
            var lateUpdate=typeof(RRWheelScreen).GetMethod("LateUpdate",BindingFlags.Instance|BindingFlags.NonPublic);
            // First pass measures the grid; second pass measures after twenty simulated turns.
            for(int warm=0; warm<2; warm++)
            {
                if(warm==1)
                {
                    // Only the second pass advances the race. It times up to 20 steps, stopping
                    // early if the race completes.
                    var simMs=new List<double>();
                    for(int turn=0; turn<20 && !game.sim.Complete; turn++)
                    {
                        game.sim.PlanAI(game.sim.state.racers[0]);
                        var timer=Stopwatch.StartNew(); game.sim.Step(.5f,true); simMs.Add(timer.Elapsed.TotalMilliseconds);
                    }
                    // Statistics are read by index after sorting. With 20 samples, the median is
                    // index 10 and p95 is index 19, which is also the maximum.
                    simMs.Sort(); results.Add("GO simulation ms median/p95/max: "+simMs[simMs.Count/2].ToString("F3")+" / "+simMs[(int)(simMs.Count*.95)].ToString("F3")+" / "+simMs.Last().ToString("F3"));
                    // previous is set to copies of the current racers with blend 1, so the world
                    // draws the stepped positions without interpolating from an older pose.
                    game.world.previous=game.sim.state.racers.Select(r=>r.Copy()).ToList(); game.world.movementBlend=1;
                    for(int f=0; f<30; f++) yield return null;
                }
                var me=game.sim.state.racers[0];
                // Keep card faces clean while measuring interaction width.
                me.hand=new List<string>{"Accelerate 20","Brake 20","Charge 1","Grip","Fuel"};
                // Clearing modal, paused and busy, then waiting five frames, lets the wheel accept
                // the clicks measured below.
                game.modal=""; game.paused=game.busy=false; for(int f=0; f<5; f++) yield return null;
                string label=warm==0 ? "grid" : "mid-race";
                results.Add(label+" world Tick ms: "+MeasureMedian(()=>game.world.Tick(1F/60F,false),60).ToString("F4"));
                results.Add(label+" wheel LateUpdate ms: "+MeasureMedian(()=>lateUpdate.Invoke(wheel,null),60).ToString("F4"));
                // selectedCard is reset before every sample so each call performs a real selection
                // instead of hitting a card that is already selected.
                results.Add(label+" raise card handler ms: "+MeasureMedian(()=>{game.selectedCard=-1; game.SelectCard(0);},100).ToString("F4"));
                game.selectedCard=-1;
                results.Add(label+" SaveRace ms: "+MeasureMedian(()=>game.SaveRace(),3).ToString("F4"));
                // The file is written on each pass, so grid results are kept even if the mid-race
                // pass throws.
                File.WriteAllLines(Path.Combine(output,"responsiveness.txt"),results);
                // Several full rendered frames while clicking the real current hand.
                var frames=new List<float>();
                // 180 frames with a click every 30 frames gives six clicks per pass. Each click
                // must select card 0 immediately, or the routine throws with the wheel state.
                for(int f=0; f<180; f++)
                {
                    if((f%30)==0)
                    {
                        game.selectedCard=-1;
                        var bounds=wheel.HandCardBounds(0);
                        wheel.CleanClick(bounds.center);
                        if(game.selectedCard!=0)throw new Exception("Card did not select immediately: "+label+" bounds "+bounds+" modal "+game.modal+" finished "+game.sim.state.racers[0].finished+" paused "+game.paused+" busy "+game.busy);
                    }
                    yield return null; frames.Add(Time.unscaledDeltaTime*1000);
                }
                // With 180 sorted frames, index 90 is the median, index 171 is p95 (0.95 × 180),
                // and index 179 is the maximum.
                frames.Sort(); results.Add(label+" rendered frame ms median/p95/max: "+frames[90].ToString("F3")+" / "+frames[171].ToString("F3")+" / "+frames[179].ToString("F3"));
            }
            File.WriteAllLines(Path.Combine(output,"responsiveness.txt"),results);
            game.selectedCard=-1; yield return Capture("responsive-wheel");
            checks.Add("Card selection handler responds immediately in grid and mid-race fixtures; timing details in responsiveness.txt.");

            // Off-track recovery: the first GO returns to a clear gap; a blocked
            // gap keeps the car off track until the gap opens again.
            game.sim=RaceSimulation.New(1,3,1,game.profile,false,false,721,false);
            game.data.race=game.sim.state;
            game.world.Setup(game.sim,game.profile);
            game.raceRecorded=true; game.modal=""; game.paused=false; game.busy=false;
            var player=game.sim.state.racers[0]; var track=game.sim.track;
            // The player starts at the first corner's entry, off track at lane 3.15 with zero
            // grip. Recovery passes when the absolute lane is at most 1.551 and the car is no
            // longer off.
            player.pos=track.Entry(track.corners[0]); player.off=true; player.offSide=1; player.lane=3.15f;
            player.speed=80; player.grip=0;
            for(int i=1; i<game.sim.state.racers.Count; i++)
            {
                var blocker=game.sim.state.racers[i];
                // Every other car is parked, stopped, at 40% of a lap plus 30 × i ahead of the
                // player, so the first recovery finds a clear gap.
                blocker.pos=player.pos+track.lap*0.4f+i*30; blocker.speed=0;
            }
            // This refreshes previous and updates the cars at zero delta, so the capture shows the
            // placed fixture and not the old poses.
            game.world.previous=game.sim.state.racers.Select(c=>c.Copy()).ToList(); game.world.UpdateCars(0);
            yield return Capture("recovery-01-off-track");
            game.Resolve(false);
            if(player.off || Mathf.Abs(player.lane)>1.551F) throw new Exception("First GO did not recover in clear gap");
            // The loop waits up to 400 frames for the recovery animation to clear busy.
            for(int f=0; f<400 && game.busy; f++) yield return null;
            if(game.busy) throw new Exception("Recovery animation did not complete");
            Vector3 cellPosition,cellForward;
            RRReplayMotion.Pose(track,player.pos,player.lane,out cellPosition,out cellForward);
            // The visible car must sit within 0.02 of the road pose raised by 0.065.
            if(Vector3.Distance(game.world.cars[0].localPosition,cellPosition+Vector3.up*0.065F)>0.02F)throw new Exception("Visible car did not return fully to road");
            // A dot product of at least 0.99 means the car's heading is within about 8 degrees of
            // the road direction.
            if(Vector3.Dot(game.world.cars[0].forward,cellForward)<.99F)throw new Exception("Recovered car faces sideways");
            yield return Capture("recovery-02-first-go-back-on-track");
            player.off=true; player.lane=3.15F;
            // The first other car is parked level with the player at lane 1.55, blocking the
            // recovery gap, so the next resolve must leave the player off track.
            var blocker2=game.sim.state.racers[1]; blocker2.pos=player.pos; blocker2.lane=1.55F; blocker2.speed=0;
            game.world.previous=game.sim.state.racers.Select(c=>c.Copy()).ToList(); game.world.UpdateCars(0);
            game.Resolve(false);
            if(!player.off)throw new Exception("Recovery passed through blocked gap");
            for(int f=0; f<400 && game.busy; f++) yield return null;
            yield return Capture("recovery-03-waiting-for-gap");
            // The blocker is moved 40% of a lap ahead, which opens the gap, before the next
            // resolve.
            blocker2.pos=player.pos+track.lap*0.4f; game.world.previous=game.sim.state.racers.Select(c=>c.Copy()).ToList(); game.world.UpdateCars(0);
            game.Resolve(false);
            for(int f=0; f<400 && game.busy; f++) yield return null;
            if(player.off || Mathf.Abs(player.lane)>1.551F)throw new Exception("Opening gap did not allow recovery");
            checks.Add("Native first-GO recovery returns visible car fully to road with forward heading; blocked gap waits and next clear GO recovers.");
        }
    }
}
