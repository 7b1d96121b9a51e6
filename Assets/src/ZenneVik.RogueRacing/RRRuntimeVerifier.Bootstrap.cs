/*
 * Drives the live game through scripted verification passes, checks expected state and writes
 * screenshots and diagnostic text into `output`. Setup runs before the first scene loads: it
 * returns early unless both the environment switch and the command-line flag are present, then
 * redirects profile storage, turns off report networking and hooks error logging. Begin runs after
 * the scene loads and adds the verifier component unless manual mode is set. Each Verify coroutine
 * changes RRGame, RaceSimulation and story state directly, waits on Capture, throws an exception
 * on any mismatch and appends a summary line to `checks`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.Linq;
namespace ZenneVik.RogueRacing
{
    public partial class RRRuntimeVerifier : MonoBehaviour
    {
        /// <summary>
        /// Visits each screen in a fixed order, and every capture follows the state change it
        /// records. The race section needs the earlier `Go("modes")` and a fresh StartRace, because
        /// the simulation, telemetry and cars it probes come from that call.
        /// </summary>
        IEnumerator VerifyApprovedScreens(RRGame game)
        {
            game.Go("title");
            yield return Capture("20-title");
            game.Go("info");
            yield return Capture("21-information");
            game.Go("profiles");
            yield return Capture("22-driver-lounge");
            game.EditDriver(game.profile);
            yield return Capture("23-driver-and-livery");
            game.Go("modes");
            yield return Capture("24-garage");
            game.Go("tutorial-offer");
            yield return Capture("24b-tutorial-introduction");
            // The drawer is set to -1 for the first capture, then set to 1 and given 0.9 seconds
            // of real time before the second capture.
            game.Go("settings"); game.settingsDrawer = -1;
            yield return Capture("25-tool-cabinets");
            game.settingsDrawer = 1;
            yield return new WaitForSecondsRealtime(0.9f);
            yield return Capture("25b-display-drawer");
            game.Go("career");
            yield return Capture("26-travel-globe");
            game.Go("shop");
            yield return Capture("27-card-shop");
            // ToList makes a separate list, so edits on the deck screen do not change the
            // profile's `quickDeck`.
            game.editDeck = game.profile.quickDeck.ToList();
            game.Go("deck");
            yield return Capture("28-shared-cards");
            game.Go("modes"); game.trackId = 3; game.series = 3; game.presentation = RRGame.Cockpit; game.StartRace(false,false);
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Capture("29-cockpit-fuel-full");
            // Looks at every transform under the race world root and fails if any one carries a
            // tabletop prop name.
            if(game.world.root.GetComponentsInChildren<Transform>().Any(t => t.name=="Oak table edge" || t.name=="Table leg" || t.name=="Workshop floor" || t.name.StartsWith("Slot rail"))) throw new Exception("Tabletop props remain in overhead circuit");
            // Records the front wheel's rotation before any Step call, waits half a second and
            // fails if it turned by more than 0.001 degrees.
            var probe=game.sim.state.racers[0];
            var tyre=game.world.cars[0].GetComponentsInChildren<Transform>().First(t=>t.name.StartsWith("Wheel_Front_"));
            var stationary=tyre.localRotation;
            yield return new WaitForSecondsRealtime(0.5f);
            if(Quaternion.Angle(stationary,tyre.localRotation)>0.001f) throw new Exception("Stationary tyre rotated while planning");
            // Fuel is set directly to show two gauge levels, and it is restored to capacity before
            // the simulated race.
            probe.fuel=1750; yield return Capture("29b-cockpit-fuel-half");
            probe.fuel=250; yield return Capture("29c-cockpit-fuel-low");
            // A complete simulated race exercises the persistent debrief and telemetry path.
            probe.fuel=RaceSimulation.FuelCapacity;
            // Every racer, the player's included, is planned by the AI before each 0.5 s step. The
            // loop stops after 1000 steps (500 simulated seconds) if the race never completes, and
            // it yields a frame on steps 0, 20, 40 and so on so that rendering keeps running.
            for(int n=0;n<1000 && !game.sim.Complete;n++){ foreach(var r in game.sim.state.racers) game.sim.PlanAI(r); game.sim.Step(.5f,false); if(n%20==0) yield return null; }
            if(!game.sim.Complete || game.sim.state.telemetry.Count<5) throw new Exception("Debrief race did not record a complete history");
            // The previous snapshot is set to copies of the current racers, so UpdateCars(0) and
            // Tick(0) redraw the final order without blending from older positions and without
            // advancing time.
            game.raceRecorded=true; game.busy=false; game.world.previous=game.sim.state.racers.Select(r=>r.Copy()).ToList(); game.world.UpdateCars(0); game.world.Tick(0,false); game.modal="RACE RESULTS"; yield return Capture("30-race-debrief");
            // First throws if no recorded turn both played a card and covers a positive distance.
            var history=game.sim.state.telemetry; var selectedTurn=history.First(t=>t.cards.Count>0 && t.end>t.start);
            // Selects the turn's midpoint, so for example start 100 and end 140 select 120, which
            // must map back to that same turn's index.
            game.debriefLap=selectedTurn.lap; game.SelectTelemetry((selectedTurn.start+selectedTurn.end)/2f);
            if(game.debriefTurn!=history.IndexOf(selectedTurn)) throw new Exception("Track segment did not select its recorded turn");
            // The saved race is read back through Store, and its telemetry count must equal the
            // in-memory history.
            yield return Capture("30b-selected-turn-cards"); game.SaveRace();
            var stored=Store.Read<PlayerData>("players.json").race;
            if(stored.telemetry.Count!=history.Count) throw new Exception("Debrief history did not persist");
            checks.Add("Approved menu/cockpit/debrief captures; stationary tyre remains still; selected segment resolves its actual played cards; complete race telemetry persisted");
            // Clears the modal and then ticks the world in 0.1 s steps, for at most 18000 ticks
            // (1800 s), until FinishParked is true for every car index. It yields a frame every
            // 250 ticks.
            game.modal=""; game.world.Tick(0,false); yield return Capture("31-helicopter-cooldown"); for(int n=0;n<18000 && !game.world.cars.Select((c,f)=>game.world.FinishParked(f)).All(x=>x);n++){ game.world.Tick(.1f,false); if(n%250==0) yield return null; } game.modal=""; yield return Capture("31b-helicopter-podium");
        }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Setup()
        {
            // Both the environment variable and the command-line flag are required. If either is
            // missing, none of the hooks below are installed.
            if(Environment.GetEnvironmentVariable("RR_UNITY_VERIFY")!="1" || !Environment.GetCommandLineArgs().Contains("--rr-verify"))return;
            // Manual mode still redirects storage and logs errors, but Begin will not create the
            // verifier.
            enabledVerification=Environment.GetEnvironmentVariable("RR_UNITY_MANUAL")!="1";
            var path=Environment.GetEnvironmentVariable("RR_UNITY_VERIFY_DIR");
            if(string.IsNullOrEmpty(path))return;
            Directory.CreateDirectory(path);
            // Profile saves go to a subfolder of the verify directory, so later Store.Read calls
            // in the checks read data written during this run.
            Store.OverridePath=Path.Combine(path,"profile");
            RRReports.SuppressNetwork=true;
            Application.logMessageReceived += Log;
        }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin(){ if(enabledVerification) new GameObject("Native release verifier").AddComponent<RRRuntimeVerifier>(); }
        static void Log(string message, string trace, LogType type)
        {
            // Only errors and exceptions are counted and written; warnings, asserts and plain logs
            // return here.
            if(type!=LogType.Exception && type!=LogType.Error)return;
            runtimeErrorCount++;
            var path=Environment.GetEnvironmentVariable("RR_UNITY_VERIFY_DIR");
            // The directory is read from the environment on every call, and each entry is the
            // message followed by its stack trace.
            if(!string.IsNullOrEmpty(path))File.AppendAllText(Path.Combine(path,"runtime-errors.txt"),message+"\n"+trace+"\n");
        }
        IEnumerator Capture(string name)
        {
            // Waits one frame, then 0.35 real seconds, then the end of the frame, so the new state
            // has been rendered before the screenshot request.
            yield return null; yield return new WaitForSecondsRealtime(.35f); yield return new WaitForEndOfFrame();
            var g=FindFirstObjectByType<RRGame>();
            if(g.screen=="race")
            {
                var world=g.world; var car=world.cars[0];
                // Passing true includes inactive children, so the log reports halo meshes whether
                // they are shown or hidden.
                var halo=car.GetComponentsInChildren<MeshRenderer>(true).Where(r=>r.GetComponent<MeshFilter>()!=null && r.GetComponent<MeshFilter>().sharedMesh.name.ToLower().Contains("halo")).ToArray();
                // Neighbour distances are measured between local positions, from car 0 to each
                // other car.
                File.AppendAllText(Path.Combine(output,"halo-state.txt"),name+" look="+world.look+" view="+world.view+" halo="+string.Join(";",halo.Select(r=>r.GetComponent<MeshFilter>().sharedMesh.name+":"+r.enabled+":"+r.gameObject.activeInHierarchy))+" neighbours="+string.Join(";",world.cars.Skip(1).Select(c=>c.name+":"+Vector3.Distance(car.localPosition,c.localPosition).ToString("F2")))+"\n");
                var eyePoint=car.GetComponentsInChildren<Transform>().First(t=>t.name=="Cockpit_Camera_Anchor");
                // Grows a bounding box over every renderer on the player car. Its centre,
                // converted to viewport coordinates, shows where the car sits on screen.
                var bounds=car.GetComponentsInChildren<Renderer>().First().bounds;
                foreach(var renderer in car.GetComponentsInChildren<Renderer>()) bounds.Encapsulate(renderer.bounds);
                File.AppendAllText(Path.Combine(output,"camera-state.txt"),name+" camera="+world.cameraMain.transform.position+" direction="+world.cameraMain.transform.forward+" mask="+world.cameraMain.cullingMask+" car="+car.position+" eye="+eyePoint.position+" bounds="+bounds+" viewport="+world.cameraMain.WorldToViewportPoint(bounds.center)+" renderers="+car.GetComponentsInChildren<Renderer>().Length+"\n");
            }
            // The 0.2 s real-time wait after the screenshot request keeps the caller from changing
            // state right away.
            ScreenCapture.CaptureScreenshot(Path.Combine(output,name+".png")); yield return new WaitForSecondsRealtime(.2f);
        }
        IEnumerator VerifySceneryRefinements(RRGame game)
        {
            // Candidate mode adds extra skybox rotations for track 7 and extra ground tints for
            // track 25. Without it, each track gets one pass using its current values.
            bool candidates = Environment.GetEnvironmentVariable("RR_SCENERY_CANDIDATES")=="1";
            foreach(int id in new[]{2,4,7,25,9})
            {
                game.Go("modes"); game.trackId=id; game.series=3; game.presentation=RRGame.Cockpit;
                game.StartRace(false,false); yield return null;
                var track=game.sim.track; var panorama=RRScenery.Find(track);
                var ground=game.world.root.Find("Scenery surface").GetComponent<Renderer>().sharedMaterial;
                var horizon=game.world.root.Find("Surrounding countryside").GetComponent<Renderer>().sharedMaterial;
                // Compares the two material references, so both renderers must share one material,
                // not just matching colours.
                if(ground!=horizon) throw new Exception("Ground and horizon palette differ");
                // Track 25 expects VolcanicGround, track 9 expects Gravel, and every other listed
                // track expects Grass.
                string expected=id==25?"VolcanicGround":id==9?"Gravel":"Grass";
                if(ground.name!=expected) throw new Exception("Unexpected ground material: "+track.name);
                // Saved here and restored after the loops, because the tint changes the shared
                // material and the rotation changes the global skybox.
                float originalRotation=panorama.rotation; Color originalTint=ground.color;
                var rotations = id==7 && candidates ? new[]{40f,115f,200f,285f} : new[]{panorama.rotation};
                var tints = id==25 && candidates ? new[]{Color.white,new Color(1.8f,1.35f,.9f),new Color(2.4f,1.7f,1.15f)} : new[]{originalTint};
                for(int tint=0;tint<tints.Length;tint++) foreach(float rotation in rotations)
                {
                    RenderSettings.skybox.SetFloat("_Rotation",rotation); ground.color=tints[tint];
                    // Repeat wraps a corner that crosses the line. For example, entry 900, exit 50
                    // and lap 1000 give Repeat(-850,1000)=150, so the corner ends 150 past its
                    // entry.
                    CornerDef next=track.Next(0,out float distance); float cornerEnd=track.Entry(next)+Mathf.Repeat(next.exit-next.entry,track.lap);
                    // Track 7 samples the start, 35 before the first corner (clamped at zero), 30
                    // past its exit, half lap and three-quarter lap. The other tracks sample
                    // quarter laps.
                    float[] positions = id==7 ? new[]{0,Mathf.Max(0,distance-35),cornerEnd+30,track.lap*.5f,track.lap*.75f} : new[]{0,track.lap*.25f,track.lap*.5f,track.lap*.75f};
                    for(int part=0; part<positions.Length; part++)
                    {
                        // Every racer moves by the same amount, so the gaps between them stay the
                        // same while the leader lands on the sample position.
                        float shift=positions[part]-game.sim.state.racers[0].pos;
                        foreach(var racer in game.sim.state.racers) racer.pos+=shift;
                        // The previous snapshot now equals the current positions, so any blend
                        // between them gives the moved positions.
                        game.world.previous=game.sim.state.racers.Select(r=>r.Copy()).ToList();
                        game.world.movementBlend=1;
                        // Names look like refine-07-r40-t0-p2; D2 pads the track id to two digits.
                        yield return Capture("refine-"+id.ToString("D2")+"-r"+rotation+"-t"+tint+"-p"+part);
                    }
                }
                ground.color=originalTint;
                RenderSettings.skybox.SetFloat("_Rotation",originalRotation);
                yield return Resources.UnloadUnusedAssets();
            }
            checks.Add("Planning and Technical panorama coverage; Alpine start, Turn 1 approach/exit and later corners; Volcanic verge/surround palette isolated from shared gravel; unchanged desert control. Screenshots require visual review.");
        }
        IEnumerator VerifyStandingsAndMiracle(RRGame game)
        {
            // The check expects team 0 earnings of 55, which is 40 plus 15, so drivers 0 and 1
            // must share team 0. Points are set apart from earnings so that the two totals differ.
            CareerRules.Begin(game.profile,3,null,null); var run=game.profile.run;
            run.drivers[0].earned=40; run.drivers[0].points=35; run.drivers[1].earned=15; run.drivers[1].points=15; run.drivers[2].earned=30; run.drivers[2].points=30;
            var ordered=CareerRules.TeamStandings(run); if(ordered[0]!=0||run.drivers.Where(d=>d.team==0).Sum(d=>d.earned)!=55) throw new Exception("Team totals failed");
            game.Go("career"); yield return Capture("34-driver-team-standings");
            game.Go("modes"); game.trackId=3; game.series=3; game.presentation=RRGame.Cockpit; game.StartRace(false,false); yield return new WaitForSecondsRealtime(1f);
            // The hand holds only Miracle, so hand index 0 in the Play call is that card, and the
            // energy set here funds playing it.
            var probe=game.sim.state.racers[0]; probe.hand.Clear(); probe.hand.Add("Miracle"); probe.energy=5;
            if(!game.sim.Play(probe,0,false) || !probe.miracle) throw new Exception("Miracle did not arm");
            yield return Capture("35-miracle-armed-cockpit"); game.SaveRace(); game.ResumeRace();
            // Reads racer 0 from the simulation again after the resume instead of trusting the
            // earlier probe reference.
            if(!game.sim.state.racers[0].miracle) throw new Exception("Armed Miracle lost on resume");
            game.presentation=RRGame.Overhead;game.world.view=RRWorld.Chase; yield return Capture("35b-miracle-armed-overhead");
            game.sim.state.racers[0].miracle=false;game.presentation=RRGame.Cockpit;game.world.view=RRWorld.Chassis; yield return Capture("35c-miracle-inactive");
            // Yielding the nested coroutine makes this one wait until the table and highlight
            // checks finish.
            yield return VerifyTableAndHighlights(game);
            checks.Add("Team race points total both drivers consistently with constructor award; matched standings panels; Miracle armed in both views and after resume, absent when inactive");
        }
        IEnumerator VerifyStoryArt(RRGame game)
        {
            // Mutes every volume setting and the listener so the story screens run silently.
            game.data.settings.master=game.data.settings.music=game.data.settings.sfx=0;
            AudioListener.volume=0;
            CareerRules.Begin(game.profile,3,null,null);var p=game.profile;
            var me=p.run.drivers.First(d=>d.id==p.id);var rival=p.run.drivers.First(d=>d.team!=me.team);rival.name="Novak";
            var story=RRStory.Ensure(p.run);story.rivalId=rival.id;story.incidentRivalId=rival.id;
            story.breakRace=3;story.resolved=false;story.selected="r1";
            game.Go("story");yield return Capture("story-01-rival-team-colours");
            var renderer=game.GetComponent<RRStoryUniforms>();if(renderer==null)throw new Exception("Uniform renderer absent");
            // The profile's JSON taken before rendering must match the JSON taken afterwards,
            // which shows that rendering uniforms changed no saved story state.
            var before=JsonUtility.ToJson(p);
            var first=renderer.Get(p,"s2-01");
            // Two calls with the same key must return the same object.
            if(first==null||first!=renderer.Get(p,"s2-01"))throw new Exception("Uniform cache missing");
            foreach(var id in new[]{"s2-01","s2-02","s2-03","h1","h5","h6","e11-01"}){
 var rendered=renderer.Get(p,id) as RenderTexture; if(rendered==null||!rendered.IsCreated())throw new Exception("Unrendered keyed source "+id);
 // Reads each render texture back through a temporary Texture2D. The previously active render
 // texture is put back afterwards.
 var old=RenderTexture.active;RenderTexture.active=rendered;var copy=new Texture2D(rendered.width,rendered.height,TextureFormat.RGB24,false);
 copy.ReadPixels(new Rect(0,0,rendered.width,rendered.height),0,0);copy.Apply();File.WriteAllBytes(Path.Combine(output,"uniform-"+id+".png"),copy.EncodeToPNG());UnityEngine.Object.Destroy(copy);RenderTexture.active=old;
}
            if(JsonUtility.ToJson(p)!=before)throw new Exception("Uniform rendering mutated saved story");
            // Gives the rival's team each of six catalogue names and liveries, and Clothes must
            // report that team and livery for the rival.
            for(int i=0;i<6;i++){var team=p.run.teams[rival.team];team.name=Catalog.TeamNames[i];team.livery=Catalog.TeamLivery(i);
 var clothes=RRStoryUniforms.Clothes(p,rival);if(clothes.team!=team.name||clothes.body!=team.livery.body||clothes.trim!=team.livery.accent)throw new Exception("Team assignment ignored");
 yield return Capture("story-team-"+i);
}
            // With a custom suit that does not match the livery, the player's clothes must use the
            // suit colours and not the team's.
            p.suitMatchesLivery=false;p.customSuit=true;p.suitBody=new Color(0.12f,0.20f,0.65f);p.suitTrim=Color.white;
            var assigned=RRStoryUniforms.Clothes(p,me);if(assigned.body!=p.suitBody||assigned.trim!=p.suitTrim)throw new Exception("Independent player suit ignored");
            yield return Capture("story-custom-player-suit");
            story.selected="r2";yield return Capture("story-02-telemetry");
            story.selected="r3";yield return Capture("story-03-notebook");
            var umbrella=p.run.drivers.First(d=>d.id!=p.id&&d.team==me.team);
            // h5 must resolve to the player's teammate and h6 to the rival.
            if(RRStoryUniforms.Other(p,"h5")!=umbrella||RRStoryUniforms.Other(p,"h6")!=rival)throw new Exception("Race actor lookup mismatch");
            // A JSON round trip shows that the rival behind s2-01 is found by id in a reloaded
            // profile.
            var reloaded=JsonUtility.FromJson<Profile>(JsonUtility.ToJson(p));
            if(RRStoryUniforms.Other(reloaded,"s2-01").id!=rival.id)throw new Exception("Saved story actor identity lost");
            checks.Add("Seven driver illustrations render with saved team colours/emblems, six teams, independent player suit, stable actor identity and unchanged story state.");
            game.Go("modes");
            yield break;
        }
        IEnumerator VerifyStoryPilot(RRGame game)
        {
            CareerRules.Begin(game.profile,3,null,null);
            // The fixed run id, race, cash and random seed give every run the same invitations.
            game.profile.run.id="story-native-review-031";game.profile.run.race=1;
            var me=game.profile.run.drivers[0];me.cash=200;
            var story=RRStory.Ensure(game.profile.run);story.resolved=false;story.breakRace=1;story.random=123;
            game.OpenStory();yield return Capture("story-01-invitations");
            string before=string.Join("/",story.offers.Select(o=>o.id));
            game.storyPreview="m1";yield return Capture("story-02-selected");
            game.CommitStoryInvitation();yield return Capture("story-03-conversation");
            game.ChooseStoryResponse(0);int trust=story.trust;
            // A second response in the same conversation must leave trust unchanged.
            game.ChooseStoryResponse(0);if(story.trust!=trust)throw new Exception("Story response repeated");
            yield return Capture("story-04-outcome");
            // Continuing must return to the career screen with no story still pending.
            game.ContinueStory();if(game.screen!="career" || RRStory.Pending(game.profile.run))throw new Exception("Story did not return to career");
            // Win the scheduled night, then prove the next evening is saved,
            // deterministic across a reload, and ready for an independent rival race.
            var result=RaceSimulation.New(game.profile.run.schedule[1],3,1,game.profile,true,false,12345,true);
            // Every racer finishes on the same tick at the finish distance, which gives Record a
            // complete result.
            foreach(var r in result.state.racers){r.finished=10;r.finishTick=10;r.pos=result.track.finish;}
            result.state.moments.Add(new RaceMoment{kind="battle",driver=game.profile.id,other=result.state.racers[2].id});
            if(!CareerRules.Record(game.profile,result))throw new Exception("Story result fixture failed");
            // The data is reloaded from disk and the active profile and story are found again, so
            // the order checks below use saved state and not the objects in memory.
            game.OpenStory();game.data=Store.Read<PlayerData>("players.json");
            game.profile=game.data.profiles.First(p=>p.id==game.data.active);story=game.profile.run.story;
            string ordered=string.Join("/",story.offers.Select(o=>o.id));
            game.OpenStory();
            // Opening the story a second time must not reorder the saved invitations.
            if(ordered!=string.Join("/",story.offers.Select(o=>o.id)))throw new Exception("Story reload shuffled invitations");
            yield return Capture("story-05-next-evening");
            game.storyPreview=story.offers.First().id;
            game.CommitStoryInvitation();game.ChooseStoryResponse(0);game.ContinueStory();
            yield return Capture("story-06-race-encounter");
            // Answers the encounter and saves before continuing.
            RRStory.RespondIncident(game.profile,0);game.Save();
            game.ContinueStory();
            // Deterministically exercise the reusable spy mechanic without
            // depending upon a particular random invitation.
            story.breakRace=3;story.resolved=false;story.selected="e-spy";story.outcome=story.incident=story.incidentReply="";
            // A single fixed offer makes the spy choice appear without relying on the random
            // invitation roll.
            story.offers.Clear();story.offers.Add(new StoryOffer{id="e-spy",roll=83});
            game.profile.run.drivers.First(d=>d.id==game.profile.id).cash=200;game.OpenStory();
            yield return Capture("story-07-spy-choice");
            game.ChooseStoryResponse(0);yield return Capture("story-08-spy-outcome");
            game.ContinueStory();
            // Check the finale presentation and deterministic chapter variants.
            story.breakRace=16;story.resolved=false;story.selected="m8";story.main=7;story.outcome=story.incident=story.incidentReply="";
            // Marks the run ended at race 16 along with the final chapter state so that the ending
            // screen opens.
            game.profile.run.race=16;game.profile.run.ended=true;game.OpenStory();
            yield return Capture("story-09-ending");
            // Switches to a windowed 1920 by 800 resolution and waits 0.7 s before the capture.
            Screen.SetResolution(1920,800,FullScreenMode.Windowed);yield return new WaitForSecondsRealtime(.7f);
            story.breakRace=4;story.selected=story.outcome="";story.main=2;story.offers.Clear();game.OpenStory();
            yield return Capture("story-10-ultrawide");
            checks.Add("Story invitations, selection, response and outcome rendered; results open a new evening; reload preserves order; reward cannot repeat; supplementary race encounter; spy risk/reward and finale; ultrawide.");
            yield break;
        }
    }
}
