using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public partial class RRGame : MonoBehaviour
    {
        private void FantasyCard(Rect r, string id, string empty)
        {
            Panel(r, 0.94f);
            if (id == "") { Text(new Rect(r.x + 8, r.y + 60, r.width - 16, 130), empty + "\n+", 22, null, true); return; }
            var item = Catalog.Fantasy.FirstOrDefault(x => x.id == id);
            if (item == null) return;
            var img = Photo(id);
            if (img != null) GUI.DrawTexture(new Rect(r.x + 10, r.y + 12, r.width - 20, r.height * .55f), img, ScaleMode.ScaleToFit);
            Text(new Rect(r.x + 6, r.y + r.height * .64f, r.width - 12, 55), item.name, 18, null, true);
            Text(new Rect(r.x + 6, r.y + r.height - 36, r.width - 12, 28), "$" + item.price + "m", 19, new Color(.74f, .84f, .49f), true);
        }

        private void LeagueModal()
        {
            var box = new Rect(495, 270, 930, 590);
            if (fantasy.teamDetail == null)
            {
                var standings = Json.Arr(Json.Get(fantasy.profile, "standings")).Select(Json.Obj).ToList();
                modalScroll = GUI.BeginScrollView(box, modalScroll, new Rect(0, 0, 880, Mathf.Max(570, Mathf.Ceil(standings.Count / 3f) * 270)), false, true);
                for (var i = 0; i < standings.Count; i++)
                {
                    var t = standings[i]; var rect = new Rect(i % 3 * 290, i / 3 * 270, 270, 250);
                    Panel(rect, 0.94f); Text(new Rect(rect.x + 15, rect.y + 20, 240, 80), "RR", 52, new Color(.72f, .85f, .4f), true);
                    if (Button(new Rect(rect.x + 12, rect.y + 115, 246, 120), Json.Str(t, "name") + "\n#" + Json.Num(t, "rank") + " · " + Json.Num(t, "total") + " PTS", true))
                    { fantasy.teamDetail = t; modalScroll = Vector2.zero; }
                }
                GUI.EndScrollView();
                return;
            }
            var team = fantasy.teamDetail;
            if (Button(new Rect(510, 260, 880, 50), "← ALL TEAMS", true)) { fantasy.teamDetail = null; return; }
            var rows = Json.Arr(Json.Get(team, "history")).Select(Json.Obj).OrderByDescending(h => Json.Num(h, "round")).ToList();
            modalScroll = GUI.BeginScrollView(new Rect(495, 330, 930, 520), modalScroll, new Rect(0, 0, 880, Mathf.Max(500, 200 + rows.Count * 160)), false, true);
            Text(new Rect(15, 0, 840, 45), Json.Str(team, "name"), 27);
            Text(new Rect(15, 60, 840, 120), "LAST LOCKED ROSTER\n" + Roster(Json.Obj(Json.Get(team, "lineup"))), 20);
            for (var i = 0; i < rows.Count; i++)
            {
                var h = rows[i]; var line = Json.Obj(Json.Get(h, "lineup"));
                var boost = Json.Bool(h, "retrospective") ? "No boost · retrospective" :
                    Json.Str(line, "boost") == "" ? "No boost" : "Boost: " + Catalog.Fantasy.FirstOrDefault(f => f.id == Json.Str(line, "boost"))?.name;
                Panel(new Rect(5, 200 + i * 160, 860, 145), 0.94f);
                Text(new Rect(20, 212 + i * 160, 830, 130),
                    string.Format("ROUND {0} · {1} · {2} PTS\n", Json.Num(h, "round"), Json.Str(h, "name"), Json.Num(h, "points")) + Roster(line) + "\n" + boost, 19);
            }
            GUI.EndScrollView();
        }
        private string Roster(Dictionary<string, object> lineup)
        {
            return string.Join(", ", Json.Arr(Json.Get(lineup, "drivers")).Concat(Json.Arr(Json.Get(lineup, "teams")))
                .Select(id => Catalog.Fantasy.FirstOrDefault(f => f.id == id.ToString())?.name ?? id.ToString()));
        }

        private bool HandlePlayerFinish(float dt)
        {
            var player = sim.state.racers[0];
            if (player.finished == 0) return false;
            if (busy && !paused && modal == "")
            {
                anim += dt;
                world.Tick(dt, true);
                if (anim >= PitTurnPresentationSeconds)
                {
                    busy = false;
                    world.movementBlend = 1f;
                }
                return true;
            }
            if (sim.state.tutorial && !player.dnf)
            {
                if (!raceRecorded)
                {
                    profile.tutorialComplete = true;
                    raceRecorded = sim.state.complete = sim.state.awarded = true;
                    realRunning = busy = paused = false; selectedCard = -1;
                    activeTutorial = ""; if (trainingLine != null) trainingLine.enabled = false;
                    SaveRace();
                }
                modal = "TUTORIAL COMPLETE";
                return true;
            }
            if (Input.GetKeyDown(KeyCode.Escape)) { if (modal != "") modal = ""; else paused = !paused; }
            if (paused || modal != "") return true;
            // Later rivals remain on track during the player's finish presentation.
            selectedCard = -1; realRunning = false; busy = false;
            AdvanceCooldown(dt); autosave += dt;
            if (autosave > 10) { autosave = 0; SaveRace(); }
            return true;
        }
        public bool skippingCooldown { get; private set; }
        public void SkipCooldown()
        {
            if (screen != "race" || sim == null || sim.state.tutorial ||
                sim.state.racers[0].finished == 0) return;
            skippingCooldown = true; paused = false;
        }

        public void AdvanceCooldown(float dt)
        {
            if (paused || modal != "" || sim == null || sim.state.tutorial ||
                sim.state.racers[0].finished == 0) return;
            dt = Mathf.Clamp(dt, 0, 0.1f);
            var player = sim.state.racers[0];
            finishStepClock = Mathf.Min(finishStepClock + dt * (skippingCooldown ? 60 : player.dnf ? 20 : 2), 2f);
            while (finishStepClock >= 0.1f)
            {
                finishStepClock -= 0.1f;
                if (!sim.Complete)
                {
                    world.BeginMove();
                    if (sim.state.realTime) sim.RealStep(0.1f);
                    else
                    {
                        float moved = sim.state.racers.Sum(r => r.pos);
                        sim.Step(0.5f / 18f, true);
                        if (sim.state.racers.Sum(r => r.pos) == moved) sim.Step(.5f, true);
                    }
                }
            }
            if (sim.state.localRealtimeTest) world.movementBlend = 1f;
            var remaining = dt * (skippingCooldown ? 30 : 1);
            while (remaining > 0)
            {
                var slice = Mathf.Min(0.05f, remaining);
                world.Tick(slice, false); remaining -= slice;
            }
            if (sim.Complete && !raceRecorded)
            {
                CompleteRace();
                if (player.dnf && raceRecorded && !skippingCooldown) modal = "RACE RESULTS";
            }
            if (skippingCooldown && raceRecorded && sim.Complete &&
                Enumerable.Range(0, sim.state.racers.Count).All(world.FinishParked))
            { skippingCooldown = false; modal = "RACE RESULTS"; }
        }
        private void TutorialCompleteUI()
        {
            MachinedPanel(new Rect(500, 360, 920, 300)); Text(new Rect(545, 395, 830, 55), "TUTORIAL COMPLETE", 36, Color.cyan, true);
            Text(new Rect(555, 475, 810, 60), "You’re ready to race. Your training progress is saved.", 25, null, true);
            if (Button(new Rect(680, 565, 560, 65), "CONTINUE TO GARAGE", true)) Go("modes");
        }
        private void RacePaceToggle(Rect r)
        {
            MachinedPanel(r); var real = series == 1; float half = (r.width - 24) / 2;
            Rect(new Rect(r.x + 12 + (real ? half : 0), r.y + 12, half, r.height - 24), new Color(.1f, .34f, .38f));
            var left = new Rect(r.x + 12, r.y + 12, half, r.height - 24);
            var right = new Rect(r.x + 12 + half, r.y + 12, half, r.height - 24);
            Text(left, "TURN BASED", 22, real ? Color.gray : Color.white, true);
            Text(right, "REAL TIME", 22, real ? Color.white : Color.gray, true);
            if (GUI.Button(left, GUIContent.none, GUIStyle.none)) series = 3;
            if (GUI.Button(right, GUIContent.none, GUIStyle.none)) series = 1;
            Rect(new Rect(r.x + 20 + (real ? half : 0), r.yMax - 17, half - 16, 4), Color.cyan);
        }
        private void FinishRaceUI()
        {
            var parked = world.FinishParked(0);
            var heading = skippingCooldown ? "FAST-FORWARDING TO RESULTS…" :
                sim.state.racers[0].dnf ? "DNF · FINISHING RACE AT 20× SPEED" :
                parked ? "RETURN COMPLETE" : "CHEQUERED FLAG · AUTO DRIVE TO PITS";
            MachinedPanel(new Rect(490, 25, 940, 85)); Text(new Rect(510, 42, 900, 50), heading, 27, Color.cyan, true);
            if (Button(new Rect(1610, 20, 290, 60), paused ? "RESUME" : "PAUSE · Esc", true)) paused = !paused;
            BugShortcut();
            if (paused) { RacePauseMenu(); return; }
            if (!skippingCooldown && (!parked || !raceRecorded) && Button(new Rect(1450, 960, 430, 70), "SKIP TO RESULTS", true)) SkipCooldown();
            if (parked && raceRecorded) { if (Button(new Rect(750, 960, 420, 70), "RACE RESULTS", true)) modal = "RACE RESULTS"; }
            else if (parked) Text(new Rect(550, 960, 820, 60), "Finishing the remaining race…", 24, null, true);
        }

        public void FloatingMinimapUI()
        {
            if (!RRMinimapPreview.Enabled || sim == null ||
                world == null || world.root == null || world.ceremony ||
                sim.state.racers[0].finished > 0) return;
            if (floatingMinimap == null)
                floatingMinimap = gameObject.AddComponent<RRFloatingMinimap>();
            floatingMinimap.Draw(this, new Vector2(1556, OnlineRace ? 115 : 25));
        }

        // Keep pointer coordinates independent of letterboxing.
        public static Vector2 ScreenToVirtual(Vector2 point, float width, float height)
        {
            var scale = Mathf.Max(.0001f, Mathf.Min(width / 1920f, height / 1080f));
            var offset = new Vector2((width - 1920 * scale) / 2, (height - 1080 * scale) / 2);
            return new Vector2((point.x - offset.x) / scale, (height - point.y - offset.y) / scale);
        }

        public Vector2 VirtualPointer => ScreenToVirtual(Input.mousePosition, Screen.width, Screen.height);

        private void Awake()
        {
            if (RROnlineServer.IsServer) { enabled = false; return; }
            Application.targetFrameRate = 60;
            Catalog.Load();
            data = Store.Read<PlayerData>("players.json");
            if (data.profiles == null) data = new PlayerData();
            RREnduranceMigration.Load(data);
            if (RRLocalPlaytest.Enabled && data.profiles.Count == 0)
            {
                var local = CareerRules.NewProfile("Test Driver");
                local.accessMode = 2; local.tutorialComplete = true;
                local.onboardingPending = false;
                data.profiles.Add(local); data.active = local.id;
            }
            if (data.version < 2)
            {
                foreach (var old in data.profiles)
                {
                    old.accessMode = 1;
                    if (!old.unlocked.Contains(1)) old.unlocked.Add(1);
                    if (!old.unlocked.Contains(2)) old.unlocked.Add(2);
                }
                data.version = 2; Store.Write("players.json", data);
            }
            foreach (var loaded in data.profiles) CareerRules.NormalizeEmptyRun(loaded);
            profile = data.profiles.FirstOrDefault(p => p.id == data.active);
            portraits = gameObject.AddComponent<RRDriverPortraits>();
            world = gameObject.AddComponent<RRWorld>(); fantasy = gameObject.AddComponent<RRFantasy>(); hex = gameObject.AddComponent<RRHexEditor>(); hex.game = this;
            if (!data.settings.commentaryConfigured) { data.settings.commentary = .8f; data.settings.commentaryConfigured = true; }
            if (RROnlineServer.IsTestClient || RRTrackLab.Active) {
                data.settings.master = 0; data.settings.music = 0; data.settings.fullscreen = false;
            }
            AudioListener.volume = data.settings.master;
            if (!data.settings.displayConfigured)
            {
                int quality = Mathf.Clamp(data.settings.quality, 0, 5);
                data.settings.shadows = quality >= 2; data.settings.softShadows = quality >= 3;
                data.settings.smoothEdges = quality >= 4; data.settings.sharpSurfaces = quality >= 2;
                data.settings.distantDetail = quality >= 3; data.settings.vsync = quality >= 2;
                data.settings.displayConfigured = true;
            }
            RRDisplay.Apply(data.settings);
            if (Environment.GetEnvironmentVariable("RR_UNITY_VERIFY") != "1" && data.settings.fullscreen)
                Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, FullScreenMode.FullScreenWindow);
            audio = gameObject.AddComponent<RRAudio>(); StartCoroutine(gameObject.AddComponent<RRReports>().Retry());
            if (!ValidationMode) screen = "title";
            if (RROnlineServer.IsTestClient) StartCoroutine(StartOnlineTestClient());
            StartCoroutine(CheckForUpdates());
        }
        public string notice { get => storedNotice; set { storedNotice = value;
            // Draw notices inside the live HUD.
            if (screen == "race" && sim != null && !string.IsNullOrEmpty(value)) {
                sim.driverMessages.CurrentTurn = sim.state.turn;
                sim.driverMessages.Post(value, 3);
            } } }

        public bool Save()
        {
            CancelPendingRaceSave();
            if (data == null) return true;
            if (testStintActive) return true;
            var saved = Store.Write("players.json", data);
            if (!saved) { notice = Store.Error; modal = "SAVE FAILED"; }
            return saved;
        }
        public void Go(string next)
        {
            wheelHistoryOpen = false;
            if (screen == "highlights") commentaryPlayer?.Stop();
            notice = "";
            if (next == "hex" && screen != "race" && screen != "hex") studioBack = screen == "settings" ? returnScreen : screen;
            if (next == "home") next = "title";
            if (next == "career")
            {
                CareerRules.NormalizeEmptyRun(profile);
                if (profile != null && profile.run == null) { CareerRules.Begin(profile, 3, null, null); Save(); }
            }
            if (screen == "hex" && next != "hex") hex.Close();
            if (screen == "race" && next != "race") SaveRace();
            if (screen == "fantasy" && next != "fantasy") fantasy.Close();
            screen = next; modal = ""; scroll = scroll2 = Vector2.zero; selectedCard = -1;
            if (next != "race" && next != "livery" && next != "hex" && next != "decorate") world.Clear();
            if (next == "fantasy") fantasy.Open();
            if (next == "livery") { editedLivery = profile.livery.Copy(); liveryName = editedLivery.name; world.Showroom(editedLivery); }
            if (next == "hex") hex.Open();
            if (next == "decorate") SetupDecorator();
        }
        public void StartRace(bool career = false, bool tutorial = false)
        {
            if (profile == null) return;
            if (tutorial) { BeginTutorial(); return; }
            if (career && RRStory.Pending(profile.run)) { OpenStory(); return; }
            if (career && profile.run != null && profile.run.ended) { Go("career"); return; }
            // Normalize only explicit normal-career starts, preserving saved state.
            if (career)
            {
                CareerRules.NormalizeEmptyRun(profile);
                if (profile.run == null || CareerRules.RunIssue(profile) != "") { Go("career"); notice = "Open the championship to start or continue your career."; return; }
            }
            // Availability limits career starts only; validation skips the check.
            if (!ValidationMode && career)
            { if (!CanUseSeries(career ? profile.run.series : series)) { notice = "Finish the preceding series, or choose all modes when creating a playtest driver."; return; } }
            int raceTrack = career ? profile.run.schedule[profile.run.race] : trackId;
            series = career ? profile.run.series : series;
            presentation = career ? 1 : presentation;
            sim = RaceSimulation.New(raceTrack, series, presentation, profile, career, tutorial, (uint)DateTime.UtcNow.Ticks, true);
            sim.state.realTime = false;
            sim.state.pitRulesVersion = 1;
            sim.EnableObstaclesForReleasedRace();
            ConfigureLocalRace(career, tutorial);
            data.race = sim.state;
            raceRecorded = false; realRunning = false; paused = false;
            busy = false; autoFinish = 0; finishStepClock = 0; skippingCooldown = false;
            activeTutorial = tutorial ? "Use acceleration and braking cards to enter the highlighted corner safely. Play your cards, then use the GO pedal to resolve the turn." : "";
            screen = "race"; world.Setup(sim, profile); Save();
            OnMilestone?.Invoke("Race started");
        }

        public void ResumeRace()
        {
            if (data.race == null || data.race.racers == null || data.race.racers.Count == 0) return;
            profile = data.profiles.FirstOrDefault(p => p.id == data.race.profileId);
            if (profile == null) { notice = "That driver profile no longer exists."; return; }
            finishStepClock = 0; skippingCooldown = false;
            sim = new RaceSimulation(data.race);
            sim.state.realTime = RRLocalPlaytest.Enabled && sim.state.localRealtimeTest;
            realAccumulator = 0; presentation = sim.state.view; series = sim.state.series; raceRecorded = sim.state.awarded;
            screen = "race"; paused = false; realRunning = false; busy = false; activeTutorial = "";
            world.Setup(sim, profile);
            if (sim.state.tutorial && sim.state.training != null && sim.state.training.briefing != "") modal = "TRAINING BRIEFING";
        }

        public void SaveRace()
        {
            if (testStintActive) return;
            if (sim == null || sim.state.online) return;
            sim.state.randomState = sim.random.state;
            sim.state.view = presentation;
            if (sim.state.tutorial) data.race = sim.state;
            else if (sim.state.track < 0) data.testRace = sim.state;
            else data.race = sim.state;
            Save();
        }


        private void Update()
        {
            if (modal == "CARD POOL" && Input.GetKeyDown(KeyCode.Escape)) { modal = ""; return; }
            if (ValidationMode && validationFreeze) return;
            if (modal == "DRIVER BIO" && Input.GetKeyDown(KeyCode.Escape)) { modal = ""; return; }
            if (screen == "title" && Input.GetKeyDown(KeyCode.Escape))
            { HandleTitleEscape(); return; }
            if (wheelHistoryOpen && Input.GetKeyDown(KeyCode.Escape)) { wheelHistoryOpen = false; return; }
            if (HelpInput()) return;
            if (StudioInput()) return;
            if (UpdateOnline()) return;
            if (GuideInput()) return;
            if (testStintActive && UpdateTestStint()) return;
            if (screen == "highlights") { if (!ValidationMode) TickHighlights(Time.unscaledDeltaTime); return; }
            if (screen == "career" && Input.GetKeyDown(KeyCode.Escape)) { Go("modes"); return; }
            if (screen == "race" && sim != null)
            {
                if (!busy && !realRunning) RRRaceNarrative.Observe(sim.state);
                // Keep simulation and world snapshots bounded after resume hitches.
                var dt = Mathf.Min(Time.unscaledDeltaTime, .1f);
                if (HandlePlayerFinish(dt)) return;
                if (sim.Complete && modal != "") world.Tick(dt, false);
                if (Input.GetKeyDown(KeyCode.Escape)) { if (selectedCard >= 0) { selectedCard = -1; return; } paused = !paused; }
                if (!paused && modal == "")
                {
                    if (!wheelHistoryOpen)
                    {
                        world.CameraInput(dt, virtualMouse.y > 730 && virtualMouse.x > 470 && virtualMouse.x < 1450);
                        if (Input.GetKeyDown(KeyCode.V)) ToggleRaceView();
                        if (Input.GetKeyDown(KeyCode.Space)) Resolve();
                        if (Input.GetKeyDown(KeyCode.F) && !busy) RefreshHand();
                        if (Input.GetKeyDown(KeyCode.P)) Pit();
                        for (var i = 0; i < Math.Min(9, sim.state.racers[0].hand.Count); i++)
                            if (Input.GetKeyDown(KeyCode.Alpha1 + i)) SelectCard(i);
                    }
                    if (!TickSmoothPitJourney(dt))
                    if (busy)
                    {
                        anim += dt; world.Tick(dt, true);
                        // Return to racing after the visible turn animation.
                        if (anim >= PitTurnPresentationSeconds) { busy = false; world.movementBlend = 1f; SaveRace(); }
                    }
                    else if (sim.state.localRealtimeTest && realRunning && !sim.Complete) TickLocalContinuous(dt);
                    else if (sim.state.realTime && realRunning && !sim.Complete)
                    {
                        realAccumulator += dt;
                        while (realAccumulator >= .1f) { realAccumulator -= .1f; world.BeginMove(); sim.RealStep(.1f); }
                        world.Tick(dt, false);
                    }
                    else { world.Tick(dt, false); if (sim.state.racers[0].finished > 0 && !sim.Complete) { autoFinish += dt; if (autoFinish > .2f) { autoFinish = 0; Resolve(true); } } }
                    TickAutomaticPit(dt);
                    TutorialTick();
                    if (sim.Complete && !raceRecorded) CompleteRace();
                    autosave += dt;
                    if (autosave > 10) { autosave = 0; if (sim.state.realTime && realRunning) SaveRace(); }
                }
            }
            if (screen == "livery" && world.PreviewCar != null && !ValidationMode && !Input.GetMouseButton(0)) world.PreviewCar.transform.Rotate(Vector3.up, Time.unscaledDeltaTime * 8, Space.World);
            if (screen == "hex" && !ValidationMode) hex.Tick();
            if (screen == "decorate") { world.CameraInput(Time.unscaledDeltaTime, DecorationCameraBlocked()); world.Tick(0, false); if (!ValidationMode) DecorationInput(); }
            if (screen == "settings") AnimateCabinet();
        }
        public void Resolve(bool auto = false) {
            if (OnlineRace) { OnlineReady(); return; }
            if (sim == null || busy || sim.Complete || paused || sim.state.racers[0].pendingChoice != "") return;
            if (!auto && !TutorialCanGo()) return;
            selectedCard = -1; modal = "";
            if (sim.state.racers[0].stalled && !auto) { sim.Retire(sim.state.racers[0]); SaveRace(); return; }
            if (sim.ObstacleGoBlock(sim.state.racers[0]) != "")
            { sim.message = sim.ObstacleGoBlock(sim.state.racers[0]);
              selectedCard = sim.state.racers[0].hand.FindIndex(RRObstacles.Is); return; }
            if (sim.state.realTime && !auto) { realRunning = !realRunning; SaveRace(); return; }
            if (auto && sim.state.realTime) { world.BeginMove(); for (var i = 0; i < 20 && !sim.Complete; i++) sim.RealStep(.1f); busy = true; anim = 0; return; }
            world.BeginMove(); sim.Step(.5f, true); busy = true; anim = 0;
        }
        public void SelectCard(int index)
        { TouchCardInput();
            if (index < 0) return;
            if (OnlineRace) { OnlineSelect(index); return; }
            if (sim == null || busy || paused || sim.state.racers[0].finished > 0) return;
            if (index >= sim.state.racers[0].hand.Count) return;
            if (selectedCard != index) { selectedCard = index; return; }
            var playedCard = sim.state.racers[0].hand[index];
            if (sim.Play(sim.state.racers[0], index, false)) {
                TutorialCardPlayed(playedCard);
                selectedCard = -1; SaveRaceSoon(); }
            else notice = sim.message;
        }
    }
}
