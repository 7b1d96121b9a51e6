/*
 * Sets up and scripts the training race. New builds a simulation on a small stadium-shaped
 * circuit, resets the player's cards to a fixed deck, and calls Prepare to put the current
 * lesson's card into hand. TutorialProgress holds the lesson state stored with the race.
 * Prediction and Preview step a separate copy half a second ahead to show how far the player would
 * move. UpgradeSavedTraining caps older saves to three laps. RRTutorialPage supplies static help
 * pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
/// <summary>
/// State of a training run; `required` names the card the current lesson asks for and is empty once
/// lessons end, and New sets formatVersion to 3.
/// </summary>
[Serializable] public class TutorialProgress {
	public int formatVersion, lap, lesson;
	public bool cardDone, crashSeen, crashPlanned, recovered, waitingService;
	public int lessonTurn = 1;
	public string required = "", briefing = "welcome";
}
public static class RRTraining {
	/// <summary>
	/// Cards[i] is the card lesson i asks for and Lessons[i] its text; Prepare indexes Cards by
	/// lesson, so both arrays must stay aligned at eight entries.
	/// </summary>
	public static readonly string[] Cards = { "Accelerate 20","Brake 20","Grip","Charge 1","Boost","Draw 1","Warm-up Lap","Pit Preparation" };
	public static readonly string[] Lessons = {
		"ACCELERATION · Click Accelerate 20 to raise it, then click again to play. Blue distance boards show room to accelerate; red means your raw speed exceeds the target at that sign. Press V for an optional overhead view with a yellow movement preview.",
		"BRAKING · Play Brake 20. The number on the card is the speed you remove. Watch your speed decrease before you press GO.",
		"GRIP · Play Grip. Restore 20% grip. The continuous bar shows your reserve. Tighter turns and higher speed use more grip. Short links can keep several bends in one complex. Grip also adds a small speed bonus.",
		"BATTERY · Play Charge 1. Battery symbols are costs; FREE costs nothing. Start with three battery. Every GO adds one, carrying unspent battery up to five. Distance and clean corners do not charge it. Watch the lamps on your wheel.",
		"COMBINATION CARDS · Play Boost. It adds both speed and grip. Check the next corner before committing to GO.",
		"TACTICS · Play Draw 1. It adds a card to your NEXT hand draw, rather than immediately. GO replaces unheld cards. Right-click one to KEEP. The lit refresh control costs one battery and works only before playing cards.",
		"CARD ENDURANCE · Play Warm-up Lap. Each copy has limited uses; its top punches show what remains. Unplayed cards keep their uses. Click CARD TANK to inspect the pool. A pit restores ordinary copies, but gold 1 / RACE cards stay spent.",
		"PIT PREPARATION · Play Pit Preparation. It halves the base service from 3.6 to 1.8 seconds; restoring card uses adds a little work, and pit-lane travel still takes time at 60 km/h. It can only be used once per race. This lesson will request your pit automatically; the other cars wait while we explain the next stage."
	};
	public static TrackDef Track() {
		var pts=new List<Vector3>(); float[] lengths;
		// Centres of the four quarter-circles; they sit 44 apart in X and 20 apart in Z.
		var arcs=new[]{ new Vector3(22,0,-10), new Vector3(22,0,10), new Vector3(-22,0,10), new Vector3(-22,0,-10) };
		// Each arc has radius 8 and 17 points covering 90°. Consecutive arcs end and start 20 or
		// 44 units apart, so the gaps form the straights. Repeating the first point closes the
		// loop at 69 points, about 178 world units around.
		for (int s=0;s<4;s++) for (int i=0;i<=16;i++) { float a=(-90+s*90+i*90f/16)*Mathf.Deg2Rad; pts.Add(arcs[s]+new Vector3(8*Mathf.Cos(a),0,8*Mathf.Sin(a))); } pts.Add(pts[0]);
		lengths=new float[pts.Count];
		// lengths[i] is the cumulative world distance from the first point, so the last entry is
		// the full loop length.
		for (int i=1;i<pts.Count;i++) lengths[i]=lengths[i-1]+Vector3.Distance(pts[i-1],pts[i]);
		float length=lengths.Last();
		var corners=new List<CornerDef>(); string[] names={"Learning Bend","Grip Corner","Recovery Turn","Pit Approach"};
		// Corner c covers exactly its own arc, points c*17 to c*17+16, and is scaled onto the
		// 0..1000 lap scale. Only the first corner has a lower max of 100.
		for (int c=0;c<4;c++) corners.Add(new CornerDef { name=names[c], entry=lengths[c*17]/length*1000, exit=lengths[c*17+16]/length*1000, min=60,max=c==0?100f:140f });
		// Uses lap units of 1000 with 2 laps, so finish is 2000. Id -2 is the value New writes
		// into state.track. The start offset is a quarter of the world length.
		return RRTrackGeometry.Stock(new TrackDef { id=-2,name="Rookie Training Circuit",region="Training",laps=2,lap=1000,finish=2000,points=pts.ToArray(),lengths=lengths,length=length,startOffset=length*.25f,corners=corners.ToArray() });
	}
	public static RaceSimulation New(Profile profile) {
		// A fixed seed of 7139 keeps the scripted race repeatable. The training track is written
		// both to the save and to the simulation's track field.
		var s=RaceSimulation.New(1,3,1,profile,false,true,7139u,true); s.state.track=-2; s.state.customTrack=Track(); s.track=s.state.customTrack;
		s.state.training=new TutorialProgress { formatVersion=3 };
		// The player starts at 60 and every other car at 50, each placed 170 units further back,
		// all with full fuel.
		for(int i=0;i<s.state.racers.Count;i++){ Racer c=s.state.racers[i]; c.speed=c.targetSpeed=i==0?60:50; c.pos=-i*170; c.fuel=RaceSimulation.FuelCapacity; }
		// Empties every card pile and rebuilds the deck as the starter deck plus the four cards
		// used by the later lessons.
		Racer player=s.state.racers[0]; player.hand.Clear(); player.discard.Clear(); player.exhausted.Clear(); player.stintCards=false;
		player.deck=Catalog.PlayerStarter.Concat(new[]{"Boost","Draw 1","Warm-up Lap","Pit Preparation"}).ToList();
		// Must run before Prepare, because Prepare only picks copies with RRStintCards.Remaining
		// above 0.
		RRStintCards.Initialize(player);
		Prepare(s); return s;
	}
	public static void UpgradeSavedTraining(RaceSave state,TrackDef track) {
		// Only affects tutorial saves whose track has more than three laps; those are cut to three
		// laps with the finish moved to match.
		if (!state.tutorial || state.training==null || track.laps<=3) return;
		track.laps=3; track.finish=track.lap*3;
		// Progress is capped at lap 2; from there pit arming is cleared and a pending pit briefing
		// is dropped.
		var t=state.training; t.lap=Mathf.Min(t.lap,2);
		var player=state.racers[0];
		if (t.lap>=2) { player.pitArmed=false; if (t.briefing=="pit") t.briefing=""; }
		// A player already past the new finish is placed on it, marked finished, and taken out of
		// the pit with no requirement left.
		if (player.pos>=track.finish) { player.pos=track.finish; player.finished=1; player.pit=0; t.required=""; t.briefing=""; }
	}
	public static void Prepare(RaceSimulation sim) {
		var t=sim.state.training; var player=sim.state.racers[0];
		// Once every lesson is done, nothing more is required and the hand is left alone.
		if (t.lesson>=Cards.Length) { t.required=""; return; }
		// Battery is raised to at least 3 so the lesson card can be paid for.
		t.required=Cards[t.lesson]; t.cardDone=false; player.energy=Mathf.Max(player.energy,3); player.lockIndex=-1;
		// The current hand goes to discard first, so the scripted cards can be found in either
		// pile.
		player.discard.AddRange(player.hand); player.hand.Clear();
		// The lesson card comes first, followed by four fixed cards; a repeat such as Brake 20 in
		// lesson 1 means two copies are looked for.
		string[] scripted={ t.required,"Brake 20","Charge 1","Grip","Accelerate 20" };
		for(int s=0;s<scripted.Length;s++){
			string desired=scripted[s];
			// Takes from the deck when it holds a copy with uses left, otherwise from discard; a
			// card found in neither pile is skipped.
			var pile=player.deck.Any(n=>Catalog.BaseCardName(n)==desired && RRStintCards.Remaining(n)>0)?player.deck:player.discard;
			string c=pile.FirstOrDefault(n=>Catalog.BaseCardName(n)==desired && RRStintCards.Remaining(n)>0); if(c!=null){pile.Remove(c);player.hand.Add(c);}
		}
		// Draw runs only after the scripted cards are already in hand.
		sim.Draw(player);
	}
	public static RaceSimulation Prediction(RaceSimulation sim) {
		// Builds a new save that copies the rule versions, track, random state, turn and clock,
		// with a Copy of each racer, so stepping it does not move the live racers.
		var copy=new RaceSimulation(new RaceSave{cardRulesVersion=sim.state.cardRulesVersion,pitRulesVersion=sim.state.pitRulesVersion,
			movementRulesVersion=sim.state.movementRulesVersion,trackGeometryVersion=sim.state.trackGeometryVersion,
			trackWidthVersion=sim.state.trackWidthVersion,track=sim.state.track,customTrack=sim.state.customTrack,cornerRulesVersion=sim.state.cornerRulesVersion,randomState=sim.state.randomState,turn=sim.state.turn,clock=sim.state.clock,
			tutorial=sim.state.tutorial,realTime=sim.state.realTime,racers=sim.state.racers.Select(c=>c.Copy()).ToList()});
		copy.Step(.5f,true); return copy;
	}
	/// <summary>
	/// The player's forward gain over that half second, floored at 0; going from pos 120 to 131
	/// gives 11.
	/// </summary>
	public static float Preview(RaceSimulation sim) { return Mathf.Max(0,Prediction(sim).state.racers[0].pos-sim.state.racers[0].pos); }
}
/// <summary>
/// One help page: text fields, two example card names taken from a and b, and a focus rectangle.
/// </summary>
public sealed class RRTutorialPage {
	public string id,title,subtitle,lead,body,tip,example,card1,card2; public Rect focus;
	public RRTutorialPage(string id,string title,string subtitle,string lead,string body,string tip,string example,string a,string b,Rect focus){this.id=id;this.title=title;this.subtitle=subtitle;this.lead=lead;this.body=body;this.tip=tip;this.example=example;card1=a;card2=b;this.focus=focus;}
	public static readonly RRTutorialPage[] All = {
		new RRTutorialPage("01-playing-cards","YOUR CARDS. YOUR MOVE.","Prepare your move, then commit with GO.","Click once to inspect.\nClick again to play.","A card changes your car immediately. You can play more than one before GO, as long as you can pay the costs.","GO moves the field, discards unheld cards and deals five for your next turn. A held card counts within five.","The original card position still works for the second click.","Accelerate 20","Grip", new Rect(215,210,570,150)),
		new RRTutorialPage("02-speed","PLAN YOUR SPEED","Acceleration and braking change the pace you carry forward.","Speed stays with you.\nPlan the next corner.","Acceleration adds speed. Braking removes it. These cards change base speed; the large readout includes your grip bonus.","Each board compares raw speed at its marker: blue below the target, red above. Grip never raises the advice.","Full grip adds a 10% speed bonus. Displayed speed is capped at 240 km/h.","Accelerate 20","Brake 20", new Rect(397,98,212,87)),
		new RRTutorialPage("03-grip","READ YOUR GRIP RESERVE","The tyre-grip bar shows your reserve from 0 to 100%.","Grip is a reserve.\nKeep some in hand.","A Grip card restores 20 percentage points, up to 100%. Tyres wear progressively through a corner. Excess speed uses your reserve faster.","Wear follows how much you turn and how fast you travel. Tight sections and direction changes use more reserve.","37% grip + a standard Grip card = 57% grip.","Grip","Fresh Rubber", new Rect(193,92,137,48)),
		new RRTutorialPage("05-battery","PAY WITH BATTERY","The green symbols tell you what a card costs.","Check the cost.\nFREE means free.","The five green battery lights are your available energy. Start with three. Each GO adds one; unspent energy carries up to five. Charge cards can add more.","Distance and clean corners do not recharge. Keep some battery for braking, grip or tactics.","A standard Grip card costs one battery. Charge 1 costs none.","Charge 1","Charge", new Rect(193,140,137,47)),
		new RRTutorialPage("06-card-tank","MAKE YOUR CARDS LAST","Every copy has its own plays between pit stops.","Read the punches.\nClick CARD TANK.","Playing spends one use. Discarding without playing spends none. Eligible discards recycle when the draw pile runs out; empty copies wait for service.","Matching copies stack together. Bright = in draw; dim = already dealt. Each exposed top shows one copy's remaining uses.","Gold 1 / RACE cards stay spent after a pit stop.","Accelerate 20","Service Kit", new Rect(675,92,133,94)),
		new RRTutorialPage("07-pit-stops","PLAN YOUR PIT STOP","Use the P control to request your next available stop.","Arm the stop.\nReach the pit entry.","At entry, driving becomes automatic. Travel at 60 km/h; service restores ordinary copies and grip. In races of 3+ laps, complete one service before finishing, including through the final pit lane.","Pit Preparation halves the base service to 1.8 seconds, never the drive or card work. Gold race-only cards stay spent.","Service shuffles the restored deck; a fresh hand is dealt on exit.","Pit Preparation","Service Kit", new Rect(865,220,92,92)),
		new RRTutorialPage("08-redraw","CHANGE YOUR HAND","The circular-arrow control offers another set of options.","A lit symbol means ready.\nRefresh before playing.","Refresh costs one battery, once at the start of your hand. Right-click one card to KEEP. The light goes out after refresh or any card play.","Tactical Reset costs three battery and can replace your hand after playing. Obstacles always stay until resolved.","GO deals a new hand. Your held card counts within the normal five.","Draw 1","Tactical Reset", new Rect(36,220,92,92)),
		new RRTutorialPage("09-armed-effects","WATCH THE DASH LIGHTS","A lit symbol means an effect is armed and waiting.","Armed does not mean spent.","Miracle waits until a corner failure, then protects you once. Its dashboard light goes out when that protection is used.","Other armed cards have their own symbols. Hover a light to see what is active.","Miracle and Pit Preparation remain strictly once per race.","Miracle","Corner Rhythm", new Rect(610,105,68,80)),
		new RRTutorialPage("10-obstacles","RESOLVE THE WARNING","Amber obstacle cards must be handled before GO.","Choose your response.\nThen keep racing.","You may play useful ordinary cards first. Open the obstacle and choose how to deal with it; the response can cost pace or resources.","Obstacles cannot be discarded or redrawn away. They leave your race deck after resolution.","Debris: slow down safely, or keep pace with a disclosed 50% risk of losing 20% grip.","Debris Ahead","Oil on the Line", new Rect(210,210,220,150)),
		new RRTutorialPage("11-recovery","GET BACK ON TRACK","A missed corner costs speed, line and your next move.","Press GO to recover.\nWait for a safe gap.","If the road is clear, one GO brings the car fully back onto it. Recovery does not add forward distance or use your cards.","If another car blocks the way, you stay off track. The wheel explains the delay; try GO again when space opens.","A bigger speed mistake carries the car farther beyond the failed checkpoint.","Brake 20","Grip", new Rect(190,188,620,26))
	};
}
}
