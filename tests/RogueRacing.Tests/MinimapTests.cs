/*
 * Covers the floating minimap during a live race and, after a four-car race run to the flag, the
 * debrief's driver, lap and turn picks and the highlights reel. Each test gets a fresh WheelTests
 * race, which owns the game and is disposed with the test. The minimap checks compare marker
 * positions with the simulation's track positions, then confirm that drawing and laying out
 * markers left the track geometry unbuilt again.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using ZenneVik.RogueRacing;

// The floating minimap during a race; after it, the debrief's picks and the highlights reel.
[Collection("Game loop")]
public class MinimapTests : IDisposable
{
    readonly WheelTests race = new WheelTests();
    RRGame game => race.game;

    public void Dispose() => race.Dispose();

    [Fact]
    public void MinimapShowsEveryCarWhereTheSimulationHasIt()
    {
        WheelTests.Type("click GO");
        // Markers are read only once the game has finished handling GO.
        WheelTests.Until(() => !game.busy);
        var map = game.floatingMinimap;
        int builds = map.GeometryBuilds;
        var racers = game.sim.state.racers;
        for (int i = 0; i < racers.Count; i++)
        {
            var marker = map.MarkerPoint(game, i);
            // A marker must fall within 4 pixels of the projected track point at the racer's
            // position and lane.
            Assert.True(Vector2.Distance(marker, map.Project(game.sim.track.At(racers[i].pos, racers[i].lane))) < 4, "car " + i + " drawn at " + marker);
            // Markers stay inside a 15-pixel margin of the map's 336 by 222 area.
            Assert.InRange(marker.x, 15, 321); Assert.InRange(marker.y, 15, 207);
        }
        map.LayoutMarkers(game, true);
        for (int a = 0; a < racers.Count; a++) for (int b = 0; b < a; b++)
            Assert.True(Vector2.Distance(map.LayoutPoint(a), map.LayoutPoint(b)) > 7.5f);
        string screen = WheelTests.Screen();
        // One fewer Minimap car texture is drawn than there are racers.
        Assert.Equal(racers.Count - 1, screen.Split('\n').Count(l => l.StartsWith("DrawTexture \"Minimap car\"")));
        Assert.Contains("LAP 1 / " + game.sim.track.laps, screen);
        Assert.Equal(builds, map.GeometryBuilds);
    }

    // A four-car race run to the flag by the AI (the player's car too), then the results.
    void FinishRace()
    {
        var sim = game.sim;
        sim.state.racers = sim.state.racers.Take(4).ToList();
        game.world.Setup(sim, game.profile);
        for (int i = 0; i < 3000 && !sim.Complete; i++) { foreach (var c in sim.state.racers) sim.PlanAI(c); sim.Step(.5f, false); }
        WheelTests.Frames(3);
        // The game must have recorded the finished race before the results are opened.
        Assert.True(game.raceRecorded);
        game.modal = "RACE RESULTS";
        WheelTests.Frames(1);
    }
    /// <summary>
    /// Returns the "TURN n  ·  NAME" label text, or an empty string when no such label is shown.
    /// </summary>
    static string TurnShown(string screen) => Regex.Match(screen, "Label \"(TURN \\d+  ·  [A-Z ]+)\"").Groups[1].Value;

    [Fact]
    public void DebriefPicksADriverALapAndATurn()
    {
        FinishRace();
        var rival = game.sim.Results().First(r => r.id != game.profile.id);
        // Clicking another driver's name in the results opens that driver's telemetry.
        WheelTests.Type("click " + rival.name);
        Assert.Contains(rival.name.ToUpper() + " · TELEMETRY", WheelTests.Screen());
        WheelTests.Type("click ›");
        string lap2 = WheelTests.Screen();
        Assert.Contains("LAP 2 / " + game.sim.track.laps, lap2);
        WheelTests.Type("click 1700 770"); // late in the lap on the speed graph
        string picked = WheelTests.Screen();
        // Picking a point late in the lap changes the turn shown.
        Assert.NotEqual(TurnShown(lap2), TurnShown(picked));
        Assert.Matches("CARDS PLAYED|No cards", picked);
    }

    [Fact]
    public void HighlightsPlayWithSubtitlesAndReturnToTheResults()
    {
        FinishRace();
        WheelTests.Type("click WATCH HIGHLIGHTS");
        Assert.Equal("highlights", game.screen);
        bool subtitled = false;
        WheelTests.Until(() =>
        {
            string screen = WheelTests.Screen();
            // The subtitle box is looked for on every poll, since it may come and go before the
            // counter reaches 3.
            subtitled |= screen.Contains("Box \"\" (290,905,1340,115)");
            var elapsed = Regex.Match(screen, "Label \"(\\d+) / \\d+ s\"");
            // Waits until the elapsed counter shows at least 3 seconds of playback.
            return elapsed.Success && int.Parse(elapsed.Groups[1].Value) >= 3;
        });
        Assert.True(subtitled);
        WheelTests.Type("key Escape");
        Assert.Equal("race", game.screen);
        Assert.Equal("RACE RESULTS", game.modal);
        // Escape leaves the highlights for the race screen with the results and debrief shown.
        Assert.Contains("RACE DEBRIEF", WheelTests.Screen());
    }
}
