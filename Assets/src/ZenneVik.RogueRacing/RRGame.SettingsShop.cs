/*
 * Draws the workshop settings cabinet, the card shop with its pack reveal and team development
 * screens, and the story invitation screen, and it drives the stint-mode pit animation and stint
 * help text. The settings screen lazily builds three procedural textures and a button style once,
 * then layers panels, closed drawer fronts, the one open drawer with its contents, and the front
 * rails. The shop screens call CareerRules for prices, purchases and development, and save only
 * after a rule call reports success. In stint mode, two tick methods resolve pit-lane turns,
 * either animated over PitTurnPresentationSeconds or at once. Story actions run inside
 * StoryTransaction, which snapshots the player data as JSON and restores it if saving fails.
 */
using System.Linq;
using System;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public partial class RRGame : MonoBehaviour
    {
        /// <summary>
        /// Builds a 128x128 texture whose rows blend from a at row 0 to b at row 127, with a small
        /// grey offset added to every pixel. Brushed textures get sine stripes that run almost
        /// along the rows and can darken or lighten by up to 0.025. Unbrushed textures get Perlin
        /// noise that only lightens, by at most about 0.025. Alpha stays at 1 because the added
        /// colour has zero alpha.
        /// </summary>
        Texture2D ChestTexture(Color a, Color b, bool brushed) {
            var t = new Texture2D(128, 128);
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++) {
                float lines = brushed ? Mathf.Sin(y * 11.7f + x * 0.07f) * 0.025f : Mathf.PerlinNoise(x * 0.35f, y * 0.35f) * 0.025f;
                Color c = Color.Lerp(a, b, y / 127f) + new Color(lines, lines, lines, 0);
                t.SetPixel(x, y, c);
            }
            // SetPixel only changes the CPU copy; Apply uploads it, so without it the texture
            // would draw with its default contents.
            t.Apply(); return t;
        }
        /// <summary>
        /// Unity's object-to-bool test is false for null or destroyed objects, so the three
        /// textures and the style are built together on the first call. The style copies whatever
        /// buttonStyle holds at that moment.
        /// </summary>
        void CabinetInit() {
            if (cabinetSteel) return;
            cabinetSteel = ChestTexture(new Color(.25f, .28f, .29f), new Color(.75f, .78f, .77f), true);
            cabinetPaint = ChestTexture(new Color(.065f, .085f, .09f), new Color(.17f, .205f, .21f), true);
            cabinetFelt = ChestTexture(new Color(.018f, .026f, .028f), new Color(.045f, .06f, .06f), false);
            // Closed controls use dark paint with pale text, hovered ones switch to brushed steel
            // with black text, and pressed ones show felt.
            cabinetControl = new GUIStyle(buttonStyle) { border = new RectOffset(3, 3, 3, 3), fontSize = 20 };
            cabinetControl.normal.background = cabinetPaint; cabinetControl.hover.background = cabinetSteel;
            cabinetControl.active.background = cabinetFelt;
            cabinetControl.normal.textColor = new Color(.86f, .91f, .86f);
            cabinetControl.hover.textColor = Color.black;
        }
        /// <summary>
        /// Draws a 2 px near-black frame around r, fills r with the material, then adds a
        /// translucent 2 px highlight along the top and a 3 px shadow along the bottom edge.
        /// </summary>
        void ChestPanel(Rect r, Texture2D material) {
            Rect(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), new Color(.005f, .008f, .009f));
            GUI.DrawTexture(r, material);
            Rect(new Rect(r.x, r.y, r.width, 2), new Color(.6f, .68f, .69f, .3f));
            Rect(new Rect(r.x, r.y + r.height - 3, r.width, 3), new Color(0, 0, 0, .6f));
        }
        /// <summary>
        /// Draws a 10x10 screw head centred on (x, y) with a 6x2 black slot across its middle.
        /// </summary>
        void CabinetScrew(float x, float y) {
            Rect(new Rect(x - 5, y - 5, 10, 10), new Color(.34f, .39f, .4f));
            Rect(new Rect(x - 3, y - 1, 6, 2), Color.black);
        }
        /// <summary>
        /// Draws one drawer front 80 px tall at y = front. The 6 px bar at its left lights green
        /// when i is the selected settingsDrawer. Clicking the front toggles that selection:
        /// clicking the selected drawer sets it to -1, and clicking any other selects it.
        /// </summary>
        void CabinetFace(float front, int i, string name, bool pulled) {
            ChestPanel(new Rect(405, front, 1110, 80), cabinetPaint);
            Rect(new Rect(420, front + 8, 6, 62), i == settingsDrawer ? new Color(.66f, .86f, .3f) : new Color(.22f, .29f, .28f));
            ChestPanel(new Rect(462, front + 18, 996, 38), cabinetSteel);
            Rect(new Rect(475, front + 48, 968, 8), new Color(.025f, .032f, .033f));
            ChestPanel(new Rect(775, front + 16, 370, 43), cabinetFelt);
            Text(new Rect(790, front + 21, 340, 32), name, 21, new Color(.9f, .93f, .88f), true);
            CabinetScrew(442, front + 40);
            CabinetScrew(1480, front + 40);
            // UI content scales with the fixed design canvas. Keep hit areas in that same coordinate space.
            if (!(!pulled && cabinetDrawer >= 0 && settingsOpen > 0 && new Rect(405, 235 + cabinetDrawer * 91, 1110, Mathf.SmoothStep(0, 1, settingsOpen) * (cabinetDrawer == 1 ? 480 : 185) + 80).Contains(virtualMouse)) && GUI.Button(new Rect(405, front, 1110, 80), GUIContent.none, GUIStyle.none)) {
                // The button is skipped for a closed front that lies under the open drawer's area,
                // which runs from that drawer's closed position down through its eased height plus
                // 80. The short-circuit means no button is created there, so the click reaches the
                // open drawer's contents. Example: cabinetDrawer 0, settingsOpen 1 gives the area
                // y 235 to 500, so clicks on fronts 1 (y 326) and 2 (y 417) are ignored. Pulled
                // fronts are always clickable.
                settingsDrawer = settingsDrawer == i ? -1 : i;
                if (audio != null) audio.Click();
            }
        }
        /// <summary>
        /// Draws the whole cabinet back to front, so later panels cover earlier ones. The extra
        /// height of 185 stretches the body, inner felt and base rails by the same amount.
        /// cabinetDrawer and settingsOpen are only read here.
        /// </summary>
        void SettingsUI() {
            Background("menu-toolwall-019"); CabinetInit(); float culture = 185;
            Rect(new Rect(355, 130, 1220, 660 + culture), new Color(0, 0, 0, .4f));
            ChestPanel(new Rect(370, 115, 1180, 635 + culture), cabinetPaint);
            ChestPanel(new Rect(370, 91, 1180, 43), cabinetSteel);
            GUI.DrawTexture(new Rect(390, 99, 1140, 19), cabinetFelt);
            ChestPanel(new Rect(390, 143, 1140, 76), cabinetFelt);
            Text(new Rect(415, 158, 700, 47), "ZENNEVIK  /  WORKSHOP SETTINGS", 30);
            Text(new Rect(1195, 167, 310, 35), "PULL A DRAWER TO OPEN", 16, new Color(.69f, .79f, .76f));
            GUI.DrawTexture(new Rect(382, 220, 1156, 490 + culture), cabinetFelt);
            string[] names = { "AUDIO", "DISPLAY", "GAMEPLAY", "PRIVACY", "CREATOR TOOLS" };
            // Controls drawn inside the drawers pick up the cabinet look through buttonStyle, so
            // the previous style must be put back before the screen's own back button.
            var oldStyle = buttonStyle; buttonStyle = cabinetControl;
            // joined base
            ChestPanel(new Rect(405, 710, 1110, 176), cabinetPaint);
            Text(new Rect(790, 763, 340, 48), "ZENNEVIK", 30, new Color(.38f, .48f, .47f), true);
            // Cuts eight vent slots on each side of the base, 27 px apart: the left set starts at
            // x 450 and the right set at x 1270.
            for (int t = 0; t < 8; t++) {
                Rect(new Rect(450 + t * 27, 750, 12, 80), new Color(.025f, .035f, .037f));
                Rect(new Rect(1270 + t * 27, 750, 12, 80), new Color(.025f, .035f, .037f));
            }
            // Closed fronts sit 91 px apart, at y 235, 326, 417, 508 and 599. The open drawer is
            // skipped here and drawn later, so its front can slide down over the ones below it.
            for (int i = 0; i < names.Length; i++) { float front = 235 + i * 91; if (!(i == cabinetDrawer && settingsOpen > 0)) CabinetFace(front, i, names[i], false); }
            // The drawer's height eases with SmoothStep toward 480 for DISPLAY (index 1) and 185
            // for the others. Example: settingsOpen 0.5 gives SmoothStep 0.5, so a normal drawer
            // is 92.5 px deep.
            if (cabinetDrawer >= 0 && settingsOpen > 0) {
                int i = cabinetDrawer;
                float front = 235 + i * 91;
                float height = Mathf.SmoothStep(0, 1, settingsOpen) * (i == 1 ? 480 : 185);
                Rect(new Rect(406, front, 1108, height + 5), new Color(0, 0, 0, .9f));
                // Early in the slide height - 8 is negative; Max keeps the felt at least 1 px
                // tall.
                GUI.DrawTexture(new Rect(420, front + 6, 1080, Mathf.Max(1, height - 8)), cabinetFelt);
                GUI.DrawTexture(new Rect(408, front + 4, 10, height), cabinetSteel);
                GUI.DrawTexture(new Rect(1502, front + 4, 10, height), cabinetSteel);
                // Contents are drawn only once the drawer is more than 95% open, and the group
                // clips them to the drawer. Inside the group, coordinates start at its top-left
                // corner.
                if (settingsOpen > 0.95f) { GUI.BeginGroup(new Rect(442, front + 15, 1036, i == 1 ? 450 : 160));
                    if (i == 1) {
                        // DISPLAY shows a 450 px window onto 590 px of content, and
                        // displayDrawerScroll keeps the scroll position between frames.
                        displayDrawerScroll = GUI.BeginScrollView(new Rect(0, 0, 1036, 450), displayDrawerScroll, new Rect(0, 0, 1010, 590));
                        SettingsContents(i, new Rect(26, 0, 980, 580));
                        GUI.EndScrollView();
                    } else SettingsContents(i, new Rect(26, 0, 980, 150));
                    GUI.EndGroup(); }
                // The open drawer's front is drawn last with pulled set, so it covers the
                // contents' top edge and stays clickable for closing.
                CabinetFace(front + height, i, names[i], true);
            }
            // front top and side rails
            ChestPanel(new Rect(390, 719 + culture, 1140, 26), cabinetSteel);
            // Two feet, at x 440 and 1410, each a steel cap over a felt block with a grey inset.
            for (int side = 0; side < 2; side++) {
                float x = side == 0 ? 440 : 1410;
                ChestPanel(new Rect(x, 750 + culture, 58, 25), cabinetSteel);
                ChestPanel(new Rect(x - 8, 773 + culture, 74, 51), cabinetFelt);
                Rect(new Rect(x + 14, 780 + culture, 30, 37), new Color(.2f, .24f, .24f));
            }
            buttonStyle = oldStyle;
            // Writes the settings and returns to whichever screen opened them.
            if (BackButton("Save and return")) { Save(); Go(returnScreen); }
            Text(new Rect(1020, 1034, 480, 32), "SETTINGS STAY WITH THIS INSTALLATION", 16, new Color(.65f, .76f, .72f));
            buttonStyle = oldStyle;
            // Applies the master volume on every frame this screen draws, so slider changes are
            // heard at once.
            AudioListener.volume = data.settings.master;
        }
        /// <summary>
        /// Without a career owner there is nothing to buy, so the shop sends the player back to
        /// career.
        /// </summary>
        void ShopUI() {
            if (Owner == null) { Go("career"); return; }
            Background("02-carbon-and-rubber");
            MenuBrand("CARD SHOP", $"{profile.name} · ${Owner.cash} · {Owner.deck.Count} cards in race deck");
            // The stint rules preview only sells packs, so the tab is forced even if a stale value
            // remains from before.
            if (RRStintPreview.Enabled) shopTab = "Packs";
            string[] tabs = RRStintPreview.Enabled ? new[] { "Packs" } : new[] { "Cards", "Packs", "Team development" };
            // Tabs sit 385 px apart from x 400. Changing tab resets the shared scroll so a new
            // list does not open part-way down.
            for (int i = 0; i < tabs.Length; i++) if (Choice(new Rect(400 + i * 385, 195, 365, 60), tabs[i].ToUpper(), shopTab == tabs[i])) { shopTab = tabs[i]; scroll = Vector2.zero; }
            if (shopTab == "Cards") ShopCards(); else if (shopTab == "Packs") ShopPacks(); else DevelopmentUI();
            if (BackButton("Back")) Go("career");
            // ToList gives the deck editor its own list, so edits there do not change Owner.deck
            // directly.
            if (DeckIconButton(new Rect(1710, 966, 130, 80))) { editDeck = Owner.deck.ToList(); editingCareer = true; deckBack = "career"; Go("deck"); }
        }
        /// <summary>
        /// Shows the catalogue filtered by category in a six-column grid of 258x318 cells. The
        /// scroll content is ceil(count / 6) rows tall, with a minimum of 560. Example: 13 cards
        /// gives 3 rows, which is 954 px.
        /// </summary>
        void ShopCards() {
            string[] cats = { "All", "Acceleration", "Braking", "Grip", "Resources", "Tactics" };
            for (int i = 0; i < cats.Length; i++) if (Choice(new Rect(165 + i * 265, 282, 252, 48), cats[i], shopCategory == cats[i])) { shopCategory = cats[i]; scroll = Vector2.zero; }
            var visible = Catalog.Cards.Where(c => shopCategory == "All" || c.Category == shopCategory).ToList();
            scroll = GUI.BeginScrollView(new Rect(160, 355, 1600, 565), scroll,
                new Rect(0, 0, 1550, Mathf.Max(560, Mathf.Ceil(visible.Count / 6f) * 318)), false, true);
            for (int i = 0; i < visible.Count; i++) {
                // A card is buyable only if it is in Owner.available and its matching
                // availableAfter race is not later than the current race. A card not in the list
                // gives slot -1 and stays locked.
                var c = visible[i]; int slot = Owner.available.IndexOf(c.name);
                bool unlocked = slot >= 0 && Owner.availableAfter[slot] <= profile.run.race;
                // Example: i = 7 gives column 1 and row 1, so x = 258 and y = 318.
                float x=i%6*258, y=i/6*318; Rect tile=new Rect(x+10,y,232,300); Panel(tile,.94f);
                var artFace=new Rect(x+65,y+10,124,201); CardFace(artFace,c.name,false,unlocked);
                // An invisible button over the art selects the card for the description line
                // without buying it.
                if (GUI.Button(artFace,GUIContent.none,GUIStyle.none)) shopInspected=c.name;
                Text(new Rect(x+15,y+214,222,29),$"{c.rarity} · Owned {Owner.owned.Count(o=>o==c.name)}",16,null,true);
                // The button is enabled only for unlocked cards the owner can afford while the run
                // is still going. Buy is called only on a click, and the result is saved only when
                // Buy returns true.
                if(Button(new Rect(x+22,y+251,208,40),unlocked?$"BUY ${CareerRules.Price(c.name)}":"IN PACKS",unlocked&&Owner.cash>=CareerRules.Price(c.name)&&!profile.run.ended)&&CareerRules.Buy(profile.run,Owner,c.name)){shopInspected=c.name;Save();}
            }
            // An empty shopInspected shows the hint instead of looking up a card.
            GUI.EndScrollView(); Text(new Rect(200,936,1520,43), shopInspected=="" ? "Select a card to read its full effect. Purchases use your career cash." : $"{shopInspected} · {Catalog.Card(shopInspected).description}",19,null,true);
        }
        /// <summary>
        /// Draws four pack panels 420 px apart from x 135. Each price comes from
        /// CareerRules.PackPrice. The pack's random stream is seeded from the low 32 bits of the
        /// current UTC tick count.
        /// </summary>
        void ShopPacks() {
            string[] themes={"Speed","Braking","Grip","Mixed"};
            for(int i=0;i<themes.Length;i++){string t=themes[i];float x=135+i*420;Panel(new Rect(x,310,400,560),.95f);Image(new Rect(x+125,375,150,235),"rr-card-back",ScaleMode.ScaleToFit);Text(new Rect(x+20,330,360,45),t.ToUpper()+" PACK",27,null,true);Text(new Rect(x+25,630,350,100),t=="Mixed"?"5 random cards":"3 "+t.ToLower()+" cards\n+ 2 cards from other themes",22,null,true);
             // The reveal modal opens only if the pack produced cards and the save succeeded.
             int price=CareerRules.PackPrice(t);if(Button(new Rect(x+25,770,350,65),"BUY · $"+price,Owner.cash>=price&&!profile.run.ended)){revealedPack=CareerRules.Pack(profile,Owner,new RandomStream((uint)DateTime.UtcNow.Ticks),true,t);if(revealedPack.Count>0&&Save())modal="NEW CARDS";}}
            Text(new Rect(150,895,1650,65),"Same rarity odds in every pack: 50% three Common + two Uncommon; 50% four Common + one Rare. Duplicates possible.",19,null,true);
        }
        /// <summary>
        /// Lays out up to the revealed cards 180 px apart from x 510. Closing the modal only clears
        /// modal; revealedPack is left as it is.
        /// </summary>
        void PackModal() { for(int i=0;i<revealedPack.Count;i++)CardFace(new Rect(510+i*180,325,150,244),revealedPack[i],false,true); Text(new Rect(525,620,870,115),RRStintPreview.Enabled?"These cards are now owned. Add them to your deck at the workbench, where individual copies can also be upgraded.":"These cards are now owned and can be added to your deck. New discoveries unlock in the individual card shop after the next race.",23,null,true); if(Button(new Rect(690,800,540,65),"BACK TO SHOP",true)) modal=""; }
        /// <summary>
        /// Development stays allowed while the run is live, the owner has points and the level is
        /// under a cap that rises by 5 every four races. Example: base 0 at race 5 gives a cap of 0
        /// + 5 * (5 / 4 + 1) = 10, so levels 0 to 9 can still rise.
        /// </summary>
        bool CanDevelop(string area) {
            // Keep the old points inert until the rules preview owns both systems.
            if (RRStintPreview.Enabled) return false;
            var team = profile.run.teams[Owner.team]; int level = area == "straight" ? team.straight : team.recharge;
            int baseCost = area == "straight" ? team.baseStraight : team.baseRecharge;
            return !profile.run.ended && Owner.points > 0 && level < baseCost + 5 * (profile.run.race / 4 + 1);
        }
        /// <summary>
        /// Each area shows tier level / 5 and lights level % 5 of the five bars. Example: level 7
        /// shows TIER 1 with two bars lit.
        /// </summary>
        void DevelopmentUI() {
            Panel(new Rect(310, 310, 1300, 590), .96f);
            Text(new Rect(365,350,1190,125),"Spend championship points to develop both team cars. This lowers your standings and starting grid position. Each five points earns +5% in that area. Available between any races. The development cap increases each four-race group.",25);
            var team = profile.run.teams[Owner.team];
            for (int i = 0; i < 2; i++) {
                string area = i == 0 ? "straight" : "recharge"; int level = i == 0 ? team.straight : team.recharge;
                float y = 520 + i * 155; Text(new Rect(370,y,710,45),$"{(i==0?"STRAIGHT-LINE SPEED":"BATTERY RECHARGE")} · TIER {level / 5}",25);
                for (int t=0;t<5;t++) Rect(new Rect(370+t*112,y+62,100,17),t<level%5?new Color(.68f,.9f,.45f):new Color(.12f,.21f,.26f));
                // The label checks the reasons in order: preview recharge, allowed, run ended, no
                // points, then cap. Develop runs only on a click of an enabled button, and a save
                // follows only on success.
                if (Button(new Rect(1070,y+15,470,65),
                    (RRStintPreview.Enabled && area == "recharge") ? "NOT USED IN THIS RULES TEST" : CanDevelop(area) ? "SPEND 1 STANDING POINT" : profile.run.ended ? "CAREER COMPLETE" : Owner.points < 1 ? "NO POINTS AVAILABLE" : "GROUP CAP REACHED", CanDevelop(area)) && CareerRules.Develop(profile.run, Owner, area)) Save();
            }
            Text(new Rect(370,838,1160,40),"Available championship points: "+Owner.points,22,null,true);
        }
        // Stint mode can receive successive service + green-lap plans without pressing GO between
        // them. The shared racer is on a lane locator, so keep animating that fixed trajectory for
        // the full planned pre-pit approach and repeated turns; do not accelerate it into a teleport.
        bool TickSmoothPitJourney(float dt) {
            // Returns false when this animated path does not apply, so the caller handles the
            // frame its usual way.
            if (sim==null||!sim.StintCards||sim.state.online||sim.state.realTime||!busy) return false;
            var racer=sim.state.racers[0];
            var before=world.previous;
            // The journey continues while racer 0 is in the pit now or was in the pit in the
            // previous presented state.
            if(racer.pit<=0&&(before==null||before.Count==0||before[0].pit<=0)) return false;
            // On the first frame of a journey that began outside the pit, the race is saved as a
            // checkpoint before any pit turn resolves.
            if (anim==0f&&before!=null&&before.Count>0&&before[0].pit==0) SaveRace();
            anim+=dt;
            // When a turn's presentation time is used up and the racer is still in the lane, the
            // next turn is resolved at once. The leftover time then carries into the new turn so
            // the motion does not stall. Example: anim is 0.03 s past the limit and a new turn
            // starts, so anim restarts at 0.03.
            if(anim>=PitTurnPresentationSeconds) {
                float overflow=anim-PitTurnPresentationSeconds;
                if (racer.pit>0&&!sim.Complete&&!wheelHistoryOpen) {
                    int turn=sim.state.turn;
                    // busy is cleared before Resolve, so busy together with a higher turn number
                    // afterwards shows that a new turn began.
                    busy=false;
                    Resolve(true);
                    if (busy&&sim.state.turn>turn) anim=overflow; else { busy=false;world.PresentContinuousTurn(dt,1f); SaveRace(); return true; }
                } else { world.PresentContinuousTurn(dt,1f); busy=false; SaveRace(); return true; }
            }
            // Shows the current turn at the fraction of its presentation time already elapsed.
            world.PresentContinuousTurn(dt,anim/PitTurnPresentationSeconds); return true;
        }

        /// <summary>
        /// Starts a fresh career through CareerRules.Begin, gives the owner $500 and opens the
        /// shop.
        /// </summary>
        public void StintReviewShop() { CareerRules.Begin(profile, 3); Owner.cash=500; Go("shop"); }
        /// <summary>
        /// Sets screen directly instead of calling Go and opens the upgrade modal on a Grip card in
        /// a copy of the deck.
        /// </summary>
        public void StintReviewUpgrade() { editingCareer=true; editDeck=Owner.deck.ToList(); inspectedDeckCard="Grip"; screen="deck"; modal="UPGRADE CARD"; }
        /// <summary>
        /// Returns its own stint-rules text for indices 0, 1, 4, 5, 6 and 11. Index 2 is
        /// HelpCopy[2] with one sentence removed, 9 and 10 add an online note, and every other
        /// index returns HelpCopy unchanged.
        /// </summary>
        string StintHelp(int index)=>index==0?@"Card endurance is your race resource. Start a Single Race, a career, or the two-lap cockpit tutorial.

