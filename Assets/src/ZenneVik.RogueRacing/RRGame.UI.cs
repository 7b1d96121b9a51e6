/*
 * Draws the immediate-mode menu screens (info board, livery studio, settings tabs, obstacle
 * choice) and holds verification helpers that drive deck, pack and table rules and throw an
 * Exception on the first mismatch. Owner finds the profile's own driver in the current run, and
 * most helpers here depend on it being non-null. Screens move on by calling Go with a screen key,
 * or by setting modal to open an overlay on the current screen.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public partial class RRGame
    {
        /// <summary>
        /// Five notice-board panels; the first passes null instead of an action, and the others
        /// open help, a link, or the credits overlay.
        /// </summary>
        void ApprovedInfoUI()
        {
            Background("menu-toolwall-019");
            Image(new Rect(0,0,1920,1080),"menu-noticeboard-019");
            var ink=new Color(0.07f,0.09f,0.09f);
            Text(new Rect(650,110,620,70),"ROGUE RACING",42,ink,true);
            Text(new Rect(680,175,560,40),"I N F O R M A T I O N",20,ink,true);
            DrawMenuPanel(new Rect(225,265,430,250),"ABOUT THE GAME","A turn-based racing\ncard game.",null,ink);
            DrawMenuPanel(new Rect(720,270,420,250),"HOW TO PLAY","Plan your cards.\nPress GO. Race.",OpenHowToPlay,ink);
            DrawMenuPanel(new Rect(1190,270,390,250),"ZENNEVIK WEBSITE","News and updates  ↗",()=>Application.OpenURL("https://www.studio-site.example"),ink);
            DrawMenuPanel(new Rect(480,585,510,270),"JOIN THE DISCORD","Meet the community  ↗",()=>Application.OpenURL("https://discord.gg/INVITE_CODE"),ink);
            DrawMenuPanel(new Rect(1075,585,510,270),"CREDITS","The people behind the game  →",()=>modal="CREDITS",ink);
            if(BackButton("Back"))Go("title");
            SettingsShortcut("info");
        }
        /// <summary>
        /// Swaps in test decks to check that AddDeckCard refuses a card once its available copies
        /// or forty cards are reached, then restores the edited deck and career flag before testing
        /// pack purchase.
        /// </summary>
        public void VerifyMenuLimits()
        {
            var saved=editDeck;var savedCareer=editingCareer;
            editingCareer=false;
            editDeck=Enumerable.Repeat("Accelerate 20",Catalog.QuickCopies("Accelerate 20")).ToList();
            if(AddDeckCard("Accelerate 20"))throw new Exception("Deck exceeded available copies");
            editDeck=Enumerable.Repeat("Brake 20",40).ToList();if(AddDeckCard("Grip"))throw new Exception("Deck exceeded forty cards");
            editDeck=saved;editingCareer=savedCareer;
            // The pack's cards are expected at the end of owned, so oldOwned marks where to
            // RemoveRange the five test cards afterwards.
            int oldCash=Owner.cash,oldOwned=Owner.owned.Count;
            Owner.cash=100;
            // With a fixed seed of 417 the purchase must return five cards and leave cash at 40,
            // meaning it cost 100 − 40 = 60.
            if(CareerRules.Pack(profile,Owner,new RandomStream(417),true,"Mixed").Count!=5||Owner.cash!=40||Owner.owned.Count!=oldOwned+5)throw new Exception("Pack purchase inventory/cash mismatch");
            Owner.owned.RemoveRange(oldOwned,5);Owner.cash=oldCash;Save();
            // Only checked when the driver has zero points.
            if(Owner.points==0 && (CanDevelop("straight")||CanDevelop("recharge")))throw new Exception("Development enabled without points");
        }
        /// <summary>
        /// Null when profile, run or drivers is null, or no non-null driver has the profile's id.
        /// </summary>
        CareerDriver Owner=>profile?.run?.drivers?.FirstOrDefault(d=>d!=null&&d.id==profile.id);
        void CareerUI()
        {
            TravelCareerUI();
        }
        /// <summary>
        /// Each frame reads the selected region's colour (0 body, 1 wings, any other value
        /// accents), edits RGB by slider with alpha forced to 1, writes it back and previews it on
        /// the model.
        /// </summary>
        void LiveryUI()
        {
            Panel(new Rect(35,35,485,1000),0.96f);
            Text(new Rect(65,60,425,60),"LIVERY STUDIO",34);
            Text(new Rect(65,130,425,75),profile.onboardingPending?"Choose a team preset, edit your colours, then SAVE & USE to begin.":"Edit team colours and save your livery.",21);
            string[] labels={"BODY","WINGS / SIDEPODS","ACCENTS"};
            for(int i=0;i<3;i++)if(Button(new Rect(65,230+i*60,425,50),labels[i]))liveryRegion=i;
            Color c=liveryRegion==0?editedLivery.body:liveryRegion==1?editedLivery.wings:editedLivery.accent;
            Text(new Rect(65,440,60,35),"RED",18);c.r=GUI.HorizontalSlider(new Rect(150,450,330,30),c.r,0,1);
            Text(new Rect(65,505,75,35),"GREEN",18);c.g=GUI.HorizontalSlider(new Rect(150,515,330,30),c.g,0,1);
            Text(new Rect(65,570,75,35),"BLUE",18);c.b=GUI.HorizontalSlider(new Rect(150,580,330,30),c.b,0,1);c.a=1;
            if(liveryRegion==0)editedLivery.body=c;else if(liveryRegion==1)editedLivery.wings=c;else editedLivery.accent=c;
            world.ApplyPreview(editedLivery);
            Rect(new Rect(65,630,425,55),c);
            // The name field accepts at most 24 characters.
            liveryName=GUI.TextField(new Rect(65,715,425,50),liveryName,24);
            if(Button(new Rect(65,785,425,55),"SAVE & USE THIS LIVERY"))
            {
                // A blank or whitespace-only name is saved as "Custom".
                editedLivery.name=liveryName.Trim().Length>0?liveryName.Trim():"Custom";
                profile.livery=editedLivery.Copy();
                // The team copy is only written when Owner exists and its team index lies inside
                // the teams list.
                if(Owner!=null&&profile.run.teams!=null&&Owner.team>=0&&Owner.team<profile.run.teams.Count)profile.run.teams[Owner.team].livery=editedLivery.Copy();
                Save();notice="Team livery saved.";
                // Onboarding ends here; return stops drawing the rest of this screen for the
                // frame.
                if(profile.onboardingPending){profile.onboardingPending=false;Save();Go("tutorial-offer");return;}
            }
            // Saves under the untrimmed name, unlike SAVE & USE.
            if(Button(new Rect(65,855,425,55),"SAVE PRESET")){editedLivery.name=liveryName;data.settings.liveries.Add(editedLivery.Copy());Save();}
            // The button is disabled while onboarding, so the player cannot leave before saving a
            // livery.
            if(Button(new Rect(65,945,425,55),profile.onboardingPending?"FINISH LIVERY FIRST":"← GARAGE",!profile.onboardingPending))Go("modes");
            Panel(new Rect(560,850,1290,160),0.88f);
            // Six built-in presets, indices 0–5, laid out 210 px apart.
            for(int p=0;p<6;p++){var preset=Catalog.TeamLivery(p);if(Button(new Rect(560+p*210,855,200,65),preset.name)){editedLivery=preset;liveryName=preset.name;}}
            if(data.settings.liveries.Count>0&&Button(new Rect(1290,930,530,50),"LOAD SAVED PRESET"))
            {int next=(data.settings.liveries.FindIndex(l=>l.name==liveryName)+1)%data.settings.liveries.Count;editedLivery=data.settings.liveries[next].Copy();liveryName=editedLivery.name;}
            Text(new Rect(600,960,1200,34),"Changes update the model immediately. Your rivals use their own distinct team colours.",18,null,true);
        }
        /// <summary>
        /// Tab index picks the content drawn inside r: 0 audio, 1 display, 2 help, 3 recording
        /// options, anything else creator tools.
        /// </summary>
        void SettingsContents(int index,Rect r)
        {
            if(index==0)
            {
                // Values go into an array so one loop can draw all four sliders before they are
                // written back.
                string[] names={"MASTER","MUSIC","SOUND FX","COMMENTARY"};float[] values={data.settings.master,data.settings.music,data.settings.sfx,data.settings.commentary};
                for(int i=0;i<4;i++){Text(new Rect(r.x,r.y+i*35,160,30),names[i],18);values[i]=GUI.HorizontalSlider(new Rect(r.x+180,r.y+i*35+10,590,25),values[i],0,1);}
                // Drawing this tab marks commentary as configured even if no slider moved.
                data.settings.master=values[0];data.settings.music=values[1];data.settings.sfx=values[2];data.settings.commentary=values[3];data.settings.commentaryConfigured=true;
            }
            else if(index==1)DisplayControls(r);
            else if(index==2){if(Button(new Rect(r.x,r.y,770,58),"HOW TO PLAY"))OpenHowToPlay();if(Button(new Rect(r.x,r.y+75,770,58),"REPLAY TUTORIAL",profile!=null))BeginTutorial();}
            else if(index==3)
            {
                // Both toggles write straight to settings each frame.
                data.settings.record=GUI.Toggle(new Rect(r.x,r.y+15,770,45),data.settings.record," Record gameplay locally (optional)");
                data.settings.shareReports=GUI.Toggle(new Rect(r.x,r.y+75,770,45),data.settings.shareReports," Share completed play reports with ZenneVik (optional)");
            }
            else{Text(new Rect(r.x,r.y,850,35),"Creator tools are open during this playtest.",20);if(Button(new Rect(r.x,r.y+50,770,65),"OPEN TRACK STUDIO"))OpenTrackStudio();}
        }
        void InfoUI()
        {
            ApprovedInfoUI();
        }
        
        /// <summary>
        /// The track of the world's current simulation.
        /// </summary>
        TrackDef simTrack(){return world.simulation.track;}
        /// <summary>
        /// Deleted decorations get no object; live ones are stored by id, replacing any earlier
        /// entry.
        /// </summary>
        void MakeDecoration(Decoration d){if(!d.deleted)decorationObjects[d.id]=world.UserDecoration(d);}
        /// <summary>
        /// Objects are deactivated before Destroy because Unity delays destruction to the end of
        /// the frame, then every non-deleted decoration is recreated.
        /// </summary>
        void RebuildDecoration(){foreach(var obj in decorationObjects.Values)if(obj!=null){obj.gameObject.SetActive(false);Destroy(obj.gameObject);}decorationObjects.Clear();foreach(var d in decorations)MakeDecoration(d);}
        /// <summary>
        /// Opens the deck editor in career mode on a new list built from Owner's deck, with
        /// "career" as the back target.
        /// </summary>
        public void SetupNextDeckVerification()
        {
            editingCareer=true;
            editDeck=Owner.deck.ToList();deckBack="career";tableDraft=null;inspectedDeckCard="";notice="";Go("deck");
        }
        public void ShowUpgradeVerification(string card)
        {
            inspectedDeckCard=card;modal="UPGRADE CARD";
        }
        /// <summary>
        /// Cards laid out as loose cards plus editDeck must match owned as a multiset (sorted
        /// comparison keeps duplicates), and each same-named pile must share a page and lie within
        /// 40 units of its first card.
        /// </summary>
        public void VerifySortedTable()
        {
            BeginTableDeck();
            if(!Enumerable.Select(looseCards,c=>c.name).Concat(editDeck).OrderBy(n=>n).SequenceEqual(Owner.owned.OrderBy(n=>n)))throw new Exception("Table lost owned cards");
            foreach(var group in looseCards.GroupBy(c=>c.name))
            {
                var first=group.First();
                if(group.Any(c=>c.page!=first.page||Vector2.Distance(c.at,first.at)>40))throw new Exception("Sort failed to pile "+group.Key);
            }
        }
        void ObstacleChoiceUI()
        {
            // The obstacle belongs to the local racer at index 0; which description appears
            // depends on whether it matches Names[0], Names[1] or neither.
            Racer host=sim.state.racers[0];string kind=host.pendingChoice;
            MachinedPanel(new Rect(280,165,1360,750));
            Text(new Rect(330,195,1240,55),kind.ToUpperInvariant(),34,RRObstacles.Amber);
            CardFace(new Rect(340,300,230,370),kind,true,true,false);
            Text(new Rect(630,290,920,130),kind==RRObstacles.Names[0]?"Loose fragments cross your path. Take a slower line, or keep your pace and risk tyre damage.":kind==RRObstacles.Names[1]?"There is oil on your line. Ease through it, or spend grip to hold your pace.":"The temperature warning is on. Ease off for this move, or spend battery on extra cooling.",26);
            Text(new Rect(630,420,900,55),"GRIP "+RaceSimulation.GripText(host)+"     BATTERY "+host.energy+" / 5",22);
            for(int i=0;i<2;i++)
            {
                string label=sim.ObstacleResponse(host,i);
                // Each option is disabled when it cannot be resolved; resolving clears selection
                // and modal, saves, and stops drawing this frame.
                if(Button(new Rect(625,495+i*116,930,98),label,sim.CanResolveObstacle(host,i))){sim.ResolveObstacle(host,i);selectedCard=-1;modal="";SaveRace();return;}
            }
            Text(new Rect(340,750,1200,75),"Resolve before GO. Redraws and pit stops retain this card.\nAfter resolution it leaves this race permanently.",21,default,true);
            // Backing out clears pendingChoice without resolving the obstacle.
            if(Button(new Rect(745,835,650,52),"BACK TO PLANNING"))
            {host.pendingChoice="";modal="";SaveRace();}
        }
        public void ToggleKeepCard(int index)
        {
            // Online, the keep request is only sent when the player can act, and local state is
            // left for the server to update.
            if(OnlineRace){if(OnlineCanAct)online.Send(new OnlineRequest{op="keep",index=index});return;}
            if(sim==null||index<0||index>=sim.state.racers[0].hand.Count)return;
            // Obstacle cards are refused with a message rather than toggled.
            Racer host=sim.state.racers[0];if(RRObstacles.Is(host.hand[index])){sim.message="Obstacle cards stay automatically. Resolve before GO.";return;}
            // Choosing the kept card again releases it (−1); choosing another card moves KEEP to
            // it.
            host.lockIndex=host.lockIndex==index?-1:index;sim.driverMessages.Post(host.lockIndex<0?"Card released from KEEP.":RRStintCards.Name(host.hand[index])+" · KEEP for the next hand",1);SaveRace();
        }
    }
}
