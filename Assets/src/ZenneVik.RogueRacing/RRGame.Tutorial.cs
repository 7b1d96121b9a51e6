/*
 * Runs the training race on top of the shared simulation. Each tick, TutorialTick reads
 * sim.state.training and the player's racer (index 0), raises briefings by setting the modal and
 * pausing, advances lessons, stages a forced crash and recovery, and picks the hint text.
 * AcknowledgeTutorial clears a briefing and applies the pit-stop changes before play resumes. On
 * lap one in overhead view, a yellow LineRenderer previews the predicted move and is rebuilt only
 * when the turn, the cards or the position change. The other methods draw the briefing panel, the
 * hint box and two letterboxed 1920×1080 teaching pages.
 */
using System.Collections.Generic;
using UnityEngine;
using UE = UnityEngine;

namespace ZenneVik.RogueRacing {
    public partial class RRGame : UE.MonoBehaviour {
        /// <summary>
        /// Checks run in a fixed order with early returns, so a pending briefing or the busy flag
        /// blocks lesson advance, crash staging and the preview. Each state transition calls
        /// SaveRace, so a reload resumes at the same step.
        /// </summary>
        public void TutorialTick() {
            // Outside a training session the preview line is hidden so it does not stay drawn over
            // a normal race.
            if (sim == null||!sim.state.tutorial||sim.state.training==null) { if(trainingLine!=null)trainingLine.enabled=false;return; }
            var training=sim.state.training; var race=sim.state.racers[0];
            // A pending briefing keeps the modal up and realRunning false on every tick until
            // AcknowledgeTutorial clears training.briefing.
            if(training.briefing!=""){modal="TRAINING BRIEFING";realRunning=false;return;}
            if(race.pit==0)training.waitingService=false;
            // The pit briefing fires only on laps before the last. With laps=2, only training.lap
            // 0 qualifies.
            if(race.pit>0&&training.lap<sim.track.laps-1&&!training.waitingService){training.briefing="pit";realRunning=false;modal="TRAINING BRIEFING";SaveRace();return;}
            if(busy)return;
            // A lesson advances only on lap one, after its required card was played, and once the
            // turn has moved past lessonTurn. This allows at most one lesson per resolved turn.
            // The card selection is cleared after RRTraining.Prepare sets up the next lesson.
            if(training.lap==0 && training.cardDone && training.required!="" && sim.state.turn>training.lessonTurn){training.lesson++;RRTraining.Prepare(sim);selectedCard=-1;training.lessonTurn=sim.state.turn;SaveRace();}
            if(training.lap==0 && training.lesson>=RRTraining.Cards.Length && !training.crashSeen){
                // Once the card lessons are used up, the distance to the next corner is measured
                // from just past the car's position.
                sim.track.Next(race.pos+.01f,out var distance);
                // crashPlanned makes this a one-time setup within 125 of the corner and outside
                // the pit. It sets grip 0, speed and targetSpeed 240 and clears miracle, matching
                // the crash briefing's promise of too much speed and no rescue grip.
                if(!training.crashPlanned && distance<125f && race.pit==0){training.crashPlanned=true;race.grip=0;race.speed=race.targetSpeed=240;race.miracle=false;training.briefing="crash";modal="TRAINING BRIEFING";SaveRace();return;}
                // The first tick with the car off track records crashSeen and raises the recovery
                // briefing.
                if(race.off){training.crashSeen=true;training.briefing="recovery";modal="TRAINING BRIEFING";SaveRace();return;}
            }
            // On the first tick back on track after the crash, the recovered flag makes this run
            // once. It drops speed to 80 and re-runs Prepare.
            if(training.crashSeen && !race.off && !training.recovered){training.recovered=true;race.speed=race.targetSpeed=80;RRTraining.Prepare(sim);SaveRace();}
            // The pit request is re-armed each tick on non-final laps while outside the pit. On
            // the final lap AcknowledgeTutorial disarms it, and this line no longer re-arms it.
            if(training.lap<sim.track.laps-1 && race.pit==0)race.pitArmed=true;
            // On lap one the lesson text wins while the lesson index is inside Lessons. After that
            // come the crash prompt (planned but not yet seen), then the recovery prompt (while
            // off), then the general lap-one text. Later laps show the middle-lap text or the
            // final-lap text.
            activeTutorial=training.lap==0?training.lesson<RRTraining.Lessons.Length?RRTraining.Lessons[training.lesson]:training.crashPlanned&&!training.crashSeen?"TRAINING CRASH · Press GO to see what happens when you enter too fast without rescue grip.":race.off?"RECOVERY · Press GO once to rejoin safely.":"Read your wheel and the corner distance. Your pit stop is requested. Press V for an overhead look.":training.lap<sim.track.laps-1?"LAP 2 · Overhead view without the yellow line. Plan with the trackside distance boards. Your next pit is requested.":"FINAL LAP · Your cards, your decisions. Bring the car home. V changes view.";
            DrawTrainingPreview();
        }
        /// <summary>
        /// Draws the yellow movement preview from the current pose to the predicted pose of the
        /// player's racer.
        /// </summary>
        void DrawTrainingPreview() {
            var training=sim.state.training; var race=sim.state.racers[0];
            // If the line is missing or no longer parented under the current world.root, the old
            // one is destroyed and a new one is built under the root.
            if(trainingLine==null||!trainingLine.transform.IsChildOf(world.root)) {
                if(trainingLine!=null)Destroy(trainingLine.gameObject);
                trainingLine=new GameObject("Tutorial yellow GO distance").AddComponent<LineRenderer>();
                // With useWorldSpace false, the sampled positions are taken relative to
                // world.root.
                trainingLine.transform.SetParent(world.root,false);trainingLine.useWorldSpace=false;
                trainingLine.startWidth=trainingLine.endWidth=.13f;
                trainingLine.sharedMaterial=new Material(Shader.Find("Sprites/Default")){color=new UE.Color(1f,.86f,.04f)};
                // Resetting the cached turn makes the cache check below fail, so the new line is
                // filled on this same tick.
                trainingPreviewTurn=-1;
            }
            // The preview shows only on lap one, in overhead view (3), outside the pit, and while
            // not busy.
            trainingLine.enabled=training.lap==0 && world.view==3 && race.pit==0 && !busy;
            if(!trainingLine.enabled)return;
            // The cache key folds card count, refresh turn and pit arming into one int. For
            // example, cardsPlayed 2, refreshTurn 1 and pitArmed give 2+37+100000=100039. When the
            // key, turn and position all match, the prediction is skipped.
            if(trainingPreviewTurn==sim.state.turn && trainingPreviewCards==race.cardsPlayed+race.refreshTurn*37+(race.pitArmed?100000:0) && UE.Mathf.Approximately(trainingPreviewPos,race.pos)) return;
            trainingPreviewTurn=sim.state.turn;
            trainingPreviewCards=race.cardsPlayed+race.refreshTurn*37+(race.pitArmed?100000:0);
            trainingPreviewPos=race.pos;
            // Takes the player's racer from the predicted state returned by RRTraining.Prediction.
            var preview=RRTraining.Prediction(sim).state.racers[0];
            trainingLine.positionCount=65;
            // 65 samples at t=0..1 in steps of 1/64 blend position, lane, runoff and off-track
            // state from now to the prediction. Each sample is lifted 0.12 so the line sits above
            // the track surface.
            for(var i=0;i<=64;i++){var pose=RRProgressiveMotion.Pose(sim.track,race.pos,preview.pos,race.lane,preview.lane,race.runoff,preview.runoff,race.off,preview.off,i/64f);trainingLine.SetPosition(i,pose.position+UE.Vector3.up*.12f);}
        }
        public void TutorialBriefingUI(){
            // Without a training session the modal is closed and nothing is drawn.
            if(sim?.state.training==null){modal="";return;}
            var training=sim.state.training;
            // "welcome" has two texts, with formatVersion below 2 meaning an older saved session.
            // "crash" and "recovery" have their own texts. Any other briefing value, "pit"
            // included, gets a pit text chosen by formatVersion.
            var text=training.briefing=="welcome"
                ?(training.formatVersion<2
                    ?"Continue your saved training race.\n\nThis session keeps its original lap count and view. Raise a card, click again to play, then press GO. Press V for an optional change of view. Early lessons provide the card you need."
                    :"Welcome to your two-lap training race.\n\nStart in the cockpit. Raise a card, click again to play, then press GO. The wheel shows your speed, grip, battery and card tank. The circuit map is at the top right.\n\nPress V for an optional overhead look, then V to return. During lap one, overhead view also shows a yellow movement preview. Early lessons provide the card you need. Escape lowers an inspected card or pauses the race.")
                :training.briefing=="crash"
                ?"A controlled mistake\n\nThis training attempt has too much speed and no rescue grip. Press GO after this message to experience an off-track failure.\n\nYour next clear GO will recover the car. The same control rules apply in a normal race."
                :training.briefing=="recovery"?"You went off track\n\nToo much speed and too little grip caused the failure. You lose movement and speed.\n\nPress GO to recover, then keep your speed under control. Your training pit stop is already requested."
                :training.formatVersion>=2
                    ?"Your one training pit stop\n\nThe action is paused. Drive through the pit lane at 60 km/h and service restores ordinary card uses and grip. Driving through the pit is automatic; you do not have to keep pressing GO. Pit Preparation halves only the service time.\n\nYou do not need to pit every lap in normal racing. Finish the second lap from the cockpit with fewer prompts. V still gives you an optional overhead look."
                    :"Training pit stop\n\nService restores ordinary card uses and grip. Continue your saved training sequence.\n\nYou do not need to pit every lap in normal racing. Choose cards, then press GO. V changes the view.";
            var size=new GUIStyle(textStyle){fontSize=25,wordWrap=true}.CalcHeight(new GUIContent(text),900f);
            // The panel adds 190 for the title, margins and button, and is centred on the 1080
            // reference height. For example, size 300 gives height 490 and y 295. The button then
            // spans 705–765 inside a panel ending at 785.
            var height=size+190;var y=(1080-height)/2f;
            MachinedPanel(new Rect(450,y,1020,height));
            Text(new Rect(490,y+25,940,45),"TRAINING BRIEFING",32);
            Text(new Rect(510,y+90,900,size),text,25);
            // The button is the only route from this panel to AcknowledgeTutorial.
            if(Button(new Rect(690,y+110+size,540,60),"UNDERSTOOD — CONTINUE",true))AcknowledgeTutorial();
        }
        void TutorialHintUI() {
            // Cockpit (presentation 1) uses a narrow box at 35,325, and any other view uses a wide
            // box at 420,190. The height is measured at the same width and font size that the text
            // is drawn with.
            var width=presentation==1?480:1040;
            var height=new GUIStyle(textStyle){fontSize=20,wordWrap=true}.CalcHeight(new GUIContent(activeTutorial),width);
            var x=presentation==1?35:420;var y=presentation==1?325:190;
            MachinedPanel(new Rect(x,y,width+40,height+32));
            Text(new Rect(x+20,y+16,width,height),activeTutorial,20);
        }
        /// <summary>
        /// Overhead is always allowed in training, and otherwise needs OverheadUnlocked. The view
        /// flips 1↔3, and any other value becomes 3. presentation, world.view and sim.state.view
        /// are kept equal, and the camera look offset is reset.
        /// </summary>
        public void ToggleRaceView(){if(sim==null||(!sim.state.tutorial&&!OverheadUnlocked))return;presentation=presentation==1?3:1;world.view=presentation;sim.state.view=presentation;world.look=0;}
        public void AcknowledgeTutorial() {
            var training=sim.state.training;var race=sim.state.racers[0];
            if(training.briefing=="pit"){
                training.lap++;training.waitingService=true;if(training.lap>=sim.track.laps-1)race.pitArmed=false;
                // Under the older pit rules the exit point is set directly. For example,
                // training.lap 1 with track.lap 1000 gives 1110.
                if(sim.state.pitRulesVersion<1)race.pitExit=training.lap*sim.track.lap+110;
                // Older saves switch view on their own: overhead before the final lap, cockpit on
                // it.
                if(training.formatVersion<2){presentation=training.lap<sim.track.laps-1?3:1;sim.state.view=presentation;world.view=presentation;world.look=0;}
                sim.state.realTime=false;series=3;sim.state.series=series;
                // Without stint cards, the hand is replaced by a fixed five-card service hand.
                if(!sim.StintCards)race.hand=new List<string>{"Accelerate 20","Brake 20","Grip","Charge 1","Warm-up Lap"};
                if(sim.state.pitRulesVersion<1)race.speed=race.targetSpeed=80;
                training.required="";training.cardDone=true;if(trainingLine!=null)trainingLine.enabled=false;
            }
            // For every briefing, lessonTurn is reset to the current turn, so a lesson can advance
            // only after a later turn.
            training.briefing="";modal="";training.lessonTurn=sim.state.turn;SaveRace();
        }
        public void TutorialExampleUI() {
            static void Fill(Rect r, UE.Color c){var old=GUI.color;GUI.color=c;GUI.DrawTexture(r,Texture2D.whiteTexture);GUI.color=old;}
            // Rotates GUI.matrix about a by the angle of b−a, then fills a bar |b−a| long and
            // width thick, centred on the line. For example, a=(0,0) and b=(0,−20) give −90°, a
            // 20-long bar pointing up.
            static void Stroke(Vector2 a,Vector2 b,float width,UE.Color color){var old=GUI.matrix;var d=b-a;GUI.matrix=old*Matrix4x4.TRS(a,UE.Quaternion.Euler(0,0,Mathf.Atan2(d.y,d.x)*Mathf.Rad2Deg),Vector3.one);Fill(new Rect(0,-width/2,d.magnitude,width),color);GUI.matrix=old;}
            if(tutorialPage!=null){TutorialMechanicUI();return;}
            // Uniform letterbox scaling of the 1920×1080 layout. A 2560×1080 screen gives scale 1
            // and a 320 x offset, while 2560×1440 gives scale 1.333 and no offset.
            var old=GUI.matrix;var scale=Mathf.Min(Screen.width/1920f,Screen.height/1080f);
            GUI.matrix=Matrix4x4.TRS(new Vector3((Screen.width-1920*scale)/2,(Screen.height-1080*scale)/2,0),UE.Quaternion.identity,Vector3.one*scale);
            var ink=new UE.Color(.035f,.075f,.09f);var muted=new UE.Color(.30f,.38f,.40f);
            var teal=new UE.Color(0,.69f,.76f);var white=UE.Color.white;
            Fill(new Rect(0,0,1920,1080),new UE.Color(.94f,.95f,.94f));
            Fill(new Rect(0,0,1920,12),teal);
            TutorialExampleText(new Rect(58,39,1000,36),"ROGUE RACING  /  DRIVING SCHOOL",22,muted,true);
            TutorialExampleText(new Rect(55,84,1660,80),"GRIP HAS ITS LIMITS",58,ink,true);
            TutorialExampleText(new Rect(59,169,1670,50),"Brake before the corner. Grip helps you hold the line.",29,muted,false);
            var logo=Tex("rr-logo");if(logo!=null)GUI.DrawTexture(new Rect(1660,39,200,110),logo,ScaleMode.ScaleToFit);
            var diagram=new Rect(58,250,1150,700);
            // The frame is 3 units larger than the diagram on every side, giving an ink border.
            Fill(new Rect(55,247,1156,706),ink);
            if(tutorialCornerPicture!=null)GUI.DrawTexture(diagram,tutorialCornerPicture,ScaleMode.StretchToFill);
            Fill(new Rect(76,270,330,46),ink);Fill(new Rect(92,289,38,5),teal);TutorialExampleText(new Rect(144,275,240,35),"CONTROLLED LINE",19,white,true);
            Fill(new Rect(76,322,330,46),ink);Fill(new Rect(92,341,38,5),new UE.Color(1,.58f,.06f));TutorialExampleText(new Rect(144,327,240,35),"TOO FAST · RUNOFF",19,white,true);
            if(tutorialGateLabels!=null){
                // At least three gate points are read, one each for ENTRY, APEX and EXIT.
                for(var index=0;index<3;index++){
                    var point=tutorialGateLabels[index];
                    // Gate points are fractions of the diagram, with y flipped because GUI y grows
                    // downward. For example, (0.5, 0.25) maps to x 633 and y 775.
                    var x=diagram.x+point.x*diagram.width;var y=diagram.y+(1-point.y)*diagram.height;
                    // Each gate gets a leader line going up 20 then diagonally up-left, plus a
                    // teal X at the point itself.
                    Stroke(new Vector2(x,y),new Vector2(x,y-20),2,white);
                    Stroke(new Vector2(x,y-20),new Vector2(x-14,y-34),2,white);
                    Stroke(new Vector2(x-5,y-5),new Vector2(x+5,y+5),3,teal);
                    Stroke(new Vector2(x-5,y+5),new Vector2(x+5,y-5),3,teal);
                    var labels=new[]{"ENTRY","APEX","EXIT"};
                    // The label is drawn twice, first in ink offset by 2 as a shadow, then in
                    // white.
                    TutorialExampleText(new Rect(x-60+2,y-64+2,150,32),labels[index],23,ink,true);
                    TutorialExampleText(new Rect(x-60,y-64,150,32),labels[index],23,white,true);
                }
            }
            Fill(new Rect(1254,250,606,700),ink);Fill(new Rect(1254,250,606,5),teal);
            TutorialExampleText(new Rect(1294,286,520,44),"CONTROL THROUGH THE CORNER",23,new UE.Color(.38f,.92f,.94f),true);
            TutorialExampleText(new Rect(1294,350,520,125),"Entry, apex, exit.\nThe car needs control all the way through.",32,white,true);
            TutorialExampleText(new Rect(1294,492,520,105),"Spare grip absorbs strain. A small mistake costs speed and pushes you wide.",26,new UE.Color(.77f,.84f,.85f),false);
            TutorialExampleText(new Rect(1294,603,520,100),"Lose control and momentum carries you wide. Slowing down immediately reduces the distance you gain.",26,new UE.Color(.77f,.84f,.85f),false);
            CardFace(new Rect(1294,742,104,166),"Brake 20",false,true,false);CardFace(new Rect(1410,742,104,166),"Grip",false,true,false);
            TutorialExampleText(new Rect(1555,765,260,108),"Less speed.\nMore grip.\nA safer corner.",27,white,true);
            TutorialExampleText(new Rect(58,986,1510,45),"Stay controlled from entry through every apex to exit. Clean corners do not recharge battery.",26,ink,true);
            TutorialExampleText(new Rect(1633,988,230,40),"04  /  CORNER CONTROL",17,muted,true);
            // The saved matrix is restored so later GUI drawing is not scaled.
            GUI.matrix=old;
        }
        