Click a card once to raise it and again to play. Each physical copy has a limited number of plays between pits. Bright punch marks show remaining uses. Play affordable cards, then press GO or Space. Right-click to hold one card.

Start with three battery. Each new hand turn adds one, capped at five. The wheel's CARD TANK shows cards still in draw and the fraction of ordinary uses remaining. Click it to inspect the stacked pool.

Once in the pit lane, the whole field advances automatically until you rejoin. Escape pauses; returning to the menu keeps your last autosaved checkpoint.

Track Design Studio supports detached sections, moving and rotating selected chunks, and up to two over/under crossings.":index==2?HelpCopy[2].Replace(" A clean whole corner complex earns one battery.",""):(index==9||index==10)?HelpCopy[index]+"\n\nOnline uses the same card endurance and battery rules. Resource revision 4 qualifying remains valid for this update; earlier bests remain in track history. The shop sells packs only. A driver in the pit lane locks in automatically while the other driver still has planning time.":index==1?@"Every physical copy has its own use allowance. Playing it consumes one use; discarding an unplayed card consumes none. GO discards unheld cards and refills your normal five-card hand. Right-click to hold one card.

When the draw pile runs out, shuffle unused discards together with played copies that still have uses. Finish drawing across that boundary. Fully spent copies wait outside the draw pool until service. You can receive fewer than five cards if too few usable copies remain. Draw-card bonuses still apply.

