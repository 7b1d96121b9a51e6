/*
 * Draws the game's immediate-mode interface every GUI pass and holds the race actions tied to it:
 * pit requests, race completion, and saving on pause or quit. OnGUI builds the shared styles once,
 * paints a background behind menu screens, then scales a fixed 1920×1080 layout to fit the window
 * and dispatches on the screen string. Any modal is drawn after the screen, and a notice bar comes
 * last. The helpers Panel, Text, Button, Image, Line and MiniMap draw inside that scaled space for
 * the per-screen methods, while the screen and modal strings are shared state that buttons change
 * for the next pass. StartHexTest turns an editor draft into a short test race.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace ZenneVik.RogueRacing
{
    public partial class RRGame : MonoBehaviour
    {
        /// <summary>
        /// Online races only send a request and change nothing locally. Offline, the player is
        /// racers[0], and the checks run in a fixed order: final-lap block, no entry left, forced
        /// final stop, charge lock, and only then the toggle.
        /// </summary>
        public void Pit(){if(OnlineRace){if(OnlineCanAct)online.Send(new OnlineRequest{op="pit"});return;}
            // The player is on the final lap when pos is within one lap of finish; with finish
            // 3000 and lap 1000, pos 2100 is refused unless a pit is still owed.
            if(sim==null||busy)return; var g=sim.state.racers[0];if(g.pos>=sim.track.finish-sim.track.lap && !sim.OwesPit(g)){sim.message="No planned pit on the final lap.";return;}
            // An armed request skips CanPlanPit, so it can still be cancelled after the last
            // usable entry has passed.
            if(!g.pitArmed&&!sim.CanPlanPit(g)){sim.message="No pit entry remains before the final lap.";return;}
            // A forced final-lap stop is prepared and saved directly, so it never reaches the
            // toggle and cannot be cancelled.
            if(sim.ForcedFinalPit(g)){sim.PrepareRequiredPit(g);sim.message="PIT REQUIRED · Final-lap stop · 60 km/h in the lane";SaveRace();return;}
            if(g.pitChargeLocked){sim.message="Pit Lane Charge committed this stop.";return;}
            // && binds tighter than ||, so during tutorial training before the last lap the
            // request is forced on; otherwise it flips. PreparePitApproach runs in both cases.
            g.pitArmed=sim.state.tutorial && sim.state.training!=null && sim.state.training.lap<sim.track.laps-1 || !g.pitArmed; sim.PreparePitApproach(g,.5f); sim.message=g.pitArmed?"PIT REQUESTED · Enter at the next pit entry":"Pit request cancelled"; SaveRace();}
        /// <summary>
        /// Does nothing during a test stint. The tutorial counts as complete only on the final
        /// training lap without a DNF. If career recording fails, it returns before marking the
        /// race recorded, complete or awarded, so the race can be applied later; a play report is
        /// queued only when sharing is enabled.
        /// </summary>
        void CompleteRace(){if(testStintActive){return;}realRunning=false;if(sim.state.tutorial && sim.state.training!=null&&sim.state.training.lap==sim.track.laps-1&&!sim.state.racers[0].dnf){profile.tutorialComplete=true;Save();}if(sim.state.career&&!CareerRules.Record(profile,sim)){notice="Result could not be applied; saved race retained.";return;}raceRecorded=true;sim.state.complete=true;sim.state.awarded=true;SaveRace();if(data.settings.shareReports)gameObject.AddComponent<RRReports>().QueuePlay(sim,data.settings.record);OnMilestone?.Invoke("Race completed");}
        /// <summary>
        /// Offline only: going to the background pauses the race, stops real-time running and saves
        /// it.
        /// </summary>
        void OnApplicationPause(bool pause){if(OnlineRace)return;if(pause&&sim!=null&&screen=="race"){paused=true;realRunning=false;SaveRace();}}
        /// <summary>
        /// Quitting mid-race saves the race itself; anywhere else only the general data is saved.
        /// </summary>
        void OnApplicationQuit(){if(sim!=null&&screen=="race")SaveRace();else Save();}

        /// <summary>
        /// The textStyle null check makes this run once; it needs GUI.skin, so it is called from
        /// OnGUI. It also replaces the global skin's textField and textArea, which changes every
        /// later text field.
        /// </summary>
        void Styles(){
            if(textStyle!=null)return; white=Texture2D.whiteTexture;
            textStyle=new GUIStyle(GUI.skin.label){fontSize=22,wordWrap=true,normal={textColor=new Color(.88f,.91f,.91f)}};
            smallStyle=new GUIStyle(textStyle){fontSize=17};
            titleStyle=new GUIStyle(textStyle){fontSize=38,fontStyle=FontStyle.Bold};
            buttonStyle=new GUIStyle(GUI.skin.button){fontSize=21,alignment=TextAnchor.MiddleCenter,padding=new RectOffset(12,12,8,8),wordWrap=true};
            buttonStyle.normal.background=ButtonTexture(new Color(.095f,.16f,.20f));
            buttonStyle.normal.textColor=new Color(.89f,.94f,.95f);
            buttonStyle.hover.background=ButtonTexture(new Color(.12f,.28f,.32f));
            buttonStyle.hover.textColor=Color.white;
            buttonStyle.active.background=ButtonTexture(new Color(.15f,.37f,.36f));
            buttonStyle.active.textColor=Color.white;
            buttonStyle.border=new RectOffset(8,8,8,8);
            GUI.skin.textField=new GUIStyle(GUI.skin.textField){fontSize=23,padding=new RectOffset(16,16,10,10),border=new RectOffset(8,8,8,8)};
            GUI.skin.textField.normal.background=ButtonTexture(new Color(.055f,.11f,.15f));
            GUI.skin.textField.normal.textColor=new Color(.90f,.95f,.97f);
            GUI.skin.textField.focused.background=ButtonTexture(new Color(.08f,.17f,.20f));
            // textArea copies the restyled textField, so it shares its font, padding and
            // backgrounds and only adds wrapping.
            GUI.skin.textArea=new GUIStyle(GUI.skin.textField){wordWrap=true};
            ApplyGlassStyle();
            // Created after ApplyGlassStyle, so it copies buttonStyle as it stands at that point.
            cardStyle=new GUIStyle(buttonStyle){fontSize=17};
        }
        /// <summary>
        /// Builds a 32×32 rounded box. Distances are measured beyond 9 px from the centre (15.5),
        /// so the middle is solid. Pixels with d over 5.2 are tinted 24% toward white, and alpha
        /// fades to zero as d nears 6.3. On the middle row, x=0 gives d=6.5 (transparent), x=1
        /// gives d=5.5 (rim, alpha .8), and x=2 gives d=4.5 (solid base). The 8-px style borders
        /// keep these corners from stretching.
        /// </summary>
        Texture2D ButtonTexture(Color color) {
            int size=32; var image=new Texture2D(size,size);
            var pixels=new Color[size*size];
            for(int y=0; y<size; y++) for(int x=0; x<size; x++) {
                float dx=Mathf.Max(Mathf.Abs(x-(size-1)/2f)-9,0), dy=Mathf.Max(Mathf.Abs(y-(size-1)/2f)-9,0);
                float d=Mathf.Sqrt(dx*dx+dy*dy);
                var pixel=d>5.2f?Color.Lerp(color,Color.white,.24f):color;
                pixel.a=Mathf.Clamp01(6.3f-d); pixels[y*size+x]=pixel;
            }
            image.SetPixels(pixels); image.Apply(); return image;
        }
        /// <summary>
        /// Caches the result even when Resources.Load returns null, so a missing texture is looked
        /// up only once. Names resolve under Resources/UI.
        /// </summary>
        public Texture2D Tex(string name){
            if(!textures.ContainsKey(name))textures[name]=Resources.Load<Texture2D>("UI/"+name);
            return textures[name];
        }
        /// <summary>
        /// Tints the white texture with GUI.color and restores the previous colour so later drawing
        /// is unaffected.
        /// </summary>
        public void Rect(Rect r,Color c){var old=GUI.color;GUI.color=c;GUI.DrawTexture(r,Texture2D.whiteTexture);GUI.color=old;}
        public void Panel(Rect r,float alpha=.94f){
            if(panelStyle==null){
                panelStyle=new GUIStyle(GUI.skin.box){border=new RectOffset(8,8,8,8)};
                panelStyle.normal.background=ButtonTexture(new Color(.045f,.085f,.11f));
            }
            // Alpha is applied by multiplying GUI.color, which keeps the cached style's background
            // unchanged.
            Color old=GUI.color;GUI.color=new Color(1,1,1,alpha);
            GUI.Box(r,GUIContent.none,panelStyle);GUI.color=old;
        }
        public void Text(Rect r,string value,int size=22,Color? color=null,bool centered=false){
            // The base style is chosen by size (32 and up uses the bold title style, 18 and below
            // the small style, others the body style) and then given the exact size, so size 20
            // uses the body style at 20. A new style is made on every call.
            var style=new GUIStyle(size>=32?titleStyle:size<=18?smallStyle:textStyle){fontSize=size,alignment=centered?TextAnchor.MiddleCenter:TextAnchor.UpperLeft};
            if(color!=null)style.normal.textColor=color.Value;
            GUI.Label(r,value,style);
        }
        public bool Button(Rect r,string label,bool enabled=true){
            // ANDs with the current enabled state, so a button under an open modal stays disabled
            // even when enabled is true.
            bool old=GUI.enabled;GUI.enabled=old&&enabled;
            var style=new GUIStyle(buttonStyle);
            while(style.fontSize>12 && style.CalcHeight(new GUIContent(label),Mathf.Max(20,r.width))>r.height-4)style.fontSize--;
            bool clicked=GUI.Button(r,label,style);
            // Restored so a disabled button does not disable the controls drawn after it.
            GUI.enabled=old;
            if(clicked&&audio!=null)audio.Click();
            return clicked;
        }
        public void Image(Rect r,string name,ScaleMode mode=ScaleMode.ScaleAndCrop){
            // A missing texture is skipped without an error.
            var tex=Tex(name);if(tex!=null)GUI.DrawTexture(r,tex,mode);
        }
        /// <summary>
        /// Only records the name; OnGUI draws it on screens that show a background.
        /// </summary>
        void Background(string name){activeBackground=name;}
        /// <summary>
        /// Coordinates are in the 1920×1080 layout space set up by OnGUI.
        /// </summary>
        void Header(string title,string subtitle=""){
            Panel(new Rect(60,35,1800,110),.94f);
            Text(new Rect(90,52,1600,48),title,34);
            Text(new Rect(92,103,1600,32),subtitle,18);
        }

        /// <summary>
        /// Styles must run before any helper, since the helpers copy those styles.
        /// </summary>
        public void OnGUI(){if(ValidationMode&&screen=="local-verify-blank")return;Styles();
            if(tutorialExample){TutorialExampleUI();return;}
            // A pending card choice on the race screen opens CARD CHOICE, but never replaces a
            // modal that is already open.
            if(screen=="race"&&sim!=null&&sim.state.racers[0].pendingChoice!=""&&modal=="")modal="CARD CHOICE";
            // These screens draw their own full view, so no menu background is painted under them.
            if(screen!="track-lab" && screen!="race" && screen!="highlights"&&screen!="hex" && screen!="decorate" && screen!="livery"){
                var tex=Tex(activeBackground);
                if(tex!=null){
                    // This background is scaled to cover the window and centred horizontally but
                    // pinned to the top, so extra height is cropped from the bottom only. Other
                    // backgrounds use ScaleAndCrop, which crops evenly.
                    if(activeBackground=="menu-lounge-019"){float scale=Mathf.Max(Screen.width/(float)tex.width,Screen.height/(float)tex.height);GUI.DrawTexture(new Rect((Screen.width-tex.width*scale)/2,0,tex.width*scale,tex.height*scale),tex,ScaleMode.StretchToFill);}
                    else GUI.DrawTexture(new Rect(0,0,Screen.width,Screen.height),tex,ScaleMode.ScaleAndCrop);
                }
            }
            // One uniform scale fits the layout inside the window with letterboxing. At 2560×1080
            // the scale is min(1.333, 1) = 1 and the x offset is (2560−1920)/2 = 320. The
            // background above is drawn before this, so it fills the real window.
            sx=sy=Mathf.Min(Screen.width/1920f,Screen.height/1080f);uiOffset=new Vector2((Screen.width-1920*sx)/2,(Screen.height-1080*sy)/2);
            var oldMatrix=GUI.matrix;GUI.matrix=Matrix4x4.TRS(uiOffset,Quaternion.identity,new Vector3(sx,sy,1));
            // Input.mousePosition counts from the bottom-left, so y is flipped, then the offset is
            // removed and the result divided by the scale to get layout coordinates.
            virtualMouse=new Vector2((Input.mousePosition.x-uiOffset.x)/sx,(Screen.height-Input.mousePosition.y-uiOffset.y)/sy);
            // While a modal is open the screen is still drawn but its controls are disabled; the
            // flag is restored before the modal so the modal stays usable.
            bool old=GUI.enabled;GUI.enabled=old && modal=="";
            switch(screen){
                case "highlights": HighlightsUI(); break;
                case "title": TitleUI(); break;
                case "tutorial-offer": TutorialOfferUI(); break;
                case "home": HomeUI(); break;
                case "profiles": ProfilesUI(); break;
                case "create-driver": CreateDriverUI(); break;
                case "race-kind": RaceKindUI(); break;
                case "modes": ModesUI(); break;
                case "tracks": TracksUI(); break;
                case "local-tests": LocalTestUI(); break;
                // The minimap is drawn first, so the race HUD paints over it.
                case "race": FloatingMinimapUI(); RaceUI(); break;
                case "online": OnlineUI(); break;
                case "online-results": OnlineResultsUI(); break;
                case "deck": DeckUI(); break;
                case "career": CareerUI(); break;
                case "story": StoryUI(); break;
                case "shop": ShopUI(); break;
                case "livery": LiveryUI(); break;
                case "settings": SettingsUI(); break;
                case "fantasy": FantasyUI(); break;
                case "studio": TrackStudioUI(); break;case "decorate-tracks": DecorationPickerUI(); break;
                case "hex": hex.DrawUI(); break;
                case "track-lab": trackLab.DrawUI(); break;
                case "decorate": DecorateUI(); break;
                case "info": InfoUI(); break;
            }
            GUI.enabled=old;
            // The online modals bypass ModalUI and so get no dimming overlay.
            if(modal=="ONLINE CARD") OnlineCardUI();
            else if(modal=="ONLINE TRACK RATING") OnlineRatingUI();
            else if(modal!="")ModalUI();
            // The notice is only shown, never cleared, here, and is hidden on the listed screens.
            if(notice!="" && screen!="race" && screen!="deck" && screen!="highlights" && screen!="decorate"){Panel(new Rect(430,995,1110,55),.94f);Text(new Rect(450,1006,1070,42),notice,18);}
            GUI.matrix = oldMatrix;
        }
        void HomeUI(){ApprovedTitleUI();}
        void TracksUI(){CircuitSelectionUI();}
        /// <summary>
        /// Fits the track's x/z bounds into a 512×256 image with usable space of 488×236, keeping
        /// the aspect ratio. For bounds of 1000×400 the scale is min(0.488, 0.59) = 0.488. Max(1,
        /// …) keeps a flat extent from dividing by zero.
        /// </summary>
        public void MiniMap(Rect rect,TrackDef track,List<Racer> racers){
            Panel(rect,.78f);
            Vector3 min=track.points[0],max=track.points[0];
            foreach(var p in track.points){min=Vector3.Min(min,p);max=Vector3.Max(max,p);}
            float scale=Mathf.Min(488f/Mathf.Max(1,max.x-min.x),236f/Mathf.Max(1,max.z-min.z));
            Func<Vector3,Vector2> Map=p=>new Vector2(256+(p.x-(min.x+max.x)/2)*scale,128+(p.z-(min.z+max.z)/2)*scale);
            // The drawn track is cached per TrackDef instance, so each track's pixels are built
            // once.
            if(!mapTextures.ContainsKey(track)){
                var texture=new Texture2D(512,256,TextureFormat.RGBA32,false);
                var pixels=new Color[512*256];
                // Each segment is sampled about twice per pixel of length, and each sample stamps
                // a 3×3 block. Rows are flipped (255−y) because texture rows run bottom-up, which
                // puts Map's y=0 at the top of the drawn rect, where the racer dots are placed.
                for(int i=1;i<track.points.Length;i++){ Vector2 a=Map(track.points[i-1]),b=Map(track.points[i]); int steps=Mathf.CeilToInt(Vector2.Distance(a,b))*2+1; for(int step=0;step<=steps;step++){Vector2 p=Vector2.Lerp(a,b,step/(float)steps);for(int ox=-1;ox<=1;ox++)for(int oy=-1;oy<=1;oy++){int x=Mathf.RoundToInt(p.x)+ox,y=255-Mathf.RoundToInt(p.y)+oy;if(x>=0&&x<512&&y>=0&&y<256)pixels[y*512+x]=new Color(.63f,.73f,.64f);}}}
                texture.SetPixels(pixels);texture.Apply();mapTextures[track]=texture;
            }
            GUI.DrawTexture(rect,mapTextures[track],ScaleMode.StretchToFill,true);
            // Racers are drawn in reverse, so the player's cyan dot lands on top. On the live race
            // track, world.displayed supplies the shown positions when it has an entry; otherwise
            // the simulated pos is used.
            if(racers!=null)for(int i=racers.Count-1;i>=0;i--){float distance=screen=="race" && sim!=null && track==sim.track && world.displayed.Count>i ? world.displayed[i]:racers[i].pos;Vector2 m=Map(track.At(distance));Vector2 p=new Vector2(rect.x+m.x/512*rect.width,rect.y+m.y/256*rect.height);Rect(new Rect(p.x-4,p.y-4,8,8),i==0?Color.cyan:Catalog.TeamLivery(racers[i].team).accent);}
        }
        public void Line(Vector2 a,Vector2 b,Color color,float width=2){
            Matrix4x4 m=GUI.matrix; Color c=GUI.color;GUI.color=color;
            // Rotates the GUI matrix about point a by the segment's angle (57.29578 degrees per
            // radian). Because this is composed with the current matrix, it works inside the
            // scaled layout.
            Vector2 d=b-a;GUI.matrix=m*Matrix4x4.TRS(new Vector3(a.x,a.y,0),Quaternion.Euler(0,0,Mathf.Atan2(d.y,d.x)*57.29578f),Vector3.one);
            // A strip as long as the segment, centred on the line across its width.
            GUI.DrawTexture(new Rect(0,-width/2,d.magnitude,width),Texture2D.whiteTexture);
            GUI.matrix=m;GUI.color=c;
        }
        /// <summary>
        /// The checks return early in order: online, test stint, finished non-tutorial race, then
        /// the end ceremony. Only after these is the normal HUD drawn.
        /// </summary>
        void RaceUI(){
            if(OnlineRace){OnlineRaceUI();return;}
            if(testStintActive){
                if(!TestStintOverlay())CornerHUD();
                return;
            }
            var st=sim.state;var me=st.racers[0];
            if(!st.tutorial&&me.finished>0){FinishRaceUI();return;}
            if(world.ceremony){Text(new Rect(500,30,920,70),"RACE COMPLETE",34,null,true);
                if(Button(new Rect(775,970,370,65),"RACE RESULTS"))modal="RACE RESULTS";
                return;}
            // Toggles pause; the button sits higher when presentation is 1.
            if(!RRMinimapPreview.Enabled&&Button(new Rect(1610,presentation==1?20:140,290,60),"RACE MENU · Esc"))paused=!paused;
            if(presentation!=1)Text(RRMinimapPreview.Enabled?new Rect(320,25,570,65):new Rect(20,145,570,65),"WASD move · Right-drag / Q E rotate\nWheel zoom · Home follow · V view",17);
            CornerHUD();
                if(activeTutorial!="")TutorialHintUI();BugShortcut();
            if(sim.Complete&&Button(new Rect(1580,950,320,70),"RACE RESULTS"))modal="RACE RESULTS";
            if(paused)RacePauseMenu();
        }
        /// <summary>
        /// Finds the nearest rival who is not DNF and within 35 m behind on the given side. Gaps
        /// are taken modulo the lap, so they wrap across the line: with lap 1000, pos 5 and a rival
        /// at 990, the gap is 15 and the label reads "name · 15m". A rival 10 m ahead wraps to 990
        /// and is excluded. Lanes between −0.1 and 0.1 count for both sides, and an empty string
        /// means no rival.
        /// </summary>
        string MirrorLabel(int side){
            var me=sim.state.racers[0];
            var rival=sim.state.racers.Skip(1)
                .Where(c=>!c.dnf&&Mathf.Repeat(me.pos-c.pos,sim.track.lap)<35 && (side<0?c.lane<.1f:c.lane>-.1f))
                .OrderBy(c=>Mathf.Repeat(me.pos-c.pos,sim.track.lap)).FirstOrDefault();
            return rival==null?"":rival.name+" · "+Mathf.CeilToInt(Mathf.Repeat(me.pos-rival.pos,sim.track.lap))+"m";
        }
        /// <summary>
        /// After RRStintCards.Name, a name such as "Pit Lane Charge" becomes
        /// UI/Cards/pit-lane-charge.
        /// </summary>
        public Texture2D CardTexture(string name){name=RRStintCards.Name(name);return Tex("Cards/"+name.ToLowerInvariant().Replace(" ","-"));}
        public void CardFace(Rect r,string name,bool selected=false,bool enabled=true,bool locked=false){
            // A disabled card is greyed by tinting GUI.color, which is restored after painting.
            var old=GUI.color;if(!enabled)GUI.color=new Color(.55f,.55f,.55f,1);
            RRCardPainter.Shared.Draw(r,Catalog.Card(name),selected,locked);
            GUI.color=old;
        }

        /// <summary>
        /// Four modals draw without the dimming overlay; the next group dims the screen first and
        /// then hands off. The rest share the machined box with a close button.
        /// </summary>
        void ModalUI(){if(modal=="CARD POOL"){CardPoolUI();return;}if(modal=="DRIVER BIO"){DriverBioUI();return;}if(modal=="HOW TO PLAY"){HowToPlayUI();return;}if(modal=="DRIVING GUIDE"){DrivingGuideUI();return;}
            Rect(new Rect(0,0,1920,1080),new Color(0,0,0,.55f));
            if(modal=="UPGRADE CARD"){UpgradeCardUI();return;}
            if(modal=="CARD CHOICE"){CardChoiceUI();return;}
            if(modal=="RACE RESULTS"){DebriefUI();return;}
            if(modal=="TUTORIAL COMPLETE"){TutorialCompleteUI();return;}
            if(modal=="TRAINING BRIEFING"){TutorialBriefingUI();return;}
            var box=new Rect(450,160,1020,760);MachinedPanel(box);Text(new Rect(485,185,870,58),modal,32);
            if(modal!="TRAINING BRIEFING" && Button(new Rect(1360,180,75,50),"×"))modal="";
            if(modal=="TRAINING BRIEFING")TutorialBriefingUI();
            else if(modal=="UPDATE AVAILABLE")ReleaseUpdateUI();
            else if(modal=="EXIT TO WINDOWS?")QuitConfirmation();
            else if(modal=="DRIVER PROFILE")ProfileModal();
            else if(modal=="DELETE THIS DRIVER?")DeleteDriverModal();
            else if(modal=="NEW CARDS")PackModal();
            else if(modal=="RACE RESULTS"){
                var ranked=sim.Results();
                for(int i=0;i<ranked.Count;i++){
                    var c=ranked[i];
                    Text(new Rect(520,260+i*40,850,38),(i+1)+"   "+c.name+"     "+(c.dnf?"DNF":"Finished · "+c.cardsPlayed+" cards"),21,i==0?Color.yellow:(Color?)null);
                }
                if(Button(new Rect(690,820,540,65),sim.state.career?"CONTINUE CHAMPIONSHIP":"BACK TO GARAGE")){Go(sim.state.career?"career":"modes");}
            }
            else if(modal=="CREDITS")Text(new Rect(510,285,900,480),"ROGUE RACING · ZENNEVIK\n\nGame, original Formula car, interface and art direction: ZenneVik.\nEngine: Unity.\nIllustrated interface assets and environment artwork developed for Rogue Racing.\n\nPanorama photography: Poly Haven contributors (CC0).\nGullfoss, Iceland: R. Marlowe Finch (CC BY 4.0).\nFull sources, licences and changes: RogueRacing_Data/StreamingAssets/Credits/Panoramas.txt.",25);
            else if(modal=="RULES")Text(new Rect(510,270,900,530),"Play any affordable cards before GO. Everyone resolves from the same boundary.\n\nSpeed cards change speed. Grip runs from 0–100%; full grip adds 10% speed, capped at 240 km/h.\nNew races check control at entry, apex and exit. Grip demand follows curvature, turning distance and speed; excess speed uses extra grip. If control runs out, the car scrubs speed and runs wide or slides off. Exit contributes less strain.\nA clean whole corner complex earns one battery. Charge restores one battery per 250m; active-time backup takes around two ordinary turns. Service/recovery and empty fuel do not charge.\nGO replaces unheld cards. Refresh costs one battery, once per turn before playing; its symbol glows when ready. Right-click one card to keep it. Tactical Reset replaces your hand for three battery after playing.\nAmber obstacles must be resolved before GO; redraws and pits retain them.\nRequest a pit before the final lap. New offline races charge travel at 60 km/h plus 3.6s service; Pit Preparation halves service only.\nThe GO pedal resolves one turn. Cars wait while you plan your next cards.",23);
            else if(modal=="TRUSTED ACCESS"){Text(new Rect(510,285,900,95),"Enter the shared trusted creator code. Fantasy does not require this code.",23);trustCode=GUI.PasswordField(new Rect(570,440,780,60),trustCode,'•');if(Button(new Rect(690,560,540,65),"UNLOCK CREATOR")){var a=Json.Obj(Json.Parse(Resources.Load<TextAsset>("Data/creator-access").text));if(RRFantasy.Sha(trustCode.Trim())==Json.Str(a,"hash"))
            {data.settings.trusted=true;data.settings.trustedStamp=RRFantasy.Sha(SystemInfo.deviceUniqueIdentifier+":UnityCreator1");Save();trustCode="";OpenTrackStudio();}
            else notice="Incorrect access code.";}}
            else if(modal=="REPORT BUG")
            {Text(new Rect(510,260,900,65),"Describe what happened. Nothing is sent until you click SEND.",21);feedback=GUI.TextArea(new Rect(510,340,900,280),feedback);data.settings.record=GUI.Toggle(new Rect(520,650,860,45),data.settings.record," Include gameplay details for this report");
            // Explains what a report contains for the current case: no race, an online race (own
            // summary only), or an offline race.
            if(data.settings.record)Text(new Rect(520,699,860,56),sim==null?"No active race details are available.":sim.state.online?"Your race summary only. Online opponents’ private decks and card plays are excluded.":"Your and the AI drivers’ decks, card plays, speeds, pit stops and off-track turns. No sign-in details.",18);
            // Sending is enabled only for non-blank text. Each report adds its own RRReports
            // component, and the text and modal are cleared afterward.
            if(Button(new Rect(690,760,540,65),"SEND REPORT",feedback.Trim().Length>0))
            {gameObject.AddComponent<RRReports>().QueueBug(feedback,sim,data.settings.record);feedback="";modal="";notice="Report queued. Failed delivery will retry when online.";}}
            else if(modal=="SAVE FAILED")Text(new Rect(510,285,900,450),Store.Error,23);
            else if(modal=="LEAGUE")LeagueModal();
            else if(modal=="FANTASY RULES")Text(new Rect(510,275,900,550),"Choose five drivers and two constructors within $100m. One BOOST doubles one driver's points, including negatives.\n\nRace: 25,18,15,12,10,8,6,4,2,1. Qualifying top ten: 10 down to 1. Positions gained/lost: ±1, capped at ±10. Fastest lap +5. DNF/DNS −10, DSQ −15.\n\nSprint top eight: 8 down to 1. DNF/DNS −5, DSQ −10. No sprint qualifying, movement or fastest-lap bonus. Constructors score both drivers without boost.\n\nYour saved team and boost carry forward. Lock/unlock until the published deadline. Future boost choices stay private; scored history reveals them.\n\nIndependent free game, no prizes. Real results are supplied by the existing ZenneVik league service.",23);
        }
        /// <summary>
        /// While the track lab is active it runs its own test; otherwise this builds a race from
        /// the hex editor draft.
        /// </summary>
        public void StartHexTest(){if(RRTrackLab.Active&&trackLab!=null){
            trackLab.TestDraft();
            return;}
            if(profile==null)profile=CareerRules.NewProfile("Studio test driver");
            // A compile failure is shown in the editor status and returns before anything is saved
            // or closed.
            TrackDef track;try{track=RRHexEditor.CompileTrack(hex.draft);}catch(Exception e){hex.status="Cannot test this layout: "+e.Message;return;}
            Store.Write("hex-track-draft-v1.json",hex.draft);
            hex.Close();var opponents=CareerRules.Opponents(profile);
            // Seeded from the current UTC ticks cut to uint, so each test draws differently.
            sim=RaceSimulation.New(1,3,3,profile,false,false,(uint)DateTime.UtcNow.Ticks);
            // The compiled track is stored on the state as well, and the field is cut to the first
            // six racers.
            sim.track=track;sim.state.track=track.id;sim.state.customTrack=track;sim.state.racers=sim.state.racers.Take(6).ToList();
            // Racers start in pairs behind the line. Row i/2 is 2.6 back and the second car of a
            // pair another 0.35, scaled by lap/length; i=3 starts at −2.95·lap/length. Lanes
            // alternate between −0.72 and 0.72.
            for(int i=0;i<sim.state.racers.Count;i++){var r=sim.state.racers[i];r.pos=-(i/2*2.6f+(i%2)*.35f)*track.lap/track.length;r.lane=i%2==0?-.72f:.72f;}
            // Clears the run, pause and busy flags so nothing carries over from an earlier race.
            data.testRace=sim.state;presentation=series=3;raceRecorded=realRunning=paused=busy=false;autoFinish=0;activeTutorial="";
            screen="race";modal="";world.Setup(sim,profile);Save();}
    }
}