        /// <summary>
        /// Needs a non-null tutorialPage, as TutorialExampleUI ensures before calling it. It uses
        /// the same letterboxed layout with the page's texts and cards.
        /// </summary>
        public void TutorialMechanicUI() {
            static void Fill(Rect r, UE.Color c){var old=GUI.color;GUI.color=c;GUI.DrawTexture(r,Texture2D.whiteTexture);GUI.color=old;}
            var oldMatrix = GUI.matrix;
            var scale = Mathf.Min(Screen.width/1920.0f,Screen.height/1080.0f);
            GUI.matrix = Matrix4x4.TRS(new Vector3((Screen.width-1920.0f*scale)/2,(Screen.height-1080.0f*scale)/2,0),UE.Quaternion.identity,Vector3.one*scale);
            var ink = new UE.Color(.035f,.075f,.09f);
            var muted = new UE.Color(.30f,.38f,.40f);
            var teal = new UE.Color(0,.69f,.76f);
            var white = UE.Color.white;
            Fill(new Rect(0,0,1920,1080),new UE.Color(.94f,.95f,.94f));
            Fill(new Rect(0,0,1920,12),teal);
            TutorialMechanicText(new Rect(58,39,1000,36),"ROGUE RACING  /  DRIVING SCHOOL",22,muted,true);
            TutorialMechanicText(new Rect(55,84,1660,80),tutorialPage.title,55,ink,true);
            TutorialMechanicText(new Rect(59,169,1670,50),tutorialPage.subtitle,29,muted,false);
            var logo = Tex("rr-logo"); if(logo!=null) GUI.DrawTexture(new Rect(1660,39,200,110),logo,ScaleMode.ScaleToFit);
            Fill(new Rect(55,247,1156,706),ink);
            var wheel = new Rect(58,310,1150,575);
            TutorialMechanicText(new Rect(83,266,1080,42),"ON YOUR WHEEL",22,new UE.Color(.38f,.92f,.94f),true);
            if(tutorialWheelPicture!=null) GUI.DrawTexture(wheel,tutorialWheelPicture,ScaleMode.ScaleAndCrop);
            var z = tutorialPage.focus;
            // focus is given in a 1000×500 frame, which ×1.15 maps onto the 1150×575 wheel rect.
            // For example, (100,50,200,100) becomes (173,367.5,230,115).
            var target = new Rect(wheel.x+z.x*1.15f,wheel.y+z.y*1.15f,z.width*1.15f,z.height*1.15f);
            // Bracket marks on the four corners of the focus rect, each with two 18-unit arms 3
            // thick. At the right or bottom edge the arm is shifted back by 18, so it points
            // inward.
            foreach(var x in new[]{target.x,target.xMax}) foreach(var y in new[]{target.y,target.yMax}) {
                float dx=x==target.x?1:-1,dy=y==target.y?1:-1;
                Fill(new Rect(x+(dx<0?-18:0),y,18,3),teal);
                Fill(new Rect(x,y+(dy<0?-18:0),3,18),teal);
            }
            TutorialMechanicText(new Rect(85,902,1080,37),tutorialPage.example,22,white,false);
            Fill(new Rect(1254,250,606,700),ink);Fill(new Rect(1254,250,606,5),teal);
            TutorialMechanicText(new Rect(1294,288,520,133),tutorialPage.lead,31,white,true);
            TutorialMechanicText(new Rect(1294,442,520,150),tutorialPage.body,26,new UE.Color(.77f,.84f,.85f),false);
            TutorialMechanicText(new Rect(1294,610,520,115),tutorialPage.tip,26,new UE.Color(.77f,.84f,.85f),false);
            CardFace(new Rect(1294,748,104,166),tutorialPage.card1,false,true,false);
            CardFace(new Rect(1414,748,104,166),tutorialPage.card2,false,true,false);
            TutorialMechanicText(new Rect(1560,785,240,100),"Plan.\nPlay.\nPress GO.",26,white,true);
            TutorialMechanicText(new Rect(58,986,1430,45),"Learn one mechanic. Try it on your next move.",26,ink,true);
            // The first two characters of the page id serve as the page number, so ids need at
            // least two characters.
            TutorialMechanicText(new Rect(1620,990,250,36),tutorialPage.id.Substring(0,2)+" / DRIVING SCHOOL",17,muted,true);
            GUI.matrix=oldMatrix;
        }