Start with three battery. Each new turn adds one, carrying unspent energy up to five. Distance, time and clean corners no longer recharge automatically. The large Charge costs one and restores three (net +2); small Charge remains free for +1. New starting decks contain one large and two small Charges. Refresh costs one battery at the start of a hand, before playing any cards. Tactical Reset costs three and can be used later. Both preserve your held card.

Basic +20 / −20 and small-charge copies have six uses. Most powerful copies have two; Grip and ±40 have three. Read the count on each card.":index==4?@"Card endurance replaces fuel. The wheel shows your draw-pile count and remaining-use gauge. Click CARD TANK to inspect all usable copies. No separate fuel tank can run dry. Races of three laps or more require one completed pit service. If it is still owed on the final lap, pit entry is armed automatically. You can finish through the lane: the 60 km/h travel and completed service still count. The indicator under the minimap shows whether your stop is owed. Two-lap races have no required stop.

The measured pit route runs at 60 km/h. Service takes 3.6 seconds plus 0.04 seconds per ordinary card use restored. Pit Preparation halves the base service to 1.8 seconds, never the drive through or card work. Traffic can add waiting.

Service restores ordinary copies, including your held card, gathers and shuffles the deck, and deals a fresh hand on exit. Gold-bordered race-only cards stay spent. Grip is restored too.

