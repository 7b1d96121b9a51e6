using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using ZenneVik.RogueRacing;
using static WheelTests; // Type, Frames, Until, Screen: typed commands played through the stand-in's loop

// The race jobs, played from the game's start as a player does them: a new driver, the garage, then the race.
// Long runs to the flag use the game's own public methods (PlanAI, Resolve), as its verifiers do.
[Collection("Game loop")]
public class RaceJobTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("rr-race-").FullName;
    RRGame game;
    /// <summary>
    /// Racer 0 is the player's car.
    /// </summary>
    Racer Me => game.sim.state.racers[0];

    public RaceJobTests()
    {
        Launch();
        // Every test starts on a fresh folder with one new driver, Ann Player, already created.
        foreach (var line in new[] { "click ENTER GARAGE", "click CREATE NEW DRIVER", "click 300 635", "type Ann Player", "click CREATE DRIVER" }) Type(line);
    }

    public void Dispose() { StandInPlayer.Start(typeof(RRGame).Assembly, null); Store.OverridePath = null; }

    void Launch() => game = StartGame(folder);

    // One GO, its turn animation cut short.
    void Go(string key = "key Space") { Type(key); game.anim = 99; Frames(2); }
    // The AI plans the player's car (its amber cards too), then GO.
    void AutoGo() { game.sim.PlanAI(Me); Go(); }

    // The AI plans every car, the player's too, then GO, until the player takes the flag.
    void RunToFlag()
    {
        // At most 1000 turns. A race that never flags fails on the assertion below instead of
        // looping.
        for (int i = 0; i < 1000 && Me.finished == 0; i++)
        {
            // Cars are planned only while the player is out of the pit (pit == 0).
            if (Me.pit == 0) foreach (var car in game.sim.state.racers) game.sim.PlanAI(car);
            game.Resolve(); game.anim = 99; Frames(1);
        }
        Assert.True(Me.finished > 0);
    }

    [Fact]
    public void SingleRaceStartsFromTheGarage()
    {
        StartSingleRace();
        Assert.Equal("race", game.screen);
        Assert.Equal("Switchback Park", game.sim.track.name);
        Assert.Equal(1, game.profile.quickDeckMode);
        string screen = Screen();
        Assert.Contains("Button \"GO\"", screen);
        Assert.Contains("tooltip \"Card 1\"", screen);
    }

    [Fact]
    public void TurnPlaysCardsRedrawsPitsAndGoes()
    {
        StartSingleRace();
        Type("key F");                                    // redraw, before any card is played
        Assert.Equal(game.sim.state.turn, Me.refreshTurn);
        // A known hand fixes the indices. After Accelerate 20 (index 0) and Grip go, Alpha2 is
        // Accelerate 40.
        Me.hand = new List<string> { "Accelerate 20", "Brake 20", "Grip", "Accelerate 40", "Charge 1" }; Me.energy = 5;
        // The first press of a key raises its card and the second plays it.
        Type("key Alpha1"); Type("key Alpha1");            // raise, then play
        Assert.Equal(1, Me.cardsPlayed);
        Type("click Grip"); Type("click Grip");
        Assert.Equal(2, Me.cardsPlayed);
        Assert.DoesNotContain("Grip", Me.hand);
        Me.energy = 0;                                    // Accelerate 40 costs battery
        Type("key Alpha2"); Type("key Alpha2");
        Assert.Equal(2, Me.cardsPlayed);
        Assert.Equal("Not enough battery", game.notice);
        Type("key P");
        Assert.True(Me.pitArmed);
        var before = game.sim.state.racers.Select(r => r.pos).ToList(); float clock = game.sim.state.clock; int turn = game.sim.state.turn;
        // The amber obstacle cards are removed so they cannot hold this GO.
        Me.hand.RemoveAll(RRObstacles.Is);
        Go();
        Assert.Equal(turn + 1, game.sim.state.turn);
        Assert.True(game.sim.state.clock > clock);
        Assert.All(game.sim.state.racers, r => Assert.True(r.pos > before[game.sim.state.racers.IndexOf(r)], r.name));
    }

    [Fact]
    public void AmberObstacleHoldsGoUntilResolved()
    {
        StartSingleRace();
        // At most 30 turns for an obstacle card to reach the hand.
        for (int i = 0; i < 30 && !Me.hand.Any(RRObstacles.Is); i++) Go();
        string amber = Me.hand.First(RRObstacles.Is);     // the first is dealt on the first lap
        int turn = game.sim.state.turn;
        Go();
        Assert.Equal(turn, game.sim.state.turn);
        Assert.Equal("Resolve the amber obstacle card before GO.", game.sim.message);
        // A held GO raises the amber card. selectedCard is 0-based and the Alpha keys are 1-based,
        // hence the + 1.
        Assert.Equal(Me.hand.IndexOf(amber), game.selectedCard);
        Type("key Alpha" + (game.selectedCard + 1));      // the raised amber card, played: its two responses
        Assert.Equal(amber, Me.pendingChoice);
        string choice = Screen();
        Assert.Contains("TAKE IT SAFELY", choice);
        Assert.Contains(game.sim.ObstacleResponse(Me, 1).Split('\n')[0], choice);
        float limit = game.sim.ObstacleSafeLimit(Me, amber);
        Type("click TAKE IT SAFELY");
        Assert.DoesNotContain(amber, Me.hand);
        Assert.Equal(limit, Me.obstacles.speedLimit);
        Go();
        Assert.Equal(turn + 1, game.sim.state.turn);
        Assert.True(game.sim.Effective(Me) <= limit + .5f);
        // The paid responses: grip for oil, battery for cooling.
        foreach (var (card, paid) in new[] { ("Oil on the Line", "HOLD YOUR LINE"), ("Cooling Alarm", "RUN EXTRA COOLING") })
        {
            // Battery and grip are filled so both paid responses are affordable. Cooling costs 2
            // battery: 5 → 3.
            Me.hand.Add(card); Me.energy = 5; Me.grip = RaceSimulation.MaxGrip(Me); int grip = Me.grip;
            // The added card is last in the hand, so its key number is the hand's count.
            Type("key Alpha" + Me.hand.Count); Type("key Alpha" + Me.hand.Count);
            Type("click " + paid);
            Assert.Equal("", Me.pendingChoice);
            if (card == "Cooling Alarm") Assert.Equal(3, Me.energy); else Assert.True(Me.grip < grip);
        }
    }

    [Fact]
    public void PauseResumesSavesExitsAndConcedes()
    {
        StartSingleRace();
        Type("key Escape");
        Assert.True(game.paused);
        Assert.Contains("RACE PAUSED", Screen());
        Type("click RESUME");
        Assert.False(game.paused);
        AutoGo();
        int turn = game.sim.state.turn;
        Type("key Escape"); Type("click SAVE & GARAGE");
        Assert.Equal("modes", game.screen);
        // The saved race holds the turn that was on screen when it was saved.
        Assert.Equal(turn, Store.Read<PlayerData>("players.json").race.turn);
        Type("click CONTINUE SAVED RACE");
        Assert.Equal("race", game.screen);
        Me.hand = new List<string> { "Accelerate 20", "Brake 20" }; int saved = Me.cardsPlayed;
        Type("key Alpha1"); Type("key Alpha1");            // played, then left unsaved
        Assert.Equal(saved + 1, Me.cardsPlayed);
        Type("key Escape"); Type("click EXIT TO MAIN MENU WITHOUT SAVING");
        Assert.Equal("title", game.screen);
        // The play made after continuing was never saved, so the stored count is the one from
        // before it.
        Assert.Equal(saved, game.data.race.racers[0].cardsPlayed);
        foreach (var line in new[] { "click ENTER GARAGE", "click Ann Player", "click SELECT", "click CONTINUE SAVED RACE", "key Escape", "click CONCEDE RACE" }) Type(line);
        Assert.True(Me.dnf);
        Assert.Contains("DNF · FINISHING RACE", Screen());
        // After the concession the rest of the field runs on in half-second steps, at most 1000,
        // until the race is complete.
        for (int i = 0; i < 1000 && !game.sim.Complete; i++) { foreach (var car in game.sim.state.racers) game.sim.PlanAI(car); game.sim.Step(.5f, false); }
        Frames(2);
        Assert.Equal("RACE RESULTS", game.modal);
    }

    [Fact]
    public void ConcededRaceOnPlanningCircuitReachesItsDebrief()
    {
        // A saved single race on Planning Circuit, as StartRace makes it but with a fixed seed: the field, run on in the
        // cooldown's short steps, meets the single-file fourth corner side by side.
        var sim = RaceSimulation.New(2, 3, 1, game.profile, false, false, 1u, true);
        // Set as StartRace sets a released race. CONTINUE SAVED RACE then picks up this state.
        sim.state.realTime = false; sim.state.pitRulesVersion = 1; sim.EnableObstaclesForReleasedRace();
        game.data.race = sim.state;
        foreach (var line in new[] { "click SKIP FOR NOW", "click CONTINUE SAVED RACE", "key Escape", "click CONCEDE RACE", "click SKIP TO RESULTS" }) Type(line);
        Assert.Equal("Planning Circuit", game.sim.track.name);
        Until(() => Screen().Contains("RACE DEBRIEF"), 60);
    }

    [Fact]
    public void CareerRaceRunsToTheFlagAndRecordsPointsAndCash()
    {
        Type("click SKIP FOR NOW"); Type("click CAREER CHAMPIONSHIP"); Type("click RACE  →");
        Assert.True(game.sim.state.career);
        var run = game.profile.run;
        RunToFlag();
        Assert.Contains("CHEQUERED FLAG", Screen());
        // SKIP TO RESULTS fast-forwards the field: the results open by themselves, or by their button once the car is parked.
        Type("click SKIP TO RESULTS");
        // Until passes on the two ways the results can open (see the comment above).
        Until(() => game.modal == "RACE RESULTS" || game.raceRecorded && game.world.FinishParked(0));
        if (game.modal != "RACE RESULTS") Type("click RACE RESULTS");
        Assert.Equal("RACE RESULTS", game.modal);
        Assert.Equal(1, run.race);
        var results = game.sim.Results();
        int rank = results.FindIndex(r => r.id == game.profile.id);
        var me = run.drivers.First(d => d.id == game.profile.id);
        // Points come from the series table by rank. Cash is 100 less 10 a place, never below 25:
        // rank 0 → 100, rank 3 → 70, rank 8 on → 25.
        Assert.Equal(CareerRules.Points(run.series)[rank], me.points);
        Assert.Equal(Math.Max(25, 100 - rank * 10), me.cash);
        string screen = Screen();
        Assert.All(results.Take(3), r => Assert.Contains(r.name, screen));
    }

    /// <summary>
    /// Each car's id, position and hand in one string, so a restored race can be compared with the
    /// one left.
    /// </summary>
    string Cars() => string.Join(" ", game.sim.state.racers.Select(r => r.id + ":" + r.pos + ":" + string.Join(",", r.hand)));

    [Fact]
    public void RaceLeftInTheMiddleComesBackAfterARestart()
    {
        StartSingleRace();
        for (int i = 0; i < 5; i++) AutoGo();
        string left = Cars();
        Type("key Escape"); Type("click SAVE & GARAGE");
        Application.Quit();                                // the program ends (as `quit`), then starts again on the same data
        Assert.Equal(0, StandInPlayer.ExitCode);
        Launch();
        foreach (var line in new[] { "click ENTER GARAGE", "click Ann Player", "click SELECT", "click CONTINUE SAVED RACE" }) Type(line);
        Assert.Equal("race", game.screen);
        // Five GOs from the first turn leave the race on turn 6.
        Assert.Equal(6, game.sim.state.turn);
        Assert.Equal(left, Cars());
    }

    [Fact]
    public void TrainingRaceAndTestStintReachTheirEnds()
    {
        Type("click START TUTORIAL");
        int pitBriefings = 0; bool finalLapHint = false;
        // At most 600 turns, ending early once TUTORIAL COMPLETE opens.
        for (int i = 0; i < 600 && game.modal != "TUTORIAL COMPLETE"; i++)
        {
            var training = game.sim.state.training;
            if (game.modal == "TRAINING BRIEFING") { if (training.briefing == "pit") pitBriefings++; Type("click UNDERSTOOD"); continue; }
            finalLapHint |= game.activeTutorial.StartsWith("FINAL LAP ·");
            int need = Me.hand.FindIndex(n => Catalog.BaseCardName(n) == training.required);
            // Selecting a card twice raises it, then plays it. This is how the training's required
            // card is played.
            if (!training.cardDone && need >= 0) { game.SelectCard(need); game.SelectCard(need); }
            else if (Me.pit == 0) game.sim.PlanAI(Me);
            game.Resolve(); game.anim = 99; Frames(1);
        }
        Assert.Equal("TUTORIAL COMPLETE", game.modal);
        Assert.True(game.profile.tutorialComplete);
        Assert.Equal(1, pitBriefings);                     // the one training pit stop, then the final lap's hint
        Assert.True(finalLapHint);
        Type("click CONTINUE TO GARAGE");
        Assert.Equal("modes", game.screen);
        // The test stint: the deck table's TEST STINT runs twelve turns, then its summary; Escape returns to the table.
        Type("click SINGLE RACE");
        Type("click 1260 845");                           // the deck icon beside the deck choice
        Type("click TEST STINT");
        Assert.True(game.testStintActive);
        // Twenty GOs at most, more than the stint's twelve turns.
        for (int i = 0; i < 20 && !game.stintComplete; i++) AutoGo();
        Assert.Contains("YOUR TEST STINT", Screen());
        Type("key Escape");
        Assert.Equal("deck", game.screen);
    }
}
