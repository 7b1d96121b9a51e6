/*
 * Builds races straight from RaceSimulation and checks its rules one at a time: dealing and
 * resolving obstacle cards, paying for cards with battery, sliding off past a corner limit and
 * recovering, lit approach boards, pit service, two pit cars blocking each other, and the final
 * classification. Race makes a seeded field on one track, with or without obstacles, and trims it
 * to a car count. Deal puts one obstacle card into a car's hand and plays it, leaving its response
 * choice pending for ResolveObstacle. Several tests set a car's position, speed, grip or battery
 * by hand and then call Step.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using ZenneVik.RogueRacing;

// The race's rules, through RaceSimulation as RRGame drives it (New, Play, ResolveObstacle, Refresh, Step, Results):
// obstacle cards, card costs, corner limits and runoffs, pit service and the classification.
// In the loop tests' collection: the game's static catalogue and caches are not shared across threads.
[Collection("Game loop")]
public class RaceRulesTests
{
    /// <summary>
    /// Load runs before the lookup so Tracks is filled; track 3 is used when present, the first
    /// loaded track otherwise.
    /// </summary>
    static int TrackId { get { Catalog.Load(); return Catalog.Tracks.Any(t => t.id == 3) ? 3 : Catalog.Tracks[0].id; } }

    static RaceSimulation Race(bool obstacles, int cars = 1)
    {
        // The same seed constant is passed on every call, so each call builds the same field.
        var sim = RaceSimulation.New(TrackId, 3, 3, new Profile { id = "me", name = "Tester" }, false, false, 12345u, obstacles);
        // Take keeps at most the first cars racers, so the default leaves one car and no traffic.
        sim.state.racers = sim.state.racers.Take(cars).ToList();
        return sim;
    }

    static void Deal(RaceSimulation sim, Racer p, string card, int roll = 0)
    {
        // A race built without obstacles leaves this state null, so one is made before the offer
        // is recorded.
        p.obstacles ??= new ObstacleState();
        p.obstacles.plan.Add(new ObstacleOffer { card = card, roll = roll, added = true });
        // Any obstacle already in hand is removed first, so the new card is the only amber one and
        // IndexOf finds it.
        p.hand.RemoveAll(RRObstacles.Is); p.hand.Add(card);
        // Playing an amber card does not resolve it: it only sets pendingChoice, which
        // ResolveObstacle then answers.
        Assert.True(sim.Play(p, p.hand.IndexOf(card)));
        Assert.Equal(card, p.pendingChoice);
    }

    // --- Obstacles ---

    [Fact]
    public void EachRacerIsDealtItsBudgetOfObstaclesFirstOneAtTheStart()
    {
        var sim = Race(true, 12);
        // The budget must lie between 1 and the number of obstacle names, since each car's plan
        // holds that many distinct cards.
        int budget = RRObstacles.Budget(sim.track);
        Assert.InRange(budget, 1, RRObstacles.Names.Length);
        foreach (var c in sim.state.racers)
        {
            var plan = c.obstacles.plan;
            Assert.Equal(budget, plan.Count);
            Assert.Equal(budget, plan.Select(o => o.card).Distinct().Count());
            // Exactly one offer is for lap 0, and it is already added to the hand or deck at the
            // start.
            Assert.All(plan.Where(o => o.lap == 0), o => Assert.True(o.added && c.hand.Concat(c.deck).Contains(o.card)));
            Assert.Single(plan, o => o.lap == 0);
            var later = plan.FirstOrDefault(o => o.lap > 0);
            if (later == null) continue;
            Assert.DoesNotContain(later.card, c.hand.Concat(c.deck));
            // Puts the car one past the start of the offer's lap: with a lap length of 1000 and
            // lap 2 that is pos 2001, after which IntroduceObstacles must add the card to the
            // deck.
            c.pos = later.lap * sim.track.lap + 1;
            sim.IntroduceObstacles(c);
            Assert.True(later.added); Assert.Contains(later.card, c.deck);
        }
        Assert.Null(Race(false).state.racers[0].obstacles);
    }

    [Fact]
    public void GoIsHeldUntilTheObstacleIsResolvedAndTheSafeResponseLimitsTheNextMove()
    {
        // Race(false) has no obstacle plan, so the amber card is put in hand directly.
        var sim = Race(false); var p = sim.state.racers[0];
        p.speed = p.targetSpeed = 150;
        p.hand.Add(RRObstacles.Names[0]);
        int turn = sim.state.turn;
        // A step with an unresolved amber card in hand is refused: the turn stays and the message
        // is set.
        sim.Step(.5f, false);
        Assert.Equal(turn, sim.state.turn);
        Assert.Equal("Resolve the amber obstacle card before GO.", sim.message);
        // A redraw is allowed but keeps the amber card in hand.
        Assert.True(sim.Refresh(p));
        Assert.Contains(RRObstacles.Names[0], p.hand);

        Deal(sim, p, RRObstacles.Names[0]);
        float limit = sim.ObstacleSafeLimit(p, p.pendingChoice);
        Assert.True(limit < sim.Effective(p));
        Assert.Equal(sim.Effective(p) - RRObstacles.Slowdown(RRObstacles.Names[0]), limit, 3);
        // Response 0 is the safe one: it marks the offer Deal added as resolved on this turn and
        // removes the card from hand, deck and discard.
        Assert.True(sim.ResolveObstacle(p, 0));
        var offer = p.obstacles.plan.Last();
        Assert.True(offer.resolved); Assert.Equal(turn, offer.resolvedTurn); Assert.StartsWith("Safe response", offer.outcome);
        Assert.DoesNotContain(RRObstacles.Names[0], p.hand.Concat(p.deck).Concat(p.discard));
        // The next step goes ahead, its move stays within the limit, and the limit is cleared
        // afterwards.
        sim.Step(.5f, false);
        Assert.Equal(turn + 1, sim.state.turn);
        Assert.True(sim.Effective(p) <= limit + .01f);
        Assert.Equal(0, p.obstacles.speedLimit);
    }

    [Fact]
    public void PaidResponsesCostGripOrBatteryAndAreRefusedWhenUnaffordable()
    {
        // Grip below is set in multiples of GripStep, the unit the paid responses spend.
        var sim = Race(false); var p = sim.state.racers[0]; int step = RaceSimulation.GripStep(p);

        Deal(sim, p, "Oil on the Line");
        // One unit short: CanResolveObstacle and ResolveObstacle both refuse response 1, and the
        // card stays in hand.
        p.grip = step - 1;
        Assert.False(sim.CanResolveObstacle(p, 1)); Assert.False(sim.ResolveObstacle(p, 1));
        Assert.Contains("Oil on the Line", p.hand);
        p.grip = 3 * step;
        // With three steps of grip the oil response spends exactly one, leaving two.
        Assert.True(sim.ResolveObstacle(p, 1)); Assert.Equal(2 * step, p.grip);

        Deal(sim, p, "Cooling Alarm");
        p.energy = 1;
        // Cooling costs 2 battery: refused at 1, while 3 drops to 1.
        Assert.False(sim.ResolveObstacle(p, 1));
        p.energy = 3;
        Assert.True(sim.ResolveObstacle(p, 1)); Assert.Equal(1, p.energy);

        // Debris's cost depends on the offer's roll: roll 0 leaves grip at two steps, roll 1
        // spends one step.
        Deal(sim, p, "Debris Ahead", roll: 0);
        Assert.True(sim.ResolveObstacle(p, 1)); Assert.Equal(2 * step, p.grip);
        Deal(sim, p, "Debris Ahead", roll: 1);
        Assert.True(sim.ResolveObstacle(p, 1)); Assert.Equal(step, p.grip);
    }

    // --- Cards ---

    [Fact]
    public void UnaffordableCardIsRefusedAndAffordableOneIsPaid()
    {
        var sim = Race(false); var p = sim.state.racers[0];
        p.hand = new List<string> { "Accelerate 40" }; p.speed = 100;
        int cost = sim.CardCost(p, "Accelerate 40");
        Assert.True(cost > 0);
        p.energy = cost - 1;
        // A refused play changes nothing; battery, speed and hand stay as they were and only the
        // message is set.
        Assert.False(sim.Play(p, 0));
        Assert.Equal("Not enough battery", sim.message);
        Assert.Equal(cost - 1, p.energy); Assert.Equal(100, p.speed); Assert.Single(p.hand);
        p.energy = cost;
        Assert.True(sim.Play(p, 0));
        // Battery equal to the cost is enough and is spent to 0; speed rises by 40, from 100 to
        // 140, and the card leaves the hand.
        Assert.Equal(0, p.energy); Assert.Equal(140, p.speed); Assert.Empty(p.hand);
    }

    // --- Corner limits ---

    [Fact]
    public void OverTheCornerLimitTheCarSlidesOffAndTheNextGoRecoversWithoutGain()
    {
        RaceSimulation sim = null; Racer p = null, before = null;
        // Tries each generated corner at its entry, a quarter and halfway through, keeping the
        // first spot where a 230 km/h car with no grip leaves the road in one half-second step.
        foreach (var corner in Race(false).track.generatedCorners)
        {
            foreach (float offset in new[] { 0, corner.span * .25f, corner.span * .5f })
            {
                sim = Race(false); p = sim.state.racers[0]; p.hand.Clear();
                p.pos = corner.entry + offset; p.lane = RRRacingLine.At(sim.track, p.pos); p.speed = p.targetSpeed = 230; p.grip = 0;
                // The copy keeps the pre-step position, lane and runoff, so the slide can be
                // replayed from them.
                before = p.Copy();
                sim.Step(.5f, false);
                if (p.off) break;
            }
            if (p.off) break;
        }
        Assert.True(p.off && p.runoff != null && p.runoff.timed, "no corner sent a 230 km/h car without grip off the road");
        Assert.Contains("PRESS GO TO RECOVER", p.lastCorner);
        var m = p.runoff;
        // Slide gives the car's pose at fraction t of the move; at t = 1 it must sit on the
        // runoff's stop point.
        RRCarPose Slide(float t) => RRProgressiveMotion.Pose(sim.track, before.pos, p.pos, before.lane, p.lane, before.runoff, m, false, true, t);
        Assert.True(Vector3.Distance(Slide(1).position, m.stop) < .001f);
        // Every fifth path point, taken at its own time over moveSeconds, must match the replayed
        // pose within .001.
        for (int k = 0; k < m.path.Length; k += 5) Assert.True(Vector3.Distance(Slide(m.times[k] / m.moveSeconds).position, m.path[k]) < .001f);

        // The recovery step puts the car back on the road without moving it along the track, its
        // lane inside the lane limit there.
        float outside = p.pos; p.hand.Clear();
        sim.Step(.5f, false);
        Assert.False(p.off);
        Assert.Equal(outside, p.pos);
        Assert.True(Mathf.Abs(p.lane) <= sim.track.LaneLimit(p.pos) + .001f);

        // A car at the same spot and lane at 40 km/h with full grip stays on and advances.
        var slow = Race(false); var q = slow.state.racers[0]; q.hand.Clear();
        q.pos = before.pos; q.lane = before.lane; q.speed = q.targetSpeed = 40; q.grip = RaceSimulation.MaxGrip(q);
        slow.Step(.5f, false);
        Assert.False(q.off); Assert.True(q.pos > before.pos);
    }

    [Fact]
    public void LitBoardsAskMoreSpeedFurtherOutAndCompareRawSpeedWithTheirOwnTarget()
    {
        var track = Race(false).track;
        // Picks the corner whose board 50 before its entry asks the lowest target.
        var corner = track.corners.OrderBy(c => RRLitSigns.ApproachTarget(track, track.Entry(c) - 50, c, track.Entry(c))).First();
        float entry = track.Entry(corner);
        float near = RRLitSigns.ApproachTarget(track, entry - 50, corner, entry), mid = RRLitSigns.ApproachTarget(track, entry - 100, corner, entry),
            far = RRLitSigns.ApproachTarget(track, entry - 150, corner, entry);
        // The further out, the higher the target: 150 before the entry asks more than 100, which
        // asks more than 50.
        Assert.True(near < mid && mid < far);
        // Direction compares the first speed with the target: 1 when it is above, 0 when equal, -1
        // when below.
        Assert.Equal(1, RRLitSigns.Direction(mid, near)); Assert.Equal(0, RRLitSigns.Direction(mid, mid)); Assert.Equal(-1, RRLitSigns.Direction(mid, far));
        // Against speed mid, the three targets get three different colours, and the last argument
        // changes the colour for near.
        var colours = new[] { near, mid, far }.Select(t => RRLitSigns.Colour(mid, t, true)).ToArray();
        Assert.Equal(3, colours.Distinct().Count());
        Assert.NotEqual(colours[0], RRLitSigns.Colour(mid, near, false));
    }

    // --- Pit service ---

    [Fact]
    public void PitServiceRestoresGripAndBatteryAndRejoinsAfterTheLane()
    {
        var sim = Race(false); var p = sim.state.racers[0]; var track = sim.track;
        // Starts 20 before the pit entry with no grip, no battery and an empty hand, so grip and
        // battery afterwards come from service.
        p.pos = track.lap - track.PitEntryOffset - 20; p.lane = 0; p.speed = p.targetSpeed = 100; p.grip = 0; p.energy = 0; p.hand.Clear();
        p.pitArmed = true;
        float clock = sim.state.clock;
        // Steps up to 12 half-second turns, stopping once one stop is complete and the car is out
        // of the pit.
        for (int i = 0; i < 12 && !(p.completedPitStops == 1 && p.pit == 0); i++) { p.hand.Clear(); sim.Step(.5f, false); }
        Assert.Equal(1, p.completedPitStops); Assert.Equal(0, p.pit);
        Assert.Equal(RaceSimulation.MaxGrip(p), p.grip);
        Assert.True(p.energy >= 3);
        // The car rejoins no earlier than the lane's exit, PitExitOffset past the entry point.
        Assert.True(p.pos >= track.lap - track.PitEntryOffset + track.PitExitOffset);
        // Service time is always added: the clock must advance by at least PitServiceSeconds.
        Assert.True(sim.state.clock - clock >= RaceSimulation.PitServiceSeconds);
    }

    [Fact]
    public void CarsMeetingAtThePitEntryFromBothSidesDoNotHoldEachOtherForGood()
    {
        // Vineyard Circuit, lap 2's pit entry, as a skipped race left them: two cars of different teams came into the lane from
        // opposite sides, each in the other's way to its own bay. The cooldown's step (SKIP TO RESULTS) runs them on.
        var sim = RaceSimulation.New(5, 3, 1, new Profile { id = "me", name = "Tester" }, false, false, 2u, true);
        sim.state.realTime = false; sim.state.pitRulesVersion = 1;
        sim.state.racers = sim.state.racers.Take(3).ToList();
        // The first car is retired and the check covers only the other two.
        sim.Retire(sim.state.racers[0]);
        var cars = sim.state.racers.Skip(1).ToList();
        foreach (var (c, team, lane, distance) in new[] { (cars[0], 4, -1.2788444f, 37.18688f), (cars[1], 5, 1.2393807f, 31.097054f) })
        {
            // Both start in the pit (pit = 2) between the same entry and exit, in separate bays of
            // teams 4 and 5 and on opposite sides of the lane.
            c.team = team; c.lane = lane; c.pit = 2; c.speed = c.targetSpeed = 60; c.pitEntry = 2132.08f; c.pitExit = 2362.08f;
            c.pitVisit = new PitVisit { separateBay = true, entry = c.pitEntry, exit = c.pitExit, lane = lane, team = team, distance = distance, service = 6.3f, serviceTotal = 6.3f };
            // The track position is the pit-path distance as a fraction of the path's total,
            // spread over the 230 from entry to exit.
            c.pos = Mathf.Lerp(c.pitEntry, c.pitExit, distance / sim.PitPath(c).total);
        }
        // Up to 600 steps of .5/18 seconds, about 16.7 seconds in all, with the last argument
        // true, until neither car is in the pit; each must then have finished one stop.
        for (int i = 0; i < 600 && cars.Any(c => c.pit != 0); i++) sim.Step(.5f / 18f, true);
        Assert.All(cars, c => Assert.Equal(1, c.completedPitStops));
    }

    // --- Finish ---

    [Fact]
    public void RaceRunsToTheFlagAndIsClassifiedByAdjustedTime()
    {
        var sim = Race(true, 4);
        // Only car 0 is planned each turn, over up to 400 half-second steps until the race is
        // complete.
        for (int i = 0; i < 400 && !sim.state.complete; i++) { sim.PlanAI(sim.state.racers[0]); sim.Step(.5f, true); }
        Assert.True(sim.state.complete);
        var results = sim.Results();
        Assert.All(results, c => Assert.True(c.finished > 0));
        var classified = results.Where(c => !c.dnf).ToList();
        // Non-DNF cars come in ascending ClassifiedSeconds order, and every DNF car comes after
        // them.
        Assert.Equal(classified.OrderBy(RaceSimulation.ClassifiedSeconds).Select(c => c.id), classified.Select(c => c.id));
        Assert.True(results.SkipWhile(c => !c.dnf).All(c => c.dnf));
        Assert.All(sim.state.racers, c => Assert.All(c.obstacles.plan.Where(o => o.resolved), o => Assert.False(string.IsNullOrEmpty(o.outcome))));

        var winner = classified[0];
        // Puts the winner at least 5 seconds behind the second: for a 2.3 second gap the penalty
        // grows by ceil(2.3) + 5 = 8.
        winner.trackLimitPenaltySeconds += Mathf.CeilToInt(RaceSimulation.ClassifiedSeconds(classified[1]) - RaceSimulation.ClassifiedSeconds(winner)) + 5;
        Assert.NotEqual(winner.id, sim.Results()[0].id);
        // A DNF goes to the end whatever its time.
        winner.dnf = true;
        Assert.Equal(winner.id, sim.Results().Last().id);
    }
}
