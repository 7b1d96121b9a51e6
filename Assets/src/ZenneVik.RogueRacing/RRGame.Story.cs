/*
 * Draws the between-race story screens, the card-table deck editor, generated team emblems, the
 * track studio and decorator, and the tutorial entry points, all as Unity immediate-mode GUI on
 * one partial game class. StoryUI reads the run's StoryState each frame and picks exactly one
 * view: invitation cards, the finale reward list, an incident, or a scene with its choices and
 * outcome. Story actions are routed through StoryTransaction or ContinueStory. Deck edits share
 * the table fields that BeginTableDeck rebuilds, so every table operation calls it first.
 * Decorator state (decoratingDraft, sceneryDraft, trackId) is set by OpenDecorator and later read
 * by SetupDecorator and SaveDecoration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ZenneVik.RogueRacing { using UnityEngine;
public partial class RRGame : MonoBehaviour {
    void StoryUI(){
        Background("menu-garage-019");
        Rect(new Rect(-1920, 0, 5760, 1080), new Color(.015f, .025f, .030f, .70f));
        // Without a run there is no story to show, so the player is sent back to mode selection
        // before the story state is touched.
        if(profile?.run == null){ Go("modes"); return; }
        StoryState story=RRStory.Ensure(profile.run);
        if(story.resolved){ Go("career"); return; }
        // From race 16 on, the headings switch to the farewell wording; for example, breakRace 8
        // shows "Race 8 is over. Where will you spend your time?".
        MenuBrand(story.breakRace >= 16 ? "THE SEASON YOU MADE" : "THE EVENING IS YOURS",
            story.breakRace >= 16 ? "A final conversation before you leave." : "Race " + story.breakRace + " is over. Where will you spend your time?");
        if(BackButton("Return to garage")){ Go("career"); return; }
        SettingsShortcut("story");
        // With no scene picked and no outcome yet, only the invitation cards are drawn; the art,
        // panel and text below are skipped.
        if(story.selected=="" && story.outcome==""){ StoryInvitations(); return; }
        StoryScene scene=story.selected!="" ? RRStory.Scene(story.selected) : null;
        // An incident is shown only when the storyIncident flag is set and the state actually
        // holds an incident.
        bool incident=storyIncident && story.incident!="";
        string art=incident ? RRStory.IncidentArt(story) : scene?.art ?? "quiet";
        InvitationArt(new Rect(170, 210, 500, 700), art);
        Rect(new Rect(170, 210, 500, 3), new Color(.10f,.80f,.86f));
        Panel(new Rect(690,210,1060,700),.98f);
        // A pending reward is shown after the art and panel are drawn but in place of any scene
        // text.
        if(story.rewardPending){ StoryRewardMenu(); return; }
        string final=(incident ? "BEFORE YOU GO" : scene!=null ? RRStory.Words(profile,scene.title) : "LOOKING BACK").ToUpperInvariant();
        Text(new Rect(725,238,980,68),final,32,Color.white,false);
        string text=incident ? (story.incidentReply!="" ? story.incidentReply : RRStory.Incident(profile)) : story.outcome!="" ? story.outcome : RRStory.Context(profile,scene);
        bool needsChoices = story.outcome == "" && !incident && scene.choices.Length >= 3;
        // The viewport is 410 px when reading an outcome or an incident reply, 260 px when three
        // or more choices need room below, and 320 px otherwise.
        float viewportHeight = (story.outcome != "" && !incident) || (incident && story.incidentReply != "") ? 410f : needsChoices ? 260f : 320f;
        GUIStyle style = new GUIStyle(textStyle){fontSize = 24, wordWrap = true};
        // Content is never shorter than the viewport; text that wraps to 500 px at width 940 gives
        // 512 px of content and a scrollable view.
        float contentHeight = Mathf.Max(viewportHeight, style.CalcHeight(new GUIContent(text), 940f) + 12f);
        storyScroll = GUI.BeginScrollView(new Rect(725, 318, 980, viewportHeight),storyScroll,new Rect(0,0,950,contentHeight));
        GUI.Label(new Rect(0,0,940,contentHeight),text,style); GUI.EndScrollView();
        if(incident){
            if(story.incidentReply==""){
                if(Button(new Rect(725,698,980,75),"TALK IT THROUGH")) StoryTransaction(()=>RRStory.RespondIncident(profile,0));
                if(Button(new Rect(725,798,980,75),"ASK FOR SOME SPACE TONIGHT")) StoryTransaction(()=>RRStory.RespondIncident(profile,1));
            }else if(Button(new Rect(1000,802,705,70),"RETURN TO GARAGE  →")) ContinueStory();
            return;
        }
        // The button reads CONTINUE while an incident still waits for a reply, and RETURN TO
        // GARAGE otherwise.
        if(story.outcome!="") { if(Button(new Rect(1000,802,705,70),story.incident!="" && story.incidentReply=="" ? "CONTINUE  →" : "RETURN TO GARAGE  →")) ContinueStory(); return; }
        // Choice rows start higher when there are three or more; with three, the buttons sit at y
        // 635, 721 and 807, 86 px apart.
        int cash=Owner.cash; float y=scene.choices.Length>=3?635:702;
        Text(new Rect(725,y-44,980,35),"Available cash  $"+cash,19,Color.cyan);
        // A choice is disabled when its cost exceeds cash, or when preview mode is on and the
        // choice is marked spy.
        for(int i=0;i<scene.choices.Length;i++){ var c=scene.choices[i]; string detail=RRStory.ChoiceDetails(profile,scene,c); bool unaffordable=cash<c.cost || RRStintPreview.Enabled && c.spy; if(Button(new Rect(725,y+i*86,980,70),c.label.ToUpperInvariant()+(detail==""?"":"\n"+detail),!unaffordable)) ChooseStoryResponse(i); }
    }
    /// <summary>
    /// The loop variable is copied into choice so each lambda keeps its own index. In preview mode
    /// the two tier rewards are skipped and the list moves up, but ClaimReward still receives the
    /// index into rewards, 2 to 4.
    /// </summary>
    void StoryRewardMenu(){
        Text(new Rect(725,238,980,60),"SUPPORT FOR THE FINALE",32,Color.white,false);
        Text(new Rect(725,313,965,100),"Choose one reward for your final race.\nCards go into your collection; add them to your deck before racing.",23);
        string[] rewards={"STRAIGHT-LINE TIER · +5% FOR BOTH CARS","RECHARGE TIER · +5% RECOVERY FOR BOTH CARS","$80 + ENGINEER CALL","$80 + RISK ASSESSMENT","$80 + TEAM SIGNAL"}; int first=RRStintPreview.Enabled?2:0;
        for(int i=first;i<rewards.Length;i++){ int choice=i; if(Button(new Rect(725,445+(i-first)*83,980,65),rewards[i])) StoryTransaction(()=>RRStory.ClaimReward(profile,choice)); }
    }
    /// <summary>
    /// Clicking a card only records storyPreview; nothing is committed until SPEND TIME, which
    /// stays disabled while no card is picked.
    /// </summary>
    void StoryInvitations(){
        StoryState story=profile.run.story;
        for(int i=0;i<story.offers.Count;i++){
            StoryOffer offer=story.offers[i]; StoryScene scene=RRStory.Scene(offer.id); float x=170+i*540;
            // Cards are 540 px apart, so the third card starts at x 1250; the border is cyan when
            // selected and lighter when the mouse is over the card.
            Rect card=new Rect(x,210,500,670); bool selected=storyPreview==scene.id, hot=card.Contains(Event.current.mousePosition);
            Rect(new Rect(x-3,207,506,676),selected?new Color(.02f,.9f,1):hot?new Color(.45f,.66f,.68f):new Color(.21f,.30f,.32f));
            InvitationArt(new Rect(x,210,500,445),scene.art); Rect(new Rect(x,655,500,225),new Color(.025f,.055f,.07f,.98f));
            Rect(new Rect(x,655,500,3),selected?Color.cyan:new Color(.15f,.36f,.38f));
            Text(new Rect(x+26,674,448,77),RRStory.Words(profile,offer.returning?scene.repeatTitle:scene.title).ToUpperInvariant(),27,Color.white);
            Text(new Rect(x+26,760,448,100),RRStory.Words(profile,scene.teaser),22);
            // An invisible button covers the whole card, giving it a tooltip and making any part
            // clickable.
            if(GUI.Button(card,new GUIContent("","Read this invitation"),GUIStyle.none)){ storyPreview=scene.id; audio?.Click(); }
        }
        Text(new Rect(500,903,920,32),storyPreview==""?"Choose an invitation to spend your evening.":"Your other invitations will wait—or life will move on.",19,null,true);
        if(Button(new Rect(660,956,600,75),"SPEND TIME  →",storyPreview!="")) CommitStoryInvitation();
    }
    /// <summary>
    /// Art accepted by RRStoryUniforms is drawn through a component added on first use; when that
    /// component returns null, or the art isn't accepted, the plain Story texture is used.
    /// </summary>
    Texture StoryPicture(string art){ if(!RRStoryUniforms.Supports(art)) return Tex("Story/"+art); if(!storyUniforms) storyUniforms=gameObject.AddComponent<RRStoryUniforms>(); var uniform=storyUniforms.Get(profile,art); return uniform??Tex("Story/"+art); }
    /// <summary>
    /// Rebuilds only when editDeck is a different list object from tableDraft, so repeated calls
    /// keep drag state. The loose pool is the owned cards in career mode, or each discovery
    /// repeated QuickCopies times in quick mode. In preview mode retired cards are dropped, and one
    /// copy is removed for each deck card. Each distinct name gets one slot on an 8-column grid 169
    /// px wide; extra copies fan out 5 px right and 4 px down, capped at five, so a seventh copy
    /// sits 25 px right.
    /// </summary>
    void BeginTableDeck(){ if(editDeck==null) editDeck=Catalog.PlayerStarter; if(tableDraft==editDeck) return; tableDraft=editDeck; deckPickedUp=false; movingLoose=null; movingFromDeck=""; tableDragging=false; tableFilter="All"; tablePage=insidePage=0; looseCards.Clear(); var optional=editingCareer?Owner.owned.ToList():profile.discoveries.SelectMany(n=>Enumerable.Repeat(n,Catalog.QuickCopies(n))).ToList(); if(RRStintPreview.Enabled) optional.RemoveAll(RREnduranceBattery.Retired); foreach(string n in editDeck) optional.Remove(n); int slot=0; foreach(var group in optional.GroupBy(n=>n)) { int copy=0; foreach(string name in group){ looseCards.Add(new TableCard{name=name,page=slot/(TablePageSize),at=new Vector2(65+slot%8*169+Math.Min(copy,5)*5,245+slot%(TablePageSize)/8*190+Math.Min(copy,5)*4)}); copy++; } slot++; } }
    bool TableVisible(string name){ return tableFilter=="All" || Catalog.Card(name).Category==tableFilter; }
    /// <summary>
    /// The card being dragged is preferred when it matches the name, so the pile the player holds
    /// is the one removed; it leaves the table only if AddDeckCard accepts it.
    /// </summary>
    public bool TableAdd(string name){ BeginTableDeck(); TableCard pile=movingLoose!=null&&movingLoose.name==name&&looseCards.Contains(movingLoose)?movingLoose:looseCards.FirstOrDefault(x=>x.name==name); if(pile==null || !AddDeckCard(name)) return false; looseCards.Remove(pile); return true; }
    /// <summary>
    /// A removed card lands on the page currently shown, at a clamped position.
    /// </summary>
    public bool TableRemove(string name,Vector2 at){ BeginTableDeck(); if(!editDeck.Remove(name)) return false; looseCards.Add(new TableCard{name=name,page=tablePage,at=ClampTable(at)}); return true; }
    /// <summary>
    /// Decks must hold 5 to 40 cards. A quick deck must also fit the discovery pool: each card
    /// consumes one copy, and a card with no copy left fails the save. If Save fails, the in-memory
    /// deck and mode revert to the snapshots taken first.
    /// </summary>
    public bool SaveTableDeck(){ if(editDeck.Count<5 || editDeck.Count>40) return false; var beforeCareer=editingCareer?Owner.deck.ToList():null; int beforeMode=profile.quickDeckMode; var beforeQuick=editingCareer?null:profile.quickDeck.ToList(); if(editingCareer){ if(!CareerRules.SetDeck(Owner,editDeck)) return false; } else { var remaining=profile.discoveries.SelectMany(n=>Enumerable.Repeat(n,Catalog.QuickCopies(n))).ToList(); foreach(string name in editDeck) if(!remaining.Remove(name)) return false; profile.quickDeck=editDeck.ToList(); profile.quickDeckMode=1; } if(Save()) return true; if(editingCareer) Owner.deck=beforeCareer; else { profile.quickDeck=beforeQuick; profile.quickDeckMode=beforeMode; } return false; }
    public void BeginTableForVerification(){ editingCareer=false; editDeck=profile.quickDeck.ToList(); deckBack="modes"; Go("deck"); }
    /// <summary>
    /// Opens the table with the deck already picked up.
    /// </summary>
    public void OpenTableDeckForVerification(){ BeginTableDeck(); deckPickedUp=true; }

    /// <summary>
    /// Names not in TeamNames are hashed (hash*31 + char, wrapping) into one of six shapes; a null
    /// name counts as empty, giving hash 0 and shape 0. Textures are cached per shape index. Pixel
    /// centres map to u,v in about ±1.19 (for example x 0 gives u -1.19), and each branch tests
    /// that point against the shape for indices 0 to 5, painting white where it falls inside and
    /// clear elsewhere.
    /// </summary>
    public static Texture2D TeamMark(string name){ int n=Array.IndexOf(Catalog.TeamNames,name); if(n<0){ uint hash=0u; foreach(char ch in name??"") hash=unchecked(hash*31u+ch); n=(int)(hash%6); } Texture2D texture; if(teamMarks.TryGetValue(n,out texture)) return texture; texture=new Texture2D(96,96,TextureFormat.RGBA32,false){filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp}; var pixels=new Color[96*96]; for(int y=0;y<96;y++) for(int x=0;x<96;x++){ float u=(x-47.5f)/40, v=(y-47.5f)/40; bool on=n==0?Mathf.Abs(v-.55f*Mathf.Abs(u)+.22f)<.15f&&Mathf.Abs(u)<.92f:n==1?(Mathf.Abs(u)<.18f&&Mathf.Abs(v)<.82f)||(Mathf.Abs(v)<.18f&&Mathf.Abs(u)<.82f):n==2?(Mathf.Abs(u)>.44f&&Mathf.Abs(u)<.72f&&v>-.65f&&v<.65f)||(v>.37f&&v<.65f&&Mathf.Abs(u)<.72f):n==3?u*u+v*v<.77f&&(u-.36f)*(u-.36f)+(v+.05f)*(v+.05f)>.63f:n==4?(Mathf.Abs(u)<.16f&&Mathf.Abs(v)<.85f)||(Mathf.Abs(v)<.16f&&Mathf.Abs(u)<.85f)||(Mathf.Abs(u-v)<.13f&&Mathf.Abs(u)<.55f)||(Mathf.Abs(u+v)<.13f&&Mathf.Abs(u)<.55f):n==5&&(v>-.75f&&v<.7f&&Mathf.Abs(u+.3f*v)<.19f||v>-.45f&&v<.8f&&Mathf.Abs(u-.36f+.32f*v)<.14f); pixels[y*96+x]=on?Color.white:Color.clear; } texture.SetPixels(pixels); texture.Apply(); teamMarks[n]=texture; return texture; }
    /// <summary>
    /// The tint is the accent moved 45% toward white, and GUI.color is restored so later drawing is
    /// unaffected; the empty label shows the team name as a tooltip.
    /// </summary>
    public void TeamEmblem(Rect r,string name,Color accent){ Color old=GUI.color; GUI.color=Color.Lerp(accent,Color.white,.45f); GUI.DrawTexture(r,TeamMark(name),ScaleMode.ScaleToFit,true); GUI.color=old; GUI.Label(r,new GUIContent("",name),GUIStyle.none); }
    /// <summary>
    /// Mode 0 means random deck and 1 means saved deck; each press is saved at once.
    /// </summary>
    void QuickDeckControls(){
        Rect panel=new Rect(700,805,470,80); Panel(panel,.92f);
        if(Button(new Rect(710, 812, 215, 66),profile.quickDeckMode==0?"RANDOM\nDECK  ✓":"RANDOM\nDECK")){
            profile.quickDeckMode=0;
            Save();
        }
        if(Button(new Rect(935, 812, 225, 66),profile.quickDeckMode==1?"SAVED\nDECK  ✓":"SAVED\nDECK")){
            profile.quickDeckMode=1;
            Save();
        }
    }
    /// <summary>
    /// Published-track scenery is stored in a separate file for each track id.
    /// </summary>
    string DecorationPath{ get{return "decoration-" + trackId + ".json";}}
    public void OpenTrackStudio(){ studioOrigin=screen=="settings"?"settings":screen; Go("studio"); }
    public void LeaveTrackStudio(){ Go(studioOrigin); }
    /// <summary>
    /// Decorating the draft is allowed only when it has pieces and its validation message starts
    /// with CONNECTED.
    /// </summary>
    public void OpenDecorationPicker(){ decorationChoiceDraft=Store.Read<HexDraft>("hex-track-draft-v1.json"); canDecorateDraft=decorationChoiceDraft?.pieces!=null&&RRHexEditor.Validate(decorationChoiceDraft).StartsWith("CONNECTED"); Go("decorate-tracks"); }
    void TrackStudioUI(){ Background("menu-garage-019"); Image(new Rect(70,35,240,125),"rr-logo",ScaleMode.ScaleToFit); Text(new Rect(430,100,1060,70),"TRACK STUDIO",42,null,true); Panel(new Rect(365,240,1190,650),.94f); Text(new Rect(430,280,1060,65),"What would you like to work on?",29,null,true);
        if(FeatureButton(new Rect(490,390,940,100),"DESIGN LAYOUT",8)) Go("hex"); Text(new Rect(510,515,900,75),"Build your route from road pieces. Test its corners, racing line and passing space.",23,null,true);
        if(FeatureButton(new Rect(490,655,940,100),"DECORATE CIRCUIT",8)) OpenDecorationPicker(); Text(new Rect(510,780,900,75),"Choose a circuit and place trees, buildings and trackside scenery.",23,null,true);
        if(BackButton("Back")) LeaveTrackStudio(); }
    void DecorationPickerUI(){ Background("menu-garage-019"); Text(new Rect(100,65,1600,65),"DECORATE A CIRCUIT",40); Panel(new Rect(100,175,1720,740),.95f); var draft = decorationChoiceDraft; bool ready = canDecorateDraft;
        Text(new Rect(140,205,1550,45),"Your saved design",27,Color.cyan); if(Button(new Rect(140,265,760,72),ready ? draft.name : "COMPLETE A CONNECTED LAYOUT FIRST",ready)) OpenDecorator(true); Text(new Rect(950,268,810,85),"Scenery stays with your draft, test drive and private review copy.",23);
        // Tracks are laid out three per row at 85 px each, so 7 tracks give ceil(7/3) = 3 rows and
        // 255 px of content.
        Text(new Rect(140,380,1500,45),"Practice on a published circuit",27,Color.cyan); scroll=GUI.BeginScrollView(new Rect(130,445,1650,420),scroll,new Rect(0,0,1610,Mathf.CeilToInt(Catalog.Tracks.Length/3f)*85),false,true); for(int i=0;i<Catalog.Tracks.Length;i++){ var def=Catalog.Tracks[i]; if(Button(new Rect(i%3*530,i/3*85,510,70),def.name)) OpenDecorator(false,def.id); } GUI.EndScrollView();
        Text(new Rect(350,940,1250,45),"Published-circuit scenery is a private studio copy. Nothing is published automatically.",21,null,true);
        if(BackButton("Track Studio")) Go("studio"); }
    /// <summary>
    /// The draft path re-reads the file, then validates and compiles it; any failure sets a notice
    /// and leaves the screen unchanged. Only the published path changes trackId.
    /// </summary>
    public void OpenDecorator(bool draft, int id=1){
        decoratingDraft=draft; sceneryDraft=draft?Store.Read<HexDraft>("hex-track-draft-v1.json"):null;
        if(draft){ if(sceneryDraft?.pieces==null || !RRHexEditor.Validate(sceneryDraft).StartsWith("CONNECTED")){ notice="Finish a connected layout in Design Layout first."; return; } }
        if(draft){ try{ RRHexEditor.CompileTrack(sceneryDraft); }catch(Exception e){ notice="Cannot decorate this layout yet: "+e.Message; return; } }
        if(!draft) trackId=id; Go("decorate");
    }
    void SetupDecorator(){
        // Without a profile, a throwaway one is created so the preview can still be built.
        Profile owner = profile ?? CareerRules.NewProfile("Studio preview");
        // The draft preview is built on track 1 and then swapped for the compiled draft track.
        RaceSimulation preview = RaceSimulation.New(decoratingDraft?1:trackId, 3, 3, owner, false, false, 12345u, false);
        if(decoratingDraft){ preview.track = RRHexEditor.CompileTrack(sceneryDraft); preview.state.customTrack=preview.track; preview.state.track=preview.track.id; }
        decorations = RRDecorations.Copy(decoratingDraft?sceneryDraft.decorations:Store.Read<DecorationFile>(DecorationPath).items);
        // The editable list is a copy and the preview track carries none, so edits live only in
        // decorations until saved.
        preview.track.decorations = new List<Decoration>();
        world.Setup(preview,owner); world.follow=false; world.zoom=65; world.view=3;
        Bounds b=new Bounds(preview.track.points[0],Vector3.zero);foreach(Vector3 p in preview.track.points)b.Encapsulate(p);
        // Zoom follows the track bounds; a track 200 wide and 120 deep gives max(66, 60) = 66,
        // clamped to 25–140.
        world.focus=b.center;world.zoom=Mathf.Clamp(Mathf.Max(b.size.x*.33f,b.size.z*.5f),25,140);
        // Wheels and cars are hidden so only track and scenery show.
        world.cockpitWheel.gameObject.SetActive(false);world.hudWheel.gameObject.SetActive(false);foreach(var car in world.cars)car.gameObject.SetActive(false);
        sceneryAngle=0;sceneryScroll=Vector2.zero;SetupDirectDecorator();
    }
    public bool SaveDecoration(){
        bool success;
        if(decoratingDraft){ sceneryDraft.decorations=RRDecorations.Copy(decorations); success=Store.Write("hex-track-draft-v1.json",sceneryDraft); }
        else success=Store.Write(DecorationPath,new DecorationFile{track=trackId,items=RRDecorations.Copy(decorations)});
        // On failure the notice shows the storage error text.
        notice=success?"Scenery saved to your private studio copy.":Store.Error;
        return success;
    }
    /// <summary>
    /// The screen changes only after a successful save, so a failed write keeps the player in the
    /// decorator.
    /// </summary>
    public void LeaveDecorator(){ if(SaveDecoration()) Go("studio"); }
    public bool PlaceDecoration(Vector3 p,int kind,float angle=0){
        // Rejects unknown kinds, more than 1200 items, and x or z that are non-finite or beyond
        // ±1900; y is not checked.
        if(kind<0 || kind>=RRDecorations.Names.Length || decorations.Count>=1200 || !float.IsFinite(p.x) || !float.IsFinite(p.z) || Mathf.Abs(p.x)>1900f || Mathf.Abs(p.z)>1900f) return false;
        var item=new Decoration{id=Guid.NewGuid().ToString("N"),kind=kind,position=p,angle=angle};
        decorations.Add(item); MakeDecoration(item); return true;
    }
    public int DecorationCount{ get{ return decorations.Count; } }
    /// <summary>
    /// Escape is ignored while a modal is open; the return value tells the caller whether the key
    /// was used. In the decorator, an active gesture is cancelled before leaving.
    /// </summary>
    bool StudioInput(){ if(!Input.GetKeyDown(KeyCode.Escape)||modal!="")return false; if(screen=="studio"){LeaveTrackStudio();return true;} if(screen=="decorate-tracks"){Go("studio");return true;} if(screen=="decorate"){ if(CancelDecorationGesture())return true; LeaveDecorator();return true;} return false; }

    void TitleUI(){ ApprovedTitleUI();}
    /// <summary>
    /// Skipping records tutorialSkipped and saves, so the choice persists.
    /// </summary>
    void TutorialOfferUI(){Background("menu-garage-019");Panel(new Rect(150,65,1620,940),.94f);Text(new Rect(220,112,1480,65),"YOUR FIRST RACE",43,Color.white,false);Text(new Rect(225,185,1450,45),"Two cockpit laps. Learn your cards, make one pit stop, then bring it home.",26,null,false);string[] titles={"LEARN YOUR WHEEL","FIND YOUR RHYTHM"},copies={"Guided card lessons, braking, grip and recovery. Finish with one planned pit stop.","Stay in the cockpit and finish with fewer prompts. Press V whenever you want an overhead look."},cards={"Accelerate 20","Grip"};for(int i=0;i<2;i++){float x=360+i*620;Rect r=new Rect(x,295,580,445);Panel(r,.98f);Rect(new Rect(x,295,580,3),Color.cyan);Text(new Rect(x+23,315,530,37),"LAP 0"+(i+1),24,Color.cyan,false);CardFace(new Rect(x+240,370,100,157),cards[i],false,true,false);Text(new Rect(x+20,550,540,45),titles[i],24,Color.white,true);Text(new Rect(x+35,608,510,112),copies[i],23,null,false);}Text(new Rect(255,772,1410,43),"Replay training anytime from Settings.",22,null,true);if(Button(new Rect(380,855,720,77),"START TUTORIAL"))BeginTutorial();if(Button(new Rect(1150,865,385,57),"SKIP FOR NOW")){profile.tutorialSkipped=true;Save();Go("modes");}}
    /// <summary>
    /// In preview builds the guide opens instead. Otherwise a training race is created, race flags
    /// are reset, the first lesson is shown, and the briefing modal opens before the race is saved.
    /// </summary>
    public void BeginTutorial(){ if(RRStintPreview.IsPreview){ OpenHowToPlay(); notice="The local resource test uses this updated guide. The published tutorial will be revised after these rules are approved."; return; } if(profile==null)return;sim=RRTraining.New(profile);data.race=sim.state;presentation=1;series=3;raceRecorded=false;paused=busy=realRunning=false;selectedCard=-1;screen="race";activeTutorial=RRTraining.Lessons[0];world.Setup(sim,profile);modal="TRAINING BRIEFING";SaveRace(); }
    /// <summary>
    /// Outside a training race nothing is blocked. A pending briefing reopens its modal; a car in
    /// the pit may always proceed; an unplayed required card blocks and shows a prompt. Before the
    /// final lap the pit is armed: with 2 laps, lap 0 arms it.
    /// </summary>
    public bool TutorialCanGo(){ if(sim==null||!sim.state.tutorial||sim.state.training==null)return true;var tutor=sim.state.training;Racer me=sim.state.racers[0];if(tutor.briefing!=""){modal="TRAINING BRIEFING";return false;}if(me.pit>0)return true;if(!tutor.cardDone && tutor.required!=""){activeTutorial="PLAY "+tutor.required.ToUpperInvariant()+" FIRST · "+RRTraining.Lessons[tutor.lesson];return false;}if(tutor.lap<sim.track.laps-1)me.pitArmed=true;return true; }
    /// <summary>
    /// Comparing base names lets any variant of the required card complete the lesson.
    /// </summary>
    void TutorialCardPlayed(string name){ if(sim.state.tutorial&&sim.state.training!=null&&Catalog.BaseCardName(name)==sim.state.training.required)sim.state.training.cardDone=true; }
}

}
