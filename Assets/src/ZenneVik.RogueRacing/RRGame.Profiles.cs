/*
 * Draws the driver list, driver garage, race-type picker, quit prompt and race debrief with
 * Unity's immediate-mode GUI, so each method runs on every GUI event and reacts to clicks in the
 * same call. Screens share state through fields such as modal, pendingProfile, editingProfile,
 * profileName and the creation* values, and switch screens with Go. Driver editing runs in order:
 * ProfilesUI or EditDriver fills the edit fields and calls InitDriverEdit, then CommitDriver
 * writes them into a Profile and saves. In the debrief, the chosen driver and lap pick a
 * TurnRecord, whose speed samples are interpolated for display.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public partial class RRGame : MonoBehaviour
    {
        private void ProfilesUI()
        {
            Background("menu-lounge-019");
            Panel(new Rect(635, 10, 650, 70), 0.85f);
            Text(new Rect(650, 20, 620, 45), "CHOOSE YOUR DRIVER", 34, null, true);
            int total = data.profiles.Count;
            // Shows up to three cards per page and never fewer than one slot, so a total of 0
            // gives 1 and a total of 5 gives 3.
            int perPage = Mathf.Min(3, Mathf.Max(1, total));
            float width = 390, gap = 70;
            // Centres the row on a 1920-wide layout; with three cards the row spans
            // 3*390+2*70=1310, so firstX=305.
            float firstX = (1920f - (perPage * width + (perPage - 1) * gap)) / 2f;
            // Index of the last page: 3 profiles give 0, 4 give 1, 7 give 2; C# integer division
            // truncates, so a total of 0 also gives 0.
            int columns = Mathf.Max(0, (total - 1) / 3);
            // The page is kept in scroll.x as a float and clamped, so a page number left over
            // after a deletion cannot point past the last page.
            int column = Mathf.Clamp(Mathf.RoundToInt(scroll.x), 0, columns);
            Event sideInput = Event.current;
            // The wheel changes pages only when there is more than one page, the GUI is enabled
            // and no modal is open; Use() consumes the event so no other control also handles it.
            if (total > 3 && GUI.enabled && modal == "" && sideInput.type == EventType.ScrollWheel && Mathf.Abs(sideInput.delta.y) > .01f)
            {
                column = Mathf.Clamp(column + (sideInput.delta.y > 0 ? 1 : -1), 0, columns);
                sideInput.Use();
            }
            // The clamped page, including any wheel change, is written back so the arrow buttons
            // below start from it.
            scroll.x = column;
            for (int i = 0; i < perPage; i++)
            {
                // Cards are laid out in pages of three, so page 1, slot 0 shows profile 3.
                int index = column * 3 + i;
                if (index >= total) break;
                var person = data.profiles[index];
                var cell = new Rect(firstX + i * (width + gap), 285, width, 590);
                Portrait(new Rect(cell.x, cell.y, width, 510), person);
                Panel(new Rect(cell.x + 10, cell.y + 516, width - 20, 58), 0.92f);
                Text(new Rect(cell.x + 20, cell.y + 524, width - 40, 40), person.name, 26, Color.white, true);
                // An invisible button over the whole card opens the profile modal instead of
                // selecting the driver directly.
                if (GUI.Button(cell, GUIContent.none, GUIStyle.none)) { pendingProfile = person; modal = "DRIVER PROFILE"; }
            }
            if (total == 0)
                Text(new Rect(450, 380, 1020, 180), "Create your first driver to begin racing. Choose a character and racing suit, then build your team.", 30, null, true);
            // With more than three profiles the paging bar replaces the create button; with
            // exactly three the create button appears but is disabled.
            if (total > 3)
            {
                if (Button(new Rect(355, 910, 280, 60), "← PREVIOUS", column > 0))
                    scroll.x = column - 1;
                Panel(new Rect(660, 910, 600, 60), 0.85f);
                Text(new Rect(670, 910, 580, 65), "PAGE " + (column + 1) + " / " + (columns + 1) + "  ·  SCROLL TO BROWSE", 20, null, true);
                if (Button(new Rect(1285, 910, 280, 60), "NEXT →", column < columns))
                    scroll.x = column + 1;
            }
            else if (Button(new Rect(710, 900, 500, 70), total < 3 ? "CREATE NEW DRIVER" : "3 DRIVER PROFILES",
                           total < 3))
            {
                // An empty editingProfile tells CommitDriver to build a new profile, and the
                // creation fields go back to their first options.
                editingProfile = "";
                profileName = "";
                creationModel = creationScheme = creationAccess = 0;
                InitDriverEdit(null);
                Go("create-driver");
            }
            if (BackButton("Back")) Go("title");
            SettingsShortcut("profiles");
        }
        public void SelectDriverModel(int index)
        {
            // Keeps the model index within 0..3, the same range ConfigureDriverCreation allows.
            creationModel = Mathf.Clamp(index, 0, 3);
        }

        public void EditDriver(Profile person)
        {
            // Setting the id makes CommitDriver update this profile instead of adding a new one.
            editingProfile = person.id;
            profileName = person.name;
            creationModel = person.portrait;
            creationScheme = person.outfitScheme;
            creationAccess = person.accessMode;
            InitDriverEdit(person);
            Go("create-driver");
        }

        /// <summary>
        /// Unlike the create button, this neither clears profileName nor changes screen.
        /// </summary>
        public void ConfigureDriverCreation(int model,int scheme,int access)
        {
            editingProfile = "";
            creationModel = Mathf.Clamp(model,0,3);
            creationScheme = Mathf.Clamp(scheme,0,3);
            // Access is limited to 0..2: CommitDriver adds unlocks for any value above 0 and marks
            // every card as discovered for 2.
            creationAccess = Mathf.Clamp(access,0,2);
            InitDriverEdit(null);
        }

        private void CreateDriverUI()
        {
            UnifiedDriverUI();
        }
        public void CommitDriver()
        {
            // A blank or whitespace-only name aborts without a notice.
            if (profileName.Trim().Length == 0) return;
            // The three-profile cap applies only to new drivers, so edits still save when the list
            // is full.
            if (editingProfile == "" && data.profiles.Count >= 3)
            {
                notice = "Three driver profiles maximum. Select or edit an existing driver.";
                return;
            }
            // First throws if no profile has the edited id.
            var p = editingProfile == "" ? CareerRules.NewProfile(profileName)
                  : data.profiles.First(x => x.id == editingProfile);
            // The stored name is trimmed and cut to 30 characters, so "  Ann  " becomes "Ann".
            p.name = profileName.Trim().Substring(0, Mathf.Min(30, profileName.Trim().Length));
            p.portrait = creationModel;
            p.outfitScheme = creationScheme;
            p.accessMode = creationAccess;
            // If no livery is being edited, the profile's current livery is used as the source for
            // Copy().
            p.livery = (driverLivery ?? p.livery).Copy();
            p.suitMatchesLivery = matchSuit;
            p.customSuit = true;
            p.suitBody = suitBody;
            p.suitTrim = suitTrim;
            // When the driver has a run in progress, the livery is also pushed to the team of the
            // racer sharing the profile id, so that team shows the new livery.
            if (p.run != null)
            {
                var racer = p.run.drivers.FirstOrDefault(d => d.id == p.id);
                if (racer != null) p.run.teams[racer.team].livery = p.livery.Copy();
            }
            // Any access mode above 0 adds unlock ids 2 and 1, checking first so they are not
            // duplicated.
            if (creationAccess > 0)
            {
                if (!p.unlocked.Contains(2)) p.unlocked.Add(2);
                if (!p.unlocked.Contains(1)) p.unlocked.Add(1);
            }
            if (creationAccess == 2)
                p.discoveries = Catalog.Cards.Select(c => c.name).ToList();
            // Captured before Save, because editingProfile is cleared on success and the choice of
            // next screen still needs it.
            bool isNewDriver=editingProfile=="";
            // New profiles join the list only here, once filled; onboardingPending is cleared
            // because a new driver goes straight to the tutorial offer below.
            if(isNewDriver){p.onboardingPending=false;data.profiles.Add(p);}
            profile = p; data.active = p.id;
            // The screen changes and editingProfile is cleared only when Save succeeds; otherwise
            // the user stays on the edit screen.
            if (Save()) { editingProfile = ""; Go(isNewDriver ? "tutorial-offer" : "modes"); }
        }

        private void ProfileModal()
        {
            // The modal closes itself if there is no profile to show.
            if (pendingProfile == null) { modal = ""; return; }
            Portrait(new Rect(510, 255, 340, 460), pendingProfile);
            Text(new Rect(910, 275, 470, 80), pendingProfile.name, 32, null, true);
            // The suit line prefers "matches car", then "custom", and only then a named scheme,
            // with the index clamped to 0..3.
            Text(new Rect(910, 365, 470, 110), (pendingProfile.suitMatchesLivery ? "Suit matches car" : pendingProfile.customSuit ? "Custom racing suit" : suitNames[Mathf.Clamp(pendingProfile.outfitScheme, 0, 3)]) + "\n" + pendingProfile.livery.name, 22, null, true);
            if (Button(new Rect(975, 540, 310, 65), "SELECT", true))
            {
                profile = pendingProfile;
                data.active = profile.id;
                Save();
                // Save runs again after clearing the flag, so the tutorial is offered only on the
                // first selection.
                if (profile.onboardingPending)
                {
                    profile.onboardingPending=false;
                    Save();
                    Go("tutorial-offer");
                }
                else Go("modes");
            }
            if (IconButton(new Rect(1000, 650, 90, 90), 4, "Edit driver and livery", true)) EditDriver(pendingProfile);
            // Deletion is confirmed in a separate modal that reads the same pendingProfile.
            if (IconButton(new Rect(1170, 650, 90, 90), 5, "Delete driver", true)) modal = "DELETE THIS DRIVER?";
        }
        private void DeleteDriverModal()
        {
            // Relies on pendingProfile being set, which holds when reached from ProfileModal's
            // delete button.
            Text(new Rect(530, 300, 850, 200), "Delete " + pendingProfile.name + " and their Unity progression? This cannot be undone.", 28, null, true);
            if (Button(new Rect(690, 600, 540, 65), "DELETE THIS DRIVER", true))
            {
                // A saved race that belongs to this driver is discarded along with the profile.
                if (data.race != null && data.race.profileId == pendingProfile.id) data.race = null;
                data.profiles.Remove(pendingProfile);
                // If the deleted driver was active, the active id and the current profile are
                // cleared too.
                if (data.active == pendingProfile.id) { data.active = ""; profile = null; }
                // The modal stays open if Save fails, so the delete can be retried.
                if (Save()) { pendingProfile = null; modal = ""; }
            }
        }
        private void ModesUI()
        {
            Background("menu-garage-019");
            MenuBrand("DRIVER GARAGE", profile.name + " · " + profile.livery.name);
            Portrait(new Rect(1255, 60, 630, 855), profile);
            if (FeatureButton(new Rect(200, 330, 880, 115), "SINGLE RACE", 9))
            {
                // Series 3 is the value RaceKindUI shows as "OVERHEAD VIEW".
                series = 3;
                presentation = 1;
                Go("tracks");
            }
            if (FeatureButton(new Rect(200, 495, 880, 115), "CAREER CHAMPIONSHIP", 10))
            {
                presentation = 1;
                Go("career");
            }
            if (FeatureButton(new Rect(200, 660, 880, 115), RROnlineServer.IsTestClient ? "ONLINE TEST" : "ONLINE · PRE-ALPHA", 9))
                OpenOnline();
            // The && chain draws the continue button only for an unfinished saved race owned by
            // this profile.
            if (data.race != null && data.race.profileId == profile.id && !data.race.complete
                && Button(new Rect(270, 820, 740, 75), "CONTINUE SAVED RACE", true)) ResumeRace();
            if (IconButton(new Rect(1515, 865, 90, 90), 4, "Edit driver and livery", true)) EditDriver(profile);
            if (RRLocalPlaytest.Enabled && Button(new Rect(200, 220, 880, 68), "LOCAL TEST CONTROLS", true))
                Go("local-tests");
            if (BackButton("Back")) Go("profiles");
            SettingsShortcut("modes");
        }

        /// <summary>
        /// True for access mode 2, or for a custom profile that has unlock 1.
        /// </summary>
        private bool OverheadUnlocked { get { return profile != null && (profile.accessMode == 2 || (profile.custom && profile.unlocked.Contains(1))); } }
        /// <summary>
        /// Any access mode above 0 allows every series; otherwise the series id must be in the
        /// profile's unlocked list.
        /// </summary>
        private bool CanUseSeries(int selected) { return profile != null && (profile.accessMode > 0 || profile.unlocked.Contains(selected)); }
        private void RaceKindUI()
        {
            Background("01-tire-worn-asphalt");
            MenuBrand(series == 3 ? "OVERHEAD VIEW" : "REAL-TIME RACING", "Choose a single race or continue your championship.");
            var single = new Rect(540, 230, 350, 525); var career = new Rect(1030, 230, 350, 525);
            Image(single, "menu-single", ScaleMode.ScaleToFit);
            Image(career, "menu-career", ScaleMode.ScaleToFit);
            if (GUI.Button(single, GUIContent.none, GUIStyle.none)) Go("tracks");
            if (GUI.Button(career, GUIContent.none, GUIStyle.none)) Go("career");
            if (BackButton("Back")) Go("modes");
        }
        public void HandleTitleEscape()
        {
            // Works only on the title screen: Escape opens the quit prompt when no modal is open
            // and closes any open modal.
            if (screen != "title") return;
            if (modal == "") modal = "EXIT TO WINDOWS?";
            else modal = "";
        }
        private void QuitConfirmation()
        {
            Text(new Rect(550, 310, 820, 160), "Finished racing for now?", 32, null, true);
            if (Button(new Rect(590, 550, 740, 70), "RETURN TO GAME", true)) modal = "";
            if (Button(new Rect(590, 660, 740, 70), "EXIT TO WINDOWS", true)) Application.Quit();
        }
        private void TelemetryStroke(Vector2 a, Vector2 b, Color color, float width = 2f)
        {
            // The 1×32 stroke texture is built once; its alpha ramps over four pixels at each
            // edge, so pixel 0 is 0, pixel 2 is 0.5, pixels 4 to 27 are 1.
            if (telemetryStroke == null)
            {
                telemetryStroke = new Texture2D(1, 32, TextureFormat.RGBA32, false);
                telemetryStroke.wrapMode = TextureWrapMode.Clamp;
                telemetryStroke.filterMode = FilterMode.Bilinear;
                for (int pixel = 0; pixel < 32; pixel++)
                {
                    float alpha = Mathf.Clamp01(Mathf.Min(pixel, 31 - pixel) / 4f);
                    telemetryStroke.SetPixel(0, pixel, new Color(1f, 1f, 1f, alpha));
                }
                telemetryStroke.Apply();
            }
            var oldMatrix = GUI.matrix; var oldColor = GUI.color;
            // Segments of near-zero length are skipped before the GUI colour or matrix is changed,
            // so nothing needs restoring.
            Vector2 d = b - a; if (d.sqrMagnitude < .00001f) return;
            GUI.color = color;
            // Moves the origin to a and turns the x axis toward b, so the rectangle below can be
            // drawn along x.
            GUI.matrix = oldMatrix * Matrix4x4.TRS(new Vector3(a.x, a.y, 0), Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg), Vector3.one);
            // The extra 0.8 makes neighbouring segments overlap by 0.4 at each end; the height is
            // 1.3×width, and with 24 of 32 pixels opaque the solid core is about 0.98×width.
            GUI.DrawTexture(new Rect(-.4f, -width * .65f, d.magnitude + .8f, width * 1.3f), telemetryStroke);
            // The earlier GUI matrix and colour are restored so later GUI drawing is unaffected.
            GUI.matrix = oldMatrix; GUI.color = oldColor;
        }
        /// <summary>
        /// Driver index 0 reads the main telemetry list; other drivers are looked up by racer id in
        /// driverTelemetry, and a missing list gives an empty one.
        /// </summary>
        private List<TurnRecord> DebriefHistory() { return debriefDriver == 0 ? sim.state.telemetry ?? new List<TurnRecord>() : sim.state.driverTelemetry?.FirstOrDefault(d => d.id == sim.state.racers[debriefDriver].id)?.turns ?? new List<TurnRecord>(); }
        private void ChooseDebriefDriver(Racer racer)
        {
            debriefDriver = sim.state.racers.IndexOf(racer);
            debriefTurn = -1;
            // Clearing the turn, then selecting at the start of the current lap, picks that lap's
            // first recorded turn for the new driver.
            SelectTelemetry(debriefLap * sim.track.lap);
        }
        /// <summary>
        /// Over target by more than 3 is red, under by more than 12 is cyan, else green; with
        /// target 100, 104 is red, 87 cyan, 95 green.
        /// </summary>
        private Color SpeedInk(float speed, float target) { if (speed > target + 3f) return new Color(1f, .24f, .23f); if (speed < target - 12f) return new Color(.02f, .85f, 1f); return new Color(.5f, .94f, .3f); }
        public void SelectTelemetry(float distance) {
            var history = DebriefHistory();
            // No history leaves no turn selected.
            if (history == null || history.Count == 0) { debriefTurn = -1; return; }
            // Keeps turns that overlap the current lap, then ranks by the gap from distance to the
            // turn's span (0 inside it) and breaks ties by distance to the midpoint; with a 1000 m
            // lap on lap 1, distance 1000 picks a 950–1020 turn.
            var turn = history.Where(t => t.end >= debriefLap * sim.track.lap && t.start < (debriefLap + 1) * sim.track.lap)
                              .OrderBy(t => distance < t.start ? t.start - distance : distance > t.end ? distance - t.end : 0f)
                              .ThenBy(t => Mathf.Abs((t.start + t.end) * .5f - distance)).FirstOrDefault();
            // The stored index refers to the full history, not the filtered list.
            debriefTurn = turn == null ? -1 : history.IndexOf(turn);
            playedScroll = Vector2.zero;
        }

        private void DebriefUI()
        {
            // A new result id resets the driver, lap and turn, so a new debrief never starts with
            // the last race's selection.
            if (debriefRace != sim.state.resultId) { debriefRace = sim.state.resultId; debriefDriver = 0; debriefLap = 0; debriefTurn = -1; SelectTelemetry(0f); }
            var panel = new Rect(35,25,1850,1030);
            MachinedPanel(panel);
            Text(new Rect(65,48,850,55),"RACE DEBRIEF",38,Color.white);
            Text(new Rect(65,103,880,35),sim.track.name+"  ·  "+sim.track.laps+" LAPS",21,Color.cyan);
            // Returns at once so nothing more of the debrief is drawn this event.
            if (IconButton(new Rect(1775,45,70,70),0,"Return to track",true)) { modal=""; return; }
            if (Button(new Rect(1220,55,480,65),"WATCH HIGHLIGHTS",sim.state.replayFrames!=null&&sim.state.replayFrames.Count>1)) { WatchHighlights(); return; }
            var results=sim.Results();
            var strip=new Rect(620,155,1215,500); Panel(strip,.95f);
            for(int p=0;p<3;p++)
            {
                // Podium order puts second place on the left, the winner in the middle and third
                // on the right.
                int rank=p==0?1:p==1?0:2;
                if (rank >= results.Count) continue;
                // Slots sit at x 70, 243 and 416; the winner's box starts 35 higher and is 35
                // taller.
                var row=results[rank]; float x=70+p*173; float top=rank==0?160:195; float height=rank==0?300:265;
                var tc=world.liveries[row.team%world.liveries.Count].accent;
                Rect(new Rect(x,top,164,height),new Color(tc.r*.25f,tc.g*.25f,tc.b*.25f,.9f));
                Rect(new Rect(x,top,164,4),tc);
                // Matches the row to the selected racer by object reference.
                if(row==sim.state.racers[debriefDriver])
                {
                    Rect(new Rect(x,top+height-4,164,4),Color.cyan);
                    Rect(new Rect(x,top,4,height),Color.cyan);
                    Rect(new Rect(x+160,top,4,height),Color.cyan);
                }
                Text(new Rect(x+12,top+8,60,70),(rank+1).ToString(),54,tc);
                if(row.trackLimitPenaltySeconds>0) Text(new Rect(x+74,top+14,82,32),"+"+row.trackLimitPenaltySeconds+" SEC",18,new Color(1f,.65f,.1f),true);
                // Only the player's own profile gets its portrait; other drivers get a stock
                // portrait from rank and team, each taken modulo 4.
                var person=row.id==profile.id?profile:null;
                GUI.DrawTexture(new Rect(x+14,top+40,140,height-105),person!=null?portraits.Get(person):portraits.Get(rank%4,row.team%4),ScaleMode.ScaleToFit,true);
                Text(new Rect(x+4,top+height-61,156,30),row.name,21,Color.white,true);
                Text(new Rect(x+4,top+height-29,156,25),row.cardsPlayed+" cards",17,null,true);
                // The tiles are not GUI buttons, so clicks are caught from MouseDown and the event
                // is consumed.
                if (Event.current.type == EventType.MouseDown && new Rect(x,top,164,height).Contains(Event.current.mousePosition)) { ChooseDebriefDriver(row); Event.current.Use(); }
            }
            Text(new Rect(75,480,505,34),"CLASSIFICATION",22,Color.cyan);
            // Fourth place and below are listed 43 px apart below the podium.
            for(int rank=3;rank<results.Count;rank++)
            {
                var row=results[rank]; float y=525+(rank-3)*43;
                var tc=world.liveries[row.team%world.liveries.Count].accent;
                Rect(new Rect(70,y,515,40),row==sim.state.racers[debriefDriver]?new Color(.02f,.22f,.26f):new Color(.07f,.1f,.12f));
                Rect(new Rect(70,y,4,40),tc);
                Text(new Rect(85,y+6,55,30),(rank+1).ToString(),21);
                Text(new Rect(140,y+6,235,30),row.name,21,row.id==profile.id?Color.cyan:Color.white);
                Text(new Rect(380,y+6,190,30),row.dnf?"DNF":row.trackLimitPenaltySeconds>0?"+"+row.trackLimitPenaltySeconds+" s penalty":row.cardsPlayed+" cards",18,null,true);
                if(Event.current.type==EventType.MouseDown&&new Rect(70,y,515,40).Contains(Event.current.mousePosition)){ChooseDebriefDriver(row);Event.current.Use();}
            }
            var selected=sim.state.racers[debriefDriver];
            // Shows the track-limit details for a driver with violations, and a selection hint
            // otherwise.
            Text(new Rect(75,910,500,68),selected.trackLimitViolations>0?"TRACK LIMITS: "+selected.trackLimitViolations+" · +"+selected.trackLimitPenaltySeconds+" seconds\n"+(selected.dnf?"DNF":selected.finished>0?"Adjusted race time: "+RaceSimulation.ClassifiedSeconds(selected).ToString("0.000")+" s":"Select a driver to inspect the race."):"Select a driver, then a track section or graph point.",18);
            if (Button(new Rect(95,982,470,52),sim.state.career?"CONTINUE CHAMPIONSHIP":"BACK TO GARAGE",true))
            {
                // A career race with a pending story opens the story before returning to the
                // championship.
                if (sim.state.career && RRStory.Pending(profile.run)) OpenStory();
                else Go(sim.state.career ? "career" : "modes");
                return;
            }
            Text(new Rect(650,171,600,32),sim.state.racers[debriefDriver].name.ToUpper()+" · TELEMETRY",24,Color.white);
            // The lap arrows step within 0..laps-1 and reselect from the start of the new lap.
            if (Button(new Rect(1500,169,50,38),"‹",debriefLap>0)) { debriefLap--; SelectTelemetry(debriefLap*sim.track.lap); }
            Text(new Rect(1555,169,205,38),"LAP "+(debriefLap+1)+" / "+sim.track.laps,21,null,true);
            if (Button(new Rect(1765,169,50,38),"›",debriefLap<sim.track.laps-1)) { debriefLap++; SelectTelemetry(debriefLap*sim.track.lap); }
            var history=DebriefHistory();
            // Treats an out-of-range debriefTurn as no selection.
            var selectedTurn=debriefTurn>=0&&debriefTurn<history.Count?history[debriefTurn]:null;
            var mapPanel=new Rect(635,216,1185,380);
            DrawDebriefMap(mapPanel,history,selectedTurn);
            string[] speedLabels={"REFERENCE LINE","BELOW TARGET","NEAR TARGET","ABOVE TARGET"};
            // The legend colours come from SpeedInk with fixed pairs that land in each band.
            Color[] speedColours={new Color(.8f,.9f,.88f),SpeedInk(0,100),SpeedInk(100,100),SpeedInk(120,100)};
            for(int i=0;i<4;i++)
            {
                float lx=665+i*290;
                TelemetryStroke(new Vector2(lx,623),new Vector2(lx+32,623),speedColours[i],4f);
                Text(new Rect(lx+43,609,235,30),speedLabels[i],17,speedColours[i]);
            }
            var graph=new Rect(690,716,1100,107);
            Panel(new Rect(620,667,1215,203),.95f);
            Text(new Rect(650,676,500,27),"SPEED BY DISTANCE",23,Color.white);
            Text(new Rect(1160,677,650,27),"– –  FLOWING LAP TARGET        ━  ACTUAL SPEED",16);
            DrawTelemetryGraph(graph,history,selectedTurn);
            Panel(new Rect(620,882,1215,153),.96f);
            // Stops here when no turn is selected, since the rest describes a turn.
            if (selectedTurn == null) { Text(new Rect(660,897,1120,115),"No telemetry recorded for this part of the race. Older saved races begin recording when resumed in this version.",22,null,true); return; }
            Text(new Rect(650,896,485,34),"TURN "+selectedTurn.turn+"  ·  "+(selectedTurn.service?"PIT SERVICE":selectedTurn.recovery?"RECOVERY":"RACE PACE"),23,Color.white);
            float shownDistance=SelectedDistance(selectedTurn), actual=TelemetrySpeed(selectedTurn,shownDistance), guide=sim.ReferenceSpeed(shownDistance);
            Text(new Rect(650,938,485,36),"Actual "+actual.ToString("0")+"  /  Target "+guide.ToString("0")+" km/h",23,SpeedInk(actual,guide));
            // Shows the turn's span clamped to the current lap: with a 1000 m lap on lap 1, a
            // 950–1020 turn shows 0–20 m.
            Text(new Rect(650,985,485,30),"Lap distance "+Mathf.Max(0f,selectedTurn.start-debriefLap*sim.track.lap).ToString("0")+"–"+Mathf.Min(sim.track.lap,selectedTurn.end-debriefLap*sim.track.lap).ToString("0")+" m",17);
            Text(new Rect(1160,895,635,30),"CARDS PLAYED — IN ORDER",20,Color.white);
            if (selectedTurn.cards.Count == 0) Text(new Rect(1160,947,635,60),"No cards played this turn.",22,null,true);
            else
            {
                // Content width is 210 px per card with a minimum of 640, so five cards give 1050
                // and scroll sideways.
                playedScroll = GUI.BeginScrollView(new Rect(1150, 933, 655, 90), playedScroll, new Rect(0,0,Mathf.Max(640, selectedTurn.cards.Count * 210),69), false, false);
                for (int i=0;i<selectedTurn.cards.Count;i++) RRCardPainter.Shared.DrawSummary(new Rect(i*210,0,200,67),Catalog.Card(selectedTurn.cards[i]),i+1);
                GUI.EndScrollView();
            }
        }
        private Vector3 GuideLine(float distance)
        {
            // Measures the signed bend between the track direction 25 m before and 25 m after the
            // distance.
            float angle=Vector3.SignedAngle(sim.track.Tangent(distance-25f),sim.track.Tangent(distance+25f),Vector3.up);
            // The lateral offset has the opposite sign to the bend and reaches full size at 40°,
            // so a 20° bend gives -0.5.
            float sign=-Mathf.Sign(angle)*Mathf.Clamp01(Mathf.Abs(angle)/40f);
            return sim.track.At(distance,sign*1f);
        }
        /// <summary>
        /// Uses the turn's midpoint, clamped to the current lap.
        /// </summary>
        private float SelectedDistance(TurnRecord turn) { return Mathf.Clamp((turn.start+turn.end)*.5f, debriefLap*sim.track.lap, (debriefLap+1)*sim.track.lap); }
        private float TelemetrySpeed(TurnRecord turn,float distance)
        {
            // A turn with no samples reports speed 0.
            if (turn.samples.Count==0) return 0;
            for(int i=1;i<turn.samples.Count;i++)
            {
                // Interpolates within the first segment whose end reaches the distance; with
                // samples at (100 m, 80) and (200 m, 120), 150 m gives 100, and InverseLerp clamps
                // so earlier distances get the first speed.
                SpeedSample a=turn.samples[i-1],b=turn.samples[i]; if (distance<=b.distance) return Mathf.Lerp(a.speed,b.speed,Mathf.InverseLerp(a.distance,b.distance,distance));
            }
            // Distances past the last sample, or a turn with a single sample, use the last speed.
            return turn.samples.Last().speed;
        }    }
}
