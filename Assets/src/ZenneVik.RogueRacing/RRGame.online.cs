/*
 * Runs the client side of an online race: OpenOnline adds one RROnlineClient component, and
 * ReceiveOnline applies each server reply by returning to the lobby, starting a new local
 * RaceSimulation when the match id changes, or replacing state within the same match. UpdateOnline
 * handles input and move animation each frame while OnlineRace holds, and player actions leave as
 * OnlineRequest ops, mostly gated by OnlineCanAct. onlineSession holds the current match id shared
 * by these steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public partial class RRGame
    {
        public bool OnlineRace=>online!=null&&online.active&&screen=="race"&&sim!=null&&sim.state.online;
        /// <summary>
        /// Actions need the planning phase, a live connection, no lock-in or server pause, and no
        /// move animation running.
        /// </summary>
        public bool OnlineCanAct=>OnlineRace&&online.connected&&online.view!=null&&online.view.phase=="planning"&&!online.view.locked&&!online.view.paused&&!busy;
        public void OpenOnline(){if(RRStintPreview.IsPreview){notice="This local rules test is offline. Use the published game for online play.";return;} if(online==null){online=gameObject.AddComponent<RROnlineClient>();online.game=this;}Go("online");online.Open();}
        /// <summary>
        /// Waits one frame, creates a profile named from RR_ONLINE_NAME when none exists, mutes
        /// audio, switches to windowed, saves and opens online.
        /// </summary>
        IEnumerator StartOnlineTestClient()
        {
            yield return null;
            if(profile==null)
            {
                profile=CareerRules.NewProfile(Environment.GetEnvironmentVariable("RR_ONLINE_NAME")??"Online Driver");
                data.profiles.Add(profile);
                data.active=profile.id;
            }
            data.settings.master=0;
            data.settings.music=0;
            data.settings.fullscreen=false;
            AudioListener.volume=0;
            Save();
            OpenOnline();
        }
        public void ReceiveOnline(OnlineReply reply)
        {
            // A ballot or a finished reply without a race drops any online simulation and returns
            // to the lobby.
            if(reply.phase=="ballot"||(reply.done&&reply.race==null))
            {
                if(sim!=null&&sim.state.online){sim=null;world.Clear();}
                onlineSession="";
                screen="online";
                modal="";
                paused=busy=false;
                return;
            }
            // Empty or incomplete race data also drops the online simulation; only the race and
            // results screens fall back to the lobby.
            if(string.IsNullOrEmpty(reply.match)||reply.race==null||reply.race.racers==null||reply.race.racers.Count==0)
            {
                if(sim!=null&&sim.state.online)
                {
                    sim=null;world.Clear();
                    if(screen=="online-results"||screen=="race")screen="online";
                }
                onlineSession="";return;
            }
            // A new match id rebuilds the simulation and world, resets UI state, and tells the
            // server this client has loaded.
            if(reply.match!=onlineSession)
            {
                onlineSession=reply.match; reactionTray=false; localReactionReadyAt=0;
                sim=new RaceSimulation(reply.race);
                presentation=1;series=3;raceRecorded=true;busy=paused=realRunning=false;
                selectedCard=-1;modal="";activeTutorial="";screen="race";world.Setup(sim,profile);
                online.Send(new OnlineRequest{op="loaded"});
            }
            else if(sim!=null)
            {
                // A turn advance starts the move animation; UpdateOnline clears busy after 1.25 s.
                if(reply.race.turn>sim.state.turn)
                {
                    world.BeginMove();selectedCard=-1;busy=true;anim=0;modal="";
                }
                // State is replaced wholesale by the server's, and the local random stream is
                // reset to seed 1.
                sim.state=reply.race;
                sim.random=new RandomStream(1);
                world.simulation=sim;
                // Closes the choice modal once the server shows no pending choice.
                if(sim.state.racers[0].pendingChoice==""&&modal=="CARD CHOICE")modal="";
            }
            // Results wait until the move animation ends; otherwise UpdateOnline switches later
            // via view.done.
            if(reply.done&&!busy&&screen!="online-results"){screen="online-results";modal="";paused=false;world.Clear();}
        }
        bool UpdateOnline()
        {
            if(!OnlineRace)return false;
            // Caps the step at 0.1 s, so a 0.5 s hitch advances the animation only 0.1 s.
            float delta=Mathf.Min(0.1f,Time.unscaledDeltaTime);
            // Escape first drops a selected card, and only toggles pause when nothing is selected.
            if(Input.GetKeyDown(KeyCode.Escape)) { if(selectedCard>=0)selectedCard=-1; else paused=!paused; }
            if(!paused&&modal==""&&!wheelHistoryOpen)
            {
                world.CameraInput(delta,false);
                if(Input.GetKeyDown(KeyCode.V)){presentation=presentation==1?3:1;world.view=presentation;}
                if(Input.GetKeyDown(KeyCode.Space))Resolve(false);
                if(Input.GetKeyDown(KeyCode.F))RefreshHand();
                if(Input.GetKeyDown(KeyCode.P))Pit();
                // Keys 1–9 select the first nine cards in hand.
                for(int i=0;i<Mathf.Min(9,sim.state.racers[0].hand.Count);i++) if(Input.GetKeyDown(KeyCode.Alpha1+i))SelectCard(i);
            }
            if(busy){anim+=delta;world.Tick(delta,true);if(anim>=1.25f){busy=false;world.movementBlend=1;}}else world.Tick(delta,false);
            if(online.view.done&&!busy){screen="online-results";modal="";world.Clear();}
            return true;
        }
        public bool RefreshHand()
        {
            // Online it returns true once the request is sent, without knowing the outcome;
            // offline it returns whether Refresh changed the hand.
            if(OnlineRace){if(!OnlineCanAct)return false;online.Send(new OnlineRequest{op="refresh"});selectedCard=-1;return true;}
            if(sim==null)return false;bool changed=sim.Refresh(sim.state.racers[0]);if(changed){selectedCard=-1;SaveRace();}return changed;
        }
        void OnlineReady()
        {
            if(!OnlineCanAct)return;
            // A pending obstacle choice opens its modal instead of sending ready.
            if(sim.state.racers[0].pendingChoice!=""){modal="CARD CHOICE";return;}
            online.Send(new OnlineRequest{op="ready"});selectedCard=-1;
        }
        void OnlineSelect(int index)
        {
            if(index<0||index>=sim.state.racers[0].hand.Count)return;
            // First click selects; clicking the same card again plays it, and only that second
            // step needs OnlineCanAct.
            if(selectedCard!=index){selectedCard=index;return;}
            if(!OnlineCanAct)return;
            online.Send(new OnlineRequest{op="play",index=index,card=sim.state.racers[0].hand[index]});
            selectedCard=-1;
        }
        void OnlineRaceUI()
        {
            CornerHUD();
            var v=online.view;
            Panel(RRMinimapPreview.Enabled?new Rect(300,22,1200,80):new Rect(30,22,1200,80),0.95f);
            // Deadlines are in milliseconds shown as seconds; later assignments override this, so
            // disconnected beats paused, then loading, then moving.
            string status=v.qualifying?(v.ordered?"QUALIFYING · YOUR ARRANGED DRAW ORDER":"QUALIFYING · FIRST ATTEMPT"):v.locked?"LOCKED IN · WAITING FOR OPPONENT":"HIT THE GAS · "+Math.Max(0,(v.deadline-online.EstimatedNow)/1000.0).ToString("0.0")+" s";
            if(v.phase=="moving")status="RACING";
            if(v.phase=="loading")status="WAITING FOR BOTH DRIVERS TO LOAD";
            if(v.paused)status="RECONNECTING · "+Math.Max(0,(v.reconnectDeadline-online.EstimatedNow)/1000)+" s";
            if(!online.connected)status=online.message;
            Text(new Rect(RRMinimapPreview.Enabled?320:50,42,1150,40),status,25,v.paused||v.otherLocked?Color.yellow:Color.cyan);
            // The bar shrinks over 20000 ms: 10000 ms left gives 0.5 × 1150 = 575 px.
            if(!v.qualifying&&v.phase=="planning"){Rect(new Rect(RRMinimapPreview.Enabled?320:50,90,1150*Mathf.Clamp01((v.deadline-online.EstimatedNow)/20000f),5),v.otherLocked?Color.yellow:Color.cyan);}
            if(!RRMinimapPreview.Enabled&&Button(new Rect(1600,22,280,65),"RACE MENU · Esc"))paused=!paused;
            if(!paused&&modal==""&&!wheelHistoryOpen)OnlineReactionsUI(false);
            if(v.phase=="grid")
            {
                Panel(new Rect(470,210,980,330),0.94f);
                Text(new Rect(510,235,900,70),"SIDE-BY-SIDE START",32,default,true);
                var pole=v.race.racers.First(r=>r.id==v.pole).name;
                Text(new Rect(510,325,900,60),pole+" has the quicker qualifying time and chooses their side.",24,default,true);
                // Only the pole account gets side buttons; the other driver waits.
                if(v.pole==v.account.id)
                {
                    if(Button(new Rect(530,420,390,65),"START LEFT"))online.Send(new OnlineRequest{op="side",side=0});
                    if(Button(new Rect(1000,420,390,65),"START RIGHT"))online.Send(new OnlineRequest{op="side",side=1});
                }
                else Text(new Rect(530,420,860,65),"Waiting for the starting side…",24,default,true);
            }
            if(paused)
            {
                Panel(new Rect(540,270,840,480),0.94f);
                Text(new Rect(590,300,740,60),"ONLINE RACE",32,default,true);
                Text(new Rect(590,390,740,75),"The race timer continues while this menu is open.",23,default,true);
                if(Button(new Rect(630,505,660,65),"RETURN TO RACE"))paused=false;
                // Sends leave and closes the menu; the server decides the result.
                if(Button(new Rect(630,600,660,65),v.qualifying?"ABANDON QUALIFYING":"CONCEDE RACE")){online.Send(new OnlineRequest{op="leave"});paused=false;}
            }
        }
        void OnlineAccessUI()
        {
            // Without a client or access state it opens online and skips drawing this frame.
            if(online==null||online.access==null){OpenOnline();return;}
            var a=online.access;
            Panel(new Rect(330,235,1260,640),0.96f);
            Text(new Rect(390,270,1140,65),"ONLINE PLAYTEST",32,Color.cyan,true);
            Text(new Rect(400,350,1120,85),"Qualify on three circuits, build your online deck, then race another tester.\nYour offline career and collection stay separate.",24,default,true);
            Text(new Rect(410,460,1100,110),a.message,25,default,true);
            // An outdated version only offers the download link; without a stored secret it offers
            // sign-in, otherwise check or sign-out, all disabled while access is busy.
            if(a.version!=""&&!a.Current){if(Button(new Rect(600,620,720,70),"GET THE PUBLISHED VERSION"))Application.OpenURL("https://www.studio-site.example/games/rogueracing/");}
            else if(online.secret==""){if(Button(new Rect(600,620,720,70),"SIGN IN WITH ZENNEVIK",!a.busy))a.Login();}
            else
            {
                Text(new Rect(425,590,1070,90),"Registered accounts can connect while the server is online.\nNo invitation is needed.",22,default,true);
                if(Button(new Rect(425,735,510,65),"CHECK & CONNECT",!a.busy))a.Check();
                if(Button(new Rect(985,735,510,65),"SIGN OUT",!a.busy))a.Logout();
            }
            // Leaving deactivates the client before returning to modes.
            if(BackButton("Back")){online.active=false;Go("modes");}
        }
    }
}
