/*
 * Draws the race debrief's lap map and its speed-versus-distance graph from recorded turn samples.
 * It also runs the pause menu, the update prompt and exit without saving, and places driver
 * markers over highlight replays. On the map and the graph, a left click becomes a race distance
 * passed to SelectTelemetry. ReplayMarkerPlacements runs on each repaint: it projects cars into UI
 * space, filters them through a throttled occlusion test, pushes overlapping boxes apart and snaps
 * them to pixels. ReplayMarkerUI then paints the result. Marker state is cached per shot and per
 * scene root, and ResetReplayMarkers clears all of it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace ZenneVik.RogueRacing {
public partial class RRGame : MonoBehaviour {
    /// <summary>
    /// Counts the occlusion tests actually run; StableMarkerVisible adds one per marker at most
    /// every 0.12 s, and ResetReplayMarkers sets it back to zero.
    /// </summary>
    public int MarkerOcclusionChecks{get;private set;}
    /// <summary>
    /// The ring is 36 chords of PI/18 (10 degrees) each, a dark 6-wide stroke under a 3-wide
    /// coloured one, so it stays readable on any background, plus a 4x4 white centre dot.
    /// </summary>
    void Marker(Vector2 p,Color color,float radius=8){
        for(int i=0;i<36;i++){float a=i*Mathf.PI/18,b=(i+1)*Mathf.PI/18;Vector2 q=new Vector2(Mathf.Cos(a),Mathf.Sin(a))*radius,r=new Vector2(Mathf.Cos(b),Mathf.Sin(b))*radius;TelemetryStroke(p+q,p+r,new Color(.015f,.025f,.035f),6);TelemetryStroke(p+q,p+r,color,3);}
        Rect(new Rect(p.x-2,p.y-2,4,4),Color.white);
    }
    /// <summary>
    /// Draws the map, then finds the lap distance nearest the mouse, paints each telemetry turn,
    /// the dashed guide line, chevrons, start box and the selected callout, and finally handles a
    /// click.
    /// </summary>
    void DrawDebriefMap(Rect r,List<TurnRecord> history,TurnRecord selected){
        if(debriefMap==null)debriefMap=gameObject.AddComponent<RRDebriefMapView>();
        // Returning here also skips click selection for this frame.
        Texture map=debriefMap.Get(world,r.width/r.height);if(map==null)return;
        GUI.DrawTexture(r,map,ScaleMode.StretchToFill);
        TrackDef g=sim.track;
        float best=float.MaxValue,bestS=0;Vector2 mouse=Event.current.mousePosition;
        // Hit test: the lap is cut into 700 chords and the mouse is projected onto each, with u
        // clamped to 0..1 (0 for near-zero chords). For a 3500 m lap, i=100 gives s=500 and u=.5
        // gives bestS=502.5.
        for(int i=0;i<700;i++){float s=i*g.lap/700,n=s+g.lap/700;Vector2 p=MapPoint(g.At(s,0),r),d=MapPoint(g.At(n,0),r)-p;float u=d.sqrMagnitude<.001f?0:Mathf.Clamp01(Vector2.Dot(mouse-p,d)/d.sqrMagnitude);float e=Vector2.Distance(mouse,p+d*u);if(e<best){best=e;bestS=s+g.lap/700*u;}}
        // Bounds of the debriefed lap in cumulative race distance; lap index 2 on a 3500 m track
        // spans 7000 to 10500.
        float start=debriefLap*g.lap,end=start+g.lap;
        // Service turns are never drawn, and only records overlapping [start,end) take part.
        foreach(TurnRecord t in history)if(!(t.end<start||t.start>=end)&&!t.service)foreach(var s in Segments(t)){
            // Each sample pair is clipped to the lap; a pair that clips to nothing is skipped.
            float s0=Mathf.Max(start,s.Item1.distance),s1=Mathf.Min(end,s.Item2.distance);if(s1<=s0)continue;
            // Keeps roughly the 700-per-lap density with at least one step; 350 m of a 3500 m lap
            // gives 70 steps.
            int steps=Mathf.Max(1,Mathf.CeilToInt((s1-s0)/g.lap*700));
            for(int i=0;i<steps;i++){float a=Mathf.Lerp(s0,s1,i/(float)steps),b=Mathf.Lerp(s0,s1,(i+1)/(float)steps);Vector2 pa=MapPoint(g.At(a,.65f),r),pb=MapPoint(g.At(b,.65f),r);float spd=TelemetrySpeed(t,a);Color ink=SpeedInk(spd,sim.ReferenceSpeed(a));
                // Three layers: a faint wide halo, a white underlay only for the selected turn,
                // then the solid speed-coloured core.
                TelemetryStroke(pa,pb,new Color(ink.r,ink.g,ink.b,.18f),11);if(t==selected)TelemetryStroke(pa,pb,Color.white,7);TelemetryStroke(pa,pb,ink,4.5f);}
        }
        // i%7<4 keeps 4 of every 7 segments, which gives dashes; each dash is dark under light.
        for(int i=0;i<700;i++){float a=i*g.lap/700,b=(i+1)*g.lap/700;if(i%7<4){TelemetryStroke(MapPoint(GuideLine(a),r),MapPoint(GuideLine(b),r),new Color(0,0,0,.6f),3.5f);TelemetryStroke(MapPoint(GuideLine(a),r),MapPoint(GuideLine(b),r),new Color(.94f,.98f,1),1.8f);}}
        // Eight arrowheads at (i+.35)/8 of the lap. The direction comes from a point 2 distance
        // units ahead, and two strokes from 6 back and 4 to either side meet at p.
        for(int i=0;i<8;i++){float s=g.lap*(i+.35f)/8;Vector2 p=MapPoint(GuideLine(s),r),d=(MapPoint(GuideLine(s+2),r)-p).normalized,n=new Vector2(-d.y,d.x);TelemetryStroke(p-d*6+n*4,p,Color.white,2);TelemetryStroke(p-d*6-n*4,p,Color.white,2);}
        Vector2 lineStart=MapPoint(g.At(0,0),r);Rect(new Rect(lineStart.x-4,lineStart.y-4,8,8),Color.white);
        if(selected!=null){float s=SelectedDistance(selected);float spd=TelemetrySpeed(selected,s),reference=sim.ReferenceSpeed(s);Vector2 p=MapPoint(g.At(s,.65f),r);Color ink=SpeedInk(spd,reference);Marker(p,ink,8);
            // A 240x76 callout sits above the marker and is clamped inside r with a 12 px margin,
            // which is why the right limit is xMax-252.
            Rect box=new Rect(Mathf.Clamp(p.x-120,r.x+12,r.xMax-252),Mathf.Clamp(p.y-94,r.y+12,r.yMax-90),240,76);
            TelemetryStroke(new Vector2(box.center.x,box.yMax),p,ink,1.5f);
            Panel(box,.98f);Rect(new Rect(box.x,box.y,240,2),ink);
            Text(new Rect(box.x+10,box.y+7,220,26),"TURN "+selected.turn,19,Color.white,true);Text(new Rect(box.x+8,box.y+37,224,28),spd.ToString("0")+" / "+reference.ToString("0")+" km/h",21,ink,true);
        }
        // bestS is relative to the lap, so start is added back. Clicks farther than 28 px from the
        // line are ignored, and a used click is consumed.
        if(Event.current.type==EventType.MouseDown&&Event.current.button==0&&r.Contains(mouse)&&best<28){SelectTelemetry(start+bestS);Event.current.Use();}
    }
    /// <summary>
    /// Yields consecutive sample pairs; fewer than two samples yields nothing.
    /// </summary>
    IEnumerable<Tuple<SpeedSample,SpeedSample>> Segments(TurnRecord t){
        for(int i=1;i<t.samples.Count;i++)yield return Tuple.Create(t.samples[i-1],t.samples[i]);
    }
    void DrawTelemetryGraph(Rect r,List<TurnRecord> history,TurnRecord selected){
        float start=debriefLap*sim.track.lap;
        // Maps race distance across one lap to x, and speed clamped to 0..260 to y with 0 at the
        // bottom; 130 km/h lands at mid-height.
        Vector2 P(float h,float speed)=>new Vector2(r.x+(h-start)/sim.track.lap*r.width,r.yMax-Mathf.Clamp(speed,0,260)/260*r.height);
        float end=start+sim.track.lap;
        foreach(int value in new[]{0,60,120,180,240}){float y=P(start,value).y;TelemetryStroke(new Vector2(r.x,y),new Vector2(r.xMax,y),new Color(.15f,.22f,.26f),1);Text(new Rect(r.x-45,y-11,40,22),value.ToString(),14,null,true);}
        // Seven vertical lines split the lap into sixths, labelled in lap-relative metres.
        for(int i=0;i<=6;i++){float distance=start+sim.track.lap*i/6,x=P(distance,0).x;TelemetryStroke(new Vector2(x,r.y),new Vector2(x,r.yMax),new Color(.12f,.18f,.22f),1);Text(new Rect(x-35,r.yMax+4,70,23),(distance-start).ToString("0"),14,null,true);}
        Text(new Rect(r.x+420,r.yMax+25,260,22),"LAP DISTANCE (m)",13,null,true);Text(new Rect(r.x-52,r.y-15,50,18),"km/h",13,null,true);
        // Shades the selected turn's span, clamped to the lap and at least 2 px wide.
        if(selected!=null){float a=P(Mathf.Clamp(selected.start,start,end),0).x,b=P(Mathf.Clamp(selected.end,start,end),0).x;Rect(new Rect(a,r.y,Mathf.Max(2,b-a),r.height),new Color(.1f,.8f,1,.08f));}
        // The reference speed is drawn as 500 segments, keeping 8 of every 12 to form dashes.
        for(int i=0;i<500;i++){float a=start+sim.track.lap*i/500,b=start+sim.track.lap*(i+1)/500;
            if(i%12<8)TelemetryStroke(P(a,sim.ReferenceSpeed(a)),P(b,sim.ReferenceSpeed(b)),new Color(.86f,.94f,.98f),2.5f);
        }
        TurnRecord previous=null;
        foreach(TurnRecord t in history){
            // Clearing previous here means turns are never joined across a skipped record.
            if(t.service||t.end<start||t.start>end){previous=null;continue;}
            foreach(var s in Segments(t)){
                float a=Mathf.Max(start,s.Item1.distance),b=Mathf.Min(end,s.Item2.distance);if(b<a)continue;
                // Each segment is coloured by the speed at its start against the reference there.
                float va=TelemetrySpeed(t,a),vb=TelemetrySpeed(t,b);Color ink=SpeedInk(va,sim.ReferenceSpeed(a));
                TelemetryStroke(P(a,va),P(b,vb),new Color(ink.r,ink.g,ink.b,.14f),8);TelemetryStroke(P(a,va),P(b,vb),ink,3.5f);
            }
            // When one turn ends within .05 of where the next starts, a vertical stroke at the
            // boundary joins the two speed traces.
            if(previous!=null&&Mathf.Abs(previous.end-t.start)<.05f&&t.start>=start&&t.start<=end){float a=TelemetrySpeed(previous,previous.end),b=TelemetrySpeed(t,t.start);TelemetryStroke(P(t.start,a),P(t.start,b),SpeedInk(b,sim.ReferenceSpeed(t.start)),3.5f);}
            previous=t;
        }
        // The cursor is 4 px dashes with 4 px gaps, and its label is clamped to stay within the
        // graph's width.
        if(selected!=null){float d=SelectedDistance(selected),spd=TelemetrySpeed(selected,d);Vector2 p=P(d,spd);for(float y=r.y;y<r.yMax;y+=8)TelemetryStroke(new Vector2(p.x,y),new Vector2(p.x,Mathf.Min(y+4,r.yMax)),Color.white,1.5f);Marker(p,SpeedInk(spd,sim.ReferenceSpeed(d)),5);Rect label=new Rect(Mathf.Clamp(p.x-48,r.x,r.xMax-96),r.y-4,96,24);Rect(label,new Color(.75f,.92f,1));Text(label,"TURN "+selected.turn,15,new Color(.02f,.08f,.1f),true);}
        // InverseLerp clamps to 0..1, so x maps linearly onto one lap from start.
        if(Event.current.type==EventType.MouseDown&&Event.current.button==0&&r.Contains(Event.current.mousePosition)){SelectTelemetry(start+Mathf.InverseLerp(r.x,r.xMax,Event.current.mousePosition.x)*sim.track.lap);Event.current.Use();}
    }
    /// <summary>
    /// Only acts during a race. It rereads players.json and looks up the current profile by id; if
    /// that profile is missing, the race stays open and a notice is shown. Otherwise data, profile
    /// and race state are replaced before going to the title screen.
    /// </summary>
    public void ExitRaceWithoutSaving(){
        if(screen!="race"||sim==null)return;
        CancelPendingRaceSave();
        PlayerData fresh=Store.Read<PlayerData>("players.json");
        // The ?. sends a missing profiles list down the same notice path as a missing profile.
        Profile profile=fresh.profiles?.FirstOrDefault(p=>p.id==this.profile.id);
        if(profile==null){notice="Could not restore the last saved checkpoint. Your race is still open.";return;}
        data=fresh;this.profile=profile;sim=null;paused=busy=realRunning=skippingCooldown=false;finishStepClock=0;raceDisplayOpen=false;activeTutorial="";
        Go("title");
    }
    /// <summary>
    /// While raceDisplayOpen is set, the display settings panel replaces the pause menu, and
    /// returning to the race also saves.
    /// </summary>
    void RacePauseMenu(){
        if(raceDisplayOpen){
            Panel(new Rect(490,160,940,830),.94f);Text(new Rect(530,185,850,55),"RACE DISPLAY SETTINGS",32,null,false);
            DisplayControls(new Rect(540,265,820,600));
            if(Button(new Rect(700,900,520,60),"RETURN TO RACE",true))
                {raceDisplayOpen=false;paused=false;SaveRace();}
            return;
        }
        Panel(new Rect(550,220,820,730),.94f);Text(new Rect(600,260,720,60),"RACE PAUSED",34,null,true);
        if(Button(new Rect(620,350,680,60),"RESUME",true))paused=false;
        if(Button(new Rect(620,430,680,60),"DISPLAY SETTINGS",true))raceDisplayOpen=true;
        // Returning right after Go stops the remaining buttons being drawn for a screen that has
        // been left.
        if(Button(new Rect(620,510,680,60),"SAVE & GARAGE",true)){SaveRace();Go("modes");return;}
        if(Button(new Rect(620,590,680,65),"EXIT TO MAIN MENU WITHOUT SAVING",true))
            {ExitRaceWithoutSaving();return;}
        Text(new Rect(620,665,680,55),"Keeps your last autosaved checkpoint for later.",20,null,true);
        // Concede is offered only while racers[0] has not finished; retiring also unpauses.
        if(sim.state.racers[0].finished==0&&Button(new Rect(620,740,680,60),"CONCEDE RACE",true))
            {sim.Retire(sim.state.racers[0]);paused=false;}
        // A negative track index gates the return to the editor, and the race is saved first.
        if(sim.state.track<0&&Button(new Rect(620,820,680,60),"RETURN TO TRACK EDITOR",true)){SaveRace();Go("hex");}
    }
    /// <summary>
    /// True only when every condition holds. Online races also need OnlineCanAct with no pending
    /// refresh, and RefreshBlocked must report an empty reason.
    /// </summary>
    public bool RefreshArmed=>sim!=null&&screen=="race"&&!busy&&!paused&&modal==""
        &&(!OnlineRace||OnlineCanAct&&!online.RefreshPending)
        &&sim.RefreshBlocked(sim.state.racers[0])=="";
    public void CaptureShopTab(string tab){shopTab=tab;Go("shop");}
    /// <summary>
    /// ToList gives the editor its own list taken from the deck of the driver whose id equals the
    /// profile id.
    /// </summary>
    public void ReviewHybridStarter(){editingCareer=true;editDeck=profile.run.drivers.First(d=>d.id==profile.id).deck.ToList();Go("deck");}
    /// <summary>
    /// With no launcher path, the web page opens and the modal closes. Otherwise the launcher
    /// starts with the current process id and the game quits; if the start throws, the message is
    /// shown and play continues.
    /// </summary>
    void ReleaseUpdateUI(){
        Text(new Rect(540,290,840,180),"Version "+RRReleaseUpdates.Latest+" is available.\nYou are playing "+Application.version+".\n\nYou can continue playing offline on this version.",26,null,true);
        if(Button(new Rect(590,550,740,70),"UPDATE & PLAY",true)){
            string launcher=RRReleaseUpdates.LauncherPath();
            if(launcher==""){Application.OpenURL("https://studio.example/games/rogueracing/");modal="";}
            else try{
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(launcher,"--update --wait-pid "+System.Diagnostics.Process.GetCurrentProcess().Id){
                    WorkingDirectory=System.IO.Path.GetDirectoryName(launcher),UseShellExecute=true});
                Application.Quit();
            }catch(Exception exception){notice="Could not open the updater: "+exception.Message;}
        }
        if(Button(new Rect(590,660,740,70),"CONTINUE ON "+Application.version,true))modal="";
    }
    public bool MiracleHaloArmed=>screen=="race"&&sim!=null&&presentation==1
        &&sim.state.racers[0].miracle&&sim.state.racers[0].finished==0&&!sim.state.racers[0].dnf;
    // These markers mark the drivers of a pass or battle. Keep a driver visible
    // while the camera can see him, and let the occlusion pass hide him only when
    // scenery persistently blocks the line.
    const float stableMarkerSeconds=.2f;
    /// <summary>
    /// Clearing markerShot to -1 makes the next placement pass start with empty per-marker states.
    /// </summary>
    public void ResetReplayMarkers(){
        markerOcclusionRoot=null;markerOccluders=null;markerGeometry.Clear();markerStates.Clear();markerShot=-1;MarkerOcclusionChecks=0;
    }
    /// <summary>
    /// Per-car state is checked at most every .12 s of highlight time. Visibility returns as soon
    /// as the line clears, but is lost only after it stays blocked for .2 s. With blocked checks at
    /// 0, .12 and .24, the marker hides at .24.
    /// </summary>
    bool StableMarkerVisible(Vector3 target,int index){
        MarkerState stable;
        if(!markerStates.TryGetValue(index,out stable))markerStates[index]=stable=new MarkerState();
        float now=highlightElapsed;
        if(now>=stable.nextCheck){
            stable.nextCheck=now+.12f;MarkerOcclusionChecks++;
            if(ReplayMarkerOccluded(target,index)){
                if(stable.blockedSince<0)stable.blockedSince=now;
                if(now-stable.blockedSince>=stableMarkerSeconds)stable.visible=false;
            } else {stable.blockedSince=-1;stable.visible=true;}
        }
        return stable.visible;
    }
    /// <summary>
    /// Rounds a UI coordinate to a whole screen pixel, given scale sx and a pixel offset. With
    /// sx=1.5 and offset 0, 10.2 becomes 15.3, then 15, then 10.
    /// </summary>
    float SnapMarker(float x,float offset){return Mathf.Round(x*sx+offset)/sx-offset/sx;}
    public List<ReplayMarkerPlacement> ReplayMarkerPlacements(){
        var placements=new List<ReplayMarkerPlacement>();
        if(screen!="highlights"||highlightWorld==null)return placements;
        // A new shot discards the visibility history from the previous one.
        if(markerShot!=highlightIndex){markerStates.Clear();markerShot=highlightIndex;}
        HighlightClip clip=highlightClips[highlightIndex];
        // Picks the newest pass or battle moment between the clip start and the current source
        // time, less than 4 s old and in shot; on equal times a pass wins. Without one, only the
        // clip's driver is marked.
        RaceMoment caption=(sim.state.moments??Enumerable.Empty<RaceMoment>())
            .Where(e=>(e.kind=="pass"||e.kind=="battle")&&e.time>=clip.start
                &&e.time<=highlightSource&&highlightSource-e.time<4&&MomentInHighlightShot(e))
            .OrderByDescending(e=>e.time).ThenBy(e=>e.kind=="pass"?0:1).FirstOrDefault();
        // Distinct avoids two markers when both ids are the same.
        foreach(string id in (caption==null?new[]{clip.driver}:new[]{caption.driver,caption.other}).Distinct()){
            int car=sim.state.racers.FindIndex(r=>r.id==id);
            if(car<0||!highlightCars[car].gameObject.activeInHierarchy)continue;
            Vector3 target=highlightCars[car].position+Vector3.up*.35f;
            Vector3 screen=world.cameraMain.WorldToScreenPoint(target);
            if(screen.z<=world.cameraMain.nearClipPlane)continue;
            // Screen y grows upward, so it is flipped before removing uiOffset and dividing by the
            // UI scale.
            Vector2 anchor=new Vector2((screen.x-uiOffset.x)/sx,(Screen.height-screen.y-uiOffset.y)/sy);
            if(anchor.x<35||anchor.x>1885||anchor.y<170||anchor.y>880)continue;
            // The costly occlusion test runs only after the cheap on-screen tests pass.
            if(!StableMarkerVisible(target,car))continue;
            const float w=84,h=36;
            // An 84x36 box is centred 22 px above the anchor, with x clamped to 28..1892-w.
            Rect bounds=new Rect(Mathf.Clamp(anchor.x-w/2,28,1892-w),anchor.y-h-22,w,h);
            foreach(ReplayMarkerPlacement previous in placements){
                Rect occupied=new Rect(previous.bounds.x-6,previous.bounds.y-6,previous.bounds.width+12,previous.bounds.height+12);
                if(!bounds.Overlaps(occupied))continue;
                // Each box is checked once against each earlier box in order. It moves sideways,
                // away from the earlier anchor with a 10 px gap, and if it still overlaps it is
                // stacked above.
                bounds.x=Mathf.Clamp(anchor.x>=previous.anchor.x?previous.bounds.xMax+10:previous.bounds.x-w-10,28,1892-w);
                if(bounds.Overlaps(occupied))bounds.y=previous.bounds.y-h-10;
            }
            // Markers pushed above y=120 are dropped.
            if(bounds.y<120)continue;
            bounds.x=SnapMarker(bounds.x,uiOffset.x);bounds.y=SnapMarker(bounds.y,uiOffset.y);
            Racer racer=sim.state.racers[car];
            // Takes up to three letters of the name in upper case; names with fewer letters give
            // shorter tags.
            string abbreviation=new string(racer.name.Where(char.IsLetter).Take(3).ToArray()).ToUpperInvariant();
            placements.Add(new ReplayMarkerPlacement{index=car,abbreviation=abbreviation,bounds=bounds,anchor=anchor,
                color=world.liveries[racer.team%world.liveries.Count].accent});
        }
        return placements;
    }
    /// <summary>
    /// The occluder list is rebuilt when world.root changes, and the mesh cache is cleared with it.
    /// A renderer bounds test on the ray comes first, then exact triangle tests in mesh-local
    /// space.
    /// </summary>
    bool ReplayMarkerOccluded(Vector3 target,int subject){
        if(markerOcclusionRoot!=world.root){markerOcclusionRoot=world.root;markerGeometry.Clear();
            markerOccluders=world.root.GetComponentsInChildren<MeshFilter>().Select(f=>new MarkerMesh{filter=f,renderer=f.GetComponent<Renderer>()})
                .Where(x=>x.renderer!=null).ToArray();}
        Vector3 origin=world.cameraMain.transform.position,offset=target-origin;float distance=offset.magnitude;
        Ray ray=new Ray(origin,offset/distance);
        foreach(MarkerMesh entry in markerOccluders){MeshFilter f=entry.filter;if(f==null||!f.gameObject.activeInHierarchy||f.transform.IsChildOf(highlightCars[subject]))continue;
            // Meshes belonging to the subject car are skipped, and so are bounds hits beginning
            // within .25 of the target.
            Renderer rendered=entry.renderer;if(rendered==null||!rendered.enabled||!rendered.bounds.IntersectRay(ray,out float near)||near>=distance-.25f)continue;
            Mesh shared=f.sharedMesh;if(shared==null)continue;
            // A mesh that can't be read counts as blocking on its bounds hit alone.
            if(!shared.isReadable)return true;
            // The world direction is unit length, so t along the local ray still measures world
            // distance from the camera.
            Vector3 localOrigin=f.transform.InverseTransformPoint(origin),localDirection=f.transform.InverseTransformVector(ray.direction);
            // Triangle data is cached per shared mesh, so a mesh used many times is read once.
            if(!markerGeometry.TryGetValue(shared.GetInstanceID(),out MarkerGeometry cached)){cached=new MarkerGeometry{vertices=shared.vertices,triangles=shared.triangles};markerGeometry[shared.GetInstanceID()]=cached;}
            Vector3[] vertices=cached.vertices;int[] tri=cached.triangles;
            for(int i=0;i<tri.Length;i+=3){Vector3 a=vertices[tri[i]],e1=vertices[tri[i+1]]-a,e2=vertices[tri[i+2]]-a,p=Vector3.Cross(localDirection,e2),q=localOrigin-a;
                float det=Vector3.Dot(e1,p);if(Mathf.Abs(det)<.000001f)continue;
                float inv=1/det,u=Vector3.Dot(q,p)*inv;if(u<0||u>1)continue;Vector3 r=Vector3.Cross(q,e1);float v=Vector3.Dot(localDirection,r)*inv;
                // Hits within .1 of the camera or .25 of the target do not count.
                if(v<0||u+v>1||Vector3.Dot(e2,r)*inv is var t&&(t<=.1f||t>=distance-.25f))continue;return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Rotates the GUI matrix about a so that a plain rect of length |b-a| draws as the line, then
    /// restores the matrix.
    /// </summary>
    void MarkerStroke(Vector2 a,Vector2 b,Color color,float width){
        Matrix4x4 previous=GUI.matrix;Vector2 delta=b-a;
        GUI.matrix=previous*Matrix4x4.TRS(new Vector3(a.x,a.y,0),Quaternion.Euler(0,0,Mathf.Atan2(delta.y,delta.x)*Mathf.Rad2Deg),Vector3.one);
        Rect(new Rect(0,-width/2,delta.magnitude,width),color);GUI.matrix=previous;
    }
    /// <summary>
    /// Placements are recomputed on every repaint, which also drives the occlusion throttle.
    /// </summary>
    void ReplayMarkerUI(){
        if(Event.current.type!=EventType.Repaint)return;
        foreach(ReplayMarkerPlacement placement in ReplayMarkerPlacements()){
            Rect b=placement.bounds;
            Rect(new Rect(b.x-1,b.y-1,b.width+2,b.height+2),new Color(.3f,.4f,.44f));
            Rect(b,new Color(.025f,.045f,.055f));
            Rect(new Rect(b.x,b.y,4,b.height),placement.color);
            Text(new Rect(b.x+6,b.y+2,b.width-12,32),placement.abbreviation,21,Color.white,true);
            // One taper aimed at the car protects the marker from ever becoming a floating label.
            Vector2 source=placement.anchor-new Vector2(0,6),box=new Vector2(b.center.x,b.yMax);
            // The connector is drawn only when the box is more than 18 px from the car; the two
            // short strokes below form an arrowhead at the car.
            if((box-source).magnitude>18)MarkerStroke(box,source-new Vector2(0,8),new Color(.8f,.9f,.92f,.75f),1);
            MarkerStroke(source-new Vector2(6,7),source,placement.color,2);MarkerStroke(source+new Vector2(6,-7),source,placement.color,2);
        }
    }
    /// <summary>
    /// settingsOpen moves toward 1 when the drawer shown is the one requested, and toward 0
    /// otherwise, at 4 per second (0.25 s). Only when it is fully closed does cabinetDrawer switch,
    /// so changing drawers first closes and then reopens.
    /// </summary>
    void AnimateCabinet(){
        int target=cabinetDrawer==settingsDrawer&&cabinetDrawer>=0?1:0;
        settingsOpen=Mathf.MoveTowards(settingsOpen,target,Time.unscaledDeltaTime*4);
        if(settingsOpen==0&&cabinetDrawer!=settingsDrawer)cabinetDrawer=settingsDrawer;
    }
}
}
