/*
 * Runs a card-driven race: racers play cards from their hands to change speed, grip, battery and
 * fuel, then Step (turn-based), RealStep or LocalContinuousStep moves every car, leader first.
 * Advance handles one car's move: pit service, recovery, obstacle speed limits, Reserve to find a
 * clear distance and lane, then the active corner model, which spends grip and can start a runoff.
 * Each step shares state between these calls: the boundary snapshot taken before any car moves,
 * the reserved list of cars already moved, and the per-move timing, fuel and telemetry
 * dictionaries. Telemetry, replay moments and timing splits read that state afterwards. Non-first
 * racers are planned by PlanAI; obstacles are planned per racer, slipped into decks by lap, and
 * must be resolved before GO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace ZenneVik.RogueRacing {
#pragma warning disable CS0649
public class RaceSimulation {
	/// <summary>
	/// VerifyReactivePassing makes PassingOffset return its fallback at once. VerifyUnculledTraffic
	/// turns off the early distance cull in MovementClear, so every car is sampled along the whole
	/// move.
	/// </summary>
	public bool VerifyReactivePassing, VerifyUnculledTraffic;
	/// <summary>
	/// Per racer id, the (distance, seconds since step start) points of the current move, added by
	/// TimedCornerMove, TimedRunoff and AdvanceTimedPit. MoveCrossing interpolates them to time
	/// split, pit-entry and finish crossings. Advance removes the entry before each move.
	/// </summary>
	Dictionary<string, List<Vector2>> moveTimes = new Dictionary<string, List<Vector2>>();
	/// <summary>
	/// Fuel actually burned by a timed move. After a runoff this can differ from the change in
	/// position, so Advance uses it instead of the moved distance when it exists.
	/// </summary>
	Dictionary<string, float> moveFuel = new Dictionary<string, float>();
	/// <summary>
	/// One TurnRecord per unfinished racer for the step in progress. BeginTelemetry creates it,
	/// AddTelemetry appends to it and EndTelemetry stores and clears it. AddTelemetry quietly skips
	/// racers that have no record.
	/// </summary>
	Dictionary<string, TurnRecord> recordings = new Dictionary<string, TurnRecord>();
	/// <summary>
	/// Cards played by racers other than the first since the last EndTelemetry; the first racer's
	/// cards go to state.playedThisTurn instead.
	/// </summary>
	Dictionary<string, List<string>> pendingPlayed = new Dictionary<string, List<string>>();
	/// <summary>
	/// Pit paths keyed by racer id, entry and lane, so each visit's path is built once and then
	/// reused by every collision check.
	/// </summary>
	Dictionary<string, RRTimedPitPath> timedPitPaths = new Dictionary<string, RRTimedPitPath>();
	/// <summary>
	/// Picks a choice for an AI racer. Obstacles go to ResolveAIObstacles, a pending Risk
	/// Assessment is simply cleared, and an empty option list clears the choice so the racer is not
	/// left blocked.
	/// </summary>
	void ResolveAIChoice(Racer c){ if(string.IsNullOrEmpty(c.pendingChoice)) return; if(RRObstacles.Is(c.pendingChoice)){ ResolveAIObstacles(c); return; }
		if(c.pendingChoice=="Risk Assessment"){ c.pendingChoice=""; return; } var options=ChoiceCards(c); if(options.Count==0){ c.pendingChoice=""; return; }
		// Each option gets a fixed value by need, minus half its cost. Example: a +speed card
		// costing 2 while below 150 km/h scores 8 - 1 = 7. Switch Plan discards the chosen card,
		// so its values are negated and the least useful card is picked. The strict > keeps the
		// earliest card on ties, and the MinValue start means index 0 is picked when nothing beats
		// it.
		int best=0; float score=float.MinValue; for(int i=0;i<options.Count;i++){ var card=Catalog.Card(options[i]); float value=card.speed>0 && c.speed<150 ? 8 : card.speed<0 && c.speed>150 ? 8 : card.art=="battery" && c.energy<3 ? 10 : card.art=="grip" && GripUnits(c)<3 ? 9 : 3; value-=card.cost*0.5f; if(c.pendingChoice=="Switch Plan") value=-value; if(value>score){ score=value; best=i; } }
		ChooseCard(c,best);
	}
	/// <summary>
	/// Once a corner's accumulated strain reaches this value the car leaves the road, unless an
	/// armed Miracle absorbs it.
	/// </summary>
	private const float RunoffStrain=1.25f;
	/// <summary>
	/// From card rules version 2 on: clean corners give no battery, Lift and Coast gives battery
	/// instead of fuel, FuelStop refills the tank, and Step adds battery income each turn.
	/// </summary>
	public bool StintBattery => state.cardRulesVersion>=2;
	/// <summary>
	/// Fuel is counted in track distance: each move is capped at c.fuel and takes off the distance
	/// covered, so FuelCapacity is how far a full tank travels.
	/// </summary>
	public RaceSave state; public TrackDef track; public RandomStream random; public const float FuelCapacity = 3500; public readonly RRDriverMessages driverMessages=new RRDriverMessages();
	/// <summary>
	/// PitSpeed caps Effective during a valid pit visit and is the lane speed in AdvanceTimedPit.
	/// PitServiceSeconds is the stationary service time, halved when Pit Preparation is armed.
	/// </summary>
	public const float PitSpeed = 60; public const float PitServiceSeconds = 3.6f;
	/// <summary>
	/// Copies of all racers taken before the current step's moves. Collision and passing checks use
	/// these start poses for cars that have not moved yet.
	/// </summary>
	List<Racer> boundary;
	string latestMessage = "Choose cards, then GO. Everyone moves together.";
	/// <summary>
	/// In non-stint mode, playing one of these adds it to exhausted and removes every copy from all
	/// piles. ExpandedBlocked refuses a card once exhausted holds the same base name.
	/// </summary>
	static readonly string[] singleUse = {"Miracle","Pit Preparation","Last Push","Emergency Reserve","Pit Lane Charge","Final Lap Reserve","Service Kit","Risk Assessment"};
	/// <summary>
	/// These two can never be restored by Service Kit (see Restorable).
	/// </summary>
	public static bool StrictOnce(string n)=>n=="Miracle" || n=="Pit Preparation";
	/// <summary>
	/// A card reserved with Commitment costs one less on the turn it becomes playable, and never
	/// less than zero. Example: cost 2 committed for this turn → 1; cost 0 stays 0.
	/// </summary>
	public int CardCost(Racer c,string token){int ordinary=0, cost=Catalog.Card(token).cost; return Mathf.Max(ordinary,cost-((c.committed==token && c.commitTurn==state.turn)?1:0));}
	/// <summary>
	/// Stint tokens are restorable unless once per race. Other cards are restorable unless they are
	/// obstacles, Miracle, Pit Preparation or Service Kit itself.
	/// </summary>
	public bool Restorable(string n){ return RRStintCards.IsToken(n) ? !RRStintCards.OncePerRace(n) : !RRObstacles.Is(n) && !StrictOnce(Catalog.BaseCardName(n)) && Catalog.BaseCardName(n)!="Service Kit"; }
	/// <summary>
	/// Removes every copy with this base name from hand, deck and discard. lockIndex is cleared if
	/// the locked card goes; otherwise it moves left by the number of matches before it. Example:
	/// lock at 3 with matches at 0 and 1 → lock 1.
	/// </summary>
	void ExhaustName(Racer c,string name){if(c.stintCards)RRStintCards.ExhaustRace(c,name);else{if(c.lockIndex>=0&&c.lockIndex<c.hand.Count){if(Catalog.BaseCardName(c.hand[c.lockIndex])==name)c.lockIndex=-1;else c.lockIndex-=c.hand.Take(c.lockIndex).Count(n=>Catalog.BaseCardName(n)==name);}c.hand.RemoveAll(n=>Catalog.BaseCardName(n)==name);c.deck.RemoveAll(n=>Catalog.BaseCardName(n)==name);c.discard.RemoveAll(n=>Catalog.BaseCardName(n)==name);}}
	/// <summary>
	/// For loaded saves: creates the exhausted list and marks Miracle used from the flag or from
	/// recorded telemetry. The first racer uses state.telemetry and playedThisTurn; others use
	/// driverTelemetry. A used Miracle is then removed from all piles.
	/// </summary>
	void MigrateExpanded(Racer c){if(c.exhausted==null)c.exhausted=new List<string>();var t=c==state.racers.FirstOrDefault()?state.telemetry:state.driverTelemetry?.FirstOrDefault(d=>d.id==c.id)?.turns;if(c.miracle||(t!=null&&t.Any(x=>x.cards.Contains("Miracle")))||(c==state.racers.FirstOrDefault()&&(state.playedThisTurn?.Contains("Miracle")??false)))c.miracleUsed=true;if(c.miracleUsed)ExhaustName(c,"Miracle");}
	/// <summary>
	/// Returns "" when playable, otherwise the reason. The speed test uses targetSpeed in real
	/// time, since cards there change the target. Reservation, pending choice, Miracle and
	/// single-use checks come before the per-card rules.
	/// </summary>
	public string ExpandedBlocked(Racer c,string token){string n=Catalog.BaseCardName(token);float speed=state.realTime?c.targetSpeed:c.speed;if(c.committed==token&&c.commitTurn>state.turn)return "Reserved for next turn";if(!string.IsNullOrEmpty(c.pendingChoice))return "Finish choosing for "+c.pendingChoice;if(n=="Miracle"&&c.miracleUsed)return "Miracle already used this race";if(singleUse.Contains(n)&&c.exhausted.Any(x=>Catalog.BaseCardName(x)==n))return "Already used this race";
		// Open Road measures the gap to the next corner. Commitment and Switch Plan count
		// non-obstacle cards including themselves, so they need at least one other ordinary card.
		// The draw-pile tests use onlineDeckCount when online and known (≥0), else the local deck.
		switch(n){case "Patient Launch":return speed<100?"":"Requires speed below 100 km/h";case "Second Gear":case "Slow Charge": if(speed>=80)return "Requires speed below 80 km/h";if(n=="Slow Charge"&&c.slowChargeTurn==state.turn)return "Once per turn";break;case "Open Road": track.Next(c.pos+0.01f,out float gap);if(gap<=250)return "Needs more than 250 m to next corner";break;case "Measured Exit":if(c.perfectTurn!=state.turn-1)return "Requires a perfect entry last turn";break;case "Last Push":if(!track.OnFinalStraight(c.pos))return "Final finishing straight only";break;case "Tow Release":if(c.towTurn!=state.turn&&!NearRival(c,20,true))return "Begin turn within 20 m behind a rival";break;case "Deep Braking":case "Brake Harvest":if(speed<80)return "Requires at least 80 km/h";break;case "Settle the Car":case "Lift and Coast":if(speed<60)return "Requires at least 60 km/h";if(n=="Lift and Coast"&&c.coastTurn==state.turn)return "Once per turn";break;case "Cold Tyres":if(GripUnits(c)>1)return "Requires 20% grip or less";break;case "Warm-up Lap":if(c.pos>=track.lap)return "First lap only";break;case "Clean Rhythm":if(c.cleanRhythm)return "Already armed";break;case "Emergency Reserve":if(c.energy!=0)return "Requires zero battery";break;case "Pit Lane Charge":if(!c.pitArmed||c.pos>=track.finish-track.lap)return "Arm a planned pit first";break;case "Fuel Margin":if(c.fuel>=600)return "Requires less than 600 m fuel";break;case "Final Lap Reserve":if(c.pos<track.finish-track.lap)return "Final lap only";break;case "Steady Hands":if(speed<40)return "Requires at least 40 km/h";if(c.rhythm)return "Corner Rhythm already armed";break;case "Scout Ahead":if(c.hand.Any(x=>Catalog.Card(x).speed>0))return "Requires no acceleration cards in hand";break;case "Small Toolbox":if(c.hand.Count>2)return "Final two cards in hand only";break;case "Comeback":if(c.lostPositions<2)return "Lose two on-track positions last turn";break;case "Clear Air":if(NearRival(c,30,false))return "Requires 30 m of clear air";break;case "Service Kit":if(c.serviceKit)return "Already armed";if(!c.exhausted.Any(Restorable))return "No eligible exhausted card";break;case "Risk Assessment":if(HasObstacle(c))return "Resolve the obstacle before starting a projection";break;case "Commitment":if(c.hand.Count(x=>!RRObstacles.Is(x))<2)return "Requires another ordinary card";if(c.committed!="")return "Card already reserved";if(c.hand.Count<2)return "Requires another card in hand";break;case "Engineer Call":if((state.online&&c.onlineDeckCount>=0?c.onlineDeckCount:c.deck.Count)==0)return "Draw pile is empty";break;case "Double Stint":if(c.doubleStint>0)return "Already armed";break;case "Switch Plan":if(c.hand.Count(x=>!RRObstacles.Is(x))<2)return "Requires another ordinary card";if(c.switchTurn==state.turn)return "Once per turn";if(c.hand.Count<2)return "Requires another card";if((state.online&&c.onlineDeckCount>=0?c.onlineDeckCount:c.deck.Count)==0)return "Draw pile is empty";break;case "Team Signal":if(c.signalTurn>=state.turn)return "Already signalled";if(!state.career||!state.racers.Any(r=>r!=c&&r.team==c.team&&r.finished==0&&!r.off&&r.pit==0&&Mathf.Abs(r.pos-c.pos)<60))return "Requires active career teammate within 60 m";break;
		}return "";
	}
	/// <summary>
	/// Ahead mode looks for a rival 0.01 to range ahead, wrapping around the lap. Otherwise it uses
	/// the shorter wrapped gap in either direction. Example: lap 1000, c at 990, rival at 5 →
	/// Repeat(-985,1000)=15, so the rival is 15 ahead.
	/// </summary>
	bool NearRival(Racer c,float range,bool ahead)=>state.racers.Any(o=>o!=c&&o.finished==0&&!o.off&&o.pit==0&&(ahead?Mathf.Repeat(o.pos-c.pos,track.lap)>0.01f&&Mathf.Repeat(o.pos-c.pos,track.lap)<=range:Mathf.Min(Mathf.Repeat(o.pos-c.pos,track.lap),Mathf.Repeat(c.pos-o.pos,track.lap))<=range));
	/// <summary>
	/// Extra card effects, run by Play after cost and base speed are applied. Grip rises in
	/// GripStep units capped at MaxGrip, and battery is capped at 5. Choice cards only set
	/// pendingChoice, which ChooseCard or ResolveAIChoice settles later.
	/// </summary>
	void ExpandedEffect(Racer c,string token){string n=Catalog.BaseCardName(token);switch(n){case "Patient Launch":case "Comeback":case "Cold Tyres":c.grip=Mathf.Min(MaxGrip(c),c.grip+GripStep(c));break;case "Deep Braking":case "Settle the Car":case "Warm-up Lap":c.grip=Mathf.Min(MaxGrip(c),c.grip+2*GripStep(c));break;case "Rubber Reserve":c.grip=Mathf.Min(MaxGrip(c),c.grip+3*GripStep(c));break;case "Brake Harvest":case "Slow Charge":c.energy=Mathf.Min(5,c.energy+2);if(n=="Slow Charge")c.slowChargeTurn=state.turn;break;case "Lift and Coast":if(StintBattery)c.energy=Mathf.Min(5,c.energy+1);else c.fuel=Mathf.Min(FuelCapacity,c.fuel+150);c.coastTurn=state.turn;break;case "Clean Rhythm":c.cleanRhythm=true;break;case "Emergency Reserve":c.energy=Mathf.Min(5,c.energy+1);break;case "Pit Lane Charge":c.energy=Mathf.Min(5,c.energy+2);c.pitChargeLocked=true;break;case "Fuel Margin":case "Final Lap Reserve":c.fuel=Mathf.Min(FuelCapacity,c.fuel+(n=="Fuel Margin"?400:500));if(c.stalled){c.stalled=false;c.speed=c.targetSpeed=20;}break;case "Steady Hands":c.rhythm=true;break;case "Clear Air":c.grip=Mathf.Min(MaxGrip(c),c.grip+GripStep(c));c.energy=Mathf.Min(5,c.energy+1);break;case "Double Stint":c.doubleStint=2;break;case "Tactical Reset":DiscardOrdinaryHand(c,true);Draw(c);if(state.localRealtimeTest){c.continuousHandPlayed=false;c.continuousHandRefreshed=false;}break;case "Service Kit":case "Commitment":case "Engineer Call":case "Switch Plan":case "Risk Assessment":c.pendingChoice=n;break;case "Team Signal":c.signalTurn=state.turn+1;break;}
			if(n=="Miracle")c.miracleUsed=true;
			if(c.committed==token&&c.commitTurn==state.turn){c.committed="";c.commitTurn=-99;}
			if(n=="Switch Plan")c.switchTurn=state.turn;
			// Play has just added the token to the end of discard, so RemoveAt(last) takes it back
			// out. A full Overdrive returns as a one-use copy; a one-use copy is exhausted.
			if(!c.stintCards&&n=="Overdrive"){c.discard.RemoveAt(c.discard.Count-1);if(token=="Overdrive")c.discard.Add("Overdrive [1 use]");else c.exhausted.Add(token);}
			// After single-use cards are exhausted, offline AI racers resolve any pending choice
			// at once, so they never hold up GO.
			if(!c.stintCards&&singleUse.Contains(n)){c.exhausted.Add(n);ExhaustName(c,n);}if(!state.online&&c!=state.racers.FirstOrDefault()&&c.pendingChoice!="")ResolveAIChoice(c);}
	/// <summary>
	/// Options in the same order as ChoiceCardIndices. For Service Kit they are the restorable
	/// exhausted cards, so its index points straight into that filtered list.
	/// </summary>
	public List<string> ChoiceCards(Racer c){switch(c.pendingChoice){case "Engineer Call":return ChoiceCardIndices(c).Select(i=>c.deck[i]).ToList();case "Service Kit":return c.exhausted.Where(Restorable).ToList();case "Commitment":case "Switch Plan":return ChoiceCardIndices(c).Select(i=>c.hand[i]).ToList();default:return new List<string>();}}
	/// <summary>
	/// The option index is mapped back to a pile index through ChoiceCardIndices. For Engineer Call
	/// that means the top three deck cards, top first.
	/// </summary>
	public bool ChooseCard(Racer c,int index){ var options=ChoiceCards(c); if(index<0||index>=options.Count)return false; string card=options[index]; int pile=c.pendingChoice=="Service Kit"?index:ChoiceCardIndices(c)[index];
		// Switch Plan keeps lockIndex on the same card after the removal. Commitment locks the
		// card and reserves it for next turn, which ExpandedBlocked refuses now and CardCost
		// discounts then. In stint mode Service Kit restores one use at once; otherwise it arms a
		// restore for the next pit service. A false return leaves pendingChoice set.
		switch(c.pendingChoice){case "Engineer Call":ReceivedCard(c,card);c.deck.RemoveAt(pile);break;case "Switch Plan":c.discard.Add(c.hand[pile]);c.hand.RemoveAt(pile);if(c.lockIndex==pile)c.lockIndex=-1;else if(c.lockIndex>pile)c.lockIndex--;string draw=TakeRaceCard(c);if(draw!=null)ReceivedCard(c,draw);break;case "Commitment":c.committed=card;c.commitTurn=state.turn+1;c.lockIndex=pile;break;case "Service Kit": if(StintCards){if(!RestoreOneStintUse(c,card))return false;break;}c.serviceKit=true;c.serviceRestore=card;break;default:return false;}c.pendingChoice="";return true;}
	/// <summary>
	/// Runs at pit service: puts the armed card back from exhausted into the deck, with Overdrive
	/// returning as a one-use copy, then disarms.
	/// </summary>
	void RestoreServiceCard(Racer c){if(!c.serviceKit)return;c.serviceKit=false;if(Restorable(c.serviceRestore)&&c.exhausted.Remove(c.serviceRestore))c.deck.Add(Catalog.BaseCardName(c.serviceRestore)=="Overdrive"?"Overdrive [1 use]":c.serviceRestore);c.serviceRestore="";}
	/// <summary>
	/// Compares against the boundary snapshot. lostPositions counts on-track rivals now ahead that
	/// began at or behind this car, or 0 if either car pitted. Example: c 500→510, rival 490→520
	/// gives 1. towTurn arms Tow Release for next turn. A Commitment made this turn (commitTurn =
	/// turn+1) survives until the end of next turn.
	/// </summary>
	void ExpandedTurnEnd(){foreach(var c in state.racers){var before=boundary.First(r=>r.id==c.id);c.lostPositions=before.pit>0||c.pit>0?0:state.racers.Count(o=>o!=c&&o.pit==0&&o.finished==0&&o.pos>c.pos&&boundary.First(b=>b.id==o.id).pos<=before.pos);c.towTurn=NearRival(c,20,true)?state.turn+1:-99;if(c.commitTurn<=state.turn){c.committed="";c.commitTurn=-99;}}}
	/// <summary>
	/// Gaps are signed wrapped distances converted to world units by track.length/track.lap. cars
	/// lists every active rival with that gap.
	/// </summary>
	float PassingOffset(Racer c,float offset,float target,float fallback){if(VerifyReactivePassing)return fallback;float worldPerMetre=track.length/track.lap,room=1.16f;var cars=(boundary??state.racers).Where(o=>o.id!=c.id&&o.finished==0&&o.pit==0&&!o.off).Select(o=>new {car=o,gap=(Mathf.Repeat(o.pos-c.pos+track.lap*0.5f,track.lap)-track.lap*0.5f)*worldPerMetre}).ToList();
		// A car already wide (|offset| > 0.35) keeps its offset while any car within 3.4 sits more
		// than 0.65 away laterally, so it does not cut across a car alongside.
		if(Mathf.Abs(offset)>0.35f&&cars.Any(o=>Mathf.Abs(o.gap)<3.4f&&Mathf.Abs(o.car.lane-RRRacingLine.At(track,o.car.pos)-offset)>0.65f))return offset;
		// Target a slower car ahead, closer than a window that grows with closing speed: 5 +
		// difference × scale × 1.5, clamped to 5..18. Example: scale 1, 150 vs 146 km/h → 11. It
		// must be slower by more than 3.
		var front=cars.Where(o=>o.gap>0&&o.gap<Mathf.Clamp(5+(c.speed-o.car.speed)*worldPerMetre*1.5f,5,18)&&c.speed>o.car.speed+3).OrderBy(o=>o.gap).FirstOrDefault(); if(front==null)return fallback;
		float traffic=front.car.lane-RRRacingLine.At(track,front.car.pos); float guide=RRRacingLine.At(track,target);
		// Two slots, 1.16 either side of that car's offset, kept only if inside lane limits both
		// here and at target. They are ordered by nearness to the current offset, with 0.8 extra
		// cost for swapping sides when already offset by more than 0.25.
		foreach(float side in new[]{traffic-room,traffic+room}.Where(x=>Mathf.Abs(guide+x)<=track.LaneLimit(target)&&Mathf.Abs(RRRacingLine.At(track,c.pos)+x)<=track.LaneLimit(c.pos)).OrderBy(x=>Mathf.Abs(x-offset)+(Mathf.Abs(offset)>0.25f&&Mathf.Sign(x)!=Mathf.Sign(offset)?0.8f:0))){
			// The first slot with no other car within 3.4 and within room laterally wins.
			if(!cars.Any(o=>o.car.id!=front.car.id&&Mathf.Abs(o.gap)<3.4f&&Mathf.Abs(o.car.lane-RRRacingLine.At(track,o.car.pos)-side)<room))return side;
		}
		return fallback;
	}
	/// <summary>
	/// Returns absolute lanes for reaching target, best first; offsets are measured from the racing
	/// line. Max change is min(0.6, gap×0.1), e.g. 0.4 for a 4-unit gap. The preferred offset
	/// drifts toward the line by up to min(0.3, gap×0.065), then passing and width rules may
	/// override it.
	/// </summary>
	IEnumerable<float> LaneChoices(Racer c,float lane,float target){ float guide=RRRacingLine.At(track,target),offset=lane-RRRacingLine.At(track,c.pos),gap=Mathf.Max(0,target-c.pos)*track.length/track.lap; if(gap<0.001f)return new[]{lane}; float maxChange=Mathf.Min(0.6f,gap*0.1f),preferred=Mathf.MoveTowards(offset,0,Mathf.Min(0.3f,gap*0.065f)); preferred=PassingOffset(c,offset,target,preferred); preferred=WidthTrafficOffset(c,target,preferred);
		// A career teammate within 60 that has signalled, or that this car has signalled for, this
		// turn.
		var rival=state.career?state.racers.FirstOrDefault(o=>o!=c&&o.team==c.team&&o.finished==0&&o.pit==0&&Mathf.Abs(o.pos-c.pos)<60&&(o.signalTurn==state.turn||c.signalTurn==state.turn)):null;
		// The leading car of the pair takes +0.75 and the trailing one -0.75, so they split across
		// the track.
		if(rival!=null)preferred=c.pos>=rival.pos?0.75f:-0.75f;
		// Applied last, so an armed pit approach overrides every earlier preference.
		preferred=PitApproachOffset(c,target,preferred);
		// Each active car within 12 world units adds slots 1.1 either side of its own offset.
		var candidates=new List<float>{preferred,offset}; foreach(var o in state.racers.Where(o=>o!=c&&o.finished==0&&o.pit==0&&!o.off)){ float d=Mathf.Abs(Mathf.Repeat(o.pos-c.pos+track.lap/2,track.lap)-track.lap/2)*track.length/track.lap; if(d>12)continue; float centre=o.lane-RRRacingLine.At(track,o.pos),spacing=1.1f;candidates.Add(centre-spacing);candidates.Add(centre+spacing); }
		candidates.Add(offset-maxChange);candidates.Add(offset+maxChange);
		// Each candidate is clamped to within maxChange of the current offset, then to the lane
		// limit. Fixed-width tracks allow at least 1.55, or the current |lane| if wider, so a car
		// already wide is not snapped inward. Results are deduplicated and ranked by distance from
		// preferred plus half the distance from current.
		return candidates.Select(x=>Mathf.Clamp(guide+Mathf.Clamp(x,offset-maxChange,offset+maxChange),-(track.VariableWidth?track.LaneLimit(target):Mathf.Max(1.55f,Mathf.Abs(lane))),track.VariableWidth?track.LaneLimit(target):Mathf.Max(1.55f,Mathf.Abs(lane)))).Distinct().OrderBy(x=>Mathf.Abs(x-guide-preferred)+0.5f*Mathf.Abs(x-guide-offset)); }
	/// <summary>
	/// Fixed priorities for the expanded cards. PlanAI keeps the larger of this and its own score.
	/// </summary>
	float ExpandedAIScore(Racer c,string token,bool near){switch(Catalog.BaseCardName(token)){case "Fuel Margin":case "Final Lap Reserve":return c.fuel<Mathf.Min(1200,track.finish-c.pos+100)?70:0;case "Slow Charge":case "Emergency Reserve":case "Pit Lane Charge":return c.energy<4?55:0;case "Cold Tyres":case "Warm-up Lap":case "Rubber Reserve":return GripUnits(c)<3?25:0;case "Clean Rhythm":case "Double Stint":return near?18:0;case "Clear Air":return GripUnits(c)<4?12:0;case "Service Kit":return StintCards?25:c.pitArmed?20:0;case "Engineer Call":case "Switch Plan":return c.hand.Count<3?10:0;case "Tactical Reset":return c.hand.Count<=2?20:0;case "Team Signal":return near?5:0;default:return 0;}}
	/// <summary>
	/// Generated tracks look ahead over reach in steps of 2, wearing simulated grip by curvature,
	/// and take the lowest generated limit. min is 0.94 of that (time-budget) or 0.8. Other tracks
	/// return the next control or corner unchanged.
	/// </summary>
	public CornerDef PlanningCorner(Racer c,out float ahead){CornerDef pinned=ProgressiveCorners?NextControl(track,c.pos,out ahead,out int phase):track.Next(c.pos+0.01f,out ahead);if(!track.Generated)return pinned;float maximum=240,grip=Mathf.Max(0,c.grip-c.generatedGripCarry),reach=TimeBudgetMovement?Mathf.Max(25,c.speed*0.5f)+RRAIPersonality.BrakingBuffer(c):Mathf.Max(85,c.speed*0.65f);for(float d=0;d<=reach;d+=2){float where=c.pos+d,lane=RRRacingLine.At(track,where),limit=track.GeneratedLimit(where,grip,lane);maximum=Mathf.Min(maximum,limit);float wear=Mathf.Abs(track.GeneratedCurvature(where,lane))*2*57.29578f;grip=Mathf.Max(0,grip-wear*0.1f);}if(TimeBudgetMovement)maximum=Mathf.Min(240,maximum*RRAIPersonality.CornerCommitment(c));return new CornerDef{name=pinned.name,entry=pinned.entry,exit=pinned.exit,min=maximum*(TimeBudgetMovement?0.94f:0.8f),max=maximum};}
	/// <summary>
	/// Grip is spent fractionally through generatedGripCarry; whole units come off when carry plus
	/// use reaches an integer. Example: carry 0.6, amount 0.7 → total 1.3, one unit spent, carry
	/// 0.3. Use is capped at grip minus carry, carry resets when grip hits 0, and 1e-5 absorbs
	/// float error.
	/// </summary>
	public static float SpendGeneratedGrip(Racer c,float amount){float used=Mathf.Min(Mathf.Max(0,amount),Mathf.Max(0,c.grip-c.generatedGripCarry)),total=c.generatedGripCarry+used;int spent=Mathf.FloorToInt(total+1e-5f);c.grip=Mathf.Max(0,c.grip-spent);c.generatedGripCarry=c.grip==0?0:Mathf.Max(0,total-spent);return used;}
	/// <summary>
	/// Cuts the move into unit-length slices plus the edges of every corner complex inside it, so
	/// each slice lies wholly inside or outside one complex.
	/// </summary>
	void GeneratedCornerMove(Racer c,float start,ref float amount,List<Racer> reserved){
		if(c.cornerControl==null)c.cornerControl=new List<CornerControl>();c.runoff=null;float end=start+amount,startLane=boundary?.FirstOrDefault(x=>x.id==c.id)?.lane??c.lane,endLane=c.lane;bool trouble=false;
		int steps=Mathf.Max(1,Mathf.CeilToInt(amount));var cuts=Enumerable.Range(0,steps+1).Select(n=>Mathf.Lerp(start,end,(float)n/steps)).ToList();
		// Laps from one before the start lap up to the end lap are scanned, so edges just across a
		// lap wrap are found.
		foreach(var corner in track.generatedCorners)for(int lap=Mathf.FloorToInt(start/track.lap)-1;lap<=Mathf.CeilToInt(end/track.lap);lap++)foreach(float point in new[]{corner.entry,corner.entry+corner.span}){float absolute=point+lap*track.lap;if(absolute>start&&absolute<end)cuts.Add(absolute);}
		cuts=cuts.Distinct().OrderBy(x=>x).ToList();
		// Control is keyed "g:lap:group". It counts as clean only if first reached at or before
		// the entry. Double Stint gives one GripStep of temporary grip to each newly entered
		// complex while it lasts.
		for(int n=0;n<cuts.Count-1;n++){float from=cuts[n],to=cuts[n+1],middle=(from+to)*0.5f;if(to-from<1e-5f)continue;int group=track.GeneratedGroup(middle);if(group<0)continue;var corner=track.generatedCorners[group];int lap=Mathf.FloorToInt((middle-corner.entry)/track.lap);string key="g:"+lap+":"+group;var control=c.cornerControl.FirstOrDefault(x=>x.key==key);if(control==null){control=new CornerControl{key=key,clean=from<=corner.entry+lap*track.lap+0.001f,temporaryGrip=c.doubleStint>0?GripStep(c):0};if(c.doubleStint>0)c.doubleStint--;c.cornerControl.Add(control);}
			// The lane offset from the racing line is blended from the start lane to the reserved
			// end lane with SmoothStep, then clamped to the lane limit.
			float progress=amount>0.001f?Mathf.Clamp01((middle-start)/amount):0,lane=Mathf.Clamp(RRRacingLine.At(track,middle)+Mathf.Lerp(startLane-RRRacingLine.At(track,start),endLane-RRRacingLine.At(track,end),Mathf.SmoothStep(0,1,progress)),-track.LaneLimit(middle),track.LaneLimit(middle));
			// Speed above the generated limit is excess; the complex loses clean status once
			// excess passes 0.1.
			float curvature=track.GeneratedCurvature(middle,lane),angle=Mathf.Abs(curvature)*(to-from)*57.29578f,speed=Effective(c),limit=track.GeneratedLimit(middle,c.grip-c.generatedGripCarry,lane),excess=Mathf.Max(0,speed-limit);control.clean&=excess<=0.1f;
			float speedRatio=Mathf.Min(2,speed/Mathf.Max(1,limit));
			// A curvature sign change above 0.008 in the same complex is a reversal. It adds 2 to
			// this slice's load and 0.1 to its strain factor.
			float reverse=0;int sign=Mathf.Abs(curvature)>0.008f?Math.Sign(curvature):0;if(sign!=0){if(control.generatedSign!=0&&control.generatedSign!=sign)reverse=2;control.generatedSign=sign;}
			// Load scales with the square of speed over limit, capped at 2, so at twice the limit
			// wear is four times higher.
			float generatedLoad=(angle*0.1f+reverse)*speedRatio*speedRatio;int before=c.grip;SpendGeneratedGrip(c,generatedLoad);control.wear+=before-c.grip;
			// Strain grows by excess/20 × (angle/60 × 0.6 + reversal bonus). Example: excess 20,
			// angle 30 → 0.3.
			control.strain+=excess/20*(angle/60*0.6f+(reverse>0?0.1f:0));
			// Strain is turned into grip demand. Whole units of temporary grip are used first.
			float pressureGrip=control.strain*GripStep(c);int generatedGripUse=Mathf.FloorToInt(Mathf.Min(control.temporaryGrip,pressureGrip));control.temporaryGrip-=generatedGripUse;
			// The rest comes from permanent grip. Strain falls by the units covered, so enough
			// grip absorbs it, and each unit costs 8 km/h.
			float generatedUnits=(generatedGripUse+SpendGeneratedGrip(c,Mathf.Max(0,pressureGrip-generatedGripUse)))/GripStep(c);control.strain=Mathf.Max(0,control.strain-generatedUnits);
			if(generatedUnits>0)c.speed=Mathf.Max(20,c.speed-8*generatedUnits);
			// If strain still reaches the threshold, an armed Miracle resets it and trims raw
			// speed so Effective fits the limit. Otherwise a runoff ends the move early and breaks
			// Perfect Sequence.
			bool genericAccident=control.strain>=RunoffStrain;
			if(genericAccident){AddTelemetry(c,middle,speed);if(c.miracle){c.miracle=false;control.clean=false;control.strain=0;c.speed=Mathf.Min(c.speed,limit/GripMultiplier(c));Tell(c,"MIRACLE · CONTROL RECOVERED",3);}
			else{BeginRunoff(c,start,middle,lane,track.corners[group],excess,control.strain,ref amount,reserved);c.sequence=0;control.clean=false;return;}}
			// A slice over the limit scrubs min(8, excess × 0.18) km/h, scaled by angle/60.
			if(excess>0.1f){c.speed=Mathf.Max(20,c.speed-Mathf.Min(8,excess*0.18f)*angle/60);trouble=true;}
			float exit=corner.entry+lap*track.lap+corner.span;
			// When the slice reaches the complex exit, CleanCorner runs once (it checks awarded)
			// and the exit is logged.
			if(exit<=to+0.001f&&!control.awarded){CleanCorner(c,control);if(control.clean){c.lastCorner=StintBattery?"CLEAN COMPLEX":"CLEAN COMPLEX · +1 BATTERY";Tell(c,c.lastCorner,2);}AddTelemetry(c,exit,Effective(c));}
		}
		// Reported once per move if any slice went over the limit.
		if(trouble){c.lastCorner="CORNER LOAD · GRIP AND SPEED USED";Tell(c,c.lastCorner,2);}
		// Drops generated controls more than two laps behind the start lap.
		c.cornerControl.RemoveAll(x=>x.key.StartsWith("g:")&&int.TryParse(x.key.Split(':')[1],out int lap)&&lap<Mathf.FloorToInt(start/track.lap)-2);
	}
	/// <summary>
	/// Continuous local mode. Every 6 seconds of race clock it ends the turn, redraws hands and
	/// replans AI. Each frame speeds ease toward targets (40 down, 20 up per second), then cars
	/// move leader first by speed × dt / 3.6.
	/// </summary>
	public void LocalContinuousStep(float dt){
		// dt is kept in 0.001..0.1 so one slow frame cannot produce a huge move.
		if(!state.localRealtimeTest||state.online||state.complete)return;dt=Mathf.Clamp(dt,0.001f,0.1f);
		if(state.clock+0.0001f>=state.realDecisionClock){
			// The first decision (realDecisionClock 0) skips turn-end processing.
			if(state.realDecisionClock>0){ExpandedTurnEnd();state.turn++;foreach(var c in state.racers.Where(x=>x.finished==0)){DiscardOrdinaryHand(c,true);c.continuousHandPlayed=false;c.continuousHandRefreshed=false;Draw(c);}}
			// PlanAI reads and writes c.speed, so the target is swapped in while planning and the
			// current speed restored afterwards.
			foreach(var c in state.racers.Skip(1)){float current=c.speed;c.speed=c.targetSpeed;PlanAI(c);c.targetSpeed=c.speed;c.speed=current;}
			state.realDecisionClock=state.clock+6;
		}
		BeginTelemetry();boundary=state.racers.Select(c=>c.Copy()).ToList();
		foreach(var c in state.racers){if(c.finished>0)continue;c.wait=Mathf.Max(0,c.wait-dt);if(c.pit==0)c.speed=Mathf.MoveTowards(c.speed,c.targetSpeed,(c.targetSpeed<c.speed?40:20)*dt);Cap(c);}
		// Leader first. Each moved car joins reserved, so cars behind check against its new pose
		// rather than its start pose.
		List<Racer>reserved=new List<Racer>();foreach(var c in state.racers.OrderByDescending(c=>c.pos)){Advance(c,dt/3.6f,reserved);reserved.Add(c);}
		EndTelemetry(dt);state.clock+=dt;state.randomState=random.state;state.complete=Complete;
	}
	/// <summary>
	/// Time-budget movement needs movement rules ≥1, a generated track and progressive corners.
	/// </summary>
	public bool TimeBudgetMovement=>state.movementRulesVersion>=1&&track.Generated&&ProgressiveCorners;
	public bool TrackLimitsEnabled=>TimeBudgetMovement&&!state.online&&!state.tutorial;
	/// <summary>
	/// Finish tick plus the penalty converted at 1.8 s per tick. Example: tick 11 with 5 s → 13.78.
	/// </summary>
	public static float ClassifiedTick(Racer racer)=>racer.finishTick+racer.trackLimitPenaltySeconds/1.8f;
	/// <summary>
	/// Seconds with tick 1 as zero. Example: tick 11, penalty 5 → 10 × 1.8 + 5 = 23.
	/// </summary>
	public static float ClassifiedSeconds(Racer racer)=>Mathf.Max(0,(racer.finishTick-1)*1.8f)+racer.trackLimitPenaltySeconds;
	/// <summary>
	/// Linear interpolation in this move's (distance, time) points. Before the first point it
	/// returns the first time, past the last the last time, and the fallback when nothing was
	/// recorded.
	/// </summary>
	float MoveCrossing(Racer c,float distance,float fallback){if(!moveTimes.TryGetValue(c.id,out var points)||points.Count==0)return fallback;if(distance<=points[0].x)return points[0].y;for(int n=1;n<points.Count;n++)if(distance<=points[n].x+0.0001f)return Mathf.Lerp(points[n-1].y,points[n].y,Mathf.InverseLerp(points[n-1].x,points[n].x,distance));return points[points.Count-1].y;}
	/// <summary>
	/// Moves by a time budget of factor × 3.6 seconds, capped at the distance Reserve granted. It
	/// works in sub-steps of at most 1/60 s at the current speed, so speed scrubbed in a corner
	/// shortens the rest of the move.
	/// </summary>
	void TimedCornerMove(Racer c,float start,ref float amount,List<Racer> reserved,float factor){
		if(c.cornerControl==null)c.cornerControl=new List<CornerControl>();c.runoff=null;float maximum=Mathf.Min(track.finish,start+amount),budget=Mathf.Max(0,factor*3.6f),spent=0,progress=start;
		// Starting outside a corner adds 5% per straightTier. The lane blends from the boundary
		// lane to the lane Reserve chose.
		float powerFactor=track.InCorner(start)?1:1+0.05f*c.straightTier,fromLane=boundary?.FirstOrDefault(x=>x.id==c.id)?.lane??c.lane,toLane=c.lane;
		var path=new List<Vector2>{new Vector2(start,0)};moveTimes[c.id]=path;bool trouble=false;
		var edges=track.generatedCorners.SelectMany(d=>new[]{d.entry,d.entry+d.span}).ToArray();
		while(spent<budget-1e-5f&&progress<maximum-0.0001f){
			// Each step is bounded by remaining time and by the time to reach the distance cap.
			float rate=Mathf.Max(0.001f,c.speed*powerFactor/3.6f),step=Mathf.Min(1/60f,budget-spent,(maximum-progress)/rate),next=progress+rate*step;
			// Tolerance grows with distance so float rounding near an edge does not cause endless
			// tiny steps.
			float tolerance=Mathf.Max(0.001f,Mathf.Abs(progress)*1.2e-7f);
			// Any complex edge ahead (modulo lap) that falls before next shortens the step to end
			// exactly on it.
			foreach(float edge in edges){float distance=Mathf.Repeat(edge-progress,track.lap);if(distance<=tolerance||distance>=next-progress)continue;next=progress+distance;step=distance/rate;}
			// Stops if neither distance nor time can advance in float.
			if(next<=progress||spent+step<=spent)break;float middle=(progress+next)*0.5f;float lane=LaneAt(middle);int group=track.GeneratedGroup(middle);
			// Cumulative time per distance is kept for MoveCrossing.
			spent+=step;path.Add(new Vector2(next,spent));
			// Same per-complex control bookkeeping as GeneratedCornerMove, applied per time
			// sub-step.
			if(group>=0){var corner=track.generatedCorners[group];int lap=Mathf.FloorToInt((middle-corner.entry)/track.lap);string key="g:"+lap+":"+group;var control=c.cornerControl.FirstOrDefault(x=>x.key==key);if(control==null){control=new CornerControl{key=key,clean=progress<=corner.entry+lap*track.lap+0.001f,temporaryGrip=c.doubleStint>0?GripStep(c):0};if(c.doubleStint>0)c.doubleStint--;c.cornerControl.Add(control);}
				float curvature=track.GeneratedCurvature(middle,lane),angle=Mathf.Abs(curvature)*(next-progress)*57.29578f,speed=Effective(c),limit=track.GeneratedLimit(middle,c.grip-c.generatedGripCarry,lane);
				float speedRatio=Mathf.Min(2,speed/Mathf.Max(1,limit));
				float reverse=0;int sign=Mathf.Abs(curvature)>0.008f?Math.Sign(curvature):0;if(sign!=0){if(control.generatedSign!=0&&control.generatedSign!=sign)reverse=2;control.generatedSign=sign;}
				int before=c.grip;SpendGeneratedGrip(c,(angle*0.1f+reverse)*speedRatio*speedRatio);control.wear+=before-c.grip;
				float excess=Mathf.Max(0,speed-limit);control.clean&=excess<=0.1f;control.strain+=excess/20*(angle/60*0.6f+(reverse>0?0.1f:0));
				float pressureGrip=control.strain*GripStep(c);int generatedGripUse=Mathf.FloorToInt(Mathf.Min(control.temporaryGrip,pressureGrip));control.temporaryGrip-=generatedGripUse;
				float generatedUnits=(generatedGripUse+SpendGeneratedGrip(c,Mathf.Max(0,pressureGrip-generatedGripUse)))/GripStep(c);control.strain=Mathf.Max(0,control.strain-generatedUnits);
				if(generatedUnits>0)c.speed=Mathf.Max(20,c.speed-8*generatedUnits);
				// On runoff the departure pose lies on the planned lane path at the fraction
				// reached; TimedRunoff then spends the remaining time budget.
				if(control.strain>=RunoffStrain){AddTelemetry(c,next,speed);control.clean=false;if(c.miracle){c.miracle=false;control.strain=0;c.speed=Mathf.Min(c.speed,limit/GripMultiplier(c));Tell(c,"MIRACLE · CONTROL RECOVERED",3);}
				else{var departure=RRRacingLine.Travel(track,start,maximum,fromLane,toLane,Mathf.InverseLerp(start,maximum,next));TimedRunoff(c,start,next,LaneAt(next),departure,curvature,excess,control.strain,spent,budget,maximum,ref amount,reserved);c.sequence=0;return;}}
				if(excess>0.1f){c.speed=Mathf.Max(20,c.speed-Mathf.Min(8,excess*0.18f)*angle/60);trouble=true;}
				float exit=corner.entry+lap*track.lap+corner.span;
				if(exit<=next+0.001f&&!control.awarded){CleanCorner(c,control);if(control.clean){c.lastCorner=StintBattery?"CLEAN COMPLEX · CONTROLLED EXIT":"CLEAN COMPLEX · +1 BATTERY";Tell(c,c.lastCorner,2);}AddTelemetry(c,exit,Effective(c));}
			}progress=next;}
		// amount becomes the distance actually covered, and that distance is recorded as the fuel
		// used.
		amount=Mathf.Max(0,progress-start);moveFuel[c.id]=amount;c.lane=LaneAt(progress);if(trouble){c.lastCorner="CORNER LOAD · GRIP AND SPEED USED";Tell(c,c.lastCorner,2);}
		c.cornerControl.RemoveAll(x=>x.key.StartsWith("g:")&&int.TryParse(x.key.Split(':')[1],out int lap2)&&lap2<Mathf.FloorToInt(start/track.lap)-2);
		// Lane at distance d: SmoothStep blend of the start and end offsets from the racing line
		// across [start, maximum], clamped to the lane limit.
		float LaneAt(float d){float u=Mathf.InverseLerp(start,maximum,d);return Mathf.Clamp(RRRacingLine.At(track,d)+Mathf.Lerp(fromLane-RRRacingLine.At(track,start),toLane-RRRacingLine.At(track,maximum),Mathf.SmoothStep(0,1,u)),-track.LaneLimit(d),track.LaneLimit(d));}
	}
	/// <summary>
	/// Simulates the slide for the rest of the time budget. The car slows at a steady rate, heading
	/// drifts with curvature, and it stops on collision, empty fuel, the distance cap or end of
	/// time.
	/// </summary>
	void TimedRunoff(Racer c,float start,float gate,float lane,RRCarPose departure,float curvature,float excess,float strain,float elapsed,float total,float maximum,ref float amount,List<Racer> reserved){
		// Severity combines excess and strain past the threshold. Example: excess 55, strain 1.75
		// → 0.5 + 0.1 = 0.6, giving deceleration 10 + 12 × 0.6 = 17.2.
		float severity=Mathf.Clamp01(excess/110+(strain-RunoffStrain)*0.2f),scale=track.length/track.lap;float speed0=Mathf.Max(0,c.speed/3.6f),deceleration=Mathf.Lerp(10,22,severity);
		float position=0;float markerDistance=gate;var path=new List<Vector3>{departure.position};var headings=new List<Vector3>{departure.forward};var checkpoints=new List<float>{elapsed};float startElapsed=elapsed;Vector3 heading=departure.forward,stop=departure.position;bool crossed=false;float excursionSeconds=elapsed;
		while(elapsed<total-1e-5f&&speed0>0.001f&&position<maximum-gate-0.0001f){
			// Each tick also ends when the car would stop; distance is the average of start and
			// end speed times tick.
			float tick=Mathf.Min(1/60f,total-elapsed,speed0/deceleration),finish=Mathf.Max(0,speed0-deceleration*tick),distance=(speed0+finish)*0.5f*tick;
			// If the tick would pass the cap, the tick is solved from s = v·t − a·t²/2 to cover
			// exactly the remaining distance.
			if(distance>maximum-gate-position){distance=maximum-gate-position;tick=(speed0-Mathf.Sqrt(Mathf.Max(0,speed0*speed0-2*deceleration*distance)))/deceleration;finish=Mathf.Max(0,speed0-deceleration*tick);}
			// Fuel left after the on-road part (gate − start) bounds the slide distance.
			distance=Mathf.Min(distance,Mathf.Max(0,c.fuel-(gate-start)-position));if(distance<=0.00001f||elapsed+tick<=elapsed||position+distance<=position)break;
			// Heading turns by a share of the corner that falls from 0.18 to 0.03 as severity
			// rises, so harder slides go straighter.
			float misjudgement=curvature*distance*57.29578f*Mathf.Lerp(0.18f,0.03f,severity);
			Vector3 nextHeading=Quaternion.AngleAxis(misjudgement,Vector3.up)*heading,nextStop=stop+(heading+nextHeading).normalized*(distance*scale);
			// Above severity 0.82 the facing rotates up to 65 over the remaining time. This is the
			// spin shown by motion.spin.
			Vector3 nextForward=Quaternion.AngleAxis(severity>0.82f?Mathf.SmoothStep(0,1,Mathf.InverseLerp(startElapsed,total,elapsed+tick))*65*Mathf.Sign(lane-curvature):0,Vector3.up)*nextHeading;
			RRCarPose candidate=new RRCarPose(nextStop,nextForward);
			// Moved cars are posed between their start and new positions; unmoved cars stay at
			// their boundary pose. Any overlap stops the slide where it is.
			Vector3 overlap;bool hit=false;foreach(var other in state.racers){if(other==c||other.pit>0||other.finished>0)continue;var oldOther=boundary?.FirstOrDefault(x=>x.id==other.id)??other;bool committed=reserved.Contains(other);var pose=RRProgressiveMotion.Pose(track,oldOther.pos,committed?other.pos:oldOther.pos,oldOther.lane,committed?other.lane:oldOther.lane,oldOther.runoff,committed?other.runoff:oldOther.runoff,oldOther.off,committed?other.off:oldOther.off,(elapsed+tick)/Mathf.Max(0.001f,total));if(RRTrafficGeometry.Overlap(candidate,pose,out overlap,0.025f)){hit=true;break;}}
			if(hit){speed0=0;break;}
			elapsed+=tick;position+=distance;stop=nextStop;heading=nextHeading;
			// Slide position projected back onto track distance, kept between gate and the cap.
			markerDistance=RRProgressiveMotion.ProjectStop(track,stop,gate,Mathf.Min(maximum,gate+position));
			// The time of the first tick where the whole car lies off the road becomes the
			// excursion time.
			if(!crossed&&FullyOutsideRoad(new RRCarPose(stop,nextForward),markerDistance)){crossed=true;excursionSeconds=elapsed;}
			if(moveTimes.TryGetValue(c.id,out var sample))sample.Add(new Vector2(markerDistance,elapsed));
			path.Add(stop);headings.Add(nextForward);checkpoints.Add(elapsed);speed0=finish;
		}
		// beyond is the signed lateral distance of the stop point from the centreline, using the
		// left normal (-z,0,x).
		markerDistance=Mathf.Min(markerDistance,track.finish-0.001f);RRReplayMotion.Pose(track,markerDistance,0,out var lanePoint,out var tangent);float beyond=Vector3.Dot(stop-lanePoint,new Vector3(-tangent.z,0,tangent.x));
		var motion=new RunoffMotion{timed=true,crossedLimits=crossed,excursionSeconds=excursionSeconds,heading=departure.forward,directions=headings.ToArray(),moveSeconds=total,gateSeconds=checkpoints[0],rejoinSpeed=Mathf.Lerp(60,20,severity),times=checkpoints.ToArray(),path=path.ToArray(),gate=gate,end=markerDistance,gateLane=lane,endLane=beyond,start=departure.position,control=(departure.position+stop)*0.5f,stop=stop,spin=severity>0.82f};
		// The car becomes off with its lane set to that lateral offset; offSide comes from its
		// sign.
		c.runoff=motion;c.off=true;c.offSide=beyond<0?-1:1;c.lane=beyond;c.charge=0;c.speed=Mathf.Min(c.speed,speed0*3.6f);c.targetSpeed=c.speed;
		// Position advances only to the projected marker, while fuel pays for the on-road distance
		// plus the slide path.
		amount=Mathf.Max(0,markerDistance-start);moveFuel[c.id]=Mathf.Max(0,gate-start)+position;c.lastCorner=motion.spin?"SPIN · PRESS GO TO RECOVER":(crossed?"OFF TRACK · PRESS GO TO RECOVER":"SLIDE · PRESS GO TO RECOVER");Tell(c,c.lastCorner,3);
		if(crossed)RegisterTrackLimit(c);
	}
	/// <summary>
	/// Projects the car's half length (0.98) and half width (0.39) onto the road normal. The car is
	/// fully outside when its nearest point is beyond half width + 0.02.
	/// </summary>
	public bool FullyOutsideRoad(RRCarPose pose,float distance){RRReplayMotion.Pose(track,distance,0,out var a,out var t);Vector3 n=new Vector3(-t.z,0,t.x);float beyond=Vector3.Dot(pose.position-a,n);float extent=0.98f*Mathf.Abs(Vector3.Dot(pose.forward,n))+0.39f*Mathf.Abs(Vector3.Dot(Vector3.Cross(Vector3.up,pose.forward),n));return Mathf.Abs(beyond)-extent>track.HalfWidth(distance)+0.02f;}
	public void RegisterTrackLimit(Racer c)
	{
		if(!TrackLimitsEnabled)return;
		c.trackLimitViolations++;
		// The first two violations only warn.
		if(c.trackLimitViolations<=2){Tell(c,"TRACK LIMITS · WARNING "+c.trackLimitViolations+" / 2",3);return;}
		const int seconds=5;
		// From the third on, each adds 5 s: third → 5, fourth → 10.
		c.trackLimitPenaltySeconds+=seconds;
		Tell(c,"TRACK LIMITS · +"+seconds+" SEC · TOTAL +"+c.trackLimitPenaltySeconds+" SEC",3);
	}
	/// <summary>
	/// Turns obstacles on for an existing save. Each racer gets a seed from randomState XORed with
	/// a different multiple per index, so their plans differ.
	/// </summary>
	public void EnableObstaclesForReleasedRace(){if(state.tutorial||state.realTime||state.obstaclesEnabled)return;state.obstaclesEnabled=true;for(int i=0;i<state.racers.Count;i++)InitializeObstacles(state.racers[i],state.randomState^(uint)(-1640531527*(i+1)));}
	/// <summary>
	/// Names are shuffled. Lap 0 always gets one obstacle; the other budget − 1 go on distinct
	/// random laps from 1 to laps − 1, sorted so plan order follows laps. Each gets a 0/1 roll and
	/// a depth of 0..7.
	/// </summary>
	public void InitializeObstacles(Racer c,uint seed){if(!state.obstaclesEnabled)return;c.obstacles=new ObstacleState();var random=new RandomStream(seed);var names=RRObstacles.Names.ToList();random.Shuffle(names);int budget=RRObstacles.Budget(track);var laps=Enumerable.Range(1,Mathf.Max(0,track.laps-1)).ToList();random.Shuffle(laps);var chosen=new List<int>{0}; chosen.AddRange(laps.Take(budget-1));chosen.Sort();for(int i=0;i<budget;i++)c.obstacles.plan.Add(new ObstacleOffer{card=names[i],lap=chosen[i],roll=random.Range(2),depth=random.Range(8)});IntroduceObstacles(c);}
	/// <summary>
	/// Due obstacles go into the deck at depth from its end, which TakeRaceCard draws first. Depth
	/// is taken modulo min(8, deck + 1), so it always fits. Example: deck 3, depth 6 → 6 % 4 = 2 →
	/// index 1, two cards down.
	/// </summary>
	public void IntroduceObstacles(Racer c){if(!state.obstaclesEnabled||c.obstacles==null||c.finished>0||c.pos>=track.finish)return;int lap=Mathf.Clamp(Mathf.FloorToInt(Mathf.Max(0,c.pos)/track.lap),0,track.laps-1);foreach(var offer in c.obstacles.plan.Where(o=>!o.added&&!o.resolved&&o.lap<=lap)){int depth=offer.depth%Mathf.Min(8,c.deck.Count+1);c.deck.Insert(c.deck.Count-depth,offer.card);offer.added=true;}}
	public bool HasObstacle(Racer c)=>c.hand.Any(RRObstacles.Is)||RRObstacles.Is(c.pendingChoice);
	public string ObstacleGoBlock(Racer c)=>c.finished<=0&&!c.dnf&&!c.off&&c.pit<=0&&HasObstacle(c)?"Resolve the amber obstacle card before GO.":"";
	/// <summary>
	/// At most one obstacle per turn, and none while one is still held.
	/// </summary>
	bool CanReceiveObstacle(Racer c)=>!HasObstacle(c)&&(c.obstacles==null||c.obstacles.drawnTurn!=state.turn);
	void ReceivedCard(Racer c,string card){c.hand.Add(card);if(RRObstacles.Is(card)){if(c.obstacles==null)c.obstacles=new ObstacleState();c.obstacles.drawnTurn=state.turn;}}
	/// <summary>
	/// Draws the last card the racer may receive; obstacles that cannot be received yet stay in the
	/// deck. If none is found, the discard is recycled under the deck and the search repeats.
	/// Returns null when nothing can be drawn.
	/// </summary>
	string TakeRaceCard(Racer c){bool allow=CanReceiveObstacle(c);int index=c.deck.FindLastIndex(n=>allow||!RRObstacles.Is(n));if(index<0&&c.discard.Count>0){var recycled=c.discard.ToList();c.discard.Clear();RecycleRaceCards(c,recycled);c.deck.InsertRange(0,recycled);index=c.deck.FindLastIndex(n=>allow||!RRObstacles.Is(n));}if(index<0)return null;string card=c.deck[index];c.deck.RemoveAt(index);return card;}
	void DiscardOrdinaryHand(Racer c,bool keepLocked){
		// Keeps obstacles and, if asked, the locked card, and recomputes the lock index for the
		// new hand. A locked obstacle is kept but loses its lock.
		var kept=new List<string>();int lock0=-1;for(int i=0;i<c.hand.Count;i++){if(RRObstacles.Is(c.hand[i])||(keepLocked&&i==c.lockIndex)){if(i==c.lockIndex&&!RRObstacles.Is(c.hand[i]))lock0=kept.Count;kept.Add(c.hand[i]);}else c.discard.Add(c.hand[i]);}
		c.hand=kept;c.lockIndex=lock0;
	}
	/// <summary>
	/// Engineer Call offers the top three deck indices, top first, without obstacles the racer
	/// cannot receive. Other choices offer every non-obstacle hand index.
	/// </summary>
	public List<int> ChoiceCardIndices(Racer c){return c.pendingChoice=="Engineer Call"?Enumerable.Range(Mathf.Max(0,c.deck.Count-3),Mathf.Min(3,c.deck.Count)).Reverse().Where(i=>!RRObstacles.Is(c.deck[i])||CanReceiveObstacle(c)).ToList():Enumerable.Range(0,c.hand.Count).Where(i=>!RRObstacles.Is(c.hand[i])).ToList();}
	/// <summary>
	/// Starting an obstacle only sets it as the pending choice; the card leaves the hand in
	/// ResolveObstacle.
	/// </summary>
	bool BeginObstacle(Racer c,int index){if(c.finished>0||c.off||c.pit>0||!string.IsNullOrEmpty(c.pendingChoice))return false;c.pendingChoice=c.hand[index];Tell(c,"Choose how to handle "+c.pendingChoice+".");return true;}
	/// <summary>
	/// The safe response limits the next move to current effective speed minus the obstacle's
	/// slowdown, but never below 20.
	/// </summary>
	public float ObstacleSafeLimit(Racer c,string card)=>Mathf.Max(20,Effective(c)-RRObstacles.Slowdown(card));
	public string ObstacleResponse(Racer c,int choice){string card=c.pendingChoice;if(choice==0)return "TAKE IT SAFELY · FREE\nNext move: at most "+ObstacleSafeLimit(c,card).ToString("F0")+" km/h";if(card==RRObstacles.Names[0])return "KEEP YOUR PACE\n50% clear · 50% lose 20% grip";if(card==RRObstacles.Names[1])return "HOLD YOUR LINE · 1 GRIP\nKeep your current pace";return "RUN EXTRA COOLING · 2 BATTERY\nKeep your current pace";}
	/// <summary>
	/// Choice 0 and the first obstacle's gamble are always allowed. The second costs one GripStep
	/// of grip, the others 2 battery.
	/// </summary>
	public bool CanResolveObstacle(Racer c,int choice){if(choice<0||choice>1||!RRObstacles.Is(c.pendingChoice)||!c.hand.Contains(c.pendingChoice)||c.finished>0||c.off||c.pit>0)return false;if(choice==0||c.pendingChoice==RRObstacles.Names[0])return true;if(c.pendingChoice==RRObstacles.Names[1])return c.grip>=GripStep(c);return c.energy>=2;}
	/// <summary>
	/// The safe choice keeps the lowest limit if one is already pending. On the first obstacle,
	/// grip is lost only when the planned roll is 1 or no plan entry exists. Lost grip is reported
	/// as a percentage of MaxGrip.
	/// </summary>
	public bool ResolveObstacle(Racer c,int choice){if(!CanResolveObstacle(c,choice))return false;string name=c.pendingChoice;int index=c.hand.IndexOf(name);if(c.obstacles==null)c.obstacles=new ObstacleState();var offer=c.obstacles.plan.FirstOrDefault(o=>o.card==name&&!o.resolved);string outcome;
		if(choice==0){float safe=ObstacleSafeLimit(c,name);c.obstacles.speedLimit=c.obstacles.speedLimit>0?Mathf.Min(safe,c.obstacles.speedLimit):safe;c.obstacles.limitReason=name;outcome="Safe response: next move limited to "+safe.ToString("F0")+" km/h";}
		else if(name==RRObstacles.Names[0]){bool ok=offer==null||offer.roll==1;int grip=ok?Mathf.Min(GripStep(c),c.grip):0;c.grip-=grip;outcome=ok?"Debris: lost "+Mathf.RoundToInt(grip*100f/MaxGrip(c))+"% grip":"Clear of the debris: no grip lost";}
		else if(name==RRObstacles.Names[1]){c.grip-=GripStep(c);outcome="Held the line: spent 20% grip";}
		else{c.energy-=2;outcome="Extra cooling: spent 2 battery";}
		// The obstacle leaves the hand, the lock is adjusted, and it counts as a played card. Its
		// plan entry records turn, position and outcome.
		c.hand.RemoveAt(index);if(c.lockIndex==index)c.lockIndex=-1;else if(c.lockIndex>index)c.lockIndex--;c.pendingChoice="";c.cardsPlayed++;RememberPlayed(c,name);if(c==state.racers.FirstOrDefault()){(state.playedThisTurn??=new List<string>()).Add(name);}if(offer!=null){offer.resolved=true;offer.outcome=outcome;offer.resolvedTurn=state.turn;offer.resolvedAt=c.pos;}Tell(c,outcome,2);return true;}
	/// <summary>
	/// The limit is on effective speed, so raw speed is divided by the grip multiplier. It applies
	/// to one move and is then cleared.
	/// </summary>
	void ApplyObstacleLimit(Racer c){if(c.obstacles==null||c.obstacles.speedLimit<=0)return;c.speed=Mathf.Min(c.speed,c.obstacles.speedLimit/GripMultiplier(c));c.targetSpeed=Mathf.Min(c.targetSpeed,c.speed);c.obstacles.speedLimit=0;c.obstacles.limitReason="";}
	/// <summary>
	/// AI takes the paid or risky option only when far from a corner (at least max(170, 0.9 ×
	/// speed)) and it has resources to spare; otherwise it takes the safe option.
	/// </summary>
	void ResolveAIObstacles(Racer c){if(c.finished>0||c.off||c.pit>0)return;if(c.pendingChoice==""){int index=c.hand.FindIndex(RRObstacles.Is);if(index>=0)BeginObstacle(c,index);}if(!RRObstacles.Is(c.pendingChoice))return;track.Next(c.pos+0.01f,out float ahead);bool safe=!(ahead<Mathf.Max(170,c.speed*0.9f))&&(c.pendingChoice==RRObstacles.Names[0]?GripUnits(c)>=2&&RRAIPersonality.Style(c)=="Attacking":c.pendingChoice==RRObstacles.Names[1]?GripUnits(c)>=3:c.energy>=3);ResolveObstacle(c,safe&&CanResolveObstacle(c,1)?1:0);}
	/// <summary>
	/// Offline recycling uses the shared stream. Online without ordered draw each racer has its own
	/// stream, so its draws do not depend on others. Ordered draw rebuilds the pile by drawOrder
	/// names and reverses it, so the first listed ends on top.
	/// </summary>
	void RecycleRaceCards(Racer c,List<string> recycled){if(!state.online){random.Shuffle(recycled);return;}if(!state.orderedDraw){var local=new RandomStream(c.onlineDrawState);local.Shuffle(recycled);c.onlineDrawState=local.state;return;}var remaining=recycled.ToList();recycled.Clear();foreach(string token in c.drawOrder){int match=remaining.FindIndex(n=>RRStintCards.Name(n)==RRStintCards.Name(token));if(match>=0){recycled.Add(remaining[match]);remaining.RemoveAt(match);}}recycled.AddRange(remaining);recycled.Reverse();}
	/// <summary>
	/// Plans a pit approach only when the entry is within two moves of reach; turns is 1 if it fits
	/// in one move. An approach to the same entry is kept.
	/// </summary>
	public void PreparePitApproach(Racer c,float factor=0.5f){if(state.pitRulesVersion<1||state.online||!c.pitArmed||c.off||c.finished>0||c.pit>0||!CanPlanPit(c)){c.pitApproach=null;return;}float remaining=track.PitAhead(c.pos),entry=c.pos+remaining;if(c.pitApproach!=null&&Mathf.Abs(c.pitApproach.entry-entry)<0.01f)return;c.pitApproach=null;float reach=Mathf.Min(c.fuel,c.speed*factor*(track.InCorner(c.pos)?1f:1+0.05f*c.straightTier));if(reach<=0||remaining>reach*2+0.001f)return;c.pitApproach=new PitApproach{start=c.pos,entry=entry,lane=c.lane,turns=remaining<=reach+0.001f?1:2};}
	/// <summary>
	/// Blends the lane from the approach start lane to 0 at pit entry, returned as an offset from
	/// the racing line.
	/// </summary>
	float PitApproachOffset(Racer c,float target,float fallback){var approach=c.pitApproach;if(!c.pitArmed||approach==null||c.pit>0||target>approach.entry+0.01f)return fallback;float blend=Mathf.SmoothStep(0,1,Mathf.InverseLerp(approach.start,approach.entry,target));return Mathf.Lerp(approach.lane,0,blend)-RRRacingLine.At(track,target);}
	/// <summary>
	/// With progressive rules gripScale is 20, so one step is 20 and MaxGrip 100; otherwise 1 and
	/// 5.
	/// </summary>
	public static int GripStep(Racer c)=> Mathf.Max(1,c.gripScale);
	public static int MaxGrip(Racer c)=>5*GripStep(c);
	public static float GripUnits(Racer c)=>(float)c.grip/GripStep(c);
	public static float GripFraction(Racer c)=>Mathf.Clamp01((float)c.grip/MaxGrip(c));
	public static string GripText(Racer c)=>Mathf.RoundToInt(GripFraction(c)*100)+"%";
	/// <summary>
	/// Up to +10% at full grip. Example: grip 60 at scale 20 → 3 units → 1.06, shown as 60%.
	/// </summary>
	public static float GripMultiplier(Racer c)=>1+0.02f*GripUnits(c);
	/// <summary>
	/// Real-time races use progressive corners only in the local continuous test.
	/// </summary>
	public bool ProgressiveCorners=>state.cornerRulesVersion>=1&&(!state.realTime||state.localRealtimeTest);
	/// <summary>
	/// Corner length wrapped around the lap, at least 1.
	/// </summary>
	public static float CornerSpan(TrackDef t, CornerDef c)=>Mathf.Max(1,Mathf.Repeat(c.exit-c.entry,t.lap));
	/// <summary>
	/// Sign of the turn between tangents at 12% and 68% of the corner: the side a car is pushed
	/// toward when running wide. Nearly straight corners return 1.
	/// </summary>
	private float Outside(CornerDef c){float entry=track.Entry(c),span=CornerSpan(track,c);Vector3 before=track.Tangent(entry+span*.12f),after=track.Tangent(entry+span*.68f);float rotation=Vector3.SignedAngle(before,after,Vector3.up);return Mathf.Abs(rotation)>=.01f?Mathf.Sign(rotation):1;}

	/// <summary>
	/// A gate exactly at the position counts as a full lap away, so a car on a gate looks past it.
	/// Generated tracks use gate limits at grip 60 on the racing line. Other tracks use entry,
	/// middle and exit gates per corner, phases 0..2.
	/// </summary>
	public static CornerDef NextControl(TrackDef track, float position, out float ahead, out int phase) {
		ahead = float.MaxValue; phase = 0; CornerDef result = null;
		if(track.Generated){foreach(var g in track.generatedGates){float a=Mathf.Repeat(g.distance-position,track.lap);if(a<=0.001f)a=track.lap;if(a<ahead){ahead=a;phase=g.phase;var corner=track.corners[g.group];float limit=track.GeneratedLimit(g.distance,60,RRRacingLine.At(track,g.distance));result=new CornerDef{name=corner.name+" · "+g.label,entry=corner.entry,exit=corner.exit,min=limit*0.8f,max=limit};}}return result;}
		foreach (CornerDef c in track.corners) for (int step = 0; step < 3; step++) {
			float gate = Mathf.Repeat(track.Entry(c) + CornerSpan(track, c) * step * 0.5f - position, track.lap);
			if (gate <= 0.001f) gate = track.lap; if (gate < ahead) { ahead = gate; phase = step; result = c; }
		}
		return result;
	}
	/// <summary>
	/// Entry and exit gates allow 5% over the corner maximum; the middle gate allows none.
	/// </summary>
	public float CornerLimit(CornerDef corner, int phase) { float limit = corner.max; return phase == 0 ? limit * 1.05f : (phase == 2 ? limit * 1.05f : limit); }
	struct CornerGate { public CornerDef corner; public int index, lap, phase; public float distance; }
	/// <summary>
	/// Lists every gate in [start, end] before the finish, from a lap early enough to catch a
	/// corner that straddles start. Ties in distance are ordered by phase.
	/// </summary>
	List<CornerGate> Gates(float start,float end) { var gates = new List<CornerGate>();
		for (int index = 0; index < track.corners.Length; index++) { CornerDef corner = track.corners[index]; float entry = track.Entry(corner), span = CornerSpan(track, corner);
			for (int lap = Mathf.FloorToInt((start - entry - span) / track.lap); lap <= Mathf.FloorToInt((end - entry) / track.lap); lap++)
				for (int phase = 0; phase < 3; phase++) { float at = entry + lap * track.lap + span * phase * 0.5f; if (at >= start - 0.0001f && at <= end + 0.0001f && at < track.finish - 0.0001f) gates.Add(new CornerGate { corner = corner, index = index, lap = lap, phase = phase, distance = at }); }
		}
		return gates.OrderBy(g=>g.distance).ThenBy(g=>g.phase).ToList();
	}
	/// <summary>
	/// Runs once per corner. Perfect Sequence counts down clean corners; finishing the count gives
	/// 3 battery, and an unclean corner cancels it.
	/// </summary>
	void CleanCorner(Racer c,CornerControl control){
		if(control.awarded)return;control.awarded=true;
		if(c.sequence>0){c.sequence=control.clean?c.sequence-1:0;if(control.clean&&c.sequence==0)c.energy=Mathf.Min(5,c.energy+3);}
		if(!control.clean)return;c.perfectTurn=state.turn;
		if(!StintBattery)c.energy=Mathf.Min(5,c.energy+1);
		// Clean Rhythm gives a grip step in stint-battery mode, else 100 fuel.
		if(c.cleanRhythm){if(StintBattery)c.grip=Mathf.Min(MaxGrip(c),c.grip+GripStep(c));else c.fuel=Mathf.Min(FuelCapacity,c.fuel+100);c.cleanRhythm=false;}
		// Corner Rhythm refunds the grip this corner wore.
		if(c.rhythm){c.grip=Mathf.Min(MaxGrip(c),c.grip+control.wear);c.rhythm=false;}
	}
	/// <summary>
	/// Gate model for tracks that are not generated. Each gate step is recorded in checks, so a
	/// gate is never processed twice.
	/// </summary>
	void ProgressiveCornerMove(Racer c,float start,ref float amount,List<Racer> reserved) {
		if(track.Generated){GeneratedCornerMove(c,start,ref amount,reserved);return;}
		if(c.cornerControl==null)c.cornerControl=new List<CornerControl>();c.runoff=null;
		float lane=c.lane;
		foreach (var gate in Gates(start,start+amount)) {
			string key=gate.lap+":"+gate.index,step="progressive:"+key+":"+gate.phase;if(c.checks.Contains(step))continue;c.checks.Add(step);
			var control=c.cornerControl.FirstOrDefault(p=>p.key==key);if(control==null){control=new CornerControl{key=key,clean=gate.phase==0};c.cornerControl.Add(control);}
			float speed=Effective(c),limit=CornerLimit(gate.corner,gate.phase);AddTelemetry(c,gate.distance,speed);
			if(gate.phase==0){control.temporaryGrip=c.doubleStint>0?GripStep(c):0;if(c.doubleStint>0)c.doubleStint--;}
			// Direct wear is a quarter step at entry and exit and half at the middle: 5 + 10 + 5
			// at step 20.
			int directGrip=Mathf.Min(c.grip,Mathf.RoundToInt(GripStep(c)*(gate.phase==1?0.5f:0.25f)));c.grip-=directGrip;control.wear+=directGrip;float excess=Mathf.Max(0,speed-limit);
			control.clean&=speed>=gate.corner.min&&speed<=limit;
			float load=gate.phase==0?0.35f:gate.phase==1?0.5f:0.15f;
			// Strain builds with excess weighted by phase load and eases by 0.45 at any gate taken
			// within the limit.
			control.strain=Mathf.Max(0,control.strain+(excess/20)*load-(excess<=0.01f?0.45f:0));
			// Strain becomes whole grip units (rounded up), paid from temporary grip first, then
			// permanent grip.
			int pressure=Mathf.CeilToInt(control.strain*GripStep(c)-0.0001f);int temporaryGrip=Mathf.Min(control.temporaryGrip,pressure);control.temporaryGrip-=temporaryGrip;pressure-=temporaryGrip;
			int generatedGrip=Mathf.Min(c.grip,pressure);c.grip-=generatedGrip;
			float generatedControl=(float)(generatedGrip+temporaryGrip)/GripStep(c);control.strain=Mathf.Max(0,control.strain-generatedControl);
			if(generatedControl>0)c.speed=Mathf.Max(20,c.speed-8*generatedControl);
			if(control.strain>=RunoffStrain){
				// Same threshold handling as the generated model: Miracle absorbs it, otherwise
				// the runoff truncates the move.
				if(c.miracle){c.miracle=false;control.clean=false;control.strain=0;c.speed=Mathf.Min(c.speed,limit/GripMultiplier(c));c.lastCorner="MIRACLE · CONTROL RECOVERED";Tell(c,c.lastCorner,3);} else {BeginRunoff(c,start,gate.distance,lane,gate.corner,excess,control.strain,ref amount,reserved);c.sequence=0;control.clean=false;return;}
			}
			else if(excess>0.01f||control.strain>0.2f){
				// Below the threshold, speed is scrubbed and the car drifts toward the outside in
				// proportion to strain, but only if that lane is clear.
				c.speed=Mathf.Max(20,c.speed-Mathf.Min(8,excess*0.18f));
				float runoff=Mathf.Clamp01(control.strain/RunoffStrain);
				float wanted=Mathf.Lerp(lane,Outside(gate.corner)*track.LaneLimit(start+amount),runoff*.7f);
				if(MovementClear(c,amount,wanted,reserved))c.lane=wanted;
				c.lastCorner=runoff>.1f?"RUNNING WIDE · SPEED SCRUBBED":"GRIP USED · SPEED SCRUBBED";Tell(c,c.lastCorner,2);
			}
			if(gate.phase==2){
				CleanCorner(c,control);
				if(control.clean){c.lastCorner=StintBattery?"CLEAN CORNER":"CLEAN CORNER · +1 BATTERY";Tell(c,c.lastCorner,2);}else if(control.strain<0.2f){c.lastCorner="CORNER COMPLETE · CONTROL SETTLED";Tell(c,c.lastCorner,2);}
			}
			AddTelemetry(c,gate.distance+0.001f,Effective(c));
		}
		// Drops controls more than one lap behind. Generated "g:" keys do not parse here and are
		// kept.
		int oldest=Mathf.FloorToInt(start/track.lap)-1;
		c.cornerControl.RemoveAll(p=>{int lap;return int.TryParse(p.key.Split(':')[0],out lap)&&lap<oldest;});
	}
	/// <summary>
	/// Runoff without a time budget: length 12 + 0.45 × excess + 6 × strain, capped at 75, by fuel
	/// left after the gate and by the finish. Example: excess 40, strain 1.5 → 39. The end lane is
	/// 0.7 + 1.1 × severity beyond the road edge.
	/// </summary>
	void BeginRunoff(Racer c,float start,float gate,float lane,CornerDef corner,float excess,float strain,ref float amount,List<Racer> reserved){
		float direction=track.Generated?Mathf.Sign(track.GeneratedCurvature(gate,lane)):Outside(corner),severity=Mathf.Clamp01(excess/110+(strain-RunoffStrain)*0.2f);
		float bounded=Mathf.Min(12+excess*.45f+strain*6,75,Mathf.Max(0,c.fuel-(gate-start)),Mathf.Max(0,track.finish-0.1f-gate));
		float end=gate+bounded,endLane=direction*(track.HalfWidth(end)+0.7f+severity*1.1f);
		RRReplayMotion.Pose(track,gate,lane,out var gateStart,out var gateTangent);
		RRReplayMotion.Pose(track,end,endLane,out var endStart,out var endTangent);
		float length=Vector3.Distance(gateStart,endStart);
		var motion=new RunoffMotion{gate=gate,end=end,gateLane=lane,endLane=endLane,start=gateStart,stop=endStart,control=gateStart+gateTangent*length*0.55f,spin=severity>.82f};
		// The path is sampled in 40 steps against every on-track car, or the stop point of cars
		// already off.
		for(int n=1;n<=40;n++){float t=n/40f;var pose=RRProgressiveMotion.Pose(track,gate,end,lane,endLane,null,motion,false,true,t);
			// On the first overlap it stops at the previous sample, then recomputes end distance
			// and lateral lane from the stop point, without a spin.
			if(state.racers.Any(other=>other!=c&&other.pit==0&&other.finished==0&&RRTrafficGeometry.Overlap(pose,other.off&&other.runoff!=null?new RRCarPose(other.runoff.stop,track.Tangent(other.pos)):RRTrafficGeometry.Road(track,other.pos,other.lane),out _,0.05f))){float prior=Mathf.Max(0,(n-1)/40f);var stopPose=RRProgressiveMotion.Pose(track,gate,end,lane,endLane,null,motion,false,true,prior);motion.control=Vector3.Lerp(motion.start,motion.control,prior);motion.stop=stopPose.position;motion.end=RRProgressiveMotion.ProjectStop(track,motion.stop,gate,end);var stoppedTangent=track.Tangent(motion.end);motion.endLane=Vector3.Dot(motion.stop-track.At(motion.end,0),new Vector3(-stoppedTangent.z,0,stoppedTangent.x));motion.spin=false;break;}}
		end=motion.end;
		// Speed drops by 20 to 80 with severity, never below 20.
		c.runoff=motion;c.off=true;c.offSide=direction;c.lane=motion.endLane;c.charge=0;c.speed=Mathf.Max(20,c.speed-(20+60*severity));c.targetSpeed=c.speed;
		amount=end-start;c.lastCorner=motion.spin?"SPIN · PRESS GO TO RECOVER":"OFF TRACK · PRESS GO TO RECOVER";Tell(c,c.lastCorner,3);
	}
	/// <summary>
	/// Per-car replay state. Pit data is copied so later changes do not rewrite stored frames.
	/// </summary>
	ReplayFrame Snapshot(float time)=>new ReplayFrame {pathVersion=ProgressiveCorners?2:1,time=time,turn=state.turn,cars=state.racers.Select(r=>new ReplayCar{pitVisit=r.pitVisit?.Copy(),pitSamples=r.pitSamples?.Select(x=>new PitSample(x.time,new PitVisit{distance=x.distance,phase=x.phase})).ToList(),runoff=r.runoff,pos=r.pos,lane=r.lane,speed=Effective(r),off=r.off,dnf=r.dnf,pit=r.pit,finished=r.finished}).ToList()};
	/// <summary>
	/// Only the first call adds a frame; later calls just keep the pre-step snapshot.
	/// </summary>
	void RecordReplayStart(){state.replayFrames??=new List<ReplayFrame>();state.moments??=new List<RaceMoment>();replayBefore=Snapshot(state.clock);if(state.replayFrames.Count==0)state.replayFrames.Add(replayBefore);}
	ReplayFrame replayBefore;
	void Moment(string kind,int i,int j,float time,int importance){state.moments.Add(new RaceMoment{kind=kind,driver=state.racers[i].id,other=j<0?"":state.racers[j].id,time=time,importance=importance});}
	/// <summary>
	/// Matches cars by list index between snapshots, so the racers order must not change during a
	/// step.
	/// </summary>
	void RecordReplayEnd(float duration){if(replayBefore==null)return;float time=state.clock+duration;var after=Snapshot(time);int before=state.moments.Count;
		for(int a=0;a<after.cars.Count;a++){var b=replayBefore.cars[a];var c=after.cars[a];
			// An event counts as a loss unless it was a timed runoff that stayed within limits
			// (control loss).
			bool afterLoss=c.runoff==null||!c.runoff.timed||c.runoff.crossedLimits,beforeLoss=b.runoff==null||!b.runoff.timed||b.runoff.crossedLimits;
			// Timed runoffs place the moment at the excursion or gate time inside the step rather
			// than its end.
			if(!b.off&&c.off)Moment(afterLoss?"off_track":"control_loss",a,-1,c.runoff!=null&&c.runoff.timed?state.clock+(afterLoss?c.runoff.excursionSeconds:c.runoff.gateSeconds):time,7);
			if(b.off&&!c.off&&!c.dnf)Moment(beforeLoss?"recovery":"control_recovery",a,-1,time,3);
			if(!b.dnf&&c.dnf)Moment("retirement",a,-1,time,8);
			// The first finish has importance 10, later ones 5.
			if(b.finished==0&&c.finished>0&&!c.dnf)Moment("finish",a,-1,time,state.moments.Any(m=>m.kind=="finish")?5:10);
			for(int d=a+1;d<after.cars.Count;d++){var y=replayBefore.cars[d];var z=after.cars[d];
				// A pass needs both cars on track, out of the pits, unfinished at start, order
				// flipped (gap signs differ) and within 100 afterwards.
				if(!b.off&&!c.off&&!y.off&&!z.off&&b.pit<=0&&c.pit<=0&&y.pit<=0&&z.pit<=0&&b.finished<=0&&y.finished<=0&&(b.pos-y.pos)*(c.pos-z.pos)<0&&Mathf.Abs(c.pos-z.pos)<100){
					int first=c.pos>z.pos?a:d,second=first==a?d:a;Moment("pass",first,second,time,4);
					string one=state.racers[a].id,two=state.racers[d].id;int recent=state.moments.Count(m=>m.kind=="pass"&&time-m.time<=25&&((m.driver==one&&m.other==two)||(m.driver==two&&m.other==one)));
					// Two or more passes between the same pair within 25 s make a battle, unless
					// one was logged in the last 12 s.
					if(recent>=2&&!state.moments.Any(m=>m.kind=="battle"&&time-m.time<12&&((m.driver==one&&m.other==two)||(m.driver==two&&m.other==one))))Moment("battle",first,second,time,9);
				}
			}
		}
		// Frames are kept every 0.5 s, when a moment occurred, or at completion.
		if(time-state.replayFrames.Last().time>=0.5f||state.moments.Count>before||Complete)state.replayFrames.Add(after);
	}
	public bool RequiredPitRace=>state.requiredPitVersion>=1&&state.pitRulesVersion>=1&&track.laps>=3;
	public bool OwesPit(Racer c)=>RequiredPitRace&&c.completedPitStops==0;
	public bool CanPlanPit(Racer c)=>track.CanPlanPit(c.pos,OwesPit(c));
	/// <summary>
	/// Triggers once a car that still owes its stop reaches the final lap.
	/// </summary>
	public bool ForcedFinalPit(Racer c)=>OwesPit(c)&&c.pos>=track.finish-track.lap-0.001f&&c.finished==0&&c.pit==0;
	public void SyncRequiredPits(){foreach(var c in state.racers)c.requiredPit=RequiredPitRace;}
	/// <summary>
	/// Arms the pit; the message is shown only once.
	/// </summary>
	public void PrepareRequiredPit(Racer c){c.requiredPit=RequiredPitRace;if(!ForcedFinalPit(c))return;c.pitArmed=true;if(!c.requiredPitAnnounced){c.requiredPitAnnounced=true;Tell(c,"FINAL LAP · REQUIRED PIT STOP ARMED · 60 km/h in the lane",4);}}
	bool FinalPitVisit(PitVisit visit)=>state.requiredPitVersion>=1&&visit.entry>=track.finish-track.lap-0.001f&&visit.entry<track.finish;
	/// <summary>
	/// Finish tick comes from race clock at 1.8 s per tick; the car is placed at the finish with
	/// armed effects cleared.
	/// </summary>
	void FinishInPit(Racer c,float withinStep){c.finished=state.turn;c.finishTick=1f+(state.clock+withinStep)/1.8f;c.finishedInPit=true;c.pos=track.finish;c.pit=0;c.pitArmed=c.pitChargeLocked=false;c.miracle=c.rhythm=c.pitPrepared=false;c.sequence=c.nextDraw=0;Tell(c,"CHEQUERED FLAG · PIT STOP COMPLETE",4);}
	public static float FuelFraction(float fuel)=>Mathf.Clamp01(fuel/FuelCapacity);
	/// <summary>
	/// Tutorials end when the first racer finishes without retiring; other races when every car is
	/// finished (DNF included).
	/// </summary>
	public bool Complete=>state.tutorial&&state.racers.Count>0&&state.racers[0].finished>0&&!state.racers[0].dnf||state.racers.All(c=>c.finished>0);
	public RaceSimulation(RaceSave data){
		Catalog.Load();state=data;track=RRTrackWidths.Resolve(data);RRTraining.UpgradeSavedTraining(state,track);random=new RandomStream(data.randomState);
		foreach(var c in state.racers){
			if(RRStintPreview.Enabled){c.straightTier=0;c.rechargeTier=0;}
			// Pit visits that are invalid or from older pit rules are dropped.
			if(c.pitVisit!=null&&(!c.pitVisit.Valid||state.pitRulesVersion<1))c.pitVisit=null;
			// Pit Preparation counts as used if armed, or, for the first racer, if it was played
			// this turn or in telemetry.
			if(c.pitPrepared||(c==state.racers[0]&&((state.playedThisTurn?.Contains("Pit Preparation")??false)||(state.telemetry?.Any(t=>t.cards.Contains("Pit Preparation"))??false))))c.pitPreparationUsed=true;
			if(c.pitPreparationUsed)ExhaustPitPreparation(c);
			MigrateExpanded(c);
		}
		SyncRequiredPits();
		// Restores that the first racer has played this turn, so RefreshBlocked still refuses a
		// redraw after reload.
		if(state.racers.Count>0&&(state.playedThisTurn?.Count??0)>0)state.racers[0].lastCardPlayedTurn=state.turn;
	}
	/// <summary>
	/// Builds a new save with current rule versions. Series 1 is real time with old pit rules and
	/// no obstacles.
	/// </summary>
	public static RaceSimulation New(int track,int series,int view,Profile profile,bool career=false,bool tutorial=false,uint seed=12345,bool obstacles=true){Catalog.Load();if(career)RRDriverTemperament.Ensure(profile.run);RaceSave state=new RaceSave{requiredPitVersion=RRRequiredPitPreview.Enabled?1:0,cardRulesVersion=RRStintPreview.Enabled?2:0,pitRulesVersion=series==1?0:1,movementRulesVersion=1,trackGeometryVersion=1,trackWidthVersion=1,cornerRulesVersion=1,obstaclesEnabled=obstacles&&!tutorial&&series!=1,track=track,series=series,view=view,realTime=series==1,profileId=profile.id,career=career,tutorial=tutorial,resultId=Guid.NewGuid().ToString("N"),runId=career?profile.run.id:"",randomState=seed};
		// Tutorials use 4 cars, careers one per driver, quick races 12.
		RaceSimulation sim=new RaceSimulation(state);string[] names={profile.name,"Park","Rao","Reyes","Sato","Silva","Diallo","Novak","Morgan","Vega","Quinn","Costa"};int count=tutorial?4:career?profile.run.drivers.Count:12;List<CareerDriver> order=career?CareerRules.Standings(profile.run):null;var aiColours=Enumerable.Range(0,RRAIDecks.Names.Length).ToList();if(!career&&!tutorial)sim.random.Shuffle(aiColours);
		// Grid pairs sit 2.6 world units apart with a 0.35 stagger, converted to track distance: n
		// = 1 → −0.35, n = 2 → −2.6. Lanes alternate ±0.72. Progressive races start at grip 60 of
		// 100.
		for(int n=0;n<count;n++){var driver=career?order[n]:null;var racer=new Racer{gripScale=state.cornerRulesVersion>=1&&!state.realTime?20:1,grip=state.cornerRulesVersion>=1&&!state.realTime?60:3,id=driver?.id??(n==0?profile.id:Guid.NewGuid().ToString("N")),name=driver?.name??names[n],team=driver?.team??(n/2),pos=-(n/2*2.6f+(n%2)*0.35f)*sim.track.lap/sim.track.length,lane=n%2==0?-0.72f:0.72f,deck=(driver?.deck??(n==0?profile.quickDeckMode==0&&!tutorial?RRAIDecks.Create(sim.random.Range(RRAIDecks.Names.Length)):(profile.quickDeck.Count>=5?profile.quickDeck:Catalog.PlayerStarter):(tutorial?Catalog.Starter:RRAIDecks.Create(aiColours[(n-1)%aiColours.Count])))).ToList(),personality=driver?.personality??RRAIPersonality.Names[(uint)(seed+n)%5],temperament=driver==null?RRDriverTemperament.Create("quick:"+seed+":"+n):RROnlineRules.Clone(driver.temperament)};
		// Each racer gets its own obstacle seed; decks are shuffled before obstacles are planned
		// and the first hand drawn.
		racer.offSide=n%2==0?-1:1;if(!career&&!tutorial&&n>0)racer.deckArchetype=RRAIDecks.Names[aiColours[(n-1)%aiColours.Count]];if(driver!=null&&!RRStintPreview.Enabled){racer.straightTier=profile.run.teams[driver.team].straight/5;racer.rechargeTier=profile.run.teams[driver.team].recharge/5;}if(sim.StintBattery){racer.energy=RREnduranceBattery.StartEnergy();racer.deck=racer.deck.Select(RREnduranceBattery.Replacement).ToList();}sim.random.Shuffle(racer.deck);sim.InitializeObstacles(racer,seed^(uint)(-1640531527*(n+1)));sim.Draw(racer);state.racers.Add(racer);}
		// The human is moved to index 0, which much of the code treats as the player.
		int human=state.racers.FindIndex(c=>c.id==profile.id);if(human>0){var car=state.racers[human];state.racers.RemoveAt(human);state.racers.Insert(0,car);}sim.SyncRequiredPits();state.randomState=sim.random.state;return sim;
	}
	/// <summary>
	/// Logs a split at each third of a lap crossed. Example: thirds of 300, move 250→650 → splits
	/// at 300 and 600. Real-time mode counts back from the clock, which is already advanced.
	/// </summary>
	void RecordGates(Racer c,float start,float end,float factor){int first=Mathf.Max(1,Mathf.FloorToInt(Mathf.Max(0,start)/(track.lap/3))+1),last=Mathf.FloorToInt(end/(track.lap/3));for(int n=first;n<=last;n++){float where=n*track.lap/3,ratio=(where-start)/Mathf.Max(0.001f,end-start);float time=TimeBudgetMovement&&moveTimes.ContainsKey(c.id)?state.clock+MoveCrossing(c,where,factor*3.6f*ratio):state.realTime?state.clock-factor*3.6f*(1-ratio):state.clock+factor*3.6f*ratio;c.timingSplits.Add(Mathf.Max(0,time));}}
	/// <summary>
	/// Takes the first lane choice at pit exit that overlaps no car on track.
	/// </summary>
	bool Rejoin(Racer c){
		foreach(float candidate in LaneChoices(c,c.lane,c.pitExit)){
			var incoming=RRTrafficGeometry.Road(track,c.pitExit,candidate);
			if(state.racers.Where(r=>r!=c&&r.pit==0&&!r.off&&r.finished==0).All(r=>!RRTrafficGeometry.Overlap(incoming,RRTrafficGeometry.Road(track,r.pos,r.lane),out _))){c.lane=candidate;return true;}
		}
		return false;
	}
	/// <summary>
	/// In a valid pit visit speed is capped at PitSpeed and ignores grip; otherwise grip scales it,
	/// up to 240.
	/// </summary>
	public float Effective(Racer c)=> (c.pit>0||c.finishedInPit)&&c.pitVisit!=null&&c.pitVisit.Valid?Mathf.Min(PitSpeed,c.speed): Mathf.Min(240,c.speed*GripMultiplier(c));
	/// <summary>
	/// Caps raw speed at 240 / multiplier so Effective never exceeds 240.
	/// </summary>
	public void Cap(Racer c){float limit=240/GripMultiplier(c);c.speed=Mathf.Min(c.speed,limit);c.targetSpeed=Mathf.Min(c.targetSpeed,limit);}
	void ExhaustPitPreparation(Racer c)
	{
		if(c.stintCards){RRStintCards.ExhaustRace(c,"Pit Preparation");return;}
		if(c.lockIndex>=0&&c.lockIndex<c.hand.Count)
		{
			if(c.hand[c.lockIndex]=="Pit Preparation")c.lockIndex=-1;
			else c.lockIndex-=c.hand.Take(c.lockIndex).Count(n=>n=="Pit Preparation");
		}
		c.hand.RemoveAll(n=>n=="Pit Preparation");
		c.deck.RemoveAll(n=>n=="Pit Preparation");
		c.discard.RemoveAll(n=>n=="Pit Preparation");
	}
	/// <summary>
	/// Refills the hand to 5 plus any draw bonus, after removing used once-only cards and adding
	/// due obstacles. Stops early if the piles run out.
	/// </summary>
	public void Draw(Racer c){
		if(StintCards)RRStintCards.Initialize(c);
		if(state.localRealtimeTest&&c.hand.Count==0){c.continuousHandPlayed=false;c.continuousHandRefreshed=false;}
		if(c.miracleUsed)ExhaustName(c,"Miracle");if(c.pitPreparationUsed)ExhaustPitPreparation(c);
		IntroduceObstacles(c);int target=5+c.nextDraw;c.nextDraw=0;
		while(c.hand.Count<target){string next=TakeRaceCard(c);if(next==null)break;ReceivedCard(c,next);}
	}
	/// <summary>
	/// A car 0.01 to 30 ahead, wrapping around the lap.
	/// </summary>
	public bool Slipstream(Racer c)=>state.racers.Any(o=>o!=c&&o.finished==0&&!o.off&&o.pit==0&&Mathf.Repeat(o.pos-c.pos,track.lap)>0.01f&&Mathf.Repeat(o.pos-c.pos,track.lap)<=30);
	public string Blocked(Racer c,string name)
	{
		// Stint exhaustion is checked first, then expanded rules, then base cards.
		if(RRStintCards.IsToken(name)&&RRStintCards.Remaining(name)<=0)return "Spent until your next pit stop";
		string expanded=ExpandedBlocked(c,name);if(expanded!="")return expanded;
		name=Catalog.BaseCardName(name);
		if(name=="Pit Preparation"&&c.pitPreparationUsed)return "Pit Preparation already used this race";
		if(c.finished>0||c.off||c.pit>0)return "Not available during recovery/service";
		// Cost includes the Commitment discount.
		var card=Catalog.Card(name); if(c.energy<CardCost(c,name))return "Not enough battery";
		if(name=="Second Wind"&&c.energy!=0)return "Requires zero battery";
		if(name=="Calculated Risk"&&GripUnits(c)<2)return "Requires 40% grip";
		if(name=="Regenerative Braking"&&c.speed<60)return "Requires at least 60 km/h";
		if(name=="Slipstream"&&!Slipstream(c))return "Requires a car within 30m ahead";
		if(name=="Miracle"&&c.miracle||name=="Corner Rhythm"&&c.rhythm||name=="Pit Preparation"&&c.pitPrepared||name=="Perfect Sequence"&&c.sequence>0)return "Already armed";
		return "";
	}
	public bool Play(Racer c,int index,bool planning=false)
	{
		if(index<0||index>=c.hand.Count)return false;
		string token=c.hand[index],name=Catalog.BaseCardName(token);
		// Obstacles are not played; selecting one starts its choice.
		if(RRObstacles.Is(name))return BeginObstacle(c,index);
		// Battery is paid and the draw bonus banked before effects. Real-time play changes the
		// target speed unless planning. Speed is kept in 20..300.
		string why=Blocked(c,token);if(why!=""){Tell(c,why,3);return false;}var card=Catalog.Card(token);c.energy-=CardCost(c,token);c.nextDraw+=card.draw;float speed=state.realTime&&!planning?c.targetSpeed:c.speed;speed=Mathf.Clamp(speed+card.speed,20,300);
		switch(name)
		{
			case "Grip":case "Boost":case "Trail Braking":c.grip=Mathf.Min(MaxGrip(c),c.grip+GripStep(c)+card.gripBonus);break;
			case "Charge":c.energy=Mathf.Min(5,c.energy+3);break;case "Charge 1":c.energy=Mathf.Min(5,c.energy+1);break;
			case "Second Wind":c.energy=Mathf.Min(5,c.energy+2);break;case "Regenerative Braking":case "Slipstream":c.energy=Mathf.Min(5,c.energy+1);break;
			case "Fuel":c.fuel=Mathf.Min(FuelCapacity,c.fuel+750);if(c.stalled){c.stalled=false;speed=20;}break;
			// Fresh Rubber also clears fractional carry.
			case "Fresh Rubber":c.grip=MaxGrip(c);c.generatedGripCarry=0;break;
			case "Calculated Risk":c.grip-=2*GripStep(c);break;case "Miracle":c.miracle=true;break;case "Corner Rhythm":c.rhythm=true;break;case "Pit Preparation":c.pitPrepared=true;c.pitPreparationUsed=true;break;case "Perfect Sequence":c.sequence=2;break;
		}
		// Cap keeps the new speed within the grip-adjusted ceiling.
		if(state.realTime&&!planning)c.targetSpeed=speed;else c.speed=speed;Cap(c);
		c.hand.RemoveAt(index);c.discard.Add(token);
		c.cardsPlayed++;RememberPlayed(c,name);if(c==state.racers[0]){(state.playedThisTurn??=new List<string>()).Add(name);}
		if(c.lockIndex==index)c.lockIndex=-1;else if(c.lockIndex>index)c.lockIndex--;
		RRStintCards.Spend(c,token);
		if(name=="Pit Preparation")ExhaustPitPreparation(c);
		// Expanded effects run last; Overdrive may take itself back out of discard here.
		ExpandedEffect(c,token);
		Tell(c,name+" played"+(c.stintCards?(RRStintCards.OncePerRace(token)?" · used for this race":RRStintCards.Remaining(token)>1?" · "+(RRStintCards.Remaining(token)-1)+" uses left":" · spent until pit"):""));
		return true;
	}
	/// <summary>
	/// One redraw per turn, before any card is played, and costing 1 battery. The locked card and
	/// obstacles are not redrawn, so at least one other ordinary card is needed.
	/// </summary>
	public string RefreshBlocked(Racer c){if(state.localRealtimeTest?c.continuousHandPlayed:c.lastCardPlayedTurn==state.turn)return "Refresh before playing cards. Tactical Reset can replace your hand afterwards.";if(state.tutorial&&state.training!=null&&c==state.racers[0]&&state.training.required!="")return "Finish this card lesson before refreshing your hand.";if(!string.IsNullOrEmpty(c.pendingChoice))return "Finish your card choice before redrawing.";if(c.finished>0)return "Race finished.";if(c.off)return "Recover before redrawing.";if(c.pit>0)return "Pit service is in progress.";if(c.energy<1)return "Redraw needs 1 battery.";if(c.hand.Count==0)return "No cards to redraw.";if(state.localRealtimeTest?c.continuousHandRefreshed:(!state.realTime&&c.refreshTurn==state.turn))return "One redraw per turn. Press GO to continue.";if(!c.hand.Where((n,i)=>i!=c.lockIndex).Any(n=>!RRObstacles.Is(n)))return "No ordinary cards to redraw. Resolve the obstacle first.";return "";}
	public bool Refresh(Racer c){string why=RefreshBlocked(c);if(why!=""){Tell(c,why,3);return false;}
		// The locked card stays; everything else ordinary goes to discard.
		DiscardOrdinaryHand(c,true);
		c.energy--;c.refreshTurn=state.turn;Draw(c);if(state.localRealtimeTest)c.continuousHandRefreshed=true;Tell(c,"Hand refreshed");return true;}
	public void Retire(Racer c)
	{
		// finished is set to at least 1 so the car counts as finished for Complete and Results.
		c.dnf=true;c.finished=Math.Max(1,state.turn);c.speed=c.targetSpeed=0;c.charge=c.emptySeconds=0;c.pitArmed=false;c.stalled=false;Tell(c,c.name+" retired. The rest of the field continues.",2);
	}
	public bool FuelStop(Racer c)
	{
		// In stint-battery mode the tank simply refills and the move goes ahead.
		if(StintBattery){c.fuel=FuelCapacity;c.stalled=false;return false;}
		if(c.finished>0||c.pit>0||c.fuel>0)return false;c.fuel=0;c.charge=c.emptySeconds=0;c.speed=c.targetSpeed=0;
		// With fuel cards anywhere in its piles the car stalls; otherwise it retires. Returning
		// true makes Advance skip the move.
		if(c.hand.Concat(c.deck).Concat(c.discard).Any(n=>new[]{"Fuel","Fuel Margin","Final Lap Reserve"}.Contains(Catalog.BaseCardName(n))))c.stalled=true;else Retire(c);return true;
	}
	public void PlanAI(Racer c){
		// Pending choices are settled first so Blocked does not refuse every card.
		ResolveAIChoice(c);if(c.finished>0||c.off||c.pit>0)return;
		// Redraws when slow (<80) or over the next corner maximum and no playable card changes
		// speed the needed way.
		if(c.energy>0&&c.hand.Count>0&&(c.speed<80||Effective(c)>PlanningCorner(c,out _).max)&&!c.hand.Any(n=>Blocked(c,n)==""&&(c.speed<80?Catalog.Card(n).speed>0:Catalog.Card(n).speed<0)))Refresh(c);
		float distancePitable=Mathf.Repeat(track.lap-track.PitEntryOffset-c.pos,track.lap);
		// Arms a pit when fuel will not reach one lap past the next pit entry plus buffer, or the
		// finish when that lap is the last. Never on the final lap or within 100 of the finish;
		// locked by Pit Lane Charge.
		if(!c.pitChargeLocked)c.pitArmed=!StintBattery&&c.pos<track.finish-track.lap&&c.fuel<(c.pos+distancePitable+track.lap>=track.finish-track.lap?track.finish-c.pos+RRAIPersonality.FuelBuffer(c):distancePitable+track.lap+RRAIPersonality.FuelBuffer(c))&&c.pos+distancePitable<track.finish-100;
		// Stint mode also pits when stint uses fall below 40%.
		if(StintCards&&!c.pitChargeLocked&&CanPlanPit(c)&&RRStintCards.Fraction(c)<0.4f)c.pitArmed=true;
		PrepareRequiredPit(c);
		// Up to 10 plays, re-scoring after each one as the car's state changes.
		for(int attempt=0;attempt<10;attempt++)
		{
			float ahead;var corner=PlanningCorner(c,out ahead);bool near=ahead<Mathf.Max(170,c.speed*0.9f);
			float desired=RRAIPersonality.Target(c,corner,near,ahead);int best=-1;float bestScore=0;
			for(int i=0;i<c.hand.Count;i++)
			{
				string token=c.hand[i],name=Catalog.BaseCardName(token);if(Blocked(c,token)!="")continue;float score=0;var card=Catalog.Card(token);
				if((name=="Charge"||name=="Charge 1")&&c.energy<5)score=60;
				else if(name=="Fuel"&&c.fuel<Mathf.Min(2750,track.finish-c.pos+100))score=70;else if(name=="Second Wind")score=90;
				else if(name=="Miracle"&&near&&GripUnits(c)<2)score=40;else if(name=="Pit Preparation"&&c.pitArmed)score=35;
				else if(name=="Corner Rhythm"&&c.grip<MaxGrip(c))score=15;
				else if(card.draw>0&&c.nextDraw<3&&c.energy-card.cost>=1)score=8;
				else if(card.speed!=0||name=="Grip"||name=="Fresh Rubber"){float after=c.speed+card.speed,bankedGrip=name=="Fresh Rubber"?5:GripUnits(c)+(name=="Grip"||name=="Boost"||name=="Trail Braking"?1:0),gripPotential=Mathf.Min(240,Mathf.Clamp(after,20,300)*(1+0.02f*Mathf.Min(5,bankedGrip)));score=Mathf.Abs(Effective(c)-desired)-Mathf.Abs(gripPotential-desired);if(near&&gripPotential>corner.max)score-=40;if(GripUnits(c)<2&&gripPotential<=corner.max&&bankedGrip>GripUnits(c))score+=25;}
				// Temperament adjusts the final score; only scores above 0 are played.
				score=Mathf.Max(score,ExpandedAIScore(c,name,near));score=RRDriverTemperament.CardBias(this,c,name,score,near,desired,corner);
				if(score>bestScore){bestScore=score;best=i;}
			}
			// Planning mode applies speed to c.speed, which RealStep and LocalContinuousStep have
			// set to the target.
			if(best<0)break;Play(c,best,true);ResolveAIChoice(c);
		}
		// Obstacles are handled after the card loop. A stalled car with no fuel card still left to
		// fix it retires.
		ResolveAIObstacles(c);if(c.stalled&&c.fuel==0)Retire(c);
	}
	/// <summary>
	/// Turn step. Blocked while the human has an obstacle or choice pending, and also if any AI
	/// racer is still blocked after planning.
	/// </summary>
	public void Step(float factor=0.5f,bool ai=true){
		var human=state.racers.FirstOrDefault();
		if(human!=null&&(ObstacleGoBlock(human)!=""||!string.IsNullOrEmpty(human.pendingChoice))){message=ObstacleGoBlock(human)!=""?ObstacleGoBlock(human):"Finish your card choice before GO.";return;}
		foreach(var c in state.racers.Skip(1))if(ai)PlanAI(c);
		if(state.racers.Any(c=>ObstacleGoBlock(c)!=""||!string.IsNullOrEmpty(c.pendingChoice)))return;
		SyncRequiredPits();foreach(var c in state.racers)PrepareRequiredPit(c);BeginTelemetry();boundary=state.racers.Select(c=>c.Copy()).ToList();
		// Leader first, ties broken by a seed per race, turn and car online, then by id, so moves
		// are repeatable.
		var committed=new List<Racer>();foreach(var c in state.racers.OrderByDescending(c=>c.pos).ThenBy(c=>state.online?RROnlineRules.Seed(state.resultId+":"+state.turn+":"+c.id):0).ThenBy(c=>c.id)){Advance(c,factor,committed);committed.Add(c);}
		// The clock advances by factor × 3.6 seconds.
		EndTelemetry(factor*3.6f);ExpandedTurnEnd();state.turn++;state.clock+=factor*3.6f;
		// Stint-battery mode adds battery income each turn.
		if(StintBattery)foreach(var c in state.racers.Where(r=>r.finished==0&&!r.dnf))c.energy=Mathf.Min(5,c.energy+RREnduranceBattery.Income());
		// Cars in stint mode that are in the pits keep their hands.
		foreach(var c in state.racers.Where(c=>c.finished==0))if(!StintCards||c.pit<=0){DiscardOrdinaryHand(c,true);Draw(c);}
		state.randomState=random.state;state.complete=Complete;
	}
	/// <summary>
	/// The clock is counted in tenths of a second to give turns. AI replans whenever the tenth
	/// count is a multiple of 20, which can hold for several frames in a row.
	/// </summary>
	public void RealStep(float dt){
		if(state.localRealtimeTest){LocalContinuousStep(dt);return;}
		state.clock+=dt;state.turn=(int)(state.clock*10)+1;bool ready=(int)(state.clock*10)%20==0;
		foreach(var c in state.racers){if(c.finished>0)continue;if(c.wait>0)c.wait=Mathf.Max(0,c.wait-dt);if(ready&&c!=state.racers[0]){float intendedSpeed=c.speed;c.speed=c.targetSpeed;PlanAI(c);c.targetSpeed=c.speed;c.speed=intendedSpeed;}c.speed=Mathf.MoveTowards(c.speed,c.targetSpeed,(c.targetSpeed<c.speed?40:20)*dt);Cap(c);}
		boundary=state.racers.Select(c=>c.Copy()).ToList();List<Racer> reserved=new List<Racer>();foreach(var c in state.racers.OrderByDescending(c=>c.pos)){Advance(c,dt/3.6f,reserved);reserved.Add(c);}
		state.randomState=random.state;state.complete=Complete;
	}
	/// <summary>
	/// True if moving this car by move into lane overlaps no other car at any sampled point.
	/// </summary>
	bool MovementClear(Racer c,float move,float lane,List<Racer> reserved){
		// A car on the road must also have a path that fits the track width.
		float originalLane=c.lane;if(!c.off&&Mathf.Abs(originalLane)<=track.LaneLimit(c.pos)+0.001f&&!RRTrackWidths.ClearPath(track,c.pos,c.pos+move,originalLane,lane))return false;bool clear=true;
		// Cars that are off use their runoff motion; others follow the lane path.
		RRCarPose Mine(float t)=>!ProgressiveCorners||!c.off||c.runoff==null?RRRacingLine.Travel(track,c.pos,c.pos+move,originalLane,lane,t):RRProgressiveMotion.Pose(track,c.pos,c.pos+move,originalLane,lane,c.runoff,null,true,false,t);
		foreach(var other in state.racers){
			if(other==c||!ProgressiveCorners&&other.off)continue;
			if(other.pit>0||other.finished>0)continue;
			var old=(boundary??state.racers).FirstOrDefault(x=>x.id==other.id)??other;
			// Cars already moved this step use their new pose; others stay at their start pose.
			bool committed=reserved.Contains(other);float otherEnd=committed?other.pos:old.pos,otherLane=committed?other.lane:old.lane;
			// Deterministically defer every car outside any possible world-wrap overlap
			// window. The wrapped-gap test already covers the entire movement.
			float firstWorld=Mathf.Min(c.pos-old.pos,c.pos+move-otherEnd),lastWorld=Mathf.Max(c.pos-old.pos,c.pos+move-otherEnd);
			// Margin is 7 world units around cars off the road, else 3.2, in track distance.
			float margin=(c.off||other.off||old.off?7f:3.2f)/(track.length/track.lap);
			if(VerifyUnculledTraffic?false:Mathf.Ceil((firstWorld-margin)/track.lap)*track.lap>lastWorld+margin)continue;
			RRCarPose Pose(float t)=>ProgressiveCorners?RRProgressiveMotion.Pose(track,old.pos,otherEnd,old.lane,otherLane,old.runoff,committed?other.runoff:old.runoff,old.off,committed?other.off:old.off,t):RRRacingLine.Travel(track,old.pos,otherEnd,old.lane,otherLane,t);
			var mineEnd=Mine(0);var othersEnd=Pose(0);var settledThreshold=c.off||other.off||old.off?0.025f:0.12f;bool overlappingAtSettle=RRTrafficGeometry.Overlap(mineEnd,othersEnd,out _,settledThreshold);
			// At least 24 samples, or one per 0.18 world units of combined travel.
			int steps=Mathf.Max(24,Mathf.CeilToInt((move+Mathf.Abs(otherEnd-old.pos))*(track.length/track.lap)/0.18f));
			// Samples farther apart than the margin are skipped; overlap at t = 0 is ignored.
			for(int n=0;n<=steps;n++){float t=(float)n/steps,progress=c.pos+move*t,otherProgress=Mathf.Lerp(old.pos,otherEnd,t);float wrapDistance=Mathf.Abs(Mathf.Repeat(progress-otherProgress+track.lap/2,track.lap)-track.lap/2)*(track.length/track.lap);if(wrapDistance>(c.off||other.off||old.off?7f:3.2f))continue;var mineNow=Mine(t);var otherNow=Pose(t);Vector3 overlap;bool overlapping=RRTrafficGeometry.Overlap(mineNow,otherNow,out overlap,settledThreshold);if(!overlapping)continue;
				if(n==0)continue;
				// Cars already touching at the start may move while overlapping as long as they do
				// not get closer than at start. The last sample still must be clear.
				if(overlappingAtSettle&&n<steps){if(!RRTrafficGeometry.Overlap(mineNow,otherNow,out _))continue;overlap=mineNow.position-otherNow.position;var settledSeparation=mineEnd.position-othersEnd.position;if(overlap.sqrMagnitude>=settledSeparation.sqrMagnitude-1e-6f)continue;}
				clear=false;break;
			}if(!clear)break;
		}
		return clear;
	}
	bool RecoverToRoad(Racer c,List<Racer> reserved,float factor){
		// Only timed runoffs may rejoin further along: up to min(fuel, rejoin speed × factor,
		// distance to finish).
		float originalSide=c.offSide<0?-1:1;if(c.runoff==null)c.lane=originalSide*3.15f;float gateProgress=c.pos,scaled=TimeBudgetMovement&&c.runoff!=null&&c.runoff.timed?c.runoff.rejoinSpeed:40,usable=TimeBudgetMovement&&c.runoff!=null&&c.runoff.timed?Mathf.Min(new[]{c.fuel,scaled*factor,Mathf.Max(0,track.finish-0.001f-gateProgress)}):0;
		// A forced final pit keeps the rejoin before pit entry.
		if(ForcedFinalPit(c))usable=Mathf.Min(usable,Mathf.Max(0,track.finish-track.PitEntryOffset-gateProgress));
		// Tries up to 9 distances and 13 lanes from the edge inward; the first that fits and is
		// clear wins. Fuel is the straight line from the runoff stop. Unawarded corners lose
		// strain and clean status, and speed is capped for the next corner.
		for(int distanceStep=0;distanceStep<=(usable>0?8:0);distanceStep++)for(int step=0;step<=12;step++){float travelled=usable*distanceStep/8,candidate=gateProgress+travelled,limit=track.LaneLimit(candidate),lane=originalSide*(limit-step*(limit/6));RRCarPose candidatePose=RRTrafficGeometry.Road(track,candidate,lane);float fuel2=TimeBudgetMovement&&c.runoff!=null?Vector3.Distance(c.runoff.stop,candidatePose.position)*track.lap/track.length:0;if(distanceStep>0&&(fuel2>c.fuel+0.001f||fuel2>scaled*factor+0.001f))continue;if(RRTrackWidths.Fits(track,candidate,candidatePose)&&MovementClear(c,travelled,lane,reserved)){c.pos=candidate;c.fuel=Mathf.Max(0,c.fuel-fuel2);c.lane=lane;c.off=false;RecordGates(c,gateProgress,candidate,factor);if(ProgressiveCorners&&c.cornerControl!=null)foreach(var c2 in c.cornerControl.Where(x=>!x.awarded)){c2.strain=0;c2.clean=false;}c.speed=Mathf.Min(c.speed,PlanningCorner(c,out _).max/GripMultiplier(c));if(TimeBudgetMovement&&c.runoff!=null&&c.runoff.timed)c.speed=Mathf.Min(c.speed,c.runoff.rejoinSpeed);c.targetSpeed=c.speed;Tell(c,"BACK ON TRACK · READY FOR YOUR NEXT MOVE",2);return true;}}
		c.off=true;Tell(c,"RECOVERY BLOCKED · WAIT FOR A SAFE GAP, THEN GO",2);return false;
	}
	/// <summary>
	/// Tries 100%, 87.5% … 0% of amount, lanes in LaneChoices order. A shorter fit is refined by 5
	/// bisections toward the last failing length. Example: 80 fails, 70 clears → about 79.7.
	/// Returns 0 if nothing clears.
	/// </summary>
	public float Reserve(Racer c,float amount,List<Racer> reserved){
		bool Clear(float move,float lane)=>MovementClear(c,move,lane,reserved);
		float lane0=c.lane,ceiling=amount;
		for(int distanceStep=0;distanceStep<=8;distanceStep++){
			float limit=amount*(8-distanceStep)/8;
			foreach(float lane in LaneChoices(c,lane0,c.pos+limit))if(Clear(limit,lane)){float result=limit;if(distanceStep>0){float lo=result,hi=ceiling;for(int n=0;n<5;n++){float mid=(lo+hi)*0.5f;if(Clear(mid,lane))lo=mid;else hi=mid;}result=lo;}c.lane=lane;return result;}
			ceiling=limit;
		}
		return 0;
	}
	public void Advance(Racer c,float factor,List<Racer> reserved)
	{
		// Clears last move's records so crossing times and fuel are never reused.
		moveTimes.Remove(c.id);moveFuel.Remove(c.id);c.pitSamples=null;
		if(c.pitVisit!=null&&c.pitVisit.phase==3)c.pitVisit=null;
		// Empty fuel stops the car before it moves; a waiting car also does not move.
		if(c.finished>0||ObstacleGoBlock(c)!=""||FuelStop(c))return;PrepareRequiredPit(c);Cap(c);if(c.wait>0)return;
		// Timed pits advance by seconds rather than distance.
		if(state.pitRulesVersion>=1&&c.pit>0&&c.pitVisit!=null&&c.pitVisit.Valid){AdvanceTimedPit(c,factor*3.6f,0,reserved);return;}
		if(c.pit>0)
		{
			// Legacy pits count down turns and can only leave once the exit lane is clear.
			if(c.pit==1&&!Rejoin(c)){if(state.realTime)c.wait=0.3f;return;}
			c.pit--;
			if(c.pit==0)
			{
				RecordGates(c,c.pos,c.pitExit,factor);
				// Service refills fuel and grip, ensures 3 battery, and restores stint and Service
				// Kit cards.
				c.pos=c.pitExit;c.fuel=FuelCapacity;c.energy=Mathf.Max(3,c.energy);c.grip=MaxGrip(c);c.generatedGripCarry=0;c.completedPitStops++;RestoreStintCards(c);RestoreServiceCard(c);c.pitChargeLocked=false;
				if(state.realTime){DiscardOrdinaryHand(c,false);IntroduceObstacles(c);Draw(c);}
			}
			else if(state.realTime)
				c.wait=2;
			return;
		}
		// Cars off the road or outside the lane limit only try to recover this move.
		if(c.off||Mathf.Abs(c.lane)>track.LaneLimit(c.pos)+0.05f){RecoverToRoad(c,reserved,factor);return;}
		ApplyObstacleLimit(c);
		// Move is speed × factor (with straight bonus), capped by fuel. Pit arming is dropped
		// where no pit can be planned.
		float start=c.pos,move=Mathf.Min(c.fuel,c.speed*factor*(track.InCorner(c.pos)?1:1+0.05f*c.straightTier)),remaining=track.PitAhead(c.pos);if(!CanPlanPit(c))c.pitArmed=false;
		// A busy pit entrance stops the car 2.16 world units short.
		if(c.pitArmed){move=Mathf.Min(move,remaining);if(state.pitRulesVersion>=1&&!TimedPitEntranceClear(c,c.pos+remaining))move=Mathf.Min(move,Mathf.Max(0,remaining-2.16f*track.lap/track.length));}
		PreparePitApproach(c,state.realTime?0.5f:factor);move=Reserve(c,move,reserved);float moved;
		// Reserve shrinks the move and picks the lane before the corner model runs.
		if(TimeBudgetMovement)TimedCornerMove(c,start,ref move,reserved,factor);
		else if(ProgressiveCorners)ProgressiveCornerMove(c,start,ref move,reserved);
		else foreach(var corner in track.corners.OrderBy(k=>Mathf.Repeat(track.Entry(k)-c.pos,track.lap))){
			float gate=Mathf.Repeat(track.Entry(corner)-c.pos,track.lap);if(gate>move+0.0001f)continue;
			string key=Mathf.FloorToInt((c.pos+gate)/track.lap)+":"+Array.IndexOf(track.corners,corner);if(c.checks.Contains(key))continue;c.checks.Add(key);
			// Each corner costs one grip.
			float speed=Effective(c);AddTelemetry(c,c.pos+gate,speed);int gripUse=Mathf.Min(1,c.grip);c.grip-=gripUse;
			// Risk is one grip per 20 km/h over max (rounded up); an accident is when grip cannot
			// cover it. Example: 150 vs 110 → risk 2.
			int risk=Mathf.CeilToInt(Mathf.Max(0,speed-corner.max)/20);
			int temporary=c.doubleStint>0?Mathf.Min(1,risk):0;if(c.doubleStint>0)c.doubleStint--;
			int permanent=Mathf.Min(c.grip,Mathf.Max(0,risk-temporary));c.grip-=permanent;int used=permanent+temporary;bool accident=speed>corner.max&&used<risk;
			bool clean=speed>=corner.min&&speed<=corner.max;
			if(c.sequence>0){c.sequence=clean?c.sequence-1:0;if(clean&&c.sequence==0)c.energy=Mathf.Min(5,c.energy+3);}
			if(clean){c.perfectTurn=state.turn;if(c.cleanRhythm){c.fuel=Mathf.Min(FuelCapacity,c.fuel+100);c.cleanRhythm=false;}c.energy=Mathf.Min(5,c.energy+1);if(c.rhythm){c.grip=Mathf.Min(5,c.grip+gripUse);c.rhythm=false;}}
			if(accident&&!c.miracle)
			{
				// Speed loss is 20, 40 or 80 by shortfall, and the move ends at the corner.
				c.off=true;c.lane=(c.offSide<0?-1:1)*3.15f;c.charge=0;c.speed=Mathf.Max(20,c.speed-(risk-used<=2?20:risk-used<=4?40:80));move=gate;c.wait=state.realTime?2:0;
				c.lastCorner="OFF TRACK · "+Mathf.CeilToInt(speed)+" / "+corner.max+" km/h";Tell(c,c.lastCorner,3);
				break;
			}
			if(accident)
			{
				c.miracle=false;c.lastCorner="Miracle prevented an off-track failure";
			}
			else
			{c.speed=Mathf.Clamp(speed-used*20,20,corner.max);c.lastCorner=clean?"PERFECT ENTRY · +1 battery":(speed<corner.min?"SLOW SAFE ENTRY":"RESCUED · "+used+" grip");}
			// Non-progressive messages go to the shared banner for the first racer.
			AddTelemetry(c,c.pos+gate+0.001f,Effective(c));if(c==state.racers[0])message=c.lastCorner;
		}
		// Reaching the pit entry ends the move there; legacy stops last 2 turns, or 1 with Pit
		// Preparation.
		if(c.pitArmed&&remaining<=move+(state.pitRulesVersion>=1?0.001f:0)&&!c.off){move=remaining;c.pitEntry=c.pos+move;c.pitExit=c.pitEntry+track.PitEntryOffset+track.PitExitOffset;c.pit=c.pitPrepared?1:2;
			if(state.pitRulesVersion>=1)
			{
				// Timed pits start at the entry crossing time and use the rest of the step's
				// budget.
				float entryTime=MoveCrossing(c,c.pitEntry,c.speed>0?remaining/c.speed*3.6f:factor*3.6f);
				c.fuel=Mathf.Max(0,c.fuel-move);float launchPos=c.pos;c.pos=c.pitEntry;RecordGates(c,launchPos,c.pos,factor);StartTimedPit(c,Mathf.Min(factor*3.6f,entryTime),factor*3.6f,reserved);return;
			}
			c.pitPrepared=false;c.pitArmed=false;c.wait=state.realTime?2:0;
		}
		// Fuel uses the exact timed value when there is one.
		c.pos=Mathf.Min(track.finish,c.pos+move);moved=c.pos-start;RecordGates(c,start,c.pos,factor);c.fuel=Mathf.Max(0,c.fuel-(TimeBudgetMovement&&moveFuel.TryGetValue(c.id,out float exactFuel)?exactFuel:moved));
		if(!c.off&&c.pit==0&&!StintBattery)
		{
			// Without stint battery, each 250 of distance gives 1 battery (+5% per rechargeTier).
			c.charge+=moved*(1+0.05f*c.rechargeTier);
			while(c.charge>=250){c.charge-=250;c.energy=Mathf.Min(5,c.energy+1);c.emptySeconds=0;}
			// While below 5, every 3.6 s also gives one.
			if(c.energy<5){c.emptySeconds+=factor*3.6f*(1+0.05f*c.rechargeTier);if(c.emptySeconds>=3.6f){c.energy++;c.emptySeconds=0;c.charge=0;}}else c.emptySeconds=0;
		}
		IntroduceObstacles(c);if(state.realTime&&!state.localRealtimeTest&&c.hand.Count==0)Draw(c);
		// A car that still owes its stop does not finish. finishTick is fractional: turn plus the
		// share of the move before the line, or the timed crossing.
		if(c.pos>=track.finish&&!OwesPit(c)){c.finished=state.turn;c.finishTick=TimeBudgetMovement?1+(state.clock+MoveCrossing(c,track.finish,factor*3.6f))/1.8f:state.turn+(track.finish-start)/Mathf.Max(move,0.001f);c.miracle=c.rhythm=c.pitPrepared=false;c.nextDraw=c.sequence=0;}
		FuelStop(c);
	}
	/// <summary>
	/// Running cars last; finished ones ordered by penalised tick; unfinished by distance.
	/// </summary>
	public List<Racer> Results()=>state.racers.OrderBy(c=>c.dnf).ThenBy(c=>c.finished>0?ClassifiedTick(c):float.MaxValue).ThenByDescending(c=>c.pos).ToList();

	public bool StintCards=>state.cardRulesVersion>=1;
	/// <summary>
	/// Service takes 0.04 s per restored stint card.
	/// </summary>
	public float CardServiceSeconds(Racer c){return StintCards?RRStintCards.RestoreCount(c)*0.04f:0;}
	public void RestoreStintCards(Racer c){if(!StintCards||!c.stintCards)return;
		var all=RRStintCards.All(c).ToList();
		c.exhausted=all.Where(t=>RRStintCards.OncePerRace(t)&&RRStintCards.Remaining(t)==0).ToList();
		// Full reset to maximum uses, except once-per-race cards already spent; the hand, discard
		// and reservations are cleared and the deck reshuffled.
		c.deck=all.Where(t=>!c.exhausted.Contains(t)).Select(t=>RRStintCards.IsToken(t)?RRStintCards.WithUses(t,RRStintCards.Maximum(t)):t).ToList();c.hand.Clear();c.discard.Clear();c.lockIndex=-1;c.nextDraw=0;c.committed="";c.commitTurn=-99;random.Shuffle(c.deck);}
	/// <summary>
	/// Restores a single use into discard from exhausted.
	/// </summary>
	public bool RestoreOneStintUse(Racer c,string token){if(!StintCards||!RRStintCards.IsToken(token)||RRStintCards.OncePerRace(token)||!c.exhausted.Remove(token))return false;c.discard.Add(RRStintCards.WithUses(token,1));return true;}
	public void RememberPlayed(Racer racer,string card)
	{
		racer.lastCardPlayedTurn=state.turn;
		if(state.localRealtimeTest)racer.continuousHandPlayed=true;
		if(!pendingPlayed.TryGetValue(racer.id,out var played))pendingPlayed[racer.id]=played=new List<string>();
		played.Add(card);
	}
	RRLapReference referenceLap; TrackDef referenceTrack;
	/// <summary>
	/// Built on first use and rebuilt if the track changes.
	/// </summary>
	public float ReferenceSpeed(float distance){if(referenceLap==null||referenceTrack!=track){referenceTrack=track;referenceLap=new RRLapReference(track);}return referenceLap.Speed(distance);}
	void BeginTelemetry()
	{
		state.telemetry??=new List<TurnRecord>();state.playedThisTurn??=new List<string>();state.driverTelemetry??=new List<DriverTelemetry>();recordings.Clear();
		RecordReplayStart();
		foreach(var c in state.racers)if(c.finished<=0)
		{
			// The first racer's cards come from playedThisTurn, others' from pendingPlayed.
			var cards=c==state.racers[0]?state.playedThisTurn.ToList():pendingPlayed.TryGetValue(c.id,out var played)?played.ToList():new List<string>();
			recordings[c.id]=new TurnRecord{turn=state.turn,lap=Mathf.Clamp(Mathf.FloorToInt(Mathf.Max(0,c.pos)/track.lap),0,track.laps-1),start=c.pos,grip=c.grip,battery=c.energy,fuel=c.fuel,service=c.pit>0,recovery=c.off,cards=cards};
			AddTelemetry(c,c.pos,Effective(c));
		}
	}
	void AddTelemetry(Racer p,float distance,float speed){if(recordings.TryGetValue(p.id,out var turn))turn.samples.Add(new SpeedSample(distance,speed,ReferenceSpeed(distance)));}
	void EndTelemetry(float duration)
	{
		foreach(var p in state.racers)if(recordings.TryGetValue(p.id,out var turn))
		{
			turn.end=p.pos;turn.service|=p.pit>0;turn.recovery|=p.off;
			// The first racer's turns go to telemetry, others to their own history, created on
			// first use.
			turn.outcome=p.dnf?"DNF":p.off?"OFF TRACK":turn.service?"PIT SERVICE":turn.recovery?"RECOVERY":p.lastCorner;AddTelemetry(p,p.pos,Effective(p));if(p==state.racers[0])state.telemetry.Add(turn);else{var history=state.driverTelemetry.FirstOrDefault(d=>d.id==p.id)??new DriverTelemetry{id=p.id};if(!state.driverTelemetry.Contains(history))state.driverTelemetry.Add(history);history.turns.Add(turn);}}
		RecordReplayEnd(duration);state.playedThisTurn.Clear();pendingPlayed.Clear();recordings.Clear();
	}
	bool TimedPitEntranceClear(Racer c,float entry)
	{
		// Clearance of 2.16 world units in track distance.
		var pose=RRTrafficGeometry.Road(track,entry,c.lane);float clearance=2.16f*track.lap/track.length;
		// Blocked while another car in the pits is still within that clearance of its entry or
		// overlaps the entry pose.
		foreach(var other in state.racers)if(other!=c&&other.pit!=0&&other.pitVisit is{}v&&v.Valid)
			if(v.distance<clearance||RRTrafficGeometry.Overlap(pose,PitPath(other).At(v.distance),out _,0.1f))return false;
		return true;
	}
	public RRTimedPitPath PitPath(Racer c){var v=c.pitVisit;var key=c.id+":"+v.entry+":"+v.lane;if(!timedPitPaths.TryGetValue(key,out var path)){path=new RRTimedPitPath(track,v);timedPitPaths[key]=path;}return path;}
	bool PitReservationBlocked(Racer c,RRCarPose candidate,bool inOrder=false)
	{
		// In order mode only cars further along the lane count, or level cars with a lower id.
		foreach(var other in state.racers)if(other!=c&&other.pit!=0&&other.pitVisit is{} v&&(!inOrder||v.distance>=c.pitVisit.distance-0.001f&&(v.distance>c.pitVisit.distance+0.001f||string.CompareOrdinal(other.id,c.id)<0)))
		{
			var path=PitPath(other);
			if(RRTrafficGeometry.Overlap(candidate,path.At(v.distance),out _,0.05f))return true;
			// A car still leaving a separate bay also blocks its path to the bay exit.
			if(v.separateBay&&v.phase==2&&v.distance<path.bayExit)
				for(float d=v.distance;d<=path.bayExit;d+=0.8f)if(RRTrafficGeometry.Overlap(candidate,path.At(d),out _,0.1f))return true;
		}
		return false;
	}
	bool BayExitClear(Racer c)
	{
		// The bay exit is clear only if every point from bay to exit is clear, sampled every 0.6.
		var path=PitPath(c);for(float d=path.bay;d<=path.bayExit;d+=0.6f)if(PitReservationBlocked(c,path.At(d)))return false;return true;
	}
	void StartTimedPit(Racer c,float seconds,float budget,List<Racer> reserved)
	{
		// Separate bays are used in stint mode. Service time includes card restoring.
		c.pitVisit=new PitVisit{separateBay=StintCards,entry=c.pitEntry,exit=c.pitExit,lane=c.lane,team=c.team,service=PitServiceSeconds*(c.pitPrepared?0.5f:1)+CardServiceSeconds(c),serviceTotal=PitServiceSeconds*(c.pitPrepared?0.5f:1)+CardServiceSeconds(c)};
		c.pitPrepared=false;c.pitArmed=false;c.pit=2;c.wait=0;c.pitSamples=new List<PitSample>{new PitSample(seconds,c.pitVisit)};
		// Continues the visit with the time left after reaching the entry.
		AdvanceTimedPit(c,Mathf.Max(0,budget-seconds),seconds,reserved);
	}
	void AdvanceTimedPit(Racer c,float seconds,float offset,List<Racer> reserved)
	{
		// Phases: 0 drive to bay, 1 service, 2 drive out, 3 done. Lane speed is 16.67 per second,
		// PitSpeed / 3.6.
		var v=c.pitVisit;var path=PitPath(c);float before=c.pos,elapsedFromVisit=0;
		if(!moveTimes.TryGetValue(c.id,out var points))moveTimes[c.id]=points=new List<Vector2>();points.Add(new Vector2(c.pos,offset));
		float finalLength=2.08f*track.lap/track.length;if(c.pitSamples==null)c.pitSamples=new List<PitSample>();if(c.pitSamples.Count==0)c.pitSamples.Add(new PitSample(offset,v));
		int guard=0;
		while(elapsedFromVisit<seconds-1e-5f&&v.phase<3&&c.finished==0)
		{
			// Guard against no progress, reporting the state at the time.
			if(++guard>10000)throw new InvalidOperationException("Pit timing failed to advance: "+c.name+" phase="+v.phase+" distance="+v.distance+" bay="+path.bay+" total="+path.total+" time="+elapsedFromVisit+" seconds="+seconds+" service="+v.service);
			float step=Mathf.Min(0.05f,seconds-elapsedFromVisit);
			if(v.phase==1)
			{
				// Service time is spent within the step.
				float spend=Mathf.Min(step,v.service);v.service=Mathf.Max(0,v.service-spend);if(spend>0)step=spend;
				if(v.service<=0.00001f)
				{
					if(!v.restored)
					{v.restored=true;c.completedPitStops++;c.fuel=FuelCapacity;c.grip=MaxGrip(c);c.generatedGripCarry=0;c.energy=Mathf.Max(3,c.energy);RestoreStintCards(c);RestoreServiceCard(c);}
					// Without a clear separate-bay exit, the car stays in phase 1.
					if(!v.separateBay||BayExitClear(c))v.phase=2;
				}
			}
			else
			{
				// Final-lap visits stop at the finish line instead of the lane end.
				bool final=FinalPitVisit(v);float limit=v.phase==0?path.bay:(final?Mathf.Max(path.bay,path.finishLine):path.total),next=limit;
				// In a shared lane, cars stay finalLength behind the car ahead within a quarter
				// lap.
				foreach(var o in state.racers)if(!v.separateBay&&o!=c&&o.pit!=0&&o.pitVisit is{} p&&p.phase<3&&Mathf.Abs(p.entry-v.entry)<=track.lap*0.25f){float n=p.distance;if(p.distance>=v.distance-0.001f&&(p.distance>v.distance+0.001f||string.CompareOrdinal(o.id,c.id)<0))next=Mathf.Min(next,n-finalLength);}
				float desired=Mathf.Min(next,v.distance+16.666668f*step);desired=Mathf.Max(v.distance,desired);var candidate=path.At(desired);
				if(v.separateBay){if(PitReservationBlocked(c,candidate,true))desired=v.distance;}
				else
				{
					foreach(var other in state.racers)if(other!=c&&other.pit!=0&&other.pitVisit!=null)
					{var otherPose=PitPath(other).At(other.pitVisit.distance);if(RRTrafficGeometry.Overlap(candidate,otherPose,out _,0.035f)){desired=v.distance;break;}}
				}
				// Phase 0 becomes service; phase 2 leaves only after Rejoin finds a lane,
				// otherwise it waits.
				if(desired>=limit-0.001f){step=Mathf.Max(0,(limit-v.distance)/16.666668f);desired=limit;if(v.phase==0)v.phase=1;else if(!final)if(Rejoin(c)){v.phase=3;c.pit=0;c.pitChargeLocked=false;if(!v.separateBay)c.lane=0;c.speed=c.targetSpeed=PitSpeed;c.pos=v.exit;}else step=Mathf.Min(0.05f,seconds-elapsedFromVisit);}
				float moved=desired-v.distance;c.fuel=Mathf.Max(0,c.fuel-moved);v.distance=desired;
			}
			// Position maps linearly from entry to exit by path share; final-lap visits stay short
			// of the finish.
			c.pit=v.phase>=3?0:v.phase==2?1:2;c.speed=c.targetSpeed=v.phase==1?0:PitSpeed;if(v.phase<3)c.pos=Mathf.Lerp(v.entry,v.exit,Mathf.Clamp01(v.distance/path.total));if(FinalPitVisit(v))c.pos=Mathf.Min(c.pos,track.finish-0.01f);
			float previousMoveTime=elapsedFromVisit;elapsedFromVisit+=step;v.elapsed+=step;points.Add(new Vector2(c.pos,offset+elapsedFromVisit));c.pitSamples.Add(new PitSample(offset+elapsedFromVisit,v));
			// A restored car reaching the line on its final-lap visit finishes in the pit.
			if(FinalPitVisit(v)&&v.restored&&v.distance>=Mathf.Max(path.bay,path.finishLine)-0.0001f){FinishInPit(c,offset+elapsedFromVisit);break;}
			// Zero-time service steps loop again instead of ending the move.
			if(elapsedFromVisit==previousMoveTime&&v.phase==1&&v.service>0)continue;
			if(elapsedFromVisit==previousMoveTime&&v.phase==3)break;
		}
		// Splits use the total seconds as the factor.
		RecordGates(c,before,c.pos,(offset+seconds)/3.6f);
		if(v.phase>=3&&state.realTime){DiscardOrdinaryHand(c,false);Draw(c);}
	}
	/// <summary>
	/// Setting message also posts it for the current turn at priority 2.
	/// </summary>
	public string message{get=>latestMessage;set{latestMessage=value;driverMessages.CurrentTurn=state?.turn??0;driverMessages.Post(value,2);}}
	/// <summary>
	/// Only the first racer's messages reach driverMessages; any racer's text updates
	/// latestMessage.
	/// </summary>
	void Tell(Racer driver,string text,int priority=1){latestMessage=text;if(state.racers.Count>0&&driver==state.racers[0]){driverMessages.CurrentTurn=state.turn;driverMessages.Post(text,priority);}}
	/// <summary>
	/// Status checks run in priority order: stalled, off, pit, obstacle, speed limit, pit armed,
	/// then mode.
	/// </summary>
	public string WheelStatus(){Racer c=state.racers[0];if(c.stalled)return"OUT OF FUEL · PLAY FUEL OR CONCEDE";if(c.off)return state.localRealtimeTest?"RECOVERING · RETURNING TO THE CIRCUIT":"OFF TRACK · PRESS GO TO RECOVER";if(c.pit>0&&c.pitVisit!=null)return c.pitVisit.phase==1?"PIT SERVICE · "+c.pitVisit.service.ToString("0.0")+"s REMAINING":"PIT LANE · 60 km/h";if(c.pit>0)return"PIT SERVICE · PRESS GO TO CONTINUE";if(ObstacleGoBlock(c)!="")return"RESOLVE "+ c.hand.FirstOrDefault(RRObstacles.Is)+" BEFORE GO";if(c.obstacles!=null&&c.obstacles.speedLimit>0)return"NEXT MOVE · MAX "+c.obstacles.speedLimit.ToString("0")+" km/h";if(c.pitArmed)return"PIT REQUESTED · ENTER AT THE NEXT PIT ENTRY";if(state.localRealtimeTest)return"CONTINUOUS · NEW HAND IN "+Mathf.Max(0f,state.realDecisionClock-state.clock).ToString("0.0")+"s · GO STARTS / PAUSES";return"READY · PLAY YOUR CARDS, THEN GO";}
	/// <summary>
	/// Variable-width tracks only; results are offsets from the racing line.
	/// </summary>
	float WidthTrafficOffset(Racer c,float target,float fallback)
	{
		if(!track.VariableWidth)return fallback;
		// Narrow sections (<0.3) send cars to the centreline.
		float guide=RRRacingLine.At(track,target),limit=track.LaneLimit(target);if(limit<0.3f)return-guide;
		var cars=(boundary??state.racers).Where(o=>o.id!=c.id&&o.finished==0&&o.pit==0&&!o.off).Select(o=>new{car=o,gap=(Mathf.Repeat(o.pos-c.pos+track.lap*0.5f,track.lap)-track.lap*0.5f)*track.length/track.lap}).ToList();
		var front=cars.Where(o=>Mathf.Abs(o.gap)<3.4f&&Mathf.Abs(o.car.lane-c.lane)>0.55f).OrderBy(o=>Mathf.Abs(o.gap)).FirstOrDefault();
		// A car alongside (within 3.4, over 0.55 apart) sends this one to its own edge at 98% of
		// the limit.
		if(front!=null)return Mathf.Sign(c.lane-front.car.lane)*limit*0.98f-guide;
		// Sections wider than 0.85 keep the fallback.
		if(limit>0.85f)return fallback;
		var overtaking=cars.Where(o=>o.gap>0&&o.gap<14&&c.speed>o.car.speed+3).OrderBy(o=>o.gap).FirstOrDefault();
		// Overtake a slower car ahead on its opposite side.
		if(overtaking!=null&&Mathf.Abs(overtaking.car.lane)>0.24f)return-Mathf.Sign(overtaking.car.lane)*limit*0.98f-guide;
		var rival=cars.Where(o=>o.gap<0&&o.gap>-14&&o.car.speed>c.speed+3).OrderByDescending(o=>o.gap).FirstOrDefault();
		if(rival==null)return fallback;
		// A faster car behind gets room: this car keeps its side, or takes the side opposite the
		// rival.
		float side=Mathf.Abs(c.lane)>0.15f?Mathf.Sign(c.lane):Mathf.Abs(rival.car.lane)>0.15f?-Mathf.Sign(rival.car.lane):1;
		// Gives way only if no other car occupies that side nearby.
		if(cars.Any(o=>Mathf.Abs(o.gap)<3.4f&&Mathf.Sign(o.car.lane)==side&&Mathf.Abs(o.car.lane)>0.3f))return fallback;
		return side*limit*0.98f-guide;
	}
}
}
