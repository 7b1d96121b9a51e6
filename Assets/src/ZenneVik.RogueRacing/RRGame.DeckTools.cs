/*
 * Draws corner cues and the race HUD, runs the legacy deck editor, lays out and pages the card
 * table, buys card upgrades, and runs practice test stints. Corner cue textures are drawn
 * procedurally once and cached in cornerCueTextures; CornerHint and CornerGlyph draw them and
 * CornerHUD calls both. The deck screens all read and change the shared editDeck list, with
 * AddDeckCard enforcing the copy and 40-card limits. BuySelectedUpgrade snapshots the player data
 * so a failed save can be rolled back. StartTestStint stores the current simulation and
 * presentation, UpdateTestStint decides when the stint ends, and ReturnFromTestStint puts the
 * stored values back.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
public partial class RRGame:MonoBehaviour{
    /// <summary>
    /// Cache key: glyph adds 10, bold adds 4 only when not a glyph, and direction adds 1 if
    /// negative, else 2. A bold right chevron is 6 and a left glyph is 11, so all six variants get
    /// distinct keys; direction 0 shares the right-facing texture.
    /// </summary>
    Texture2D CornerCueTexture(int direction,bool glyph,bool bold=false){
        int key=(glyph?10:bold?4:0)+(direction<0?1:2);
        Texture2D texture;
        if(cornerCueTextures.TryGetValue(key,out texture))return texture;
        texture=new Texture2D(96,96,TextureFormat.RGBA32,false);
        texture.filterMode=FilterMode.Bilinear;texture.wrapMode=TextureWrapMode.Clamp;
        Color[] pixels=new Color[96*96];
        List<Vector2> path=new List<Vector2>();
        // The glyph is a 33-point curve running from (.25,.15) to (.73,.80) in unit texture space,
        // then an arrowhead that goes out from the end point, back to it, and out again.
        if(glyph){for(int i=0;i<=32;i++){float u=i/32f;path.Add(new Vector2(.25f+.48f*u*u,.15f+.65f*u));}
            Vector2 mouth=path[path.Count-1];path.Add(mouth+new Vector2(-.24f,-.02f));path.Add(mouth);path.Add(mouth+new Vector2(-.03f,-.24f));
        }else{path.Add(new Vector2(.28f,.18f));path.Add(new Vector2(.72f,.50f));path.Add(new Vector2(.28f,.82f));}
        for(int y=0;y<96;y++)for(int x=0;x<96;x++){
            // Samples each pixel centre in 0..1 space. Mirroring x for negative directions lets
            // one right-facing path also draw the left-facing cue.
            Vector2 point=new Vector2((x+.5f)/96f,(y+.5f)/96f);if(direction<0)point.x=1f-point.x;
            float distance=10f;
            // Distance to the polyline: project the point onto each segment, clamp to its ends,
            // and keep the smallest distance. The start value 10 is larger than any distance
            // inside the unit square.
            for(int i=1;i<path.Count;i++){Vector2 segment=path[i]-path[i-1];float amount=Mathf.Clamp01(Vector2.Dot(point-path[i-1],segment)/segment.sqrMagnitude);distance=Mathf.Min(distance,(point-path[i-1]-segment*amount).magnitude);}
            // The constant is the stroke half-width. Multiplying by 96 gives a ramp about one
            // pixel wide for anti-aliasing: with bold .16, a distance of .15 gives alpha .96, and
            // .17 or more gives 0.
            float alpha=Mathf.Clamp01(((glyph?.055f:bold?.16f:.053f)-distance)*96f);
            pixels[y*96+x]=new Color(1,1,1,alpha);
        }
        // Apply uploads the pixels; the cached texture is reused on every later call with the same
        // key.
        texture.SetPixels(pixels);texture.Apply();cornerCueTextures[key]=texture;return texture;
    }
    /// <summary>
    /// Splits a speed step count into bold chevrons, one per 5 steps, and plain chevrons for the
    /// remainder. For -7 steps that is (1,2); the sign is dropped.
    /// </summary>
    public static Vector2Int CornerHintCounts(int steps){int speed=Mathf.Abs(steps);return new Vector2Int(speed/5,speed%5);}
    void CornerHint(Vector2 center,int direction,int steps,float size,Color colour){
        // A turn direction of 0 draws nothing, and the local playtest setting can hide all hints.
        if(direction==0 || (RRLocalPlaytest.Enabled && data.settings.testHideHints))return;
        // Zero speed steps shows the single curved glyph instead of chevrons.
        if(steps==0){CornerGlyph(center,direction,size,colour);return;}
        int copies=CornerHintCounts(steps).x+CornerHintCounts(steps).y;
        // Spacing is capped at 120/copies, so the row never gets wider than 120 px. With size 44
        // and 3 copies the gap is min(26.4, 40) = 26.4.
        float gap=Mathf.Min(size*.6f,120f/copies);Color old=GUI.color;GUI.color=colour;
        // Chevrons are centred on center.x, each one gap wide and size tall. The first
        // CornerHintCounts.x copies use the bold texture.
        for(int i=0;i<copies;i++)GUI.DrawTexture(new Rect(center.x+(i-(copies-1)*.5f)*gap-gap*.5f,center.y-size*.5f,gap,size),CornerCueTexture(direction,false,i<CornerHintCounts(steps).x));
        GUI.color=old;
    }
    void CornerGlyph(Vector2 center,int direction,float size,Color color){Color old=GUI.color;GUI.color=color;GUI.DrawTexture(new Rect(center.x-size*.5f,center.y-size*.5f,size,size),CornerCueTexture(direction,true));GUI.color=old;}
    void CornerHUD(){
        // With the minimap preview on, the tower UI replaces this HUD completely.
        if(RRMinimapPreview.Enabled){RaceTowerUI();return;}
        // racers[0] is taken as the local player throughout.
        Racer me=sim.state.racers[0];
        RRGuidanceCue cue=RRRaceGuidance.Resolve(sim.track,me,sim.ProgressiveCorners);
        CornerDef current=cue.corner;
        // When the cue is not a corner, gear and turn stay 0, giving the green colour and the
        // STRAIGHT label.
        int gear=cue.IsCorner?CornerSpeedSteps(sim.Effective(me),current):0;
        int turn=cue.IsCorner?CornerDirection(sim.track,current):0;
        // Negative speed steps are red, positive ones blue, and zero green.
        Color ok=gear<0?new Color32(255,105,105,255):gear>0?new Color32(118,207,255,255):new Color32(196,247,121,255);
        string note=turn<0?"LEFT":turn>0?"RIGHT":"STRAIGHT";
        var table=sim.state.racers.OrderByDescending(r=>r.pos).ToList();
        // Shows three rows starting one place above the player, clamped so the window stays inside
        // the table. With 8 racers and the player last (index 7), first = clamp(6,0,5) = 5, so
        // rows 5 to 7 are shown.
        int first=Mathf.Clamp(table.IndexOf(me)-1,0,Mathf.Max(0,table.Count-3));
        // A negative position counts as 0. With a 1000 m lap and pos 2500 this gives lap 3, capped
        // at the track's lap count.
        int lap=Mathf.Min(sim.track.laps,Mathf.FloorToInt(Mathf.Max(0,me.pos)/sim.track.lap)+1);
        string title=cue.IsCorner ? current.name.ToUpper()+" · "+note : cue.Label;
        // In presentation 1 the HUD is hidden once the view turns more than 55 to either side.
        if(presentation==1 && Mathf.Abs(world.look)>55)return;
        if(presentation==1){
            HaloText(0,.33f,330,title,17,Color.white);
            HaloText(0,.79f,230,cue.DistanceText,32,Color.white);
            float side=turn<0?-.26f:.26f;
            if(cue.IsCorner)CornerHint(HaloScreen(side,.61f),turn,gear,40,ok);
            // The format string shows the gap to the player with a sign, and 0 when level. The
            // player's own row shows no gap.
            for(int i=first;i<Mathf.Min(table.Count,first+3);i++){Racer r=table[i];HaloText(-.66f,.32f+(i-first)*.23f,290,$"{i+1}  {r.name} "+(r==me?"":$"{r.pos-me.pos:+0;−0;0} m"),17,r==me?Color.cyan:Color.white);}
            HaloText(.65f,.36f,245,$"LAP {lap} / {sim.track.laps}",21,Color.white);
            HaloText(.6f,.73f,180,sim.state.realTime?$"{sim.state.clock:0}s":"TURN "+sim.state.turn,17,Color.white);
            return;
        }
        if(me.miracle){Panel(new Rect(780,140,360,45),.94f);Text(new Rect(790,145,340,35),"MIRACLE ARMED",21,new Color(.55f,1,.82f),true);}
        Panel(new Rect(10,8,1900,120),.91f);Rect(new Rect(10,126,1900,2),Color.cyan);
        Text(new Rect(35,22,300,70),sim.track.name,24);
        string standings="";for(int i=first;i<Mathf.Min(table.Count,first+3);i++){Racer r=table[i];standings+=$"{i+1}  {r.name} "+(r==me?"":$"{r.pos-me.pos:+0;−0;0} m")+"\n";}
        Text(new Rect(350,18,350,100),standings,17,Color.cyan);
        Text(new Rect(720,12,480,35),title,20,default,true);
        Text(new Rect(830,53,260,55),cue.DistanceText,34,Color.white,true);
        // The chevrons sit left of the title for left turns and right of it otherwise.
        float chevron=turn<0?770:1150;if(cue.IsCorner)CornerHint(new Vector2(chevron,80),turn,gear,44,ok);
        Text(new Rect(1515,23,290,75),$"LAP {lap} / {sim.track.laps}\n"+(sim.state.realTime?$"{sim.state.clock:0.0}s":"TURN "+sim.state.turn),20);
        if(cue.IsCorner)CornerGlyph(new Vector2(1830,73),turn,55,ok);
    }
    bool AddDeckCard(string name){
        if(RRStintPreview.Enabled && RREnduranceBattery.Retired(name))return false;
        // Career decks are limited to the copies the owner holds; quick decks use the catalog's
        // copy allowance.
        int max=editingCareer?Owner.owned.Count(c=>c==name):Catalog.QuickCopies(name);
        // Fails without changing anything if the deck already has 40 cards or this card is at its
        // copy limit.
        if(editDeck.Count>=40 || editDeck.Count(c=>c==name)>=max)return false;editDeck.Add(name);return true;
    }
    void DeckCardEvent(Rect rect,string name,string origin){
        // A left press inside the card face makes it the inspected card and stores the drag start.
        // Use() consumes the event so no other control also handles the press.
        if(Event.current.type==EventType.MouseDown && Event.current.button==0 && rect.Contains(Event.current.mousePosition)){
            inspectedDeckCard=name;dragDeckCard=name;dragDeckOrigin=origin;dragDeckStart=virtualMouse;deckDragging=false;
            Event.current.Use();
        }
    }
    void LegacyDeckUI(){
        DeckWorkbench();
        // With no deck being edited yet, starts from the catalog's starter deck.
        if(editDeck==null)editDeck=Catalog.PlayerStarter;
        Text(new Rect(300,55,1320,55),"BUILD YOUR DECK",36,default,true);
        string[]groups={"All","Acceleration","Braking","Grip","Resources","Tactics"};
        // Changing category sends both pagers back to the first page.
        for(int i=0;i<groups.Length;i++)if(Choice(new Rect(225+i*245,130,237,54),groups[i],deckCategory==groups[i])){deckCategory=groups[i];scroll=scroll2=Vector2.zero;}
        Text(new Rect(460,190,1000,35),"AVAILABLE CARDS",23,default,true);
        // Outside career, each discovered card is repeated QuickCopies times, so copy counts are
        // worked out the same way as for a career's owned list.
        var owned=editingCareer?Owner.owned:profile.discoveries.SelectMany(name=>Enumerable.Repeat(name,Catalog.QuickCopies(name))).ToList();
        List<CardDef> pool=Catalog.Cards.Where(c=>(!RRStintPreview.Enabled || !RREnduranceBattery.Retired(c.name)) && (deckCategory=="All"|| c.Category==deckCategory)&&owned.Contains(c.name)).ToList();
        // scroll.y holds a page index, not a pixel offset. It is clamped to the last page, so 13
        // cards allow pages 0 to 2.
        int pagePool=Mathf.Clamp((int)scroll.y,0,Mathf.Max(0,(pool.Count-1)/6));scroll.y=pagePool;
        DeckPager(190,pool.Count,ref scroll);
        GUI.BeginGroup(rackArea);
        for(int slot=0;slot<6;slot++){int index=pagePool*6+slot;if(index>=pool.Count)break;CardDef card=pool[index];
            float x=slot*245,y=0;DeckSlot(x);
            Rect face=new Rect(x+62,y+8,120,195);CardFace(face,card.name,inspectedDeckCard==card.name,true);DeckCardEvent(face,card.name,"rack");
            int yours=editDeck.Count(c=>c==card.name), copies=owned.Count(c=>c==card.name);
            if(Button(new Rect(x+24,y+210,197,42),"+ ADD · "+yours+" in deck",yours<copies&&editDeck.Count<40))AddDeckCard(card.name);
        }GUI.EndGroup();
        Text(new Rect(460,572,1000,35),"YOUR RACE DECK",23,default,true);
        // Each card name appears once on the mat and its copy count is shown on the remove button.
        var mine=editDeck.Distinct().Where(name=>deckCategory=="All"||Catalog.Card(name).Category==deckCategory).ToList();
        int pageMine=Mathf.Clamp((int)scroll2.y,0,Mathf.Max(0,(mine.Count-1)/6));scroll2.y=pageMine;
        DeckPager(572,mine.Count,ref scroll2);
        GUI.BeginGroup(deckArea);
        for(int slot=0;slot<6;slot++){int index=pageMine*6+slot;if(index>=mine.Count)break;string name=mine[index];
            float x=slot*245,y=0;DeckSlot(x);
            Rect face=new Rect(x+62,y+8,120,195);CardFace(face,name,inspectedDeckCard==name,true);DeckCardEvent(face,name,"deck");
            // Remove drops one copy only.
            if(Button(new Rect(x+24,y+210,197,42),"− REMOVE · ×"+editDeck.Count(c=>c==name),true))editDeck.Remove(name);
        }GUI.EndGroup();
        Text(new Rect(235,905,1450,29),$"{editDeck.Count}/40 cards · minimum 5    Acceleration {editDeck.Count(c=>Catalog.Card(c).Category=="Acceleration")} · Braking {editDeck.Count(c=>Catalog.Card(c).Category=="Braking")} · Grip {editDeck.Count(c=>Catalog.Card(c).Category=="Grip")}",20);
        Text(new Rect(235,942,1450,31),inspectedDeckCard==""?"Drag cards between the rack and mat, use + / −, or select a card for details.":inspectedDeckCard+" · "+Catalog.Card(inspectedDeckCard).description,18);
        if(IconButton(new Rect(225,982,74,74),0,"Back",true)){editingCareer=false;Go(deckBack);}
        if(Button(new Rect(490,992,350,54),"RESET TO BASE DECK",true))editDeck=Catalog.PlayerStarter;
        if(editingCareer&&Button(new Rect(865,992,300,54),"CARD SHOP",true))Go("shop");
        if(Button(new Rect(1290,992,405,54),"SAVE DECK →",editDeck.Count>=5&&editDeck.Count<=40)){
            // If the career rules reject the deck, a notice is shown and the editor stays open.
            // Otherwise the quick deck stores a separate list.
            if(editingCareer){if(!CareerRules.SetDeck(Owner,editDeck)){notice="You do not own those card copies.";return;}} else profile.quickDeck=editDeck.ToList();
            editingCareer=false;Save();Go(deckBack);}
        DeckDragUI();
    }
    public void SortTable(){
        BeginTableDeck();
        // Clears any table drag that is in progress before the cards are moved.
        movingLoose=null;movingFromDeck="";tableDragging=false;
        int placed=0;
        // Cards are grouped by name and ordered by the position of their category in
        // tableCategories, then by name. Each name takes one slot.
        foreach(var group in looseCards.GroupBy(c=>c.name).OrderBy(g=>System.Array.IndexOf(tableCategories,Catalog.Card(g.Key).Category)).ThenBy(g=>g.Key)){
            int copy=0;
            // Slots fill rows of 8, 169 px apart across and 190 px down. Copies stack with a 5 px
            // and 4 px offset, up to five offsets. Slot 10 on a page larger than 10 lands at x
            // 403, y 435.
            foreach(var card in group){card.page=placed/TablePageSize;card.at=new Vector2(65+placed%8*169+System.Math.Min(copy,5)*5,245+placed%TablePageSize/8*190+System.Math.Min(copy,5)*4);copy++;}
            placed++;
        }
        tablePage=0;
    }
    void TableTools(){
        // The page count is the highest page used by any loose card plus one, and at least 1 when
        // the table is empty.
        int tablePages=System.Math.Max(1,looseCards.Select(c=>c.page+1).DefaultIfEmpty(1).Max());
        // Pulls the current page back into range if sorting or removing cards shrank the table.
        tablePage=Mathf.Clamp(tablePage,0,tablePages-1);
        if(Button(new Rect(55,843,65,40),"‹",tablePage>0))tablePage--;
        Text(new Rect(130,850,190,32),"TABLE "+(tablePage+1)+" / "+tablePages,18);
        if(Button(new Rect(320,843,65,40),"›",tablePage+1<tablePages))tablePage++;
        if(deckPickedUp){
            int deckPages=System.Math.Max(1,(editDeck.Distinct().Count(TableVisible)+23)/TablePageSize);
            if(Button(new Rect(1495,839,65,40),"‹",insidePage>0))insidePage--;
            Text(new Rect(1567,847,210,30),"DECK "+(insidePage+1)+" / "+deckPages,17,default,true);
            if(Button(new Rect(1788,839,65,40),"›",insidePage+1<deckPages))insidePage++;
        }
        if(Button(new Rect(435,988,225,65),"SORT TABLE",true))SortTable();
        if(Button(new Rect(680,988,260,65),"TEST STINT",editDeck.Count>=5 && editDeck.Count<=40))StartTestStint();
        // An upgrade costs 60 and needs a tunable card, an owned copy and enough cash. The button
        // only opens the modal; nothing is bought here.
        if(editingCareer&&Button(new Rect(960,988,470,65),"UPGRADE SELECTED · $"+60,Owner!=null&&RRCardUpgrades.CanTune(inspectedDeckCard)&&Owner.owned.Contains(inspectedDeckCard)&&Owner.cash>=60))modal="UPGRADE CARD";
    }
    void UpgradeCardUI(){
        if(RRStintPreview.Enabled){StintUpgradeUI();return;}
        MachinedPanel(new Rect(500,220,920,640));Text(new Rect(545,255,830,65),"UPGRADE ONE COPY",34);
        CardFace(new Rect(585,355,170,275),inspectedDeckCard,false,true);Text(new Rect(795,420,100,90),"→",48,Color.cyan,true);CardFace(new Rect(940,355,170,275),inspectedDeckCard+" +",false,true);
        Text(new Rect(550,660,810,65),"$60 career cash · 20 → 30 km/h · Same battery cost.\nThis copy can be upgraded once. Other copies stay unchanged.",22);
        if(Button(new Rect(545,765,290,60),"CANCEL",true))modal="";
        if(Button(new Rect(865,765,510,60),"BUY UPGRADE · $60",true))BuySelectedUpgrade();
    }
    public bool BuySelectedUpgrade(bool endurance=false){
        if(!editingCareer||Owner==null)return false;
        // Snapshots all player data as JSON, plus the profile id, the selection and the deck, so a
        // failed save can be undone.
        string backup=JsonUtility.ToJson(data),profileId=profile.id;string selected=inspectedDeckCard;var oldDeck=editDeck.ToList();
        // A card that cannot take a power upgrade always gets the endurance upgrade. The suffix
        // gives the name of the upgraded card.
        if(!RRCardUpgrades.CanPower(selected))endurance=true;string upgraded=selected+(endurance?" [Endurance]":" +");
        if(!RRCardUpgrades.Buy(profile.run,Owner,selected,endurance))return false;
        // Only the first matching copy in the edited deck is renamed.
        if(editDeck.Contains(selected))editDeck[editDeck.IndexOf(selected)]=upgraded;
        // After restoring, the profile is found again by id because deserialising creates new
        // objects.
        if(!Save()){data=JsonUtility.FromJson<PlayerData>(backup);profile=data.profiles.First(p=>p.id==profileId);editDeck=oldDeck;tableDraft=null;return false;}
        // The selection moves to the upgraded copy, and the table draft is rebuilt from the
        // changed deck.
        inspectedDeckCard=upgraded;tableDraft=null;BeginTableDeck();modal="";notice="One copy upgraded. Save & Exit keeps your edited deck.";return true;
    }
    void StintUpgradeUI(){
        MachinedPanel(new Rect(370,180,1180,730));Text(new Rect(410,210,1100,60),"UPGRADE ONE COPY",34);
        Text(new Rect(410,275,1100,70),"Choose endurance or effect. Each copy can be upgraded once; battery costs stay the same.",23);
        bool canPower=RRCardUpgrades.CanPower(inspectedDeckCard),canEndure=RRCardUpgrades.CanEndure(inspectedDeckCard);
        CardFace(new Rect(480,380,150,242),inspectedDeckCard,false,true);
        if(canEndure)CardFace(new Rect(850,380,150,242),inspectedDeckCard+" [Endurance]",false,true);
        if(canPower)CardFace(new Rect(1230,380,150,242),inspectedDeckCard+" +",false,true);
        Text(new Rect(420,650,280,60),"CURRENT COPY",20,default,true);
        Text(new Rect(770,645,330,65),"ENDURANCE\n"+RRStintCards.Maximum(inspectedDeckCard)+" → "+(RRStintCards.Maximum(inspectedDeckCard)+1)+" uses per stop",20,default,true);
        if(canPower)Text(new Rect(1140,645,350,65),inspectedDeckCard=="Grip"?"EFFECT\n20% → 30% grip":"EFFECT\n20 → 30 km/h",20,default,true);
        if(Button(new Rect(420,790,280,65),"CANCEL",true))modal="";
        if(Button(new Rect(750,790,350,65),"ADD ONE USE · $60",canEndure))BuySelectedUpgrade(true);
        if(Button(new Rect(1130,790,350,65),"IMPROVE EFFECT · $60",canPower))BuySelectedUpgrade(false);
    }
    public void StartTestStint(){
        // Does nothing while a stint is already running or when the deck is outside the 5 to 40
        // card range.
        if(testStintActive || editDeck==null || editDeck.Count<5 || editDeck.Count>40)return;
        // The JSON round-trip copies the profile, so the practice deck does not touch the real
        // one.
        Profile p=JsonUtility.FromJson<Profile>(JsonUtility.ToJson(profile));p.quickDeck=editDeck.ToList();p.quickDeckMode=1;
        // In an active career run the stint uses the run's current scheduled track; otherwise it
        // uses trackId.
        int t=editingCareer && profile.run!=null && !profile.run.ended?profile.run.schedule[profile.run.race]:trackId;
        stintPreviousSimulation=sim;stintPreviousPresentation=presentation;
        // The fixed seed gives the same starting draw on every retry, as the summary text tells
        // the player.
        sim=RaceSimulation.New(t,3,1,p,false,false,160016u,true);
        sim.state.realTime=false;
        if(editingCareer && Owner!=null && !RRStintPreview.Enabled){
            // Tiers are the team stats divided by 5 with integer division, so a stat of 12 gives
            // tier 2.
            var team=profile.run.teams[Owner.team];sim.state.racers[0].straightTier=team.straight/5;sim.state.racers[0].rechargeTier=team.recharge/5;
        }
        // Resets race UI state and switches to the race screen in presentation 1.
        testStintActive=true;stintComplete=false;stintSummary="";notice="";raceRecorded=false;paused=busy=realRunning=false;selectedCard=-1;modal="";screen="race";presentation=1;activeTutorial="";
        world.Setup(sim,p);
    }
    public void ReturnFromTestStint(){
        if(!testStintActive)return;
        // Restores the simulation and presentation stored by StartTestStint, then drops the stored
        // reference.
        world.Clear();sim=stintPreviousSimulation;presentation=stintPreviousPresentation;
        testStintActive=false;stintComplete=false;paused=busy=realRunning=false;selectedCard=-1;modal="";screen="deck";
        notice="Practice finished. Your draft and career are unchanged.";stintPreviousSimulation=null;
    }
    /// <summary>
    /// Returns true when this frame was spent on the test stint, either by leaving it or by its
    /// finished state.
    /// </summary>
    bool UpdateTestStint(){
        if(Input.GetKeyDown(KeyCode.Escape)){ReturnFromTestStint();return true;}
        if(stintComplete)return true;
        Racer me=sim.state.racers[0];
        // The stint ends at turn 13, at the finish, or on a DNF, but only once the simulation is
        // not busy.
        if(!busy && (sim.state.turn>=13 || me.finished>0 || me.dnf)){
            stintComplete=true;
            // Missing race moments count as none, so mistakes is 0.
            int mistakes=(sim.state.moments??new List<RaceMoment>()).Count(m=>m.driver==me.id && m.kind=="off_track");
            // Reports turn - 1 turns. Card uses are shown as a percentage when the stint uses the
            // battery rule, and fuel otherwise.
            stintSummary=Mathf.Max(0,me.pos).ToString("F0")+" m covered in "+(sim.state.turn-1)+" turns\n"
              +me.cardsPlayed+" cards played · "+mistakes+" off-track moments\n"
              +(sim.StintBattery ? Mathf.RoundToInt(RRStintCards.Fraction(me)*100)+"% card uses remaining · " : me.fuel.ToString("F0")+" m fuel remaining · ")
              +RaceSimulation.GripText(me)+" grip · "
              +me.energy+" battery\n\nHand: "+string.Join(", ",me.hand.Select(n=>Catalog.Card(n).name))
              +"\n\nThe same starting draw is used when you retry this deck.";
            return true;
        }
        return false;
    }
}}
