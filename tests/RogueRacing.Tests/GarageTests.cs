/*
 * Drives the garage and title-screen flows by typing click, type, drag and key commands through
 * the WheelTests helpers into a live RRGame started in a per-test temp folder. Each flow is
 * checked in two places: the in-memory game state, and what Store reads back from players.json.
 * The helpers build on one another: NewDriver creates a driver and skips the tutorial, ToCareer
 * reaches the career screen from there, and RaceToTheFlag lets the AI finish a four-car race and
 * opens the results. The last test calls CareerRules and RRStory directly, with no screen
 * involved.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using ZenneVik.RogueRacing;

// The garage's jobs from the title screen, as a player clicks them (WheelTests' typed commands), and the rules they rest on.
[Collection("Game loop")]
public class GarageTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, and StartGame keeps the saves there; Quit later
    /// reads players.json under it.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("rr-garage-").FullName;
    RRGame game;
    /// <summary>
    /// The player's career driver in memory, found by matching the profile id. SavedMe gives the
    /// same driver as re-read from disk.
    /// </summary>
    CareerDriver Owner => game.profile.run.drivers.First(d => d.id == game.profile.id);

    public GarageTests()
    {
        // Cleared so Quit's check for 0 can only be met by an exit during this test.
        StandInPlayer.ExitCode = null;
        game = WheelTests.StartGame(folder);
    }

    public void Dispose() { StandInPlayer.Start(typeof(RRGame).Assembly, null); }

    static void Do(params string[] lines) { foreach (var line in lines) WheelTests.Type(line); }
    static string Screen => WheelTests.Screen();
    /// <summary>
    /// Re-reads the file on every access, so an assertion on Saved shows that a change was written
    /// and not only held in memory.
    /// </summary>
    PlayerData Saved => Store.Read<PlayerData>("players.json");
    /// <summary>
    /// Indexes rather than matches ids, so it is only meaningful where the player's profile is the
    /// first one saved and its driver is first in the run.
    /// </summary>
    CareerDriver SavedMe => Saved.profiles[0].run.drivers[0];
    /// <summary>
    /// The click at 330 635 focuses the name field before typing. SKIP FOR NOW ends on the modes
    /// screen with tutorialSkipped set, as TutorialOffer shows.
    /// </summary>
    void NewDriver(string name) => Do("click ENTER GARAGE", "click CREATE NEW DRIVER", "click 330 635", "type " + name, "click CREATE DRIVER", "click SKIP FOR NOW");
    // Four cars driven by the AI to the flag (as MinimapTests does), then the results.
    void RaceToTheFlag()
    {
        Do("click RACE  →");
        // The race must be a career race, or finishing it would not score championship points or
        // cash.
        var sim = game.sim; Assert.True(sim.state.career);
        // Trims the grid to four and rebuilds the world for the trimmed list of racers.
        sim.state.racers = sim.state.racers.Take(4).ToList(); game.world.Setup(sim, game.profile);
        // The loop is capped at 3000 steps of 0.5 and stops early once the race is complete. Every
        // racer, including the player's car, is planned by the AI before each step.
        for (int i = 0; i < 3000 && !sim.Complete; i++) { foreach (var c in sim.state.racers) sim.PlanAI(c); sim.Step(.5f, false); }
        // A few frames let the game register the finish. The results modal is then set by hand,
        // and one more frame draws it.
        WheelTests.Frames(3); game.modal = "RACE RESULTS"; WheelTests.Frames(1);
    }
    void ToCareer() { NewDriver("Ana Vale"); Do("click CAREER CHAMPIONSHIP"); Assert.Equal("career", game.screen); }

    [Fact]
    public void Drivers()
    {
        Do("click ENTER GARAGE", "click CREATE NEW DRIVER", "click 330 635");
        // Screen lines read "label" (x,y,w,h) with an optional disabled, so this line pins both
        // the button's bounds and its state.
        Assert.Contains("\"CREATE DRIVER\" (1420,950,365,60) disabled", Screen); // an empty name is refused
        // Bypasses the UI to show that a name of spaces alone is refused like an empty one.
        game.profileName = "  "; game.CommitDriver(); Assert.Empty(game.data.profiles);
        Do("type Ana Vale", "click DRIVER 3", "click Gnoma Racing", "click 1290 832", "click CREATE DRIVER", "click SKIP FOR NOW");
        var ana = Saved.profiles.Single();
        // DRIVER 3 is saved as portrait 2, so portraits are counted from zero.
        Assert.Equal(("Ana Vale", 2, "Gnoma Racing", true), (ana.name, ana.portrait, ana.livery.name, ana.livery.body.r > .95f));
        // The leading space in "type  Jr" shows that typing appends to the existing name, giving
        // "Ana Vale Jr".
        Do("click Edit driver and livery", "click 330 635", "type  Jr", "click SAVE CHANGES");
        Assert.Equal("Ana Vale Jr", Saved.profiles.Single().name);
        // After Ben is created, the click at 730 500 followed by SELECT makes Ana's profile the
        // active one again.
        Do("click Back", "click CREATE NEW DRIVER", "click 330 635", "type Ben Ode", "click CREATE DRIVER", "click SKIP FOR NOW", "click Back", "click 730 500", "click SELECT");
        Assert.Equal(ana.id, Saved.active);
        Do("click Back");
        // Two profiles are added straight to memory so the list spills onto a second page without
        // creating them through the UI.
        game.data.profiles.Add(CareerRules.NewProfile("Cy Rue")); game.data.profiles.Add(CareerRules.NewProfile("Di Ola"));
        WheelTests.Frames(1); Assert.Contains("PAGE 1 / 2", Screen);
        // On page 2 the click at 500 500 picks Di Ola. The saved list that follows shows the
        // delete was written, together with the two profiles added in memory.
        Do("click NEXT →", "click 500 500", "click Delete driver", "click DELETE THIS DRIVER");
        Assert.Equal("Ana Vale Jr,Ben Ode,Cy Rue", string.Join(",", Saved.profiles.Select(p => p.name)));
    }

    [Fact]
    public void TutorialOffer()
    {
        NewDriver("Ana Vale");
        // Skipping the offer is remembered on the profile and lands on the modes screen.
        Assert.Equal(("modes", true), (game.screen, Saved.profiles.Single().tutorialSkipped));
        Do("click Back", "click CREATE NEW DRIVER", "click 330 635", "type Ben Ode", "click CREATE DRIVER", "click START TUTORIAL");
        // Starting the tutorial instead opens a race flagged as tutorial, with its briefing shown
        // as a modal.
        Assert.Equal(("race", "TRAINING BRIEFING", true), (game.screen, game.modal, game.sim.state.tutorial));
    }

    [Fact]
    public void Deck()
    {
        ToCareer();
        Do("click 535 997", "click PICK UP DECK", "drag 380 320 150 500", "click PUT DECK DOWN"); // one Accelerate 20 back onto the table
        // 24 of a 40-card limit: the career deck starts at 25 cards.
        Assert.Contains("24/40 cards", Screen);
        Do("click SAVE DECK"); // saved: the career deck has one card fewer
        Assert.Equal(24, SavedMe.deck.Count);
        Do("click 535 997", "click SORT TABLE", "drag 140 330 1660 470"); // sorted to the table's first place, then onto the deck
        // 24 plus the card dragged back from the sorted table gives 25.
        Assert.Equal(25, game.editDeck.Count);
        Do("click Back"); // left without saving
        // The unsaved edit is dropped: the driver's deck is still 24.
        Assert.Equal(("career", 24), (game.screen, Owner.deck.Count));
        Do("click 535 997", "click TEST STINT");
        Assert.True(game.testStintActive);
        // Escape ends the practice stint and shows its summary.
        Do("key Escape"); Assert.Contains("Practice finished", Screen);
        // Cash is set to 100 so the upgrade can be afforded.
        Owner.cash = 100;
        // The click at 400 300 selects an Accelerate 20 card on the table; improving its effect
        // costs 60, taking cash from 100 to 40.
        Do("click PICK UP DECK", "click 400 300", "click UPGRADE SELECTED", "click IMPROVE EFFECT");
        Assert.Equal((40, 1), (Owner.cash, SavedMe.owned.Count(n => n == "Accelerate 20 +")));
    }

    [Fact]
    public void Career()
    {
        ToCareer();
        var run = game.profile.run;
        // [^$]* skips any text without a dollar sign, so driver standings must come before team
        // standings with no cash figure between them.
        Assert.Matches("DRIVER STANDINGS[^$]*TEAM STANDINGS", Screen);
        // The click at 1222 483 lands on the second scheduled track, and its name is shown with
        // the separator.
        Do("click 1222 483"); Assert.Contains(Catalog.Tracks.First(t => t.id == run.schedule[1]).name + "  ·  ", Screen); // a destination on the globe
        RaceToTheFlag();
        int rank = run.lastResults.First(r => r.id == game.profile.id).rank;
        // After one race the saved run is at race 1. Points come from Points(3) by rank, and cash
        // is 100 minus 10 per place below first; for example rank 2 gives 5 points and $90.
        Assert.Equal((1, CareerRules.Points(3)[rank - 1], 100 - (rank - 1) * 10), (Saved.profiles[0].run.race, Owner.points, Owner.cash));
        // Continuing after a race leads to the story screen.
        Do("click CONTINUE CHAMPIONSHIP"); Assert.Equal("story", game.screen);
        Do("click Return to garage");
        run.race = 15; run.story.resolved = true; WheelTests.Frames(1);
        RaceToTheFlag();
        Assert.True(Saved.profiles[0].run.ended);
        // Continuing after the last race shows the season summary.
        Do("click CONTINUE CHAMPIONSHIP"); Assert.Contains("THE SEASON YOU MADE", Screen);
    }

    [Fact]
    public void StoryEvening()
    {
        ToCareer(); RaceToTheFlag();
        Do("click CONTINUE CHAMPIONSHIP");
        var story = game.profile.run.story;
        // With one offer left, the click at 420 500 lands on E8.1.
        story.offers.Clear(); story.offers.Add(new StoryOffer { id = "E8.1" });
        int cash = Owner.cash;
        Do("click 420 500", "click SPEND TIME", "click Receive $30", "click RETURN TO GARAGE");
        // The $30 reward is saved and the game returns to the career screen.
        Assert.Equal(("career", cash + 30), (game.screen, SavedMe.cash));
        // Puts the run at the finale break with main story 7 selected, an outcome text and a
        // reward still pending.
        game.profile.run.race = story.breakRace = 15; story.resolved = false; story.main = 7; story.selected = "m7"; story.outcome = "Ready."; story.rewardPending = true;
        game.OpenStory(); WheelTests.Frames(1); // the finale's support, set up as RRStoryPilot's reward preview does
        Do("click $80 + ENGINEER CALL");
        // Both rewards add up: $30 earlier plus $80 now is cash + 110, and the Engineer Call card
        // is saved as owned.
        Assert.Equal((cash + 110, true), (Owner.cash, SavedMe.owned.Contains("Engineer Call")));
    }

    [Fact]
    public void Shop()
    {
        // $60 is enough for the Mixed pack and short of the Speed pack's $80.
        ToCareer(); Owner.cash = 60;
        Do("click CARD SHOP");
        Assert.Contains("\"BUY · $80\" (160,770,350,65) disabled", Screen); // a Speed pack costs more than the cash
        int owned = Owner.owned.Count;
        Do("click 1595 802"); // the Mixed pack
        var saved = SavedMe;
        // The $60 Mixed pack leaves $0, adds five owned cards and opens the NEW CARDS modal.
        Assert.Equal(("NEW CARDS", 0, owned + 5), (game.modal, saved.cash, saved.owned.Count));
        // With no cash left, the Mixed pack's button is disabled as well.
        Do("click BACK TO SHOP"); Assert.Contains("\"BUY · $60\" (1420,770,350,65) disabled", Screen);
    }

    [Fact]
    public void Settings()
    {
        Do("click Settings");
        // Drawer rows sit 91 apart from y 275, so drawer 2 is opened by a click at 960 457. Each
        // open waits until the drawer's content is drawn.
        void Drawer(int i, string shows) { Do("click 960 " + (275 + i * 91)); WheelTests.Until(() => Screen.Contains(shows)); }
        // A drawer is closed by a click below it: 480 further down for drawer 1, which is taller,
        // and 185 for the others. Drawer 1 is therefore closed at 275 + 91 + 480 = 846.
        void Close(int i) { Do("click 960 " + (275 + i * 91 + (i == 1 ? 480 : 185))); WheelTests.Until(() => game.settingsOpen == 0); }
        // The click at 766 272 sets the master volume, which is saved as 0.2.
        Drawer(0, "MASTER"); Do("click 766 272"); Close(0);
        // The starting value is read first, so the toggle is checked as a flip whatever the
        // default is.
        bool shadows = game.data.settings.shadows;
        Drawer(1, "Shadows"); Do("click Shadows"); Close(1);
        Drawer(2, "REPLAY TUTORIAL"); Close(2);
        Drawer(3, "Record gameplay"); Do("click Record gameplay"); Close(3);
        Do("click Save and return");
        var saved = Saved.settings;
        // The float volume is rounded to two places before comparing.
        Assert.Equal(("title", .2f, !shadows, true), (game.screen, (float)Math.Round(saved.master, 2), saved.shadows, saved.record));
    }

    [Fact]
    public void Help()
    {
        Do("click Information", "click 930 395");
        // The help topics are counted as Button lines whose bounds end in ",430,51)"; there are 14
        // of them.
        Assert.Equal(("HOW TO PLAY", 14), (game.modal, Screen.Split('\n').Count(l => l.StartsWith("Button") && l.Contains(",430,51)"))));
        Do("key RightArrow"); Assert.Equal(1, game.helpIndex);
        // LeftArrow after picking BUILD YOUR DECK lands on topic 5.
        Do("click BUILD YOUR DECK", "key LeftArrow"); Assert.Equal(5, game.helpIndex);
        // Escape closes the help modal and leaves the info screen with no modal.
        Do("key Escape"); Assert.Equal(("info", ""), (game.screen, game.modal));
        // The click at 1330 720 opens the credits.
        Do("click 1330 720"); Assert.Contains("ROGUE RACING · ZENNEVIK", Screen);
        game.modal = ""; game.OpenDrivingGuide(); // no guide pages ship with this build: the rules are shown instead
        Assert.Equal("RULES", game.modal);
    }

    [Fact]
    public void Quit()
    {
        NewDriver("Ana Vale");
        // Two Backs reach the title screen, where Escape asks for confirmation instead of
        // quitting.
        Do("click Back", "click Back", "key Escape");
        Assert.Equal(("title", "EXIT TO WINDOWS?"), (game.screen, game.modal));
        Do("click RETURN TO GAME", "key Escape", "click EXIT TO WINDOWS");
        // Exiting reports exit code 0.
        Assert.Equal(0, StandInPlayer.ExitCode);
        // The driver created earlier is on disk in the save folder under the temp folder.
        Assert.Contains("Ana Vale", File.ReadAllText(Path.Combine(folder, "ZenneVik", "Rogue Racing Unity", "players.json")));
    }

    [Fact]
    public void DeckPriceCareerAndStoryRules()
    {
        // A fresh profile with a career started, whose first driver's owned cards are used as deck
        // material.
        var p = CareerRules.NewProfile("Rules"); CareerRules.Begin(p, 3);
        var me = p.run.drivers[0]; var deck = me.owned.ToList();
        // Four cards are too few, 41 too many (owned cards doubled to reach that count), and five
        // owned cards are accepted.
        Assert.False(CareerRules.SetDeck(me, deck.Take(4).ToList()));
        Assert.False(CareerRules.SetDeck(me, deck.Concat(deck).Take(41).ToList()));
        Assert.False(CareerRules.SetDeck(me, deck.Take(5).Append("Miracle").ToList())); // a copy not owned
        Assert.True(CareerRules.SetDeck(me, deck.Take(5).ToList()));
        // Takes the first catalog card of each rarity and checks that its price follows the
        // rarity.
        Assert.Equal("25,60,120", string.Join(",", new[] { "Common", "Uncommon", "Rare" }.Select(r => CareerRules.Price(Catalog.Cards.First(c => c.rarity == r).name))));
        Assert.Equal((60, 80), (CareerRules.PackPrice("Mixed"), CareerRules.PackPrice("Grip")));
        me.cash = 79;
        // $79 is one short of the $80 Grip pack: the pack comes back empty and no cash is taken.
        Assert.Equal((0, 79), (CareerRules.Pack(p, me, new RandomStream(1), true, "Grip").Count, me.cash));
        Assert.False(CareerRules.Buy(p.run, me, p.discoveries[0])); // this release sells cards in packs only
        me.points = 9; Assert.False(CareerRules.Develop(p.run, me, "straight")); // and has no team development
        // Points(3) gives 8, 5 and 3 for the top three places and nothing from fourth.
        Assert.Equal(new[] { 8, 5, 3, 0 }, CareerRules.Points(3).Take(4));
        // Counts hard tracks at schedule indices 3, 7, 11, 15 and so on; there are exactly four.
        Assert.Equal(4, p.run.schedule.Where((id, i) => i % 4 == 3 && Catalog.Tracks.First(t => t.id == id).hard).Count());
        // A story that is not yet resolved, with the spy offer added and $200 to spend.
        var story = RRStory.Ensure(p.run); story.resolved = false; story.offers.Add(new StoryOffer { id = "e-spy" }); me.cash = 200;
        Assert.True(RRStory.Select(p, "e-spy"));
        Assert.False(RRStory.Respond(p, 0)); // the $100 spy offer is withdrawn in this release
        // The other answer is accepted and costs nothing.
        Assert.Equal((true, 200), (RRStory.Respond(p, 1), me.cash));
    }
}
