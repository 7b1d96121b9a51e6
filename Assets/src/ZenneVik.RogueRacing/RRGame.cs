/*
 * Draws several immediate-mode GUI menu screens of the racing game and supplies helpers they use:
 * circuit preview photos, the career hub with its standings, circuit selection, text bent along
 * the halo, commentary hooks for verification, and corner geometry math. Circuit photos share one
 * cached texture, circuitPhoto with circuitPhotoId. LoadPublishedCircuitPhoto reads a PNG from the
 * preview folder, RenderCircuitPhoto renders the track with the world camera when no file loads,
 * and BakeCircuitPreviews renders each catalog track and writes the PNGs. missingCircuitPhotos
 * remembers ids whose file could not be loaded, so the disk is not checked again until a bake
 * clears the set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
 public partial class RRGame : MonoBehaviour {
  const float WidthForMap=336f;
  /// <summary>
  /// circuitRendering is set while RenderCircuitPhoto runs. It stops the selection screen from
  /// starting a second render and disables START RACE.
  /// </summary>
  RRCareerGlobe globe; Texture2D circuitPhoto; bool circuitRendering;
  public const bool ShowCornerDirectionHints = true;
  public const string Version="Unity 0.1.33";
  public PlayerData data; public Profile profile; public RRDriverPortraits portraits; public RRWorld world; public RRFantasy fantasy; public RRHexEditor hex;
  public RaceSimulation sim; public int liveryRegion; public bool raceDisplayOpen; public bool paused; public bool busy; public bool realRunning; public bool raceRecorded;
  Vector2 dragDeckStart; bool deckDragging;
  public bool testStintActive, stintComplete; RaceSimulation stintPreviousSimulation; int stintPreviousPresentation;
  public bool showHistory,showLeague,constructorsTab; public float anim,realAccumulator,autosave,settingsOpen;
  public List<string> editDeck; public Vector2 scroll,scroll2,modalScroll; public Livery editedLivery;
  public Rect LastGoRect=new Rect(20,18,270,74);
  GUIStyle textStyle,titleStyle,buttonStyle,smallStyle,cardStyle; Texture2D white;
  bool raceSavePending;
  float lastCardInput;
  List<Decoration> decorationOriginal;Vector3 decorationAnchor,decorationCenter;Vector2 decorationDown;
  int decorationMode;int decorationDragMode;bool decorationDragging,decorationMarquee,decorationDivider,decorationAdditive;
  Decoration decorationGhost;Transform decorationGhostObject;Vector2 decorationTrayScroll,decorationInspectorScroll;
  bool decorationSnap,decorationReleasePending;Texture2D displayTick;
  Vector2 virtualMouse; float sx,sy; Vector2 uiOffset; GUIStyle panelStyle;
  Vector2 bioScroll;
  Livery driverLivery;int colorPart;Color suitBody,suitTrim;
  RRCarPortrait carPortrait;
  RRNamePreview namePreview;
  bool chipHeld; Rect chipSource; Vector2 chipHotspot;int guideIndex;float autoFinish;Texture2D guidePicture;
  Vector2 poolScroll;
  RaceSimulation riskPreview;Vector2 cardChoiceScroll;float finishStepClock;
  public RRFloatingMinimap floatingMinimap;
  public RRAudio audio;
  public bool ValidationMode;public Action<string> OnMilestone;public bool validationFreeze;
  RaceSimulation highlightWorld;int highlightIndex;float highlightSource,highlightElapsed;bool highlightPaused;int highlightFrame;
  Transform[] highlightCars;Vector3[] highlightDirections;
  RRReplayPath replayPath;
  RRCommentaryPlayer commentaryPlayer;int commentaryWatch;
  public int helpIndex;
  Texture2D glassNormal,glassHover,glassDown;
  bool editingCareer;int sceneryKind;Vector2 sceneryScroll;public bool wheelHistoryOpen;
   public RROnlineClient online;List<string> onlineDraft;int onlineDeckPage,onlineCollectionPage;Vector2 onlineScroll;
  public bool reactionTray;long localReactionReadyAt;
  int creationModel,creationScheme,creationAccess;Profile pendingProfile;
  Texture2D telemetryStroke;
  public int debriefDriver,debriefLap;
  Vector2 playedScroll;
  RRDebriefMapView debriefMap;
  Transform markerOcclusionRoot;
  MarkerMesh[] markerOccluders;
  Vector2 displayDrawerScroll;
  Texture2D cabinetSteel,cabinetPaint,cabinetFelt;GUIStyle cabinetControl;
  const float PitTurnPresentationSeconds=1.25f;
  bool storyIncident;Vector2 storyScroll;RRStoryUniforms storyUniforms;
  int tablePage,insidePage;const int TablePageSize=24;
  List<string> tableDraft;bool deckPickedUp,tableDragging;
  TableCard movingLoose;Vector2 tableDragStart,tableDragOffset;
  public RRTrackLab trackLab;public bool decoratingDraft;
  HexDraft sceneryDraft,decorationChoiceDraft;float sceneryAngle;
  bool canDecorateDraft;
  LineRenderer trainingLine;
  public bool tutorialExample;public Texture2D tutorialCornerPicture;public Vector2[] tutorialGateLabels;
  public RRTutorialPage tutorialPage;public Texture2D tutorialWheelPicture;
  /// <summary>
  /// The folder is one directory above Application.dataPath, outside the data folder itself.
  /// </summary>
  public static string CircuitPreviewFolder { get { return Path.Combine(Path.GetDirectoryName(Application.dataPath), "Circuit-Previews"); } }
  /// <summary>
  /// Returns true when circuitPhoto holds the photo for id. File names pad the id to two digits, so
  /// id 7 loads track-07.png and id 123 loads track-123.png. A missing file, a failed decode or a
  /// read error adds id to missingCircuitPhotos, and later calls then return false at once.
  /// </summary>
  public bool LoadPublishedCircuitPhoto(int id) {
   if(circuitPhoto!=null&&circuitPhotoId==id) return true;
   if(missingCircuitPhotos.Contains(id)) return false;
   string path=Path.Combine(CircuitPreviewFolder,"track-"+id.ToString("00")+".png");
   try { if(File.Exists(path)) {
     // LoadImage replaces the initial 2x2 size with the PNG's size. The final true argument marks
     // the texture non-readable once it is uploaded.
     Texture2D photo=new Texture2D(2,2,TextureFormat.RGB24,false);
     if(ImageConversion.LoadImage(photo,File.ReadAllBytes(path),true)) {
       // The old photo is destroyed only after the new one decodes, so a bad file leaves the
       // cached photo in place.
       if(circuitPhoto!=null) Destroy(circuitPhoto);
       circuitPhoto=photo;circuitPhotoId=id;return true;
     }
     // Frees the texture that failed to decode before the id is marked missing.
     Destroy(photo);
   } } catch(Exception error) { Debug.LogWarning("Circuit preview unavailable: "+error.Message); }
   missingCircuitPhotos.Add(id);return false;
  }
  /// <summary>
  /// Go("tracks") comes first because RenderCircuitPhoto renders only while screen is "tracks".
  /// Each render is awaited before circuitPhoto is encoded and written. Clearing
  /// missingCircuitPhotos at the end lets ids that failed earlier be read from disk again.
  /// </summary>
  public IEnumerator BakeCircuitPreviews() {
   Directory.CreateDirectory(CircuitPreviewFolder);Go("tracks");
   foreach(TrackDef track in Catalog.Tracks) {
    trackId=track.id;yield return RenderCircuitPhoto(track.id);
    File.WriteAllBytes(Path.Combine(CircuitPreviewFolder,"track-"+track.id.ToString("00")+".png"),circuitPhoto.EncodeToPNG());
   }
   missingCircuitPhotos.Clear();
  }
  /// <summary>
  /// Lists drivers (teams false) or teams in standings order and highlights the player's row or
  /// team. Rows step 49 pixels from y=280, so the fourth row (index 3) starts at y=427. Only driver
  /// rows react to clicks.
  /// </summary>
  void CareerStandingsPanel(Rect box,bool teams,Career run) {
   MachinedPanel(box);
   Text(new Rect(box.x+20,210,box.width-40,45),teams?"TEAM STANDINGS":"DRIVER STANDINGS",23,null,false);
   // First throws if the profile's driver is missing from run.drivers. The player's team picks the
   // highlighted team row and marks teammates.
   int team=run.drivers.First(d=>d.id==profile.id).team;
   List<CareerDriver> drivers=CareerRules.Standings(run);List<int> teamOrder=CareerRules.TeamStandings(run);
   int rows=teams?teamOrder.Count:drivers.Count;
   for(int index=0;index<rows;index++) {
    // row is a team index in both modes: taken from teamOrder for teams, or the driver's own team
    // otherwise, so run.teams[row] supplies the name and the emblem.
    int row=teams?teamOrder[index]:drivers[index].team;bool player=teams?row==team:drivers[index].id==profile.id;
    float y=280+index*49;
    Rect(new Rect(box.x+15,y,box.width-30,44),player?new Color(.02f,.2f,.25f):new Color(.05f,.08f,.1f));
    string name=teams?run.teams[row].name:drivers[index].name;
    // Team totals add each member's earned value, while driver rows show their points field.
    int points=teams?run.drivers.Where(d=>d.team==row).Sum(d=>d.earned):drivers[index].points;
    // A fresh style per row lets the loop below shrink the font one point at a time until the name
    // fits between the emblem and the points. It stops at 11, and longer names are clipped.
    GUIStyle nameStyle=new GUIStyle(GUI.skin.label){fontSize=18,alignment=TextAnchor.MiddleLeft,clipping=TextClipping.Clip,normal={textColor=player?Color.cyan:Color.white}};
    Text(new Rect(box.x+24,y+8,32,32),(index+1).ToString(),18,player?Color.cyan:Color.white,false);TeamEmblem(new Rect(box.x+57,y+12,23,23),run.teams[row].name,run.teams[row].livery.accent);
    // A driver on the player's team who is not the player gets the MATE tag.
    if(!teams&&row==team&&drivers[index].id!=profile.id)name+=" · MATE";
    while(nameStyle.fontSize>11&&nameStyle.CalcSize(new GUIContent(name)).x>box.width-181)nameStyle.fontSize--;
    GUI.Label(new Rect(box.x+86,y+8,box.width-181,32),name,nameStyle);
    Text(new Rect(box.xMax-95,y+8,78,32),points+" PTS",17,null,true);
    // The click is read from the raw MouseDown, so the whole row is the hit area. Use() keeps
    // later controls from acting on the same click.
    if(!teams&&GUI.enabled&&Event.current.type==EventType.MouseDown&&Event.current.button==0) {
     if(new Rect(box.x+15,y,box.width-30,44).Contains(Event.current.mousePosition)) {
      // Temperament data is ensured on the run before the bio modal opens. The chosen driver and
      // modal are then saved.
      RRDriverTemperament.Ensure(run);
      bioDriver=drivers[index].id;bioScroll=Vector2.zero;modal="DRIVER BIO";Save();
      Event.current.Use();
     }
    }
   }
   if(!teams)Text(new Rect(box.x+22,900,box.width-44,30),"Select a driver to read their story",16,null,true);
   if(teams)Text(new Rect(box.x+22,840,box.width-44,65),"Combined race points\nfrom both team drivers",17,null,true);
  }
  /// <summary>
  /// Career hub: driver standings on the left, team standings on the right, and the globe with the
  /// current group of four races in the centre. One action button is chosen from the run's state.
  /// </summary>
  void TravelCareerUI(){
   Background("menu-garage-019");
   if(profile==null){Go("profiles");return;}
   string title="CAREER CHAMPIONSHIP";
   // profile.run may be null here, in which case the label shows R3.
   string label=RRStoryPilot.Active?"STORY PREVIEW · Separate save · Race results are not simulated":profile.name+" · R"+(profile.run?.series??3);
   MenuBrand(title,label);
   if(BackButton("Back")){Go("modes");return;}
   SettingsShortcut("career");
   string issue=CareerRules.RunIssue(profile);
   // A non-empty issue replaces the whole screen and leaves the stored run untouched.
   if(issue!=""){Panel(new Rect(420,250,1080,280),.94f);Text(new Rect(460,290,1000,190),issue+"\nYour saved championship has been kept.",26);return;}
   // A missing or empty run is begun and saved before anything below reads it.
   Career run=profile.run;if(run==null||CareerRules.EmptyRun(run)){CareerRules.Begin(profile);Save();run=profile.run;}
   CareerStandingsPanel(new Rect(35,185,395,750),false,run);CareerStandingsPanel(new Rect(1490,185,395,750),true,run);
   Panel(new Rect(450,185,1020,750),.9f);
   if(globe==null)globe=gameObject.AddComponent<RRCareerGlobe>();
   // A positive return is the id of a track picked on the globe. Zero or less keeps the current
   // preview.
   int chosen=globe.Draw(this,new Rect(465,230,535,570),run.schedule,run.race);
   if(chosen>0)careerPreview=chosen;
   // next is capped at 15 and group at 3, giving four groups of four. For example, run.race 9
   // gives group 2 and schedule indices 8 to 11, labelled 9 to 12; index 8 shows COMPLETE and
   // index 9 shows NEXT RACE.
   int next=Mathf.Min(15,run.race);int group=Mathf.Min(3,next/4);
   Text(new Rect(1010,220,425,70),"GROUP "+(group+1)+"  ·  $"+Owner.cash,28,Color.cyan);
   for(int offset=0;offset<4;offset++) {
    int diary=group*4+offset;TrackDef destination=Catalog.Tracks.First(track=>track.id==run.schedule[diary]);
    if(Button(new Rect(1010,330+offset*108,425,90),(diary+1)+"  "+destination.name+"\n"+(diary<run.race?"COMPLETE":diary==next?"NEXT RACE":destination.region))) careerPreview=destination.id;
   }
   // A positive careerPreview overrides the next scheduled race as the described track.
   int selectedID=careerPreview>0?careerPreview:run.schedule[next];
   TrackDef selected=Catalog.Tracks.First(track=>track.id==selectedID);
   Text(new Rect(470,853,980,50),selected.name+"  ·  "+selected.region+"  ·  "+selected.laps+" laps",22,null,true);
   Text(new Rect(480,800,510,30),"Drag the globe · select a destination",17,null,true);
   StoryPilotControls();
   if(DeckIconButton(new Rect(470,960,130,75))) { editDeck=Owner.deck.ToList();editingCareer=true;deckBack="career";Go("deck"); }
   if(Button(new Rect(620,960,300,75),"CARD SHOP")) Go("shop");
   // Branches in priority order: a pending story beat, then racing while the run has not ended,
   // then promotion when promoted and series is above 1, and otherwise a new career.
   if(RRStory.Pending(run)) { if(Button(new Rect(950,960,500,75),run.race==16?"SEASON FINALE":"SPEND YOUR EVENING")) { OpenStory();return; } }
   else if(!run.ended){ if(Button(new Rect(950,960,500,75),"RACE  →"))StartRace(true,false); }
   else if(run.promoted&&run.series>1){ if(Button(new Rect(950,960,500,75),"PROMOTE TO R"+(run.series-1))){ CareerRules.Promote(profile);Save(); } }
   else if(Button(new Rect(950,960,500,75),"NEW CAREER")) { profile.run=null;CareerRules.Begin(profile);Save(); }
  }
  /// <summary>
  /// Layers filled rectangles: an offset shadow, a light rim, a dark bevel, a darker inset face, a
  /// highlight strip along the top edge and four rivet squares.
  /// </summary>
  void MachinedPanel(Rect r) {
   Rect(new Rect(r.x+6,r.y+9,r.width,r.height),new Color(0,0,0,.7f));Rect(r,new Color(.25f,.3f,.32f));
   Rect(new Rect(r.x+2,r.y+2,r.width-4,r.height-4),new Color(.085f,.11f,.13f));
   Rect(new Rect(r.x+10,r.y+10,r.width-20,r.height-20),new Color(.025f,.043f,.052f));
   Rect(new Rect(r.x+12,r.y+11,r.width-24,2),new Color(.38f,.44f,.46f));
   foreach(float xx in new[]{r.x+6,r.xMax-10}) foreach(float yy in new[]{r.y+6,r.yMax-10})Rect(new Rect(xx,yy,4,4),new Color(.5f,.55f,.57f));
  }
  bool CircuitButton(Rect r,string label,bool enabled=true) {
   return Button(r,label,enabled);
  }
  /// <summary>
  /// Sets presentation to 1 and series to 3 on every draw, before anything else.
  /// </summary>
  void CircuitSelectionUI() {
   presentation=1;series=3;Background("menu-garage-019");
   Text(new Rect(80,40,1500,55),"SELECT CIRCUIT",40);
   MachinedPanel(new Rect(65,120,480,800));MachinedPanel(new Rect(565,120,1290,800));
   // Content height is 108 per track, matching the row pitch, so the last row can scroll fully
   // into view.
   scroll=GUI.BeginScrollView(new Rect(85,140,440,760),scroll,new Rect(0,0,414,Catalog.Tracks.Length*108),false,true);
   for(int index=0;index<Catalog.Tracks.Length;index++){
    TrackDef track=Catalog.Tracks[index];Rect line=new Rect(0,index*108,412,98);
    // Only this button is tinted; the previous colour is restored right after it.
    Color previous=GUI.backgroundColor;GUI.backgroundColor=track.id==trackId?new Color(.18f,.85f,.9f):new Color(.53f,.62f,.65f);
    if(Button(line,"")) trackId=track.id;
    GUI.backgroundColor=previous;
    MiniMap(new Rect(line.x+220,line.y+10,180,70),track,null);
    Text(new Rect(line.x+15,line.y+25,210,60),track.name,22);
    if(track.id==trackId) Rect(new Rect(2,line.y+5,4,88),Color.cyan);
   }
   GUI.EndScrollView();
   TrackDef selected=Catalog.Tracks.First(track=>track.id==trackId);
   Text(new Rect(600,145,1150,48),selected.name.ToUpperInvariant(),36);
   Text(new Rect(602,198,1120,35),selected.region.ToUpperInvariant()+"   ·   "+selected.laps+" LAPS   ·   "+((int)selected.finish)+" m   ·   "+RRObstacles.Difficulty(selected)+"   ·   "+RRObstacles.Budget(selected)+" OBSTACLES",21);
   Rect photo=new Rect(590,250,1240,530);Rect(photo,Color.black);
   // Once a render finishes, circuitPhotoId matches trackId, so the first check in
   // LoadPublishedCircuitPhoto succeeds. While a render runs, circuitRendering stops repeated GUI
   // events from starting more coroutines.
   if(LoadPublishedCircuitPhoto(trackId)) GUI.DrawTexture(photo,circuitPhoto,ScaleMode.ScaleToFit);
   else { Text(photo,"PREPARING CIRCUIT…",24,Color.cyan,true);if(!circuitRendering)StartCoroutine(RenderCircuitPhoto(trackId)); }
   if(IconButton(new Rect(595,805,80,80),0,"Back to garage"))Go("modes");
   QuickDeckControls();
   if(DeckIconButton(new Rect(1190,805,140,80))) { editDeck=profile.quickDeck.ToList();deckBack="tracks";Go("deck"); }
   Color startColor=GUI.backgroundColor;GUI.backgroundColor=new Color(.7f,1,.25f);
   // Disabled during a render, which sets up and then clears the world.
   if(CircuitButton(new Rect(1420,805,395,80),"START RACE  →",!circuitRendering))StartRace(false,false);
   GUI.backgroundColor=startColor;
  }
  /// <summary>
  /// Builds a throwaway simulation, frames the whole track with an orthographic camera, renders
  /// once offscreen and copies the result into circuitPhoto. Screen is checked after one frame and
  /// again after end of frame, so leaving the screen skips the capture. Both exit paths clear
  /// circuitRendering.
  /// </summary>
  IEnumerator RenderCircuitPhoto(int id) {
   circuitRendering=true;yield return null;
   if(screen!="tracks") { circuitRendering=false;yield break; }
   // The fixed seed makes repeated renders of a track alike.
   RaceSimulation preview=RaceSimulation.New(id,3,3,profile,false,false,12345);
   world.Setup(preview,profile);world.follow=false;
   TrackDef track=preview.track;Vector3 min=track.points[0],max=min;
   foreach(Vector3 point in track.points){min=Vector3.Min(min,point);max=Vector3.Max(max,point); }
   // The aspect matches the 1240x530 photo rect, and the 1860x795 target below keeps the same
   // ratio (1.5 times each side).
   Camera camera=world.cameraMain;camera.orthographic=true;camera.aspect=1240f/530f;
   camera.transform.rotation=Quaternion.Euler(48,8,0);
   // Backs the camera 500 units along its forward axis from the box centre; farClipPlane 1500
   // keeps the track's far side inside the view.
   Vector3 center=(min+max)*.5f;camera.transform.position=center-camera.transform.forward*500;
   // orthographicSize is half the view height, so each point needs |y|+4 for height or
   // (|x|+4)/aspect for width. A point 117 units to the side at aspect about 2.34 needs about 52.
   // Starting at 1 keeps the size positive, and 4% margin is added next.
   float size=1; foreach(Vector3 point in track.points){ Vector3 local=camera.transform.InverseTransformPoint(point); size=Mathf.Max(size,Mathf.Abs(local.y)+4,(Mathf.Abs(local.x)+4)/camera.aspect); }
   camera.orthographicSize=size*1.04f;camera.farClipPlane=1500;
   camera.clearFlags=CameraClearFlags.SolidColor;camera.backgroundColor=new Color(.025f,.043f,.052f);
   // Hides the workshop floor and table parts so only the track shows on the solid background.
   foreach(Renderer renderer in world.root.GetComponentsInChildren<Renderer>())
    if(renderer.name=="Workshop floor"||renderer.name=="Table leg"||renderer.name=="Table rubber foot") renderer.enabled=false;
   world.leftMirror.enabled=world.rightMirror.enabled=false;world.cockpitWheel.gameObject.SetActive(false);world.hudWheel.gameObject.SetActive(false);
   yield return new WaitForEndOfFrame();
   if(screen=="tracks") {
    // 4x MSAA. The previously active target is kept so it can be restored after the read.
    RenderTexture target=new RenderTexture(1860,795,24){antiAliasing=4};RenderTexture oldTarget=RenderTexture.active;
    camera.targetTexture=target;camera.Render();
    // ReadPixels copies from RenderTexture.active, so the target is made active first; Apply then
    // uploads the copy.
    RenderTexture.active=target;
    if(circuitPhoto!=null)Destroy(circuitPhoto);circuitPhoto=new Texture2D(1860,795,TextureFormat.RGB24,false);
    circuitPhoto.ReadPixels(new Rect(0,0,1860,795),0,0);circuitPhoto.Apply();circuitPhotoId=id;
    // world.Clear removes the preview scene after capture.
    camera.targetTexture=null;RenderTexture.active=oldTarget;target.Release();Destroy(target);world.Clear();
   }
   circuitRendering=false;
  }
  /// <summary>
  /// Converts a halo point to GUI coordinates: screen y (origin at bottom) becomes GUI y (origin at
  /// top), uiOffset is removed, and the result is divided by the sx, sy scale.
  /// </summary>
  Vector2 HaloScreen(float across,float down) {
   Vector3 screen=world.cameraMain.WorldToScreenPoint(world.HaloPoint(across,down));
   return new Vector2((screen.x-uiOffset.x)/sx,(Screen.height-screen.y-uiOffset.y)/sy);
  }
  /// <summary>
  /// Draws each character on its own, centred on across and rotated to follow the halo's curve on
  /// screen.
  /// </summary>
  void HaloText(float across,float down,float width,string value,int size,Color color) {
   Vector2 center=HaloScreen(across,down);
   GUIStyle hudStyle=new GUIStyle(textStyle){fontSize=size,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter};
   hudStyle.normal.textColor=color;
   float total=0;foreach(char character in value)total+=hudStyle.CalcSize(new GUIContent(character.ToString())).x;
   // When the text is wider than width, the font scales by width/total (at least 11) and is
   // re-measured. For example, size 20, width 100 and total 160 give 12.
   if(total>width){hudStyle.fontSize=Mathf.Max(11,Mathf.FloorToInt(size*width/total));total=0;foreach(char character in value)total+=hudStyle.CalcSize(new GUIContent(character.ToString())).x;}
   float cursor=-total*.5f;Matrix4x4 previous=GUI.matrix;
   foreach(char character in value) {
    float glyphWidth=hudStyle.CalcSize(new GUIContent(character.ToString())).x;
    float glyphCenter=center.x+cursor+glyphWidth*.5f,glyph=across;
    // Four Newton steps find the across value whose screen x matches the glyph centre. The slope
    // comes from a central difference, the divisor is at least 1 so steps stay bounded, and across
    // stays within ±0.98.
    for(int pass=0;pass<4;pass++) {
     float scaleX=(HaloScreen(glyph+.001f,down).x-HaloScreen(glyph-.001f,down).x)/.002f;
     glyph=Mathf.Clamp(glyph+(glyphCenter-HaloScreen(glyph,down).x)/Mathf.Max(1f,scaleX),-.98f,.98f);
    }
    Vector2 point=HaloScreen(glyph,down);
    Vector2 tangent=HaloScreen(glyph+.003f,down)-HaloScreen(glyph-.003f,down);
    float angle=Mathf.Atan2(tangent.y,tangent.x)*Mathf.Rad2Deg;
    // Each glyph's transform is built on the saved matrix, so outer GUI scaling still applies; the
    // matrix is restored after the loop.
    GUI.matrix=previous*Matrix4x4.TRS(new Vector3(point.x,point.y,0),Quaternion.Euler(0,0,angle),Vector3.one);
    // Drawn around the origin so the rotation pivots at the glyph centre.
    GUI.Label(new Rect(-glyphWidth*.5f-2,-18,glyphWidth+4,36),character.ToString(),hudStyle);
    cursor+=glyphWidth;
   }
   GUI.matrix=previous;
  }
  public RRCommentaryPlayer CommentaryForVerification { get { return commentaryPlayer; } }
  public string CommentaryPlanForVerification {
   // One line per planned entry: its id and start–end times with two decimals.
   get { return string.Join("\n",commentaryPlan.Select(c=>c.entry.id+" "+c.start.ToString("F2")+"–"+c.end.ToString("F2"))); }
  }
  /// <summary>
  /// TickCommentary runs right after the flag changes, within the same call.
  /// </summary>
  public void PauseCommentaryForVerification(bool pause){highlightPaused=pause;TickCommentary();}
  public void MuteCommentaryForVerification(bool mute){highlightVoices=!mute;TickCommentary();}
  /// <summary>
  /// Counts 20-unit steps between speed and the corner limit, with 0.01 tolerance: negative and
  /// rounded up when over, positive and rounded down when under. With max 100, speed 125 gives -2,
  /// 95 gives 0, 59 gives 2, and 100.005 gives 0.
  /// </summary>
  public static int CornerSpeedSteps(float speed,CornerDef corner) {
   if(speed>corner.max+.01f) return -Mathf.CeilToInt((speed-corner.max)/20f);
   return Mathf.FloorToInt((corner.max-speed+.01f)/20f);
  }
  /// <summary>
  /// Sums signed yaw between tangents from half a unit before entry to half a unit past exit, over
  /// 32 samples. Repeat wraps a span that crosses the lap line, so entry 980, exit 20 and lap 1000
  /// give span 40. Around Vector3.up in Unity, a positive angle turns toward the right as seen from
  /// above.
  /// </summary>
  public static int CornerDirection(TrackDef track,CornerDef corner) {
   float entry=track.Entry(corner),span=Mathf.Repeat(corner.exit-corner.entry,track.lap),angle=0;
   Vector3 previous=track.Tangent(entry-.5f);
   for(int step=1;step<=32;step++) {
    Vector3 tangent=track.Tangent(entry+span*step/32f+.5f);
    angle+=Vector3.SignedAngle(previous,tangent,Vector3.up);previous=tangent;
   }
   // Less than 3 degrees of total turn counts as straight.
   if(Mathf.Abs(angle)<3) return 0;
   return angle>0?1:-1;
  }
 }
}