Once you enter the pit lane, movement runs continuously and the whole field advances automatically until you rejoin. Stops remain for service and traffic. Escape still pauses. Different teams use separate service positions; teammates share a bay and merge only when clear.":index==5?@"Ordinary cards run out of uses for this stint, then return at a completed pit service. Their bottom line shows remaining / maximum uses.

Gold-bordered cards marked 1 / RACE are special. They do not return through a pit or Service Kit. This includes Miracle, Pit Preparation, Last Push, Emergency Reserve, Pit Lane Charge, Service Kit and Risk Assessment.

Service Kit restores one use to one exhausted ordinary copy and places it in discard for the next shuffle. Service Kit itself remains once per race.

Obstacle rules are unchanged: resolve them before GO; they cannot be discarded or repaired away.":index==6?@"New careers start with Hybrid 25: eight +20 acceleration, seven −20 braking, seven Grip, one large Charge and two small Charges. Existing careers keep their decks. Single Race still offers random developed decks.

The shop now sells packs only: Speed, Braking and Grip packs cost $80; a fully mixed five-card pack costs $60.

Use the deck table to arrange cards, inspect your deck and test a stint. Select a copy and choose UPGRADE SELECTED.

For $60, upgrade a copy once: add one use per stint, OR improve its effect where supported. Basic acceleration and braking change from 20 to 30 km/h; Grip changes from 20% to 30%. Battery costs stay unchanged.