        readonly HashSet<int> missingCircuitPhotos=new HashSet<int>(); int careerPreview=-1; int circuitPhotoId=-1; readonly Dictionary<int,Texture2D> cornerCueTextures=new Dictionary<int,Texture2D>(); string inspectedDeckCard=""; string dragDeckCard=""; string dragDeckOrigin=""; readonly Rect rackArea=new Rect(225,235,1470,265), deckArea=new Rect(225,620,1470,265); string stintSummary="";
        readonly Dictionary<string, Transform> decorationObjects=new Dictionary<string, Transform>(); readonly HashSet<string> decorationSelection=new HashSet<string>(); readonly List<string> decorationUndo=new List<string>(), decorationRedo=new List<string>(); readonly Dictionary<int, Texture2D> decorationThumbs=new Dictionary<int, Texture2D>(); string decorationBefore=""; float decorationTray=300; string[] decorationNumbers=new string[8]; string decorationInspectorOwner="";
        public string bioDriver=""; bool matchSuit=true; string[] guideFiles=new string[0];
        string riskOutcome="";
        Dictionary<string, Texture2D> photos = new Dictionary<string, Texture2D>();
        /// <summary>
        /// modal holds the open dialog's title. The tutorial sets it to TRAINING BRIEFING and
        /// clears it together with the briefing.
        /// </summary>
        public string screen = "home", returnScreen = "modes", modal = "", profileName = "", liveryName = "", trustCode = "", feedback = "";
        public int series = 3, presentation = 3, trackId = 1, selectedCard = -1, settingsDrawer = -1;
        /// <summary>
        /// These are the two values that presentation, world.view and sim.state.view alternate
        /// between in ToggleRaceView. The preview check tests for 3.
        /// </summary>
        public const int Cockpit = 1, Overhead = 3;
        public string category = "All", deckBack = "tracks";
        /// <summary>
        /// Rebuilt on every TutorialTick and drawn by TutorialHintUI.
        /// </summary>
        public string activeTutorial="";
        public Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        string activeBackground = "01-tire-worn-asphalt", droppedBoost = "", storedNotice = "";
        public string studioBack = "title";
        readonly Dictionary<TrackDef, Texture2D> mapTextures = new Dictionary<TrackDef, Texture2D>();
        List<HighlightClip> highlightClips = new List<HighlightClip>(); float highlightRate = 1; bool highlightSubtitles = true; readonly RRBroadcastCamera broadcastCamera=new RRBroadcastCamera(); int highlightCameraClip=-1; List<RRCommentaryCue> commentaryPlan=new List<RRCommentaryCue>(); bool highlightVoices = true;
        string deckCategory = "All", presetName = ""; List<Decoration> decorations = new List<Decoration>();
        string onlineTab = "tracks", onlineSession = "", onlineInspect = ""; int onlineTrack = 1; string editingProfile = "";
        readonly string[] suitNames = { "Charcoal / Black", "Purple / White", "Blue / White", "Red / Black" };
        public int debriefTurn = -1; string debriefRace = ""; readonly Dictionary<int, MarkerGeometry> markerGeometry = new Dictionary<int, MarkerGeometry>(); readonly Dictionary<int, MarkerState> markerStates = new Dictionary<int, MarkerState>(); int markerShot = -1; int cabinetDrawer = -1;
        string shopTab = "Cards", shopCategory = "All", shopInspected = ""; List<string> revealedPack = new List<string>();
        public string storyPreview = "";
        readonly List<TableCard> looseCards = new List<TableCard>(); string movingFromDeck = ""; string tableFilter = "All"; readonly Rect tableSurface = new Rect(45, 215, 1390, 655), tableDeckSpot = new Rect(1480, 270, 360, 400), openDeckMat = new Rect(300,235,1100,580); readonly string[] tableCategories = { "All", "Acceleration", "Braking", "Grip", "Resources", "Tactics" }; string studioOrigin = "title";
        /// <summary>
        /// Cache key for DrawTrainingPreview. Building a new line resets trainingPreviewTurn to −1
        /// to force a redraw.
        /// </summary>
        int trainingPreviewTurn=-1;int trainingPreviewCards=-1;float trainingPreviewPos=-999;
    }
}
