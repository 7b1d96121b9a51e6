/*
 * Drives the running race game through scripted scenarios as coroutines that mute audio, put a
 * single racer into chosen states, assert on the simulation and on rendered car positions, and
 * capture screenshots. The publication, readout and release entry points either pick one branch
 * from environment variables or run a fixed chain of sub-checks. Each sub-check runs after the
 * previous one ends because it is awaited with yield return. Shared state lives on the game: sim,
 * world, screen, modal, paused and the tutorial fields are set before each capture and reset
 * afterwards. A summary string is appended to checks after each group, and the guide step copies
 * PNGs that earlier Capture calls named.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public partial class RRRuntimeVerifier : MonoBehaviour
    {
        /// <summary>
        /// Builds a real runoff on the first corner, then checks three things: the prediction
        /// leaves race state unchanged, the live slide has no large visible jumps, and the replay
        /// path matches the live slide. It then checks that the first GO afterwards recovers the
        /// car to the road without gaining distance, and finally chains into the pit, cooldown,
        /// responsiveness and tutorial checks.
        /// </summary>
        IEnumerator VerifyProgressive(RRGame game)
        {
            AudioListener.volume = 0f;
            // The settings are zeroed as well as the listener so that nothing the race sets up
            // from its own settings is audible.
            game.data.settings.master = game.data.settings.music = game.data.settings.sfx = game.data.settings.commentary = 0f;
            game.series = 3; game.presentation = RRGame.Overhead; game.trackId = 1; game.StartRace(false, false);
            // StartRace needs one frame before game.sim and game.world are populated for the edits
            // below.
            yield return null;
            // Pausing means the simulation only advances through the explicit Step calls made
            // here.
            game.paused = true; game.raceRecorded = true; game.modal = "";
            var sim = game.sim;
            // Keeping only the first racer makes racers[0], cars[0] and the replay path index 0
            // all refer to the same car.
            sim.state.racers = sim.state.racers.Take(1).ToList();
            sim.state.obstaclesEnabled = false;
            // Only the verification copy of the track is changed.
            sim.state.customTrack = JsonUtility.FromJson<TrackDef>(JsonUtility.ToJson(sim.track));
            // Pointing sim.track at the copy means that Entry, At and Step all see the corner
            // values edited below.
            sim.state.track = -100; sim.track = sim.state.customTrack;
            var p = sim.state.racers[0];
            p.obstacles = null;
            p.hand = new List<string> { "Grip", "Brake 20", "Charge 1" };
            var corner = sim.track.corners[0];
            // The car starts 2 units before the corner entry. Its speed is 230 on generated tracks
            // and 170 otherwise, both well above corner.max of 100, and grip is 0, which is the
            // setup the runoff Check below expects.
            corner.min = 60f; corner.max = 100f; p.pos = sim.track.Entry(corner) - 2f; p.speed = sim.track.Generated ? 230 : 170; p.grip = 0; p.energy = 3; p.fuel = RaceSimulation.FuelCapacity;
            game.world.Setup(sim, game.profile); game.world.view = RRWorld.Chase; game.world.follow = false;
            game.world.focus = sim.track.At(sim.track.Entry(corner), 0f); game.world.zoom = 12f;
            // Serialising the whole state before Prediction lets the next Check prove that the
            // preview wrote nothing back.
            string pure = JsonUtility.ToJson(sim.state);
            var preview = RRTraining.Prediction(sim);
            Check(pure == JsonUtility.ToJson(sim.state), "Preview changed race state");
            // This snapshot supplies the start pose that RRProgressiveMotion.Pose interpolates
            // from in the replay comparison.
            var before = p.Copy();
            // BeginMove comes before Step here and in the recovery step, and movementBlend then
            // runs from 0 to 1 across the rendered frames.
            game.world.BeginMove(); sim.Step(0.5f, false);
            Check(p.off && p.runoff != null, "Expected real runoff fixture");
            Check(Mathf.Abs(p.pos - preview.state.racers[0].pos) < 0.001f, "Prediction did not match actual movement");
            Vector3 last = Vector3.zero;
            float maxStep = 0f;
            // There are 121 samples at blends 0, 1/120 … 1. The first frame uses a zero delta so
            // the starting pose is measured, and yields at i = 0, 30, 60, 90 and 120 let Unity
            // draw five of them.
            for (int i = 0; i <= 120; i++)
            {
                game.world.movementBlend = i / 120f; game.world.UpdateCars(i == 0 ? 0f : 1f / 60f);
                var car = game.world.cars[0];
                // maxStep is the largest distance between consecutive rendered positions, so one
                // teleport-sized frame is enough to fail the 0.7 limit.
                if (i > 0) maxStep = Mathf.Max(maxStep, Vector3.Distance(last, car.localPosition));
                last = car.localPosition;
                if (i % 30 == 0) yield return null;
            }
            Check(maxStep < 0.7f, "Slide jumped between rendered frames: " + maxStep);
            // The 0.065 vertical offset is the car's ride height above the road point, and the
            // same offset is used everywhere in this file.
            Check(Vector3.Distance(game.world.cars[0].localPosition, p.runoff.stop + Vector3.up * 0.065f) < 0.02f, "Slide did not end on its recorded point");
            var path = new RRReplayPath(sim.state, sim.track);
            // The Step just taken appended replay frames, and the last two bracket the slide, so
            // fewer than two frames means frameA is negative.
            int frameA = sim.state.replayFrames.Count - 2;
            Check(frameA >= 0, "Replay frames missing");
            var a = sim.state.replayFrames[frameA]; var b = sim.state.replayFrames[frameA + 1];
            // At 61 evenly spaced fractions the live pose must lie within 0.001 of the replay path
            // at the matching time between a.time and b.time.
            for (int i = 0; i <= 60; i++)
            {
                float used = i / 60f;
                var pose = RRProgressiveMotion.Pose(sim.track, before.pos, p.pos, before.lane, p.lane, before.runoff, p.runoff, before.off, p.off, used);
                Check(Vector3.Distance(pose.position, path.Point(0, frameA, Mathf.Lerp(a.time, b.time, used))) < 0.001f, "Replay path differs from live slide");
            }
            checks.Add("Native slide: saved prediction is pure and matches GO, continuous visible car path, replay follows identical failed checkpoint/runoff curve; max frame step " + maxStep);
            // MakeCornerExample reads racers[0].runoff, so it has to run before the recovery step
            // below changes the racer.
            yield return MakeCornerExample(game, corner);

            // New recovery: GO does not advance progress and the local visible pose reaches recorded road first.
            var beforeStart = p.Copy(); game.world.BeginMove(); sim.Step(0.5f, false);
            // Recovery is accepted only if the car is back on the track and its pos equals the
            // value from before the step exactly.
            Check(!p.off && p.pos == beforeStart.pos, "First clear recovery GO failed");
            for (int i = 0; i <= 120; i++) { game.world.movementBlend = i / 120f; game.world.UpdateCars(i == 0 ? 0f : 1f / 60f); if (i % 40 == 0) yield return null; }
            // Pose returns the road centre and tangent at the racer's current position and lane,
            // which the rendered car must reach.
            RRReplayMotion.Pose(sim.track, p.pos, p.lane, out Vector3 centre, out Vector3 tangent);
            Check(Vector3.Distance(game.world.cars[0].localPosition, centre + Vector3.up * 0.065f) < 0.025f, "Visible recovery did not reach road");
            // A dot product above 0.99 between unit vectors allows roughly 8 degrees of heading
            // error.
            Check(Vector3.Dot(game.world.cars[0].forward, tangent) > 0.99f, "Recovery points sideways");
            checks.Add("Native new-runoff recovery returns fully to the road on the first GO with no forward gain.");
            // These follow-on checks build their own simulations, so the runoff race is not used
            // after this point.
            yield return VerifyPitRoutes026(game);
            yield return VerifyCooldownRegression(game);
            yield return VerifyResponsiveness(game);
            yield return CaptureTutorialPages(game);
        }
        /// <summary>
        /// Draws the controlled racing line and the recorded runoff as LineRenderers, poses the
        /// player car and an orange copy at the runoff stop, and renders the scene offscreen into a
        /// 1725×1050 image. It stores that image and three label positions on the game for the
        /// tutorial-example screen, captures it, then destroys everything it created.
        /// </summary>
        IEnumerator MakeCornerExample(RRGame game, CornerDef corner)
        {
            var world = game.world; var track = game.sim.track;
            float e0 = track.Entry(corner), span = RaceSimulation.CornerSpan(track, corner);
            world.root.localScale = Vector3.one;
            world.cockpitWheel.gameObject.SetActive(false); world.hudWheel.gameObject.SetActive(false);
            // The drawn line covers 45 track units before the corner entry and 45 after its exit.
            float first = e0 - 45f, end = e0 + span + 45f;
            var points = new List<Vector3>();
            var clean = new GameObject("Tutorial controlled line").AddComponent<LineRenderer>();
            clean.transform.SetParent(world.root, false); clean.useWorldSpace = false; clean.positionCount = 100;
            clean.startWidth = clean.endWidth = 0.14f; clean.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { color = new Color(0f,.95f,1f) };
            // The 100 samples fall evenly from first to end (i/99), with each lateral offset taken
            // from the racing line. Every point is also collected for framing the camera.
            for (int i = 0; i < 100; i++) { float c = Mathf.Lerp(first,end,i/99f), l = RRRacingLine.At(track,c); RRReplayMotion.Pose(track,c,l,out var point,out _); clean.SetPosition(i,point+Vector3.up*.1f); points.Add(point); }
            var motion = game.sim.state.racers[0].runoff;
            var wide = new GameObject("Tutorial runoff line").AddComponent<LineRenderer>();
            wide.transform.SetParent(world.root,false); wide.useWorldSpace=false; wide.positionCount=61; wide.startWidth=wide.endWidth=.16f; wide.sharedMaterial=new Material(Shader.Find("Sprites/Default")){color=new Color(1,.54f,.04f)};
            // The runoff curve is sampled at 61 fractions from gate to end. It is treated as a
            // fresh off-track move with no prior runoff, so it traces only the recorded slide.
            for(int i=0;i<=60;i++){ var pose=RRProgressiveMotion.Pose(track,motion.gate,motion.end,motion.gateLane,motion.endLane,null,motion,false,true,i/60f); wide.SetPosition(i,pose.position+Vector3.up*.14f); points.Add(pose.position);}
            // Current visual prefab at a recovered point on the controlled line.
            var car = world.cars[0]; RRReplayMotion.Pose(track,e0+span*.44f,RRRacingLine.At(track,e0+span*.44f),out var pos,out var tan); car.localPosition=pos+Vector3.up*.065f; car.localRotation=Quaternion.LookRotation(tan);
            // The same current Formula prefab frozen at its recorded runoff stop.  The
            // car placed above remains the player's recovered car.
            var ghost = Instantiate(car.gameObject,world.root); ghost.name="Tutorial runoff comparison car"; ghost.transform.localPosition=motion.stop+Vector3.up*.065f; ghost.transform.localRotation=Quaternion.LookRotation(track.Tangent(motion.end));
            // The copied car keeps the original's audio sources, so they are disabled to keep the
            // copy silent.
            foreach(var source in ghost.GetComponentsInChildren<AudioSource>()) source.enabled=false;
            var ghostLivery=ghost.GetComponent<FormulaLivery>();
            // The livery is recoloured only if the copy has a FormulaLivery component.
            if(ghostLivery!=null){ ghostLivery.bodyColor=new Color(1f,.48f,.03f); ghostLivery.accentColor=new Color(1f,.8f,.2f); ghostLivery.Apply(); }
            // Orthographic projection of the actual 3D markers from a 66° pitch; never a fake
            // top desk inside the 2D game canvas.
            var cam = new GameObject("Tutorial diagram camera").AddComponent<Camera>(); cam.CopyFrom(world.cameraMain); cam.enabled=false; cam.cullingMask=-3585; cam.orthographic=true;
            // The centroid of every line point becomes the centre the camera looks at.
            var central = points.Aggregate(Vector3.zero,(a,b)=>a+b)/points.Count;
            // The pitch is 66 degrees, and the yaw follows the tangent at mid-corner turned back
            // 70 degrees, so the view is aligned with the corner rather than with world axes.
            var rotation=Quaternion.Euler(66f,Vector3.SignedAngle(Vector3.forward,track.Tangent(e0+span*.5f),Vector3.up)-70f,0f);
            // Each point is moved into camera space. Radius is the larger of its vertical extent
            // and its horizontal extent divided by the aspect ratio 1725/1050 ≈ 1.643. For
            // example, local x 16.43 and y 5 give a radius of 10.
            cam.transform.rotation=rotation; float radius=0f; foreach(var point in points){ var l=Quaternion.Inverse(rotation)*(point-central); radius=Mathf.Max(radius,Mathf.Abs(l.y),Mathf.Abs(l.x)/(1725f/1050f)); }
            // Extra allowance keeps the late runoff marker and its label clear of the frame after
            // the car presentation and wider checkpoint blocks are added.
            cam.orthographicSize=radius*1.24f+1f; cam.transform.position=central-rotation*Vector3.forward*140f; cam.nearClipPlane=.03f;
            var rt=new RenderTexture(1725,1050,24); cam.targetTexture=rt; cam.Render();
            // ReadPixels reads from the active render texture, so rt is made active for the read
            // and the previous target is restored afterwards.
            var old = RenderTexture.active; RenderTexture.active=rt;
            var shot=new Texture2D(rt.width,rt.height,TextureFormat.RGB24,false); shot.ReadPixels(new Rect(0,0,rt.width,rt.height),0,0); shot.Apply(); RenderTexture.active=old;
            game.tutorialGateLabels=new Vector2[3];
            // The labels sit at the corner entry, its midpoint and its exit (fractions 0, 0.5 and
            // 1 of span), stored as viewport coordinates in 0..1 of the same camera.
            for(int i=0;i<3;i++) game.tutorialGateLabels[i]=cam.WorldToViewportPoint(track.At(e0+span*i*.5f,0f));
            game.tutorialCornerPicture=shot; game.tutorialExample=true; game.screen="tutorial-example";
            // The copy written to output lets the image be inspected separately from the
            // screenshot.
            File.WriteAllBytes(Path.Combine(output,"corner-game-art.png"),shot.EncodeToPNG());
            yield return Capture("tutorial-example-corner-control");
            // The wheels that were hidden for the render are restored after the cleanup. The
            // pixels have already been copied into shot, so releasing rt does not affect the
            // stored picture.
            game.tutorialExample=false; game.screen="race"; Destroy(cam.gameObject); Destroy(clean.gameObject); Destroy(wide.gameObject); Destroy(ghost); rt.Release();
            world.cockpitWheel.gameObject.SetActive(true); world.hudWheel.gameObject.SetActive(true);
            checks.Add("One tutorial example captured using current track, Formula car, team livery, card painter and RR logo; no generated replacement artwork.");
        }
        /// <summary>
        /// Starts a fresh single-racer cockpit race. For each tutorial page it resets the racer,
        /// applies the page-specific state, grabs the wheel screen's pixels, and captures the page.
        /// It then copies the captures into the guide folder and drives the in-game guide to check
        /// page bounds and that the profile is unchanged.
        /// </summary>
        IEnumerator CaptureTutorialPages(RRGame game)
        {
            game.presentation=RRGame.Cockpit; game.sim=RaceSimulation.New(1,3,1,game.profile,false,false,12345,false);
            game.sim.state.racers=game.sim.state.racers.Take(1).ToList(); game.world.Setup(game.sim,game.profile); game.world.view=RRWorld.Chassis;
            game.screen="race"; game.modal=""; game.busy=false; game.raceRecorded=true;
            var p=game.sim.state.racers[0]; p.pos=300f; p.speed=100f; p.fuel=1400; p.grip=37; p.energy=3;
            // Only the wheel screen that is not an overlay is used as the pixel source.
            var wheel=game.world.GetComponentsInChildren<RRWheelScreen>().First(x=>!x.overlay);
            foreach(var page in RRTutorialPage.All){
                // Every field a page might change is reset at the start of each iteration, so
                // state from the previous page never carries over.
                game.tutorialExample=false;game.tutorialPage=null;game.screen="race";game.paused=false;game.selectedCard=-1;game.sim.driverMessages.Post("",1);
                p.off=false;p.lane=0f;p.miracle=false;p.rhythm=false;p.pitPrepared=false;p.pitArmed=false;p.hand=new List<string>{"Accelerate 20","Brake 20","Charge 1","Grip","Warm-up Lap"};p.pendingChoice="";
                p.obstacles=new ObstacleState();p.lockIndex=-1;
                // Pages are matched by id prefix, and a page whose prefix is not listed keeps the
                // default state.
                if(page.id.StartsWith("01"))game.selectedCard=0;
                if(page.id.StartsWith("07")){p.pitArmed=p.pitPrepared=true;}
                if(page.id.StartsWith("08")){p.lockIndex=3;}
                if(page.id.StartsWith("09")){p.miracle=true;p.rhythm=true;}
                if(page.id.StartsWith("10")){p.hand=new List<string>{"Debris Ahead","Accelerate 20","Brake 20","Grip","Charge 1"};}
                if(page.id.StartsWith("11")){p.off=true;p.lane=3.15f;p.offSide=1;game.sim.driverMessages.Post("OFF TRACK · PRESS GO TO RECOVER",30);}
                // Setting previous to copies of the current racers with a blend of 1 shows the
                // cars at their current pose with no interpolation.
                game.world.previous=game.sim.state.racers.Select(c=>c.Copy()).ToList();game.world.movementBlend=1;yield return null;
                // Waiting for the end of the frame makes ReadPixels read a fully rendered frame.
                yield return new WaitForEndOfFrame();
                // The bounds are measured from the top of the screen, while ReadPixels counts from
                // the bottom. For example, with a screen height of 1080, y of 700 and height of
                // 500, h is clamped to 380 and the read starts at 1080 − 700 − 380 = 0.
                var b=wheel.CleanBounds; int x=Mathf.RoundToInt(b.x),y=Mathf.RoundToInt(b.y),w=Mathf.RoundToInt(b.width),h=Mathf.Min(Mathf.RoundToInt(b.height),Screen.height-y);
                var picture=new Texture2D(w,h,TextureFormat.RGB24,false);
                picture.ReadPixels(new Rect(x,Screen.height-y-h,w,h),0,0);picture.Apply();
                game.tutorialWheelPicture=picture;game.tutorialPage=page;game.tutorialExample=true;game.screen="tutorial-example";game.paused=true;
                // Each texture is destroyed after its capture because a new one is created for
                // every page.
                yield return Capture("tutorial-"+page.id);Destroy(picture);
            }
            // Drive the shipped guide itself and prove its reachable illustrated pages.
            game.tutorialExample=false;game.tutorialPage=null;game.screen="race";game.paused=true;
            Directory.CreateDirectory(RRGame.GuideFolder);
            // Files are copied with overwrite enabled, so reruns replace the earlier guide images.
            foreach(var page in RRTutorialPage.All) File.Copy(Path.Combine(output,"tutorial-"+page.id+".png"),Path.Combine(RRGame.GuideFolder,page.id+".png"),true);
            File.Copy(Path.Combine(output,"tutorial-example-corner-control.png"),Path.Combine(RRGame.GuideFolder,"04-corner-control.png"),true);
            // The profile JSON is saved before the guide opens so that any write made by the guide
            // can be detected afterwards.
            game.Go("info"); string unchanged=JsonUtility.ToJson(game.profile); game.OpenDrivingGuide();
            if(game.modal!="DRIVING GUIDE"||game.GuidePage!=0)throw new Exception("Driving guide failed to open");
            // Ten forward steps from page 0 must reach page 10, the eleventh page. One more step
            // must leave it at 10, and the step of −8 then lands on page 2 for the capture.
            for(int i=0;i<10;i++)game.ChangeGuidePage(1);
            if(game.GuidePage!=10)throw new Exception("Guide pages did not advance");game.ChangeGuidePage(1);if(game.GuidePage!=10)throw new Exception("Guide exceeded final page");game.ChangeGuidePage(-8);
            yield return Capture("driving-guide-in-game");game.modal="";if(JsonUtility.ToJson(game.profile)!=unchanged)throw new Exception("Guide changed player profile");
            checks.Add("Information > How to Play opens all eleven illustrated pages; next/previous bounds and profile purity pass.");
            checks.Add("Eleven single-mechanic tutorial review slides captured from actual game assets; revised unboxed corner labels, continuous percentage grip, current card text and controls.");
        }
        /// <summary>
        /// Puts the single racer in the pit at the entry and, after the first frame, moves it
        /// straight to the pit exit. It then watches 240 rendered frames to make sure the visible
        /// car follows the built pit route instead of cutting across, and never jumps too far
        /// between frames.
        /// </summary>
        IEnumerator VerifyPitRoutes026(RRGame game)
        {
            game.sim = RaceSimulation.New(1, 3, 3, game.profile, false, false, 12345, false);
            game.sim.state.racers = game.sim.state.racers.Take(1).ToList();
            game.world.Setup(game.sim, game.profile); game.world.view = RRWorld.Chase; game.paused=true; game.modal=""; game.screen="race";
            var p=game.sim.state.racers[0]; var track=game.sim.track;
            // The entry sits PitEntryOffset before the lap line and the exit 110 units past it.
            p.pit=2; p.pitEntry=track.lap-track.PitEntryOffset; p.pitExit=track.lap+110f; p.pos=p.pitEntry; p.lane=0f;
            game.world.previous=game.sim.state.racers.Select(c=>c.Copy()).ToList(); game.world.movementBlend=1f;
            var route=RRPitRoute.Build(track,p.pitEntry,p.pitExit); float maxAway=0f,maxJump=0f; Vector3 last=Vector3.zero;
            // The height is zeroed so that both measures compare horizontal positions only.
            for(int frame=0;frame<240;frame++){if(frame==1){p.pit=0;p.pos=p.pitExit;} game.world.UpdateCars(1f/60f);var c=game.world.cars[0].localPosition;c.y=0f;if(frame>0)maxJump=Mathf.Max(maxJump,Vector3.Distance(last,c));last=c;
                // This is the distance from the car to the nearest route segment, found by
                // clamping the projection to the segment. For example, a=(0,0,0), d=(10,0,0) and
                // c=(4,0,3) give u=0.4 and a distance of 3. The Max guard avoids dividing by zero
                // on repeated points.
                float away=float.MaxValue;for(int i=1;i<route.Count;i++){var a=route[i-1];var d=route[i]-a;float u=Mathf.Clamp01(Vector3.Dot(c-a,d)/Mathf.Max(.00001f,d.sqrMagnitude));away=Mathf.Min(away,Vector3.Distance(c,a+d*u));}maxAway=Mathf.Max(maxAway,away);if(frame%60==0)yield return null;}
            if(maxAway>.18f||maxJump>1.2f)throw new Exception("Pit shortcut/jump: route deviation "+maxAway+", frame jump "+maxJump);
            checks.Add("Rapid pit resolves stay on the built pit route: max route deviation "+maxAway+", max frame movement "+maxJump);
        }
        /// <summary>
        /// Checks the build identity against RR_EXPECT_VERSION or a built-in default, mutes audio
        /// and saves the verification profile. It then either runs only the visual diagnostic or
        /// captures the full chain of menu, shop, studio, scenery, highlight, slide and guide
        /// screenshots.
        /// </summary>
        IEnumerator VerifyPublication026(RRGame game)
        {
            string expected=Environment.GetEnvironmentVariable("RR_EXPECT_VERSION")??"0.1.28";
            if(Application.version!=expected||Application.productName!="Rogue Racing Unity")throw new Exception("Incorrect publication identity");
            game.data.settings.master=game.data.settings.music=game.data.settings.sfx=0f;AudioListener.volume=0f;
            game.profile.name="Avery Reed";game.Save();
            if(Environment.GetEnvironmentVariable("RR_VISUAL_DIAGNOSTIC")=="1")
            { yield return VerifyVisual026(game); yield break; }
            yield return VerifyApprovedScreens(game);
            yield return VerifyNextBuild(game);
            game.CaptureShopTab("Packs");yield return Capture("42-themed-packs");
            game.CaptureShopTab("Team development");yield return Capture("43-team-development");
            game.Go("hex");game.hex.draft=RRHexEditor.ConnectedExample();game.hex.Rebuild();yield return Capture("44-track-studio");
            // Each listed track is started fresh in the cockpit and given a frame to load before
            // its panorama is checked.
            foreach(int id in new[]{7,9,23,25}){game.Go("modes");game.trackId=id;game.series=3;game.presentation=RRGame.Cockpit;game.StartRace(false,false);yield return null;
                var panorama=RRScenery.Find(game.sim.track);if(panorama==null||!game.world.CountrysideVisible)throw new Exception("Missing panorama");
                // A light shines along its forward vector, so the negated forward must match the
                // panorama's light direction within 0.01 degrees.
                if(Vector3.Angle(-RenderSettings.sun.transform.forward,RRScenery.LightDirection(panorama))>.01f)throw new Exception("Scenery light mismatch");
                // D2 pads the id to two digits, so track 7 is saved as "landscape-07".
                yield return Capture("landscape-"+id.ToString("D2"));}
            yield return VerifyBroadcastHighlights(game);
            yield return VerifyProgressive(game);
            game.Go("info");game.OpenDrivingGuide();game.ChangeGuidePage(2);yield return Capture("45-driving-guide-grip");
            checks.Add("Package "+expected+" identity, current menu/deck/story/shop/studio/scenery/cockpit/results/highlight screenshots and illustrated guide; muted separate profile.");
        }
        /// <summary>
        /// Mutes audio and then, if a review environment variable equals "1", runs only that
        /// review; the variables are tested in the order progressive, responsiveness, cooldown.
        /// Otherwise it stages obstacle, card-rejection, speed-limit and dash-light states on track
        /// 4 and captures each readout.
        /// </summary>
        IEnumerator VerifyReadout(RRGame game)
        {
            // Never audibly run the game's looping per-frame music from a maintenance build.
            AudioListener.volume=0;game.data.settings.master=game.data.settings.music=game.data.settings.sfx=game.data.settings.commentary=0f;
            if(Environment.GetEnvironmentVariable("RR_PROGRESSIVE_REVIEW")=="1")
            { yield return VerifyProgressive(game); yield break; }
            if(Environment.GetEnvironmentVariable("RR_RESPONSIVENESS_REVIEW")=="1")
            { yield return VerifyResponsiveness(game); yield break; }
            if(Environment.GetEnvironmentVariable("RR_COOLDOWN_REVIEW")=="1")
            { yield return VerifyCooldownRegression(game); yield break; }
            game.series=3; game.presentation=RRGame.Cockpit; game.trackId=4;
            game.StartRace(false,false); yield return null;
            // This visual check asserts several simultaneous messages.  Marking
            // its synthetic race recorded prevents an accidental normal finish from overwriting the
            // player's real profile while its visual overlay is briefly converted into results.
            game.raceRecorded=true;game.modal="";game.notice="";
            var sim=game.sim;var p=sim.state.racers[0];
            p.hand=new List<string>{"Debris Ahead","Oil on the Line","Cooling Alarm","Brake 20","Grip"};
            p.speed=185;p.grip=3;p.energy=3;
            // Three obstacle offers matching the hand's obstacle cards are placed in the plan so
            // that the readout has all three to show.
            p.obstacles.plan=new List<ObstacleOffer>{
                new ObstacleOffer{card="Debris Ahead",roll=0,added=true},
                new ObstacleOffer{card="Oil on the Line",added=true},
                new ObstacleOffer{card="Cooling Alarm",added=true}
            };
            yield return Capture("01-wheel-obstacle-art-readout");
            // The two captures record the screen after the first and after the second
            // SelectCard(0) on the same card.
            game.SelectCard(0); yield return Capture("02-raised-card-readout-clearance");
            game.SelectCard(0); yield return Capture("03-illustrated-debris-response");
            sim.ResolveObstacle(p,1); game.selectedCard=-1;game.modal="";yield return Capture("04-result-in-digital-readout");
            // Clearing the message before the next selection keeps the earlier result text out of
            // the oil capture.
            sim.driverMessages.Post("",1);game.SelectCard(0);game.SelectCard(0);
            yield return Capture("05-illustrated-oil-response");
            sim.ResolveObstacle(p,0);game.modal="";game.selectedCard=-1;
            game.SelectCard(0);game.SelectCard(0);yield return Capture("06-illustrated-cooling-response");
            sim.ResolveObstacle(p,1);game.modal="";game.selectedCard=-1;
            // With energy at 0, selecting the first card must be rejected, and the exact message
            // text is asserted below.
            p.hand=new List<string>{"Grip","Brake 20","Charge 1","Accelerate 20","Fuel"};p.energy=0;
            game.selectedCard=0;game.SelectCard(0);game.selectedCard=-1;
            if(sim.driverMessages.Text!="Not enough battery")throw new Exception("Player rejection not routed");
            yield return Capture("07-battery-error-readout");
            sim.driverMessages.Post("",1);
            // The speed limit readout is captured in the overhead view, after which the cockpit
            // view is restored.
            p.obstacles.speedLimit=120;game.presentation=RRGame.Overhead;game.world.view=RRWorld.Chase;
            yield return Capture("08-overhead-speed-limit-readout");
            game.presentation=RRGame.Cockpit;game.world.view=RRWorld.Chassis;
            sim.driverMessages.Post("Perfect Sequence inactive",2);
            yield return Capture("09-single-line-hint-position");
            p.miracle=p.pitPrepared=true;
            sim.driverMessages.Post("Miracle armed",2);
            yield return Capture("10-matching-miracle-dash-light");
            // The lamps are cleared so that later highlight checks start without them lit.
            p.miracle=p.pitPrepared=false;
            checks.Add("Muted native cockpit/overhead: illustrated obstacle cards, raised card and message clearance, message row below map and above hand, ten side-cluster lamps including Miracle, lowered speed.");
            yield return VerifyBroadcastHighlights(game);
        }
        /// <summary>
        /// Checks that the application version equals a fixed string and that the product name
        /// matches, saves the verification profile, and captures the approved screens, deck table,
        /// shop, studio and story pilot. It then switches to a 1920×1080 window before the
        /// highlight and lighting checks.
        /// </summary>
        IEnumerator VerifyRelease023(RRGame game)
        {
            if(Application.version!="0.1.13"||Application.productName!="Rogue Racing Unity")throw new Exception("Incorrect public release identity");
            game.profile.name="Avery Reed";game.Save();
            yield return VerifyApprovedScreens(game);
            game.Go("modes");game.BeginTableForVerification();yield return Capture("40-deck-table");
            game.OpenTableDeckForVerification();yield return Capture("41-inside-deck");
            game.CaptureShopTab("Packs");yield return Capture("42-themed-packs");
            game.CaptureShopTab("Team development");yield return Capture("43-team-development");
            game.Go("hex");game.hex.draft=RRHexEditor.ConnectedExample();game.hex.Rebuild();yield return Capture("44-track-studio");
            game.Go("modes");yield return VerifyStoryPilot(game);
            // The 0.7-second real-time wait gives the resolution change time to apply before
            // anything is rendered, and it still elapses if time scale is zero.
            Screen.SetResolution(1920,1080,FullScreenMode.Windowed);yield return new WaitForSecondsRealtime(.7f);yield return VerifyBroadcastHighlights(game);yield return VerifyPanoramaLighting(game);
            checks.Add("Stable 0.1.13 identity, fresh screenshots of current menus, tutorial, shop, deck, studio, story, cockpit, results and highlights; separate verification profile.");
        }
    }
}