A copy cannot take both upgrades or be upgraded repeatedly. The hard maximum is seven uses, and race-only cards cannot gain uses. Other copies remain unchanged.

Career cash and online cash are separate. Team development is unavailable while that system is redesigned; previous upgrade records are preserved but give no racing bonus.":index==11?@"Place separate sections anywhere on the table. Shift-click connected pieces, then LOCK SECTION to keep them together. Click any member to select or drag its saved group. UNLOCK SECTION restores individual editing. R rotates while held; Escape cancels. Undo also restores locks.

Either end can connect after rotation: race direction follows the start/pit assembly. The road shape stays the same. The five start/pit pieces always move together. Save unfinished drafts freely; Test Drive and submission require one connected loop.

Up to two crossovers are allowed. Drop onto another road using four different ports, then choose OVER or UNDER. Select LANDSCAPED HILL + LIT TUNNEL for grass slopes, concrete entrances and steady lighting. Otherwise use an exposed bridge. Routes remain separate. Keep crossings away from the start/pits; Test Drive checks ramps and headroom.

EXAMPLE LOOP cycles through bridge, tunnel, two-crossing and ordinary layouts. Your circuit stays private until approved and published.":HelpCopy[index];
        /// <summary>
        /// Resolves one turn per tick while the player's racer is in the pit lane and nothing is
        /// animating, paused or open in a modal. Checking busy keeps the next turn from starting
        /// before the last one has finished.
        /// </summary>
        void TickAutomaticPit(float dt) {
            // Parked cars are passive. Only a racer that actually drove into the lane may advance the field.
            if (sim==null||!sim.StintCards||sim.state.online||sim.state.realTime||sim.state.racers[0].pit<=0||paused||busy||modal!=""||wheelHistoryOpen) return;
            Resolve(true);
        }
        /// <summary>
        /// The preview button appears only when no story evening is pending and fewer than 16 races
        /// have been run.
        /// </summary>
        void StoryPilotControls() {
            if (!RRStoryPilot.Active) return;
            if (!RRStory.Pending(profile.run) && profile.run.race < 16&&Button(new Rect(710,885,500,55),"NEXT EVENING (PREVIEW)",true)) RRStoryPilot.Advance(this);
        }
        /// <summary>
        /// rh is the share of the texture's height needed to fill r at full texture width. At rh of
        /// 1 or less the top part is shown; above 1 a centred column of width 1 / rh is shown, so
        /// the picture keeps its shape. Example: a 400x600 rect on a 1000x2000 texture gives rh
        /// 0.75, so the top 75% is shown.
        /// </summary>
        void InvitationArt(Rect r,string art) {
            var tex=StoryPicture(art);if(tex==null)return;float rh=r.height/r.width*tex.width/tex.height;
            // Reveal a different vertical part of the same portrait only; never stretch its aspect ratio.
            if(rh<=1f)GUI.DrawTextureWithTexCoords(r,tex,new Rect(0,1-rh,1,rh));else {float rw=1/rh;GUI.DrawTextureWithTexCoords(r,tex,new Rect((1-rw)/2,0,rw,1));}
            // The team caption band appears only on tall portraits whose art RRStoryUniforms
            // supports. It shows the other driver's team on the top row and the player's team
            // below.
            if (r.height>600&&RRStoryUniforms.Supports(art)) {
                // Accidental display launches can lack an active career; do not turn art selection into an error dialog.
                if (profile?.run!=null) { var team=RRStoryUniforms.Clothes(profile,RRStoryUniforms.Other(profile,art));var mine=RRStoryUniforms.Clothes(profile,profile.run.drivers.FirstOrDefault(d=>d.id==profile.id));Rect(new Rect(r.x,r.yMax-68,r.width,68),new Color(.015f,.025f,.03f,.88f));
                    TeamEmblem(new Rect(r.x+15,r.yMax-57,22,22),team.team,team.trim);Text(new Rect(r.x+46,r.yMax-59,r.width-56,27),$"{team.driver} · {team.team}",16,Color.white);
                    TeamEmblem(new Rect(r.x+15,r.yMax-29,22,22),mine.team,mine.trim);Text(new Rect(r.x+46,r.yMax-31,r.width-56,27),$"You · {mine.team}",16,Color.white); }
            }
        }
        /// <summary>
        /// Prepares the pending evening and enters the story screen only after the save succeeds,
        /// with the preview, incident and scroll state reset.
        /// </summary>
        public void OpenStory() {
            if(profile?.run==null||!RRStory.Pending(profile.run)){Go("career");return;}RRStory.Prepare(profile);
            if(!Save())return;storyPreview="";storyIncident=false;storyScroll=Vector2.zero;Go("story");
        }
        /// <summary>
        /// If action returns false, nothing is restored and false is returned. If the save fails,
        /// the data is rebuilt from the JSON snapshot and profile is found again by id, so it
        /// points into the restored data and not the discarded object.
        /// </summary>
        bool StoryTransaction(Func<bool>action) {
            // Dialogue and gift only commit together with the improved bond and finished evening.
            string backup=JsonUtility.ToJson(data);string id=profile.id;
            if(!action())return false;
            if(Save()){storyScroll=Vector2.zero;return true;}
            data=JsonUtility.FromJson<PlayerData>(backup);profile=data.profiles.First(p=>p.id==id);return false;
        }
        /// <summary>
        /// Both story choices go through the transaction, so a failed save undoes the choice in
        /// memory as well.
        /// </summary>
        public void CommitStoryInvitation(){StoryTransaction(()=>RRStory.Select(profile,storyPreview));}
        public void ChooseStoryResponse(int choice){StoryTransaction(()=>RRStory.Respond(profile,choice));}
        /// <summary>
        /// Nothing happens while a reward is pending. An unanswered incident switches the view to
        /// it first, and only then does finishing the evening commit and return to career.
        /// </summary>
        public void ContinueStory() {
            var s=profile.run.story;if(s.rewardPending)return;
            if(s.incident!=""&&s.incidentReply==""){storyIncident=true;storyScroll=Vector2.zero;return;}
            if(StoryTransaction(()=>RRStory.Finish(profile)))Go("career");
        }
    }
}
