/*
 * Starts the game inside the test process, sets up a single race on track 1 with a fresh profile,
 * and drives the cockpit wheel's controls with typed clicks. It checks card selection and play,
 * holding a card, redraw, pit, the GO pedal, the card pool and the message history. The
 * constructor fixes a known five-card hand and 5 energy, so every test starts from the same state.
 * The static helpers StartGame, Frames, Until, Type and Screen are also used by TrackEditorTests.
 * All of them act on the shared static player, which is why both classes sit in the "Game loop"
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using ZenneVik.RogueRacing;

// The card wheel as RRWorld builds it in a single race, played with the stand-in's typed clicks (screen pixels, y down).
[Collection("Game loop")]
public class WheelTests : IDisposable
{
    internal readonly string folder = Directory.CreateTempSubdirectory("rr-wheel-").FullName;
    internal RRGame game;
    /// <summary>
    /// Racer 0 is the player's car.
    /// </summary>
    internal Racer Me => game.sim.state.racers[0];
    RRWheelScreen Wheel => game.world.cockpitWheel;
    /// <summary>
    /// The centre of the message readout, scaled from a 1000-wide layout to the wheel's on-screen
    /// width; a wheel 500 pixels wide halves the offset.
    /// </summary>
    Vector2 Strip => Wheel.CleanBounds.position + RRWheelScreen.MessageReadoutBounds.center * (Wheel.CleanBounds.width / 1000);

    public WheelTests()
    {
        game = StartGame(folder, Path.Combine(folder, "profile"));
        game.profile = CareerRules.NewProfile("Wheel Tester");
        game.profile.accessMode = 2; game.profile.tutorialComplete = true;
        game.data.profiles.Add(game.profile); game.data.active = game.profile.id;
        game.trackId = 1; game.series = 3; game.presentation = 1;
        game.StartRace(false, false);
        Frames(2);
        // Clears any modal left by the race start so it does not catch the clicks.
        game.modal = "";
        // A fixed hand where Brake 20 is index 1, Grip is 2 and Fuel is 4, as the tests expect.
        Me.hand = new List<string> { "Accelerate 20", "Brake 20", "Grip", "Charge 1", "Fuel" };
        Me.energy = 5;
        Frames(1);
    }

    public void Dispose() { StandInPlayer.Start(typeof(RRGame).Assembly, null); }

    // The game's start as the start program does it, with its saves in `folder` (or in `store` where given).
    internal static RRGame StartGame(string folder, string store = null)
    {
        // The data home is set through the environment before the start; Store.OverridePath
        // redirects saves when store is given.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        StandInPlayer.QuitOnExit = false;
        Store.OverridePath = store;
        RRGame started = null;
        // The callback sets started when the player runs it, and the three frames that follow let
        // the game come up.
        StandInPlayer.Start(typeof(RRGame).Assembly, () => started = new GameObject("RogueRacing").AddComponent<RRGame>());
        Frames(3);
        return started;
    }

    // From the garage's tutorial offer: SINGLE RACE → a circuit and the saved deck → START RACE (enabled once the circuit's photo is ready).
    internal static void StartSingleRace()
    {
        foreach (var line in new[] { "click SKIP FOR NOW", "click SINGLE RACE", "click Switchback Park", "click SAVED" }) Type(line);
        // START RACE appears at these bounds only once the circuit's photo is ready, so the
        // printed screen is polled until then.
        Until(() => Screen().Contains("Button \"START RACE  →\" (1420,805,395,80)\n"));
        Type("click START RACE");
    }

    internal static void Frames(int n) { for (int i = 0; i < n; i++) StandInPlayer.Frame(); }
    // Frames in real time (the loop's clock) until done.
    internal static void Until(Func<bool> done, double seconds = 20)
    {
        var clock = Stopwatch.StartNew();
        // Each poll advances one frame and sleeps 10 ms, so real time passes for the loop's clock.
        while (!done() && clock.Elapsed.TotalSeconds < seconds) { StandInPlayer.Frame(); System.Threading.Thread.Sleep(10); }
        Assert.True(done());
    }

    // A typed command, played to its end.
    internal static void Type(string line)
    {
        StandInInput.Command(line);
        Frames(1);
        // At most 20 extra frames while input is busy, so a command that never finishes cannot
        // hang the test; the last frame applies the result.
        for (int i = 0; i < 20 && StandInInput.Busy; i++) Frames(1);
        Frames(1);
    }
    /// <summary>
    /// Invariant culture makes coordinates print with a decimal point in any locale.
    /// </summary>
    static void Click(Vector2 p, string verb = "click") => Type(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", verb, p.x, p.y));

    internal static string Screen()
    {
        var output = Console.Out; var text = new StringWriter();
        // Captures what the screen command prints, and the finally block restores the console even
        // if Type throws.
        Console.SetOut(text); try { Type("screen"); } finally { Console.SetOut(output); }
        return text.ToString();
    }

    [Fact]
    public void ClickingACardRaisesItAndClickingAgainPlaysIt()
    {
        Type("click Brake 20");
        Assert.Equal(1, game.selectedCard);
        int played = Me.cardsPlayed;
        // A click on the raised card's centre plays it, so the hand drops to four and the
        // selection is cleared.
        Click(Wheel.HandCardBounds(1).center);
        Assert.Equal(played + 1, Me.cardsPlayed);
        Assert.Equal(4, Me.hand.Count);
        Assert.Equal(-1, game.selectedCard);
    }

    [Fact]
    public void RightClickHoldsACardAndAnEmptyClickLowersTheRaisedOne()
    {
        Me.hand[2] = "Grip§2:2:2";                        // a dealt copy: name, id, uses left and maximum
        Type("rclick Grip");
        // The right-click holds the card at index 2.
        Assert.Equal(2, Me.lockIndex);
        Assert.Contains("KEEP", Screen());
        Type("click Fuel");
        Assert.Equal(4, game.selectedCard);
        // (300,300) hits no control, so the click only lowers the raised card.
        Click(new Vector2(300, 300));
        Assert.Equal(-1, game.selectedCard);
        Click(Strip);                                      // the message history names the kept card
        Assert.Contains(" · Grip · KEEP for the next hand", Screen());
    }

    [Fact]
    public void RefreshRedrawsTheHandOncePerTurn()
    {
        Assert.Contains("Redraw ready", Screen());
        int energy = Me.energy;
        Type("click REFRESH");
        // A refresh records the turn and costs one energy; a second one in the same turn changes
        // nothing.
        Assert.Equal(game.sim.state.turn, Me.refreshTurn);
        Assert.Equal(energy - 1, Me.energy);
        Type("click REFRESH");
        Assert.Equal(energy - 1, Me.energy);
        Assert.Contains("Redraw unavailable", Screen());
    }

    [Fact]
    public void PitRequestsAStop()
    {
        Type("click PIT");
        Assert.True(Me.pitArmed);
        Assert.Contains("Pit requested", Screen());
    }

    [Fact]
    public void GoPedalResolvesTheTurn()
    {
        int turn = game.sim.state.turn; float position = Me.pos;
        // The pedal's bounds run past the bottom of the screen, but clicking it by label still
        // works.
        Assert.True(Wheel.PedalBounds.yMax > UnityEngine.Screen.height);
        Type("click GO");
        Assert.Equal(turn + 1, game.sim.state.turn);
        // The turn counter moves at once, while the car moves during the busy animation, so the
        // test waits for that to end.
        Until(() => !game.busy);
        Assert.True(Me.pos > position);
    }

    [Fact]
    public void CardTankOpensThePool()
    {
        Type("click CARD TANK");
        Assert.Equal("CARD POOL", game.modal);
        Assert.Contains("YOUR CARD TANK", Screen());
    }

    [Fact]
    public void MessageStripOpensScrollsAndClosesTheHistory()
    {
        // Thirty messages, one per turn, so the history holds more than fits and can scroll.
        for (int i = 1; i <= 30; i++) { game.sim.driverMessages.CurrentTurn = i; game.sim.driverMessages.Post("Radio check " + i, 1); }
        Click(Strip);
        Assert.True(game.wheelHistoryOpen);
        Assert.Contains("TURN 30 · Radio check 30", Screen());
        float zoom = game.world.zoom;
        Type("scroll 3");
        Assert.True(Wheel.HistoryScroll > 0);
        // Scrolling over the open history moves the list and leaves the camera zoom alone.
        Assert.Equal(zoom, game.world.zoom);
        int played = Me.cardsPlayed;
        // With the history open, a click on a card only closes it: nothing is selected and nothing
        // is played.
        Click(Wheel.HandCardBounds(0).center);
        Assert.False(game.wheelHistoryOpen);
        Assert.Equal(-1, game.selectedCard);
        Assert.Equal(played, Me.cardsPlayed);
    }
}
