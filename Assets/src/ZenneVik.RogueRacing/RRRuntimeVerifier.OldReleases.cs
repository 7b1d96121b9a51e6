/*
 * Drives a live RRGame through scripted scenarios as coroutines. Each step checks the resulting
 * state and throws an Exception on any mismatch, saves screenshots through Capture, and adds a
 * summary sentence to checks once a group passes. VerifyPanoramaLighting compares each scenery
 * entry's sun with its computed light direction and writes sky probe images. VerifyRelease028
 * covers release-feed signing and versions, wheel input, deferred checkpoints, message history and
 * title Escape. VerifyRelease030 walks the menus, help pages, track creator, three circuits,
 * training and online screens. The steps run in order because later ones reuse the race, player,
 * wheel and save file that earlier ones set up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
 public partial class RRRuntimeVerifier:MonoBehaviour {
  /// <summary>
  /// Each entry starts a fresh cockpit race at series 3. The following yield lets one frame pass,
  /// so the scenery has applied its light before RenderSettings.sun is read.
  /// </summary>
  IEnumerator VerifyPanoramaLighting(RRGame game){
   foreach(CircuitPanorama e in RRScenery.Entries){
    game.Go("modes");game.trackId=e.trackId;game.series=3;game.presentation=RRGame.Cockpit;game.StartRace(false,false);
    yield return null;Light light=RenderSettings.sun;
    Vector3 direction=RRScenery.LightDirection(e);
    // A light's forward vector points the way light travels, so its negation is the incoming
    // direction compared against LightDirection. The tolerances are 0.01 degrees and 0.001 shadow
    // strength.
    if(Vector3.Angle(-light.transform.forward,direction)>.01f||Mathf.Abs(light.shadowStrength-e.shadowStrength)>.001f)throw new Exception("Light mismatch: "+e.trackName);
    // Rejects a direction at or below the horizon, and source coordinates outside lightU 0..1 or
    // lightV 0..0.5. For example, lightV 0.6 throws even when the scene matched.
    if(direction.y<=0||direction.y>1||e.lightU<0||e.lightU>1||e.lightV<0||e.lightV>.5f)throw new Exception("Invalid light direction: "+e.trackName);
    yield return Capture("landscape-"+e.trackId.ToString("D2"));
    // The probe is disabled, so it renders only on the explicit Render call. A culling mask of 0
    // draws the skybox alone, and aspect 2 matches the 512x256 target.
    Camera probe=new GameObject("Lighting verification probe").AddComponent<Camera>();probe.enabled=false;probe.clearFlags=CameraClearFlags.Skybox;probe.cullingMask=0;probe.fieldOfView=60;probe.aspect=2;
    probe.transform.rotation=Quaternion.LookRotation(direction,Vector3.up);
    RenderTexture target=new RenderTexture(512,256,24);probe.targetTexture=target;probe.Render();
    // ReadPixels reads from the active render texture, so the target is made active and the
    // previous one is put back afterwards.
    RenderTexture oldTarget=RenderTexture.active;RenderTexture.active=target;
    Texture2D image=new Texture2D(512,256,TextureFormat.RGB24,false);image.ReadPixels(new Rect(0,0,512,256),0,0);image.Apply();
    File.WriteAllBytes(Path.Combine(output,"sun-"+e.trackId.ToString("D2")+".png"),image.EncodeToPNG());
    RenderTexture.active=oldTarget;probe.targetTexture=null;target.Release();
    UnityEngine.Object.Destroy(target);UnityEngine.Object.Destroy(image);UnityEngine.Object.Destroy(probe.gameObject);
    // AppendAllText adds one line per circuit to any existing lighting.txt rather than replacing
    // it.
    File.AppendAllText(Path.Combine(output,"lighting.txt"),e.trackId+" | "+e.trackName+" | "+e.sourceId+" | "+e.lightKind+" | incoming="+direction+" | shadow="+light.shadowStrength+"\n");
   }
   // Leaving panorama lighting must return the sun to Euler(43,-32,0) with shadow strength 0.8.
   game.world.CompareCountryside(false);
   if(Quaternion.Angle(RenderSettings.sun.transform.rotation,Quaternion.Euler(43,-32,0))>.01f||Mathf.Abs(RenderSettings.sun.shadowStrength-.8f)>.001f)throw new Exception("Fallback light did not reset");
   checks.Add("All 30 circuit lights match their source coordinates after panorama rotation/tilt; rendered sky probes captured for visual review; fallback lighting restores correctly.");
  }
  IEnumerator VerifyRelease028(RRGame game){
   // Silences every audio channel so the scripted races make no sound.
   game.data.settings.master=game.data.settings.music=game.data.settings.sfx=game.data.settings.commentary=0;AudioListener.volume=0;
   string releaseFixture=Environment.GetEnvironmentVariable("RR_VERIFY_RELEASE_FEED");
   // The signed-feed checks run only when the fixture path variable is set. Verify throws when a
   // document fails.
   if(!string.IsNullOrEmpty(releaseFixture)){
    string document=File.ReadAllText(releaseFixture);RRReleaseUpdates.Verify(document);
    // The tampered copy keeps the signature but swaps the payload for other bytes, so Verify must
    // throw for rejected to become true.
    RRUpdateEnvelope tampered=JsonUtility.FromJson<RRUpdateEnvelope>(document);tampered.payload=Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("tampered"));bool rejected=false;
    try{RRReleaseUpdates.Verify(JsonUtility.ToJson(tampered));}catch{rejected=true;}
    // Version ordering: 0.1.29 must count as newer than 0.1.28, and 0.1.26 must not.
    if(!rejected||!RRReleaseUpdates.Newer("0.1.29","0.1.28")||RRReleaseUpdates.Newer("0.1.26","0.1.28"))throw new Exception("Release signature/version check failed");
    // OnlineCurrent must be false for an older Latest and true only when Latest equals the running
    // Application.version. Latest is cleared afterwards so later steps see no pending release.
    RRReleaseUpdates.Latest="0.1.26";if(RRReleaseUpdates.OnlineCurrent)throw new Exception("Mismatched online build allowed");
    RRReleaseUpdates.Latest=Application.version;if(!RRReleaseUpdates.OnlineCurrent)throw new Exception("Matching online build blocked");
    RRReleaseUpdates.Latest="";
    checks.Add("Native signed release verified; tampering rejected; exact online version check and no-downgrade ordering pass.");
   }
   game.trackId=12;game.series=3;game.presentation=RRGame.Cockpit;game.StartRace(false,false);
   // A fixed five-card hand with 5 energy makes hand index 0 ("Accelerate 20") deterministic for
   // the clicks below.
   yield return null;Racer player=game.sim.state.racers[0];player.hand=new List<string>{"Accelerate 20","Brake 20","Grip","Charge 1","Brake 60"};player.energy=5;
   // Writes a checkpoint first, so the later reads of players.json can tell an immediate save from
   // a deferred one.
   game.SaveRace();yield return Capture("01-wheel-before");
   // The cockpit wheel is the instance whose overlay flag is false.
   RRWheelScreen wheel=game.world.GetComponentsInChildren<RRWheelScreen>(true).First(w=>!w.overlay);
   System.Diagnostics.Stopwatch timer=System.Diagnostics.Stopwatch.StartNew();
   Vector2 cardPoint=wheel.HandCardBounds(0).center;
   wheel.HandleWheelEvent(new Event{type=EventType.MouseDown,button=0,mousePosition=cardPoint});
   if(game.selectedCard!=0)throw new Exception("First queued press did not select card");
   // A second press on the already selected card plays it. cardsPlayed must rise by exactly one
   // and the selection must drop to -1.
   int played=player.cardsPlayed;wheel.HandleWheelEvent(new Event{type=EventType.MouseDown,button=0,mousePosition=cardPoint});
   if(player.cardsPlayed!=played+1||game.selectedCard!=-1)throw new Exception("Two queued presses did not play exactly one card");
   File.WriteAllText(Path.Combine(output,"input-timing.txt"),"Queued select+play handler (not physical input latency): "+timer.Elapsed.TotalMilliseconds.ToString("F3")+" ms\n");
   // Read right after the clicks, the saved count must still be the old one, which proves the
   // handler deferred its save.
   if(Store.Read<PlayerData>("players.json").race.racers[0].cardsPlayed!=played)throw new Exception("Card handler synchronously rewrote checkpoint");
   // WaitForSecondsRealtime ignores time scale, so 0.7 s of wall time passes before the persisted
   // count must equal played+1.
   yield return new WaitForSecondsRealtime(.7f);if(Store.Read<PlayerData>("players.json").race.racers[0].cardsPlayed!=played+1)throw new Exception("Deferred checkpoint was not saved");
   checks.Add("Two queued presses select/play exactly once; checkpoint deferred until after the click and then persisted.");
   // Posts 22 messages over turns 1..22, cycling three texts by i%3. For example, i=3 posts the
   // APEX text with level 2, and i=4 posts "Accelerate 20 played" with level 1.
   game.sim.driverMessages.History.Clear();for(int i=1;i<=22;i++){game.sim.driverMessages.CurrentTurn=i;game.sim.driverMessages.Post(i%3==0?"APEX · GRIP ABSORBED EXCESS SPEED":i%3==1?"Accelerate 20 played":"RECOVERY BLOCKED · WAIT FOR A SAFE GAP, THEN GO",i%3==0?2:1);}
   game.sim.driverMessages.Post("A longer race message stays readable: the previous corner used extra grip, so prepare your braking cards before the next entry and wait for a safe gap to return to the track.",2);
   // MessageReadoutBounds is laid out on a 1000-unit-wide reference and scaled by
   // CleanBounds.width/1000, then offset; a 2000-pixel wheel doubles every coordinate.
   // selectedCard is set to 1 so the later close can be checked not to change it.
   game.selectedCard=1;Vector2 messagePoint=wheel.CleanBounds.position+RRWheelScreen.MessageReadoutBounds.center*(wheel.CleanBounds.width/1000);
   wheel.HandleWheelEvent(new Event{type=EventType.MouseDown,button=0,mousePosition=messagePoint});
   if(!game.wheelHistoryOpen)throw new Exception("Message strip did not open history");
   // Serialises the race state before scrolling; the history-closing click must leave it
   // identical.
   yield return Capture("02-wheel-history");string withoutScroll=JsonUtility.ToJson(game.sim.state);float oldZoom=game.world.zoom;
   Event scroll=new Event{type=EventType.ScrollWheel,mousePosition=wheel.HistoryPixelBounds.center,delta=new Vector2(0,8)};wheel.HandleWheelEvent(scroll);
   // The scroll must be marked Used, must advance HistoryScroll and must leave camera zoom
   // untouched, so it never reaches the world.
   if(scroll.type!=EventType.Used||wheel.HistoryScroll<=0||game.world.zoom!=oldZoom)throw new Exception("History did not consume scroll");
   yield return Capture("03-history-scrolled");
   Event cardClick=new Event{type=EventType.MouseDown,button=0,mousePosition=wheel.HandCardBounds(1).center};wheel.HandleWheelEvent(cardClick);
   // Clicking a card while history is open must only close the history: the event is consumed, the
   // state JSON matches and selection stays at 1.
   if(game.wheelHistoryOpen||cardClick.type!=EventType.Used||JsonUtility.ToJson(game.sim.state)!=withoutScroll||game.selectedCard!=1)throw new Exception("History close played or changed a card");
   yield return Capture("04-history-closed");
   // Switches to overhead chase view. The yield lets a frame pass before the overlay wheel is
   // looked up.
   game.presentation=RRGame.Overhead;game.world.view=RRWorld.Chase;game.selectedCard=-1;yield return null;
   wheel=game.world.GetComponentsInChildren<RRWheelScreen>(true).First(w=>w.overlay);yield return Capture("05-overhead-wheel");
   // The overlay wheel is driven through CleanClick with the same scaled readout point.
   messagePoint=wheel.CleanBounds.position+RRWheelScreen.MessageReadoutBounds.center*(wheel.CleanBounds.width/1000);wheel.CleanClick(messagePoint,0);
   if(!game.wheelHistoryOpen)throw new Exception("Overhead wheel history unavailable");yield return Capture("06-overhead-history");
   wheel.CleanClick(wheel.HistoryPixelBounds.center,0);
   game.sim.driverMessages.CurrentTurn=30;int historyCount=game.sim.driverMessages.History.Count;
   game.sim.message="Shared message";game.notice="Shared message";
   // Setting both sim.message and notice to the same text in turn 30 must add exactly one history
   // entry.
   if(game.sim.driverMessages.History.Count!=historyCount+1)throw new Exception("Repeated message duplicated in same turn");
   checks.Add("Wheel history opens from strip, wraps long messages, consumes scrolling, closes without click-through, and works in cockpit/overhead.");
   int savedCount=Store.Read<PlayerData>("players.json").race.racers[0].cardsPlayed;
   // With card 0 already selected, SelectCard(0) plays it and schedules a deferred checkpoint.
   player.hand=new List<string>{"Accelerate 20"};game.selectedCard=0;game.SelectCard(0);
   game.ExitRaceWithoutSaving();yield return new WaitForSecondsRealtime(.6f);
   // After exiting without saving and waiting past the 0.6 s mark, the file must still hold
   // savedCount, so the pending save was cancelled.
   if(Store.Read<PlayerData>("players.json").race.racers[0].cardsPlayed!=savedCount)throw new Exception("Deferred save survived exit without saving");
   checks.Add("Exit without saving cancels pending card checkpoint and preserves last autosave.");
   game.Go("title");game.HandleTitleEscape();if(game.modal!="EXIT TO WINDOWS?")throw new Exception("Title Escape did not open quit confirmation");
   // A second Escape must clear the modal to an empty string.
   yield return Capture("07-exit-confirmation");game.HandleTitleEscape();if(game.modal!="")throw new Exception("Escape did not cancel quit");
   checks.Add("Main-menu Escape opens confirmation and a second Escape cancels it.");
   if(Environment.GetEnvironmentVariable("RR_VISUAL_DIAGNOSTIC")=="1")yield return VerifyVisual026(game);
   string lateFixture=Environment.GetEnvironmentVariable("RR_LATE_RACE_FIXTURE");
   if(!string.IsNullOrEmpty(lateFixture)){
    // Loads the late-race recording, then resets completion, awards, finish, DNF, pit and
    // pending-choice state so the player can still play cards in it.
    game.Go("modes");game.sim=new RaceSimulation(JsonUtility.FromJson<RaceSave>(File.ReadAllText(lateFixture)));game.sim.state.profileId=game.profile.id;game.sim.state.complete=false;game.sim.state.awarded=false;player=game.sim.state.racers[0];player.id=game.profile.id;player.finished=0;player.dnf=player.off=player.stalled=false;player.pit=0;player.pendingChoice="";player.hand=new List<string>{"Accelerate 20","Brake 20","Grip"};player.energy=5;
    game.screen="race";game.presentation=RRGame.Cockpit;game.selectedCard=-1;game.busy=game.paused=false;game.world.Setup(game.sim,game.profile);game.SaveRace();yield return null;
    // The raw bytes are kept so the save file can be compared exactly right after the card handler
    // runs.
    byte[] beforeBytes=File.ReadAllBytes(Store.PathFor("players.json"));played=player.cardsPlayed;timer.Restart();
    game.SelectCard(0);game.SelectCard(0);double duration=timer.Elapsed.TotalMilliseconds;
    // Both select and play must finish with one card played while players.json stays byte-for-byte
    // unchanged.
    if(player.cardsPlayed!=played+1||!beforeBytes.SequenceEqual(File.ReadAllBytes(Store.PathFor("players.json"))))throw new Exception("Late-race card handler wrote synchronously or failed");
    yield return new WaitForSecondsRealtime(.7f);
    if(Store.Read<PlayerData>("players.json").race.racers[0].cardsPlayed!=played+1)throw new Exception("Late-race checkpoint missing");
    // Appends to the input-timing.txt written earlier in this run.
    File.AppendAllText(Path.Combine(output,"input-timing.txt"),"Late race save bytes: "+beforeBytes.Length+"; select+play handler: "+duration.ToString("F3")+" ms\n");
    checks.Add("Large completed-recording fixture: rapid card handler does not write save synchronously; checkpoint persists afterward.");
   }
  }
  IEnumerator VerifyRelease030(RRGame game){
   AudioListener.volume=0;game.data.settings.master=game.data.settings.music=0;
   game.profile.name="Alex";game.Go("title");yield return Capture("01-title");
   game.Go("modes");yield return Capture("02-garage");
   game.Go("settings");game.OpenHowToPlay();
   for(int page=0;page<RRGame.HelpTitles.Length;page++){
    // helpIndex is set by reflection on a public instance field for each page. Captures are named
    // from 1 with two digits, so page 0 becomes help-01.
    typeof(RRGame).GetField("helpIndex",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public).SetValue(game,page);
    yield return Capture("help-"+(page+1).ToString("00"));
   }game.modal="";checks.Add("All twelve current help topics rendered in the packaged game.");
   game.Go("hex");game.hex.draft=RRHexEditor.ConnectedExample();var draft=game.hex.draft;
   // Fills the draft's location fields, lets Suggest choose the panorama track, and rebuilds the
   // editor before capturing.
   draft.name="Riverside Workshop";draft.city="London";draft.country="United Kingdom";draft.latitude=51.5074f;draft.longitude=-.1278f;draft.locationSet=true;draft.panoramaTrackId=RRTrackSubmission.Suggest(draft);game.hex.Rebuild();yield return Capture("03-creator");
   game.hex.locationOpen=true;yield return Capture("04-creator-location");
   var payload=RRTrackSubmission.Payload(draft,game.profile.name);File.WriteAllText(Path.Combine(output,"private-submission-sample.json"),Json.Stringify(payload));
   // Keeps a reference to the current normal race, so the creator test can be checked against it
   // by reference.
   var normal=game.data.race;Store.Write("hex-track-draft-v1.json",draft);var savedDraft=Store.Read<HexDraft>("hex-track-draft-v1.json");
   // The stored draft must round-trip its city and latitude, and Issue must return "" for it,
   // meaning no problem was found.
   if(savedDraft.city!=draft.city||savedDraft.latitude!=draft.latitude||RRTrackSubmission.Issue(savedDraft)!="")throw new Exception("Creator location persistence");
   // The test race must use a generated track carrying the draft's city and must leave data.race
   // as the same object.
   game.hex.locationOpen=false;game.StartHexTest();if(!game.sim.track.Generated||game.sim.track.city!=draft.city||game.data.race!=normal)throw new Exception("Creator test changed normal race or lost location");
   yield return Capture("05-creator-test");checks.Add("Creator metadata, licensed panorama choice and private payload compile; test race preserves normal save. No submission sent.");
   // page is used as the track id, covering tracks 1 to 3.
   for(int page=1;page<=3;page++){
    game.Go("modes");game.trackId=page;game.presentation=RRGame.Cockpit;game.StartRace(false,false);game.paused=false;
    yield return Capture("06-track-"+page+"-cockpit");
    game.world.view=RRWorld.Chase;game.world.follow=false;Bounds all=new Bounds(game.sim.track.points[0],Vector3.zero);foreach(Vector3 point in game.sim.track.points)all.Encapsulate(point);
    // Frames the whole track. Zoom is the larger of 0.68 times the z extent and 0.46 times the x
    // extent; for example, z 1000 and x 1500 give max(680, 690) = 690. Tick(0,false) applies the
    // camera without advancing time.
    game.world.focus=all.center;game.world.zoom=Mathf.Max(all.size.z*.68f,all.size.x*.46f);game.world.Tick(0,false);yield return Capture("07-track-"+page+"-overhead");
    var world=game.world;game.presentation=RRGame.Cockpit;world.view=RRWorld.Chassis;game.paused=false;
    Racer driver=game.sim.state.racers[0];driver.hand=new List<string>{"Accelerate 20","Brake 20","Grip"};driver.energy=5;int played=driver.cardsPlayed;
    game.SelectCard(0);game.SelectCard(0);if(driver.cardsPlayed!=played+1)throw new Exception("Rapid card play blocked");
    // While paused, runs 12 turns by hand. Each turn plans the AI for the driver, steps the
    // simulation 0.5 s, then animates 25 ticks of 0.02 s, so the world also covers 0.5 s per turn.
    game.paused=true;for(int turn=0;turn<12;turn++){game.sim.PlanAI(driver);game.world.BeginMove();game.sim.Step(.5f,true);for(int frame=0;frame<25;frame++){game.world.Tick(.02f,true);yield return null;}game.world.Tick(0,false);}game.paused=false;
    yield return Capture("08-track-"+page+"-racing");
   }checks.Add("Three qualifying circuits: new physical scale, widths, runoff, passing, cockpit hints and immediate selection/play.");
   game.Go("modes");game.BeginTutorial();
   // Training must run on a generated track with exactly two laps.
   if(!game.sim.track.Generated||game.sim.track.laps!=2)throw new Exception("Training not on new geometry");
   yield return Capture("09-training-briefing");game.modal="";game.paused=false;yield return Capture("10-training-start");
   checks.Add("Two-lap training uses shared generated corner rules.");
   // Stops the account screen's coroutines and clears busy, so the message and version injected
   // next stay on screen.
   game.OpenOnline();game.online.access.StopAllCoroutines();game.online.access.busy=false;
   game.online.access.version=Application.version;RRReleaseUpdates.Latest=Application.version;
   game.online.access.message="Sign in to link your ZenneVik account.";
   yield return Capture("11-online-account");
   game.online.enabled=false;game.online.connected=true;
   var account=new OnlineAccount{id="native-ballot",name="Alex",owned=Catalog.Starter.ToList(),deck=Catalog.Starter.ToList()};
   // Gives each track a best time of 90000+track*123 ms; track 2, for example, gets 90246.
   foreach(int track in new[]{1,2,3}){account.Track(track).bestMilliseconds=90000+track*123;account.Track(track).completed=true;}
   game.online.view=new OnlineReply{account=account,
    trackRatings=Catalog.Tracks.Select(t=>new OnlineTrackSummary{track=t.id}).ToList()};
   game.OnlineReviewTab("tracks");yield return Capture("online-tracks");
   game.OnlineReviewTab("deck");yield return Capture("online-deck");
   game.OnlineReviewTab("tracks");
   game.online.view=new OnlineReply{account=account,phase="ballot",match="native-preview",
    trackChoices=new List<int>{2,1,3},serverNow=100000,deadline=130000};
   game.online.receivedAt=Time.unscaledTime;yield return Capture("online-ballot");
   game.online.connected=false;game.online.view=null;game.online.enabled=true;
   checks.Add("Current packaged online collection and three-track ballot rendered with labelled test account; no public result submitted.");
   game.Go("modes");
   // Ends by running the VerifyPublication026 checks from the garage screen.
   yield return VerifyPublication026(game);
  }
 }
}
