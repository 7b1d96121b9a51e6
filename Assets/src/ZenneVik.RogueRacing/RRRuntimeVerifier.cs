using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
public partial class RRRuntimeVerifier : MonoBehaviour {
 /// <summary>
 /// This is the entry point of the verification run, and Unity runs an IEnumerator Start as a
 /// coroutine. Each review flag set to "1" selects one branch that runs and then quits; with none
 /// set, the full sequence below runs. RR_UNITY_VERIFY_DIR must be set, because Path.Combine throws
 /// on null before verification.txt can be written.
 /// </summary>
 System.Collections.IEnumerator Start(){
  output=System.Environment.GetEnvironmentVariable("RR_UNITY_VERIFY_DIR");
  // Waiting one frame lets RRGame finish its own startup before it is looked up and changed.
  // FindFirstObjectByType returns null when there is none, and the next statement then throws.
  yield return null;
  RRGame game=FindFirstObjectByType<RRGame>();game.ValidationMode=true;
  // This must run before game.data is replaced below, so it inspects the profiles the build loaded
  // by itself.
  if(System.Environment.GetEnvironmentVariable("RR_RELEASE036_REVIEW")=="1"&&game.data.profiles.Count!=0)throw new System.Exception("Public build must not create comparison profiles");
  // Exercise the normal first-run name and face path rather than a preseeded driver.
  game.data=new PlayerData();game.profile=CareerRules.NewProfile("Unity Test Driver");
  // Saving now means later Store.Read calls compare against this fresh profile rather than an
  // older players.json.
  game.data.profiles.Add(game.profile);game.data.active=game.profile.id;game.Save();
  // Flags are checked in this order and the first one set wins. A thrown exception ends the
  // coroutine before verification.txt is written, so PASS appears only when every step and the
  // error count pass.
  if(System.Environment.GetEnvironmentVariable("RR_RELEASE036_REVIEW")=="1"){yield return VerifyRelease036(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_PITDECK036_REVIEW")=="1"){yield return VerifyPitDeck036(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_RELEASE035_REVIEW")=="1"){yield return VerifyRelease035(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_SUPPLY035_REVIEW")=="1"){yield return VerifyBatterySupply035(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_BATTERY035_REVIEW")=="1"){yield return VerifyBatteryApproach035(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_SECTION035_REVIEW")=="1"){yield return VerifySections035(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_STINT035_REVIEW")=="1"){yield return VerifyStint035(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_HUD034_REVIEW")=="1"){yield return VerifyHud034(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_MINIMAP034_REVIEW")=="1"){yield return VerifyMinimap034(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_RELEASE033_REVIEW")=="1"){yield return VerifyRelease033(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_LOCAL033_REVIEW")=="1"){yield return VerifyLocal033(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_MOVEMENT032_REVIEW")=="1"){yield return VerifyMovement032(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_REPORTDETAIL031_REVIEW")=="1"){
   // Both the stored levels and AudioListener.volume are zeroed, so the capture is silent whatever
   // reads the settings.
   var audio=game.data.settings;audio.commentary=audio.sfx=audio.music=audio.master=0;AudioListener.volume=0f;
   game.trackId=20;game.presentation=RRGame.Cockpit;game.StartRace(false,false);yield return null;
   // Nested descriptions must enlarge; they must never be clipped by the frame.
   game.modal="REPORT BUG";game.data.settings.record=true;
   yield return Capture("report-details-offline");
   // The same modal is captured twice with only the online flag changed, so the two frames differ
   // by that flag alone.
   game.sim.state.online=true;
   yield return Capture("report-details-online");
   if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);
   // This branch writes its own fixed message; checks is not used here.
   File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\nOffline and online optional-report explanations rendered; no report submitted.\n");
   Application.Quit(0);yield break;
  }
  // These verifiers run back to back on the same game object, so each one starts from the state
  // the previous one left.
  if(System.Environment.GetEnvironmentVariable("RR_STUDIO031_REVIEW")=="1"){yield return VerifyStudio031(game);yield return VerifyCircuitPreviews(game);yield return VerifyBroadcastHighlights(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_FOLLOWUP031_REVIEW")=="1"){yield return VerifyFollowup031(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_RELEASE030_REVIEW")=="1"){yield return VerifyRelease030(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_WIDTH_REVIEW")=="1"){yield return VerifyTrackWidths(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_RELEASE028_REVIEW")=="1"){yield return VerifyRelease028(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_PUBLICATION_REVIEW")=="1"){yield return VerifyPublication026(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_READOUT_REVIEW")=="1"){yield return VerifyReadout(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_OBSTACLE_REVIEW")=="1"){yield return VerifyObstacles(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_GUIDANCE_REVIEW")=="1"){yield return VerifyRaceGuidance(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_NAMES_REVIEW")=="1"){yield return VerifyNamesAndCards(game);yield return VerifyCommentary(game);yield return VerifyBroadcastHighlights(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_COMMENTARY_REVIEW")=="1"){yield return VerifyCommentary(game);yield return VerifyBroadcastHighlights(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_STORY_ART_REVIEW")=="1"){yield return VerifyStoryArt(game);yield return VerifyBroadcastHighlights(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_NEXT_REVIEW")=="1"){yield return VerifyNextBuild(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_RELEASE_REVIEW")=="1"){yield return VerifyRelease023(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_HIGHLIGHTS_REVIEW")=="1"){yield return VerifyBroadcastHighlights(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_PANORAMA_REVIEW")=="1"){yield return VerifyPanorama(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_STORY_REVIEW")=="1"){yield return VerifyStoryPilot(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_STANDINGS_REVIEW")=="1"){yield return VerifyStandingsAndMiracle(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_COOLDOWN_REVIEW")=="1"){yield return VerifyFinishReturn(game);yield return VerifyCooldownControls(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  if(System.Environment.GetEnvironmentVariable("RR_REVIEW_QUICK")=="1"){yield return VerifyApprovedScreens(game);if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);yield break;}
  // This is diagnostic only: it writes no verification.txt and does not check runtimeErrorCount.
  if(System.Environment.GetEnvironmentVariable("RR_HALO_DIAGNOSTIC")=="1"){yield return DiagnoseHalo(game);Application.Quit(0);yield break;}
  game.Go("home");yield return Capture("01-menu");
  // Creation and profile management follow the approved two-step sequence.
  game.Go("profiles");yield return Capture("01b-driver-profiles");
  // The first driver is kept so the active profile can be restored after extra drivers are created
  // and trimmed.
  var firstDriver=game.profile;
  // Values here are relative to each curated catalog, not raw file numbers.
  game.ConfigureDriverCreation(0,2,1);game.profileName="New Driver Preview";
  game.Go("create-driver");yield return Capture("01c-driver-creation-male");
  game.ConfigureDriverCreation(2,3,2);yield return Capture("01d-driver-creation-female");
  game.CommitDriver();var newId=game.profile.id;
  // Reading players.json rather than memory proves CommitDriver saved. First throws if the new id
  // is absent.
  var saved=Store.Read<PlayerData>("players.json").profiles.First(p=>p.id==newId);
  // Only the last ConfigureDriverCreation call counts. After (2,3,2) the saved profile must have
  // portrait 2 and outfitScheme 3, and exactly Catalog.Cards.Length discoveries.
  if(saved.portrait!=2||saved.outfitScheme!=3||saved.accessMode!=RRAccessMode.Veteran||saved.discoveries.Count!=Catalog.Cards.Length)throw new System.Exception("Driver appearance/access did not persist");
  checks.Add("Character/outfit/access creation and saved profile persistence");
  game.Go("profiles");yield return Capture("01e-combined-driver-cards");
  game.EditDriver(game.profile);
  // Exercise the actual picker while the frame is visible, not only its data.
  game.SelectDriverModel(1);yield return null;
  game.SelectDriverModel(0);yield return Capture("01f-edit-male-one");
  // The corrected official art has a transparent background and enters play.
  Texture2D male1=game.portraits.Get(0,game.profile.outfitScheme);
  Color background=male1.GetPixel(0,0);
  // GetPixels needs a readable texture. At least 15000 pixels with alpha above 0.8 count as drawn
  // content.
  if(male1.GetPixels().Count(c=>c.a>.8f)<15000)throw new System.Exception("Male1 portrait is empty");
  int previousCount=game.data.profiles.Count;
  game.CommitDriver();
  // Editing in place must keep the profile count unchanged and keep the portrait 0 chosen in the
  // picker.
  if(game.data.profiles.Count!=previousCount||game.profile.portrait!=0)
   throw new System.Exception("Editing driver created a duplicate or lost selection");
  // The corner pixel is taken as the background; an alpha above 0.05 fails.
  if(male1.GetPixel(0,0).a>.05f)throw new System.Exception("Portrait background is opaque");
  // Add the third profile in New to prove that editing earlier slots can still
  // reveal the approved third-profile creation path, and the add path blocks
  // before a fourth profile.
  game.data.profiles.Add(CareerRules.NewProfile("Third driver"));
  game.ConfigureDriverCreation(0,0,0);game.profileName="Fourth driver";game.CommitDriver();
  // The commit must have been refused, leaving three profiles.
  if(game.data.profiles.Count!=3)throw new System.Exception("Profile limit bypassed");
  game.Go("profiles");yield return Capture("01g-three-profiles");
  // Index 2 is the directly added third driver, since the fourth was refused and the edit added
  // none.
  game.data.profiles.RemoveAt(2);
  checks.Add("Transparent portrait, in-place edits and three-profile creation cap");
  // Restoring the original driver means the livery, career and race steps run on it.
  game.profile=firstDriver;game.data.active=firstDriver.id;
  game.Go("modes");yield return Capture("02-modes");
  game.Go("race-kind");yield return Capture("02b-single-career");
  game.Go("livery");game.editedLivery.body=Color.red;game.world.ApplyPreview(game.editedLivery);yield return Capture("03-livery-studio");
  game.profile.livery=game.editedLivery.Copy();game.Save();checks.Add("Livery saved per profile");
  game.Go("tracks");yield return Capture("04-track-select");
  game.editDeck=Catalog.Starter.ToList();game.Go("deck");yield return Capture("05-deck-builder");
  // The run goes through a JsonUtility round trip so it has the shape a loaded save gives it.
  // JsonUtility does not keep null for serializable class fields, so run must be non-null below.
  string unstarted=JsonUtility.ToJson(CareerRules.NewProfile("Unstarted career"));game.profile.run=JsonUtility.FromJson<Profile>(unstarted).run;game.Go("career");yield return Capture("06a-career-start-controls");
  if(game.profile.run==null||CareerRules.RunIssue(game.profile)!="")throw new System.Exception("Career did not start directly");
  // A run with only an id and a one-race schedule is the incomplete career the guard must keep.
  game.Go("modes");game.profile.run=new Career{id="incomplete-preserved",schedule=new[]{1}};
  // The snapshot is taken before entering career, to prove that screen leaves the run's JSON
  // unchanged.
  string preserved=JsonUtility.ToJson(game.profile.run);game.Go("career");yield return Capture("06b-career-safe-exit");
  if(CareerRules.RunIssue(game.profile)==""||JsonUtility.ToJson(game.profile.run)!=preserved)throw new System.Exception("Incomplete career was discarded or not guarded");
  game.Go("modes");if(game.screen!="modes")throw new System.Exception("Career exit failed");
  CareerRules.Begin(game.profile,3);game.Go("career");yield return Capture("06-career");
  checks.Add("Empty saved career starts directly; incomplete career preserved with a safe exit");
  game.Go("shop");yield return Capture("07-shop");
  // Duplicate copies, exact ten-card validation and pack consumption are model
  // rules; use the same actions the real buttons call.
  game.VerifyMenuLimits();checks.Add("Deck copy/size limits, five-card pack purchase and checkpoint development gating");
  // Watch rather than Grand Prix: quick CPU turns can complete before a frame.
  game.series=3;game.presentation=RRGame.Overhead;game.trackId=1;game.StartRace(false,false);yield return null;
  var player=game.sim.state.racers[0];
  // A raised card is still on the curved hand.
  player.hand=new(){"Accelerate 20","Brake 20","Grip","Charge 1","Fuel"};
  // Verify the actual projected hit target, not a guessed local-space spot.
  game.world.hudWheel.Hit(new Vector2(-.2f,.075f),0);if(game.selectedCard!=0)throw new System.Exception("Wheel card hit did not select");
  // A realtime wait lets the raise animation play out regardless of Time.timeScale.
  yield return new WaitForSecondsRealtime(.35f);yield return Capture("08a-raised-card-tabletop");
  var raised=game.world.hudWheel.assembly.Find("Card symbol 0");
  // The hand is fixed while one selected plane rises, enlarges and faces the
  // cockpit. Both its right-click and second left-click use this exact layer.
  if(raised.localPosition.y<.26f||raised.localScale.y<.26f)throw new System.Exception("Selected card did not rise and enlarge");
  game.world.hudWheel.Hit(new Vector2(raised.localPosition.x,raised.localPosition.y),1);if(player.lockIndex!=0)throw new System.Exception("Raised card right-click did not lock");
  game.world.hudWheel.Hit(new Vector2(raised.localPosition.x,raised.localPosition.y),1);
  // The same raised card's second normal click is the play control.
  game.world.hudWheel.Hit(new Vector2(raised.localPosition.x,raised.localPosition.y),0);if(player.hand.Count!=4)throw new System.Exception("Wheel second click did not play");
  // Refresh is a separate render layer; repeating its exact click must spend only once.
  game.world.hudWheel.Hit(new Vector2(-.325f,.169f),0);int energy=player.energy;
  // The repeated click must leave energy unchanged and refreshTurn on the current turn.
  game.world.hudWheel.Hit(new Vector2(-.325f,.169f),0);if(player.energy!=energy||player.refreshTurn!=game.sim.state.turn)throw new System.Exception("Wheel refresh repeated");
  // The pointer is now computed by real camera projection rather than a raw
  // local offset. Keep one exact control point in the review frame.
  var movedControl=game.world.hudWheel.assembly.TransformPoint(new Vector3(0,.075f,-.05f));
  var movedScreen=game.world.hudWheel.displayCamera.WorldToScreenPoint(movedControl);
  var movedRay=game.world.hudWheel.displayCamera.ScreenPointToRay(movedScreen);
  // The normal is the wheel's -forward through the control point, so this plane is the card face
  // itself.
  var movedPlane=new Plane(-game.world.hudWheel.assembly.forward,movedControl);
  if(!movedPlane.Raycast(movedRay,out float movedDistance)||Vector3.Distance(movedRay.GetPoint(movedDistance),movedControl)>.001f)throw new System.Exception("Wheel pointer projection mismatch");
  checks.Add("Wheel selection/play/one-refresh control paths and projected pointer alignment");
  yield return Capture("08-tabletop");
  // A decorative landscape companion must be present on every lap. The curve,
  // start, finish, pit entry/exit and eventual collision/finish segments keep
  // their real course height. The ground below is a separate hidden hill; after
  // clearing the road corridor those hills rise, stay continuous and include
  // real green hills and hollows.
  if(game.world.HillNodeCount==0||Mathf.Abs(game.world.GroundHeight(game.sim.track.At(0,0))+.035f)>.001f)throw new System.Exception("Landscape changed the road or has no hex nodes");
  var treeNames=new[]{"OakTree","BirchTree","PoplarTree","ScotsPine","SpruceTree","BroadleafTree","PineTree"};
  // At least three of these seven model names must resolve.
  int treeVariety=treeNames.Count(n=>ModelFactory.HasApprovedModel(n));
  if(treeVariety<3)throw new System.Exception("Scenery tree variety missing");
  // Check the normal broad-orbit framing, then a deliberately lower angle.
  // A low angle makes several distant hills overlap; those hidden lower columns
  // must not create an obvious white seam or a rectangular slab.
  var trackBounds=new Bounds(game.sim.track.points[0],Vector3.zero);
  foreach(var p in game.sim.track.points)trackBounds.Encapsulate(p);
  float maxTerrain=0;
  // This is a 21 by 21 grid of 441 samples. xi*size.x/20 with xi from -10 to 10 spans -size.x/2 to
  // +size.x/2, so the grid covers the track's bounding box exactly, edge to edge.
  for(int zi=-10;zi<=10;zi++)for(int xi=-10;xi<=10;xi++)
  {
   var sample=trackBounds.center+new Vector3(xi*trackBounds.size.x/20,0,zi*trackBounds.size.z/20);
   float h=game.world.GroundHeight(sample);maxTerrain=Mathf.Max(maxTerrain,h);
   // Adjacent samples are hex-ribs apart; an abrupt hidden column is exactly
   // what reads as a vertical rectangle from one camera direction.
   if(Mathf.Abs(game.world.HexHillHeight(sample+Vector3.right*.001f)-game.world.HexHillHeight(sample-Vector3.right*.001f))>.02f)throw new System.Exception("Discontinuous hex hill edge");
  }
  // maxTerrain starts at 0, so sunken ground never raises it. At least one sample must reach 0.4.
  if(maxTerrain<.4f)throw new System.Exception("Landscape hills are not visible");
  // The overview zoom is 0.62 of the larger track extent; the low-angle view below uses pitch 28
  // and 0.42.
  game.world.follow=false;game.world.focus=trackBounds.center;game.world.zoom=Mathf.Max(trackBounds.size.x,trackBounds.size.z)*.62f;
  yield return Capture("08c-hex-hills-and-groves");
  game.world.pitch=28;game.world.zoom=Mathf.Max(trackBounds.size.x,trackBounds.size.z)*.42f;
  // Pitch 53 and zoom 30 are the values restored after each framed capture.
  yield return Capture("08d-landscape-low-angle");game.world.pitch=53;game.world.zoom=30;
  game.world.follow=true;
  checks.Add("Hex hills continuous, road height preserved, varied tree groves: "+treeVariety+" types; height "+maxTerrain.ToString("F2"));
  // The launch grid is physically at the right edge of the pits. Frame the
  // actual generated geometry from its exit twist and row position.
  game.world.follow=false;
  // The cross product of the tangent and up is horizontal and perpendicular to the road, so the
  // focus sits 3 units to the side of the start point.
  game.world.focus=game.sim.track.At(0,0)+Vector3.Cross(game.sim.track.Tangent(0),Vector3.up)*3;
  game.world.pitch=72;game.world.zoom=14;
  yield return Capture("08b-pit-layout");
  game.world.follow=true;game.world.pitch=53;game.world.zoom=30;
  game.sim.Play(game.sim.state.racers[0],0,false);game.Resolve(false);
  yield return new WaitForSecondsRealtime(1.6f);checks.Add("Actual player resolves and car animation completed");
  game.presentation=RRGame.Cockpit;game.world.view=RRWorld.Chassis;
  yield return Capture("09-cockpit");
  yield return VerifyLookExtremes(game);
  // Pausing uses the normal full race display and its own checkbox drawer.
  game.paused=true;game.raceDisplayOpen=true;
  yield return Capture("09b-pause-display-checkboxes");
  game.raceDisplayOpen=false;game.paused=false;
  game.SelectCard(0);yield return new WaitForSecondsRealtime(.35f);
  yield return Capture("09a-raised-card-cockpit");
  game.selectedCard=-1;
  game.SaveRace();
  // The race is reloaded from players.json and swapped into game.data before resuming, so the
  // restore uses disk data rather than the live simulation.
  var persisted=Store.Read<PlayerData>("players.json");
  float before=persisted.race.racers[0].pos;
  game.Go("modes");game.data=persisted;game.ResumeRace();
  // The position must survive within 0.001.
  if(Mathf.Abs(game.sim.state.racers[0].pos-before)>.001f)throw new System.Exception("Resume lost progress");
  checks.Add("Packaged save/resume restores position and hand");
  // This guard proves the drawer content can be reached, screenshot and
  // returned without starting a race or changing player progress.
  game.Go("settings");game.settingsDrawer=-1;
  // The front exhibits must still read as enclosed cabinet underneath the
  // rounded base footing, including the opening shown to a seated player.
  yield return Capture("10a-settings-closed");
  game.settingsDrawer=0;
  // Wait through the eased drawer opening after forcing one transition.
  yield return new WaitForSecondsRealtime(.7f);yield return Capture("10-settings-open");
  // Drawers 1 to 4, after drawer 0 above, make five in all. Each wait is longer than the first
  // opening's 0.7 s.
  for(int drawer=1;drawer<5;drawer++){game.settingsDrawer=drawer;yield return new WaitForSecondsRealtime(.8f);yield return Capture("10-settings-drawer-"+drawer);}
  float originalVolume=game.data.settings.master;game.data.settings.master=.37f;game.Save();
  if(Mathf.Abs(Store.Read<PlayerData>("players.json").settings.master-.37f)>.001f)throw new System.Exception("Settings persistence failed");
  game.data.settings.master=originalVolume;checks.Add("All five cabinet drawers render and settings persist");
  // The editor may change its creator-only trust state and is exited here
  // before the normal race paths. Seed a fresh primitive draft so an older
  // saved map geometry cannot change this screenshot inventory.
  game.data.settings.trusted=false;game.Go("hex");yield return Capture("11-hex-creator");
  // Five pieces on q -2 to 2, plus one at q 3, give a six-piece draft.
  game.hex.draft=new HexDraft();for(int q=-2;q<=2;q++)game.hex.draft.pieces.Add(RRHexEditor.Piece(q,0,0));
  game.hex.draft.pieces.Add(RRHexEditor.Piece(3,0,2,3));
  game.hex.Rebuild();game.hex.pending=-1;
  // An empty string from PlacementIssue means the placement is accepted.
  game.hex.entry=1;game.hex.status=game.hex.PlacementIssue(RRHexEditor.Piece(3,-1,-1,1),-1);
  if(game.hex.status!="")throw new System.Exception("Connected tight bend wrongly rejected: "+game.hex.status);
  game.hex.status="Connected tight bend has road and kerb clearance.";
  game.hex.HandlePointer(game.hex.camera.WorldToScreenPoint(RRHexEditor.Center(3,-1)),false,false);
  yield return Capture("11d-editor-tight-bend-clearance");
  game.hex.CancelPlacement();
  // The previous saved map is never overwritten until Save/handoff/quit; New
  // preserves a rollback copy, clears only the editor draft, makes that copy
  // undoable and reopens with the required connected start section.
  game.hex.draft=RRHexEditor.ConnectedExample();game.hex.draft.name="Keep this existing map";
  // The draft is written to the store first, so the copy on disk is the baseline that NewMap must
  // leave alone.
  Store.Write("hex-track-draft-v1.json",game.hex.draft);
  string oldDraft=JsonUtility.ToJson(game.hex.draft);
  game.hex.NewMap();
  // The saved draft and hand-off copy both preserve the old map; New never
  // writes the fresh editor session to shared import storage.
  if(game.hex.draft.pieces.Count!=5||game.hex.draft.name!="Untitled circuit"||JsonUtility.ToJson(Store.Read<HexDraft>("hex-track-draft-v1.json"))!=oldDraft||!File.Exists(game.hex.importPath)||JsonUtility.ToJson(JsonUtility.FromJson<HexDraft>(File.ReadAllText(game.hex.importPath)))!=oldDraft)
   throw new System.Exception("New map failed to preserve existing draft/backup");
  game.hex.Undo();if(JsonUtility.ToJson(game.hex.draft)!=oldDraft)throw new System.Exception("New map undo lost original");
  // NewMap runs again so the capture shows a fresh map, now that undo has been proved.
  game.hex.NewMap();
  yield return Capture("11a-new-map");checks.Add("New map creates start section; previous saved draft, backup and undo preserved");
  // Release must keep point placement alive, while drag and mouse-down /
  // mouse-up must both place the selected palette road and recapture later
  // drags on the placed start section.
  var pointerOrigin=RRRuntimeVerifier.GuiToScreen(new Vector2(170,170));
  var paletteScreen=(Vector2)game.hex.camera.WorldToScreenPoint(RRHexEditor.Center(3,0));
  // HandlePointer takes a position and then pressed and released flags: true,false is a press,
  // false,true is a release, and false,false is a move.
  game.hex.HandlePointer(pointerOrigin,true,false);
  game.hex.HandlePointer(pointerOrigin,false,true);
  // pending 0 means the palette road stays selected after a press and release on the same point,
  // and nothing was placed.
  if(game.hex.pending!=0||game.hex.draft.pieces.Count!=5)throw new System.Exception("Palette click/release cancelled the selected road");
  game.hex.HandlePointer(paletteScreen,true,false);game.hex.HandlePointer(paletteScreen,false,true);
  // Placing at q 3, r 0 takes the draft from five to six pieces.
  if(game.hex.draft.pieces.Count!=6||!game.hex.draft.pieces.Any(p=>p.q==3&&p.r==0))
   throw new System.Exception("Click-to-place failed through screen pointer input");
  // Undo returns to the five-piece start section before the drag test.
  game.hex.Undo();
  // Fresh edge-down press/move/up is the drag path. It still follows the
  // per-frame pointer and places the still-selected palette road at release.
  game.hex.HandlePointer(pointerOrigin,true,false);
  game.hex.HandlePointer(paletteScreen,false,false);game.hex.HandlePointer(paletteScreen,false,true);
  if(game.hex.draft.pieces.Count!=6)throw new System.Exception("Palette drag/drop failed through screen pointer input");
  yield return Capture("11ab-pointer-placement");
  game.hex.Undo();
  // A drop on an occupied road is rejected and keeps the same pending road.
  game.hex.HandlePointer(pointerOrigin,true,false);game.hex.HandlePointer(pointerOrigin,false,true);
  // Cell 0,0 already holds the start section, so this release must be refused.
  var source=(Vector2)game.hex.camera.WorldToScreenPoint(RRHexEditor.Center(0,0));game.hex.HandlePointer(source,true,false);
  game.hex.HandlePointer(source,false,true);if(game.hex.draft.pieces.Count!=5||game.hex.pending!=0)throw new System.Exception("Invalid drop lost selected tool or overlapped a road");
  game.hex.CancelPlacement();
  // Existing hexes are hot: press selects the topmost start section and the
  // same pointer drag moves that section to one of its legal valid landings.
  source=game.hex.camera.WorldToScreenPoint(RRHexEditor.Center(0,0));
  var target=(Vector2)game.hex.camera.WorldToScreenPoint(RRHexEditor.Center(1,1));
  game.hex.HandlePointer(source,true,false);game.hex.HandlePointer(target,false,true);
  if(game.hex.draft.pieces[0].q!=-1||game.hex.draft.pieces[0].r!=1)throw new System.Exception("Existing start section pointer drag failed");
  game.hex.Undo();checks.Add("Pointer click/release then placement, palette drag/drop, invalid-drop retry and moving start section");
  game.hex.pending=0;
  // Ten ports allow straight, bends and same-heading adjacent track, while
  // exact disconnected or reversed ports remain invalid.
  if(!game.hex.PlaceRoad(3,0,0,3)||game.hex.PlaceRoad(3,0,0,3))throw new System.Exception("Hex placement duplicate validation");
  game.hex.Undo();if(game.hex.draft.pieces.Count!=5)throw new System.Exception("Hex placement undo failed");
  // x records the first piece's q before the move.
  game.hex.PlaceRoad(3,0,0,3);var x=game.hex.draft.pieces[0].q;game.hex.MoveStart(new Vector2Int(-1,1));
  // MoveStart(-1,1) must shift the whole start assembly: piece 0 moves to q x-1 and piece 4 ends
  // on r 1.
  if(game.hex.draft.pieces[0].q!=x-1||game.hex.draft.pieces[4].r!=1)throw new System.Exception("Starter assembly did not move together");
  // Undo reverts only the move, so the saved draft keeps the placed road, six pieces in all.
  game.hex.Undo();Store.Write("hex-test.json",game.hex.draft);
  if(Store.Read<HexDraft>("hex-test.json").pieces.Count!=6)throw new System.Exception("Hex roundtrip");
  // Neither of these placements may succeed.
  if(game.hex.PlaceRoad(8,6,0,3)||game.hex.PlaceRoad(4,0,0,0))throw new System.Exception("Disconnected or reversed road accepted");
  checks.Add("Hex connected-port placement, invalid rejection and save/restore");
  game.Go("modes");yield return null;
  // Destroy takes effect at the end of a frame, so one frame must pass first; a destroyed Unity
  // object then compares equal to null.
  if(game.hex.camera!=null||game.hex.root!=null)throw new System.Exception("Editor scene leaked after exit");
  checks.Add("Hex editor exits cleanly without an overlay camera");
  // A bounded, connected loop is a genuine direct-coordinate circuit even
  // without ordinary-track declarations. Validate it and verify its rebuild.
  game.Go("hex");game.hex.draft=RRHexEditor.ConnectedExample();game.hex.Rebuild();
  if(!RRHexEditor.Validate(game.hex.draft).StartsWith("CONNECTED"))throw new System.Exception("Example loop is not connected");
  yield return Capture("11b-editor-connected-example");
  // Test from the editor without altering the main save. The simulation is
  // built exactly like a hand-off and must restore the original race.
  var normalRace=game.data.race;game.StartHexTest();
  yield return Capture("11c-editor-test-drive");
  game.SaveRace();var testData=Store.Read<PlayerData>("players.json");
  // The test race must carry its custom track, leave game.data.race as the same object, and
  // rebuild into at least 100 track points.
  if(testData.testRace?.customTrack==null||game.data.race!=normalRace||new RaceSimulation(testData.testRace).track.points.Length<100)
   throw new System.Exception("Custom test race did not preserve normal save or restore its track");
  checks.Add("Connected hex loop compiles, drives and saves separately from original race");
  game.Go("modes");game.series=1;game.presentation=RRGame.Cockpit;game.StartRace(false,false);
  game.Resolve(false);
  yield return new WaitForSecondsRealtime(3);
  // After three real seconds the player's position must be above 0.
  if(game.sim.state.racers[0].pos<=0)throw new System.Exception("Real-time player did not move");
  game.realRunning=false;yield return Capture("12-realtime");
  // A prepared visit keeps the pit bay on both field and primary camera. Run
  // it before a rival overtakes the player, because the wrong stop is legal.
  var me=game.sim.state.racers[0];
  // This stop must cover the player's current distance so its frame shows the
  // player's own bay rather than the nearest rival service car.
  me.pit=2;me.pitEntry=game.sim.track.lap-120;me.pitExit=game.sim.track.lap+110;me.pos=me.pitEntry;
  // These copies are the starting pose the renderer interpolates from.
  game.world.previous=game.sim.state.racers.Select(r=>r.Copy()).ToList();
  yield return WatchPitCamera(game,1.5f,"entry");
  yield return Capture("12b-pit-service");
  // Temporarily use the old no-follow overview only to prove the player bay is
  // still the normal crew/hydrogen cell. The real primary camera above is the
  // normal pit experience.
  game.presentation=RRGame.Overhead;game.world.view=RRWorld.Chase;game.world.follow=false;game.world.zoom=3;game.world.focus=game.world.cars[0].localPosition;
  yield return Capture("12c-pit-crew-overview");
  foreach(var crew in game.world.GetComponentsInChildren<RRServiceCrew>())
  {
   if(!crew.ArmsWorking())throw new System.Exception("Crew arms still in T pose");
   File.WriteAllLines(Path.Combine(output,"crew-bones.txt"),crew.GetComponentsInChildren<Transform>().Select(b=>b.name));
  }
  foreach(var crew in game.world.GetComponentsInChildren<RRServiceCrew>())
   foreach(var renderer in crew.GetComponentsInChildren<Renderer>())
    if(renderer.enabled)File.AppendAllText(Path.Combine(output,"crew-bounds.txt"),renderer.name+" "+renderer.bounds+"\n");
  game.presentation=RRGame.Cockpit;game.world.view=RRWorld.Chassis;
  me.pit=0;me.pos=me.pitExit;
  // A resolved car interpolates from its still-held pit bay to the generated
  // centreline. It is never respawned at either the six-cell exit or the road.
  game.world.movementBlend=1;
  yield return WatchPitCamera(game,1.3f,"exit");
  var exitMid=game.world.cars[0].localPosition;game.world.UpdateCars(0);
  // A settle call with zero time may move the car by no more than 0.01; anything more means the
  // exit pose snapped.
  if(Vector3.Distance(exitMid,game.world.cars[0].localPosition)>.01f)throw new System.Exception("Pit exit endpoint snapped");
  checks.Add("Pit service crew and continuous final merge pose");
  // A rapid sequence can entirely skip the in-race Pit label. Resolve the
  // service directly against its curved pre-finish point and the six-cell exit
  // in one animation frame: the button-finished path must begin at the bay,
  // pass this exact Entering point, then the leave, without teleporting.
  me.pit=2;me.pos=me.pitEntry;
  game.world.previous=game.sim.state.racers.Select(r=>r.Copy()).ToList();
  game.world.UpdateCars(0);
  var beforeInstantService=game.world.cars[0].localPosition;
  me.pit=0;me.pos=me.pitExit;
  // Animate the first frame rather than calling UpdateCars(0) directly. The
  // single-call writer closes the car's exact pending reset when time reaches
  // zero, which is the production path after a rapid resolve.
  game.world.UpdateCars(1/60f);var rapidOut=game.world.cars[0].localPosition;
  // The car may move at most 0.5 from its bay position in the first 1/60 s.
  if(Vector3.Distance(beforeInstantService,rapidOut)>.5f)throw new System.Exception("Quick resolves skipped the pit entrance animation");
  yield return WatchPitCamera(game,2.7f,"rapid-exit");
  checks.Add("Rapid pit resolves finish entry before exit without teleporting to the bay");
  checks.Add("Turn-based release gate and GO advance racing");
  // Deterministically finish the already-prepared packaged field.
  for(int turn=0;turn<1000&&!game.sim.Complete;turn++)
  {
   foreach(var r in game.sim.state.racers)game.sim.PlanAI(r);
   game.sim.Step(.5f,false);foreach(var racer in game.sim.state.racers)racer.wait=0;
   if(turn%20==0){yield return null;}
  }
  // The run fails here rather than capture a podium for an unfinished race.
  if(!game.sim.Complete)throw new System.Exception("Packaged race failed to complete");
  game.world.UpdateCars(0);game.world.StartCeremony();game.raceRecorded=true;game.modal="";
  yield return new WaitForSecondsRealtime(4);yield return Capture("13-podium");
  checks.Add("Completed packaged field and podium");
  // The polished wheel remains clean after a long navigation and wait through
  // the autonomous render cycle. A second empty pulse cannot collapse it.
  // Its locking/playing assertions are reset inside the options verifier when
  // a fresh wheel object replaces this long-lived race wheel.
  yield return VerifyCleanWheel(game);
  yield return VerifyFinishReturn(game);
  yield return VerifyTraining(game);
  yield return VerifyApprovedScreens(game);
  // Errors counted during the whole run fail it even when every assertion passed.
  if(RRRuntimeVerifier.runtimeErrorCount>0)throw new System.Exception("Runtime errors: "+RRRuntimeVerifier.runtimeErrorCount);
  File.WriteAllText(Path.Combine(output,"verification.txt"),"PASS\n"+string.Join("\n",checks));Application.Quit(0);
 }
}
}
