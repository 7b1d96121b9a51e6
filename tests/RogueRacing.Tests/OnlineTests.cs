/*
 * OnlineTests drives RROnlineHub in process. Requests are built by Send, and time passes only when
 * a test moves the shared clock and hands it to Handle and Tick, so timers and deadlines can be
 * checked to the millisecond. The tests cover deck and pack rules, duplicate requests, qualifying,
 * matchmaking, the track ballot, turn timers, settlement and forfeits. OnlineProgramTests instead
 * starts the program as separate server and client processes, drives the clients through standard
 * input and reads their screens from standard output. It seeds the server's account file
 * beforehand and talks to the server over HTTP for the host-key checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;
using ZenneVik.RogueRacing;

// Online: the hub's rules as RROnlineServer.Update hands requests to it (Handle with the account and the server clock).
[Collection("Game loop")]
public class OnlineTests
{
    /// <summary>
    /// Shared by every test and only ever moved forward; each test reads deadlines relative to its
    /// current value.
    /// </summary>
    static long now = 1_000_000;
    /// <summary>
    /// Keeps each requestId unique, so the hub never treats two different requests as a repeat
    /// unless a test sets the same id on purpose.
    /// </summary>
    static int ids;
    static OnlineReply Send(RROnlineHub hub, string account, string op, Action<OnlineRequest> set = null)
    {
        var request = new OnlineRequest { op = op, requestId = "r" + ++ids, build = "0.1.36" };
        set?.Invoke(request);
        // An empty match or a turn of 0 means not set by the caller, and is filled from the
        // account's current match. A caller therefore cannot send turn 0 on purpose.
        if (request.match == "") request.match = hub.Current(account)?.id ?? "";
        if (request.turn == 0) request.turn = hub.Current(account)?.sim?.state.turn ?? 0;
        return hub.Handle(account, request, now);
    }
    static RROnlineHub HubWithQualifiedDrivers(int ratingB = 1000)
    {
        // Accounts a and b have completed every required track; a is faster, 60000 ms to 61000 ms,
        // and wins pole in ToPlanning.
        var hub = new RROnlineHub(new OnlineDatabase(), null);
        foreach (var id in new[] { "a", "b" })
        {
            var account = hub.Account(id, id.ToUpper());
            foreach (int track in RROnlineRules.RequiredTracks) { var r = account.Track(track); r.completed = true; r.bestMilliseconds = id == "a" ? 60000 : 61000; }
        }
        hub.Account("b").rating = ratingB;
        return hub;
    }

    [Fact]
    public void DeckPackAndDuplicateRequest()
    {
        var hub = new RROnlineHub(new OnlineDatabase(), null);
        var a = hub.Account("a", "Ann");
        // Four cards are refused, as is an unknown card name; five owned cards are accepted and
        // become the deck.
        Assert.False(Send(hub, "a", "deck", r => r.deck = a.owned.Take(4).ToList()).ok);
        Assert.False(Send(hub, "a", "deck", r => r.deck = a.owned.Take(5).Append("Not A Card").ToList()).ok);
        Assert.True(Send(hub, "a", "deck", r => r.deck = a.owned.Take(5).ToList()).ok);
        Assert.Equal(5, a.deck.Count);
        // A new account cannot afford a pack.
        Assert.False(Send(hub, "a", "pack", r => r.theme = "Mixed").ok);
        a.cash = 1000; int owned = a.owned.Count;
        var pack = Send(hub, "a", "pack", r => { r.theme = "Speed"; r.requestId = "same"; });
        Assert.True(pack.ok); Assert.Equal(5, pack.pack.Count); Assert.Equal(owned + 5, a.owned.Count);
        int cash = a.cash;
        Send(hub, "a", "pack", r => { r.theme = "Speed"; r.requestId = "same"; });
        Assert.Equal(cash, a.cash); Assert.Equal(owned + 5, a.owned.Count);
    }

    [Fact]
    public void QualifyingKeepsBestAndUnlocks()
    {
        var hub = new RROnlineHub(new OnlineDatabase(), null);
        var a = hub.Account("q", "Quinn");
        // Queueing is refused, and so is qualifying on track 4, before the account has qualified.
        Assert.False(Send(hub, "q", "queue").ok);
        Assert.False(Send(hub, "q", "qualify", r => r.track = 4).ok);
        foreach (int track in RROnlineRules.RequiredTracks)
        {
            Assert.True(Send(hub, "q", "qualify", r => r.track = track).ok);
            Send(hub, "q", "loaded");
            // Each loop readies, moves the clock 1.5 s and ticks the hub, for at most 400 turns
            // until the session settles.
            for (int turn = 0; turn < 400 && !hub.Current("q").settled; turn++) { Send(hub, "q", "ready"); now += 1500; hub.Tick(now); }
            Assert.True(hub.Current("q").settled);
            Assert.True(a.Track(track).completed); Assert.True(a.Track(track).bestMilliseconds > 0);
            Send(hub, "q", "dismiss");
        }
        Assert.True(a.Unlocked);
        long best = a.Track(1).bestMilliseconds; a.Track(1).bestMilliseconds = 1;
        Send(hub, "q", "qualify", r => r.track = 1); Send(hub, "q", "loaded");
        for (int turn = 0; turn < 400 && !hub.Current("q").settled; turn++) { Send(hub, "q", "ready"); now += 1500; hub.Tick(now); }
        Assert.Equal(1, a.Track(1).bestMilliseconds);
        // A completed track can be rated, here with 4 stars.
        Assert.True(Send(hub, "q", "rate", r => { r.track = 1; r.index = 4; }).ok);
    }

    [Fact]
    public void MatchmakingWindowWidensWithWaiting()
    {
        // b is rated 150 above a, so the two only match once both have waited long enough.
        var hub = HubWithQualifiedDrivers(1150);
        Send(hub, "a", "queue"); Send(hub, "b", "queue");
        Assert.Null(hub.Current("a"));
        // After 8 s there is still no match.
        now += 8000; Send(hub, "a", "profile"); Send(hub, "b", "profile");
        Assert.Null(hub.Current("a"));
        // At 15 s the window covers the 150 gap; both accounts share the same match, now in its
        // ballot.
        now += 7000; Send(hub, "a", "profile");
        Assert.Equal("ballot", hub.Current("a").phase);
        Assert.Same(hub.Current("a"), hub.Current("b"));
    }

    [Fact]
    public void BallotResolvesTheVotes()
    {
        // With votes 2 and 2 track 2 is chosen; with 1 and 2 it is 3, the one neither picked; a
        // vote outside the choices throws.
        Assert.Equal(2, RROnlineRules.ResolveTrackVote(new[] { 1, 2, 3 }, 2, 2));
        Assert.Equal(3, RROnlineRules.ResolveTrackVote(new[] { 1, 2, 3 }, 1, 2));
        Assert.Throws<InvalidOperationException>(() => RROnlineRules.ResolveTrackVote(new[] { 1, 2, 3 }, 1, 4));
        var hub = HubWithQualifiedDrivers();
        Send(hub, "a", "queue"); Send(hub, "b", "queue");
        var m = hub.Current("a");
        Assert.Equal(new[] { 1, 2, 3 }, m.trackChoices.OrderBy(x => x));
        Assert.False(Send(hub, "a", "vote", r => r.track = 9).ok);
        Assert.True(Send(hub, "a", "vote", r => r.track = m.trackChoices[0]).ok);
        // A second vote from the same driver is refused once the first is locked.
        Assert.False(Send(hub, "a", "vote", r => r.track = m.trackChoices[1]).ok);
        Send(hub, "b", "vote", r => r.track = m.trackChoices[1]);
        Assert.Equal("loading", m.phase);
        // a voted for choice 0 and b for choice 1, so the race goes to choice 2, as
        // ResolveTrackVote does above.
        Assert.Equal(m.trackChoices[2], m.sim.state.track);
    }

    /// <summary>
    /// Takes both drivers from queue through ballot and loading to the grid. Only the pole sitter,
    /// a, may choose a start side, and doing so starts planning.
    /// </summary>
    static OnlineMatch ToPlanning(RROnlineHub hub)
    {
        Send(hub, "a", "queue"); Send(hub, "b", "queue");
        var m = hub.Current("a");
        Send(hub, "a", "vote", r => r.track = m.trackChoices[0]); Send(hub, "b", "vote", r => r.track = m.trackChoices[0]);
        Send(hub, "a", "loaded"); Send(hub, "b", "loaded");
        Assert.Equal("grid", m.phase); Assert.Equal("a", m.pole);
        Assert.False(Send(hub, "b", "side", r => r.side = 1).ok);
        Send(hub, "a", "side", r => r.side = 1);
        Assert.Equal("planning", m.phase);
        return m;
    }

    [Fact]
    public void TurnTimerLocksTheLateDriver()
    {
        var hub = HubWithQualifiedDrivers(); var m = ToPlanning(hub);
        int turn = m.sim.state.turn;
        // Each seat starts the turn with PlanningMs on its clock.
        Assert.Equal(now + RROnlineRules.PlanningMs, m.seats.First(s => s.account == "b").deadline);
        Send(hub, "a", "ready");
        // Once a is ready, b's deadline moves to ReadyMs from now.
        Assert.Equal(now + RROnlineRules.ReadyMs, Send(hub, "b", "profile").deadline);
        // 9000 ms later the turn has still not moved; after 10001 ms it has been forced and the
        // cars are moving.
        for (int i = 0; i < 3; i++) { now += 3000; Send(hub, "a", "profile"); Send(hub, "b", "profile"); }
        Assert.Equal(turn, m.sim.state.turn);
        now += 1001; Send(hub, "a", "profile");
        Assert.Equal("moving", m.phase); Assert.True(m.sim.state.turn > turn);
    }

    [Fact]
    public void HeadToHeadSettlesRatingsAndCash()
    {
        // RatingChange takes own rating, opponent's rating and score: a win between equals gives
        // 12, beating a driver rated 400 higher gives 22, and a draw between equals gives 0.
        Assert.Equal(12, RROnlineRules.RatingChange(1000, 1000, 1));
        Assert.Equal(22, RROnlineRules.RatingChange(1000, 1400, 1));
        Assert.Equal(0, RROnlineRules.RatingChange(1000, 1000, .5));
        var hub = HubWithQualifiedDrivers(); var m = ToPlanning(hub);
        Assert.True(Send(hub, "b", "reaction", r => r.reaction = "wave").ok);
        // A second reaction at the same clock time is refused, and the opponent sees the first
        // one.
        Assert.False(Send(hub, "b", "reaction", r => r.reaction = "clap").ok);
        Assert.Equal("wave", Send(hub, "a", "profile").reactions.Single().kind);
        for (int turn = 0; turn < 2000 && !m.settled; turn++)
        {
            foreach (var id in new[] { "a", "b" })
            {
                var racer = m.sim.state.racers.First(r => r.id == id);
                // Tries each card in hand until one play is accepted, answers any pending choice
                // with option 0, then readies.
                for (int i = 0; i < racer.hand.Count; i++) if (Send(hub, id, "play", r => { r.index = i; r.card = racer.hand[i]; }).ok) break;
                if (racer.pendingChoice != "") Send(hub, id, "choose", r => r.index = 0);
                Send(hub, id, "ready");
            }
            now += 1500; hub.Tick(now);
        }
        Assert.True(m.settled); Assert.Equal("Race complete.", m.outcome);
        var a = hub.Account("a"); var b = hub.Account("b");
        // Ratings move in equal and opposite amounts, so the pair still sums to 2000.
        Assert.Equal(0, a.rating + b.rating - 2000);
        Assert.Equal(a.wins + a.draws + a.losses, 1);
        // Cash after the race is 40 for the winner, 25 for the loser and 30 each for a draw.
        int expected(OnlineAccount x) => m.winner == "" ? 30 : m.winner == x.id ? 40 : 25;
        Assert.True(m.sim.state.turn >= 6);
        Assert.Equal(expected(a), a.cash); Assert.Equal(expected(b), b.cash);
    }

    [Fact]
    public void SilentDriverPausesThenForfeitsAfterGrace()
    {
        var hub = HubWithQualifiedDrivers(); var m = ToPlanning(hub);
        // 4001 ms with no request from b pauses the match, and a cannot ready while it is paused.
        now += 4001; Send(hub, "a", "profile");
        Assert.True(m.paused);
        Assert.False(Send(hub, "a", "ready").ok);
        // a keeps polling in 4 s steps; after b's grace period runs out, b forfeits and a gains
        // rating.
        for (int i = 0; i < 20 && !m.settled; i++) { now += 4000; Send(hub, "a", "profile"); }
        Assert.True(m.settled); Assert.Equal("a", m.winner); Assert.Equal("Opponent did not reconnect.", m.outcome);
        Assert.True(hub.Account("a").rating > 1000);
    }
}

// The start program as server and clients (RogueRacing --rr-online-server / --rr-online-client), driven by typed commands.
[Collection("OnlinePort")]
public class OnlineProgramTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("rr-online-").FullName;
    readonly List<Program> programs = new List<Program>();
    public void Dispose() { foreach (var p in programs) p.Dispose(); }

    // The start program as its own process (with `arg`, if any), its saves under folder/xdg; ReportsTests drive it too.
    internal sealed class Program : IDisposable
    {
        /// <summary>
        /// Standard output and error are gathered into one buffer under a lock, since the read
        /// callbacks run on other threads.
        /// </summary>
        public readonly Process process; readonly StringBuilder output = new StringBuilder();
        public Program(string folder, string arg, params (string, string)[] env)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RogueRacing.dll")); if (arg != null) info.ArgumentList.Add(arg);
            // XDG_DATA_HOME points the program's saves into folder/xdg.
            info.Environment["XDG_DATA_HOME"] = Path.Combine(folder, "xdg");
            foreach (var (k, v) in env) info.Environment[k] = v;
            process = Process.Start(info);
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
            // Flushes every typed line so the program sees each command at once.
            process.StandardInput.AutoFlush = true;
        }
        public string Output { get { lock (output) return output.ToString(); } }
        public void Type(params string[] lines) { foreach (var l in lines) process.StandardInput.WriteLine(l); }
        public void WaitOutput(string text, int seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            while (!Output.Contains(text) && !process.HasExited && clock.Elapsed.TotalSeconds < seconds) Thread.Sleep(100);
            Assert.True(Output.Contains(text), "Missing '" + text + "' in:\n" + Output[Math.Max(0, Output.Length - 3000)..]);
        }
        // Asks for the screen until it shows the text; returns that screen.
        public string WaitScreen(string text, int seconds = 30, Action each = null)
        {
            var clock = Stopwatch.StartNew(); string screen = "";
            while (clock.Elapsed.TotalSeconds < seconds && !process.HasExited)
            {
                // Notes the output length first, so only the text after this screen request is
                // searched.
                each?.Invoke(); int mark = Output.Length; Type("screen");
                var wait = Stopwatch.StartNew();
                while (!Output[mark..].Contains("--- end of screen ---") && wait.Elapsed.TotalSeconds < 10) Thread.Sleep(50);
                screen = Output[mark..];
                if (screen.Contains(text)) return screen;
                Thread.Sleep(400);
            }
            Assert.Fail("Missing '" + text + "' on screen:\n" + screen + Output[Math.Max(0, Output.Length - 2000)..]);
            // Assert.Fail throws, so this return is only there to satisfy the compiler.
            return screen;
        }
        public void Dispose() { if (!process.HasExited) process.Kill(); }
    }

    /// <summary>
    /// Every started program is kept so Dispose can kill any still running.
    /// </summary>
    Program Start(string arg, params (string, string)[] env) { var p = new Program(folder, arg, env); programs.Add(p); return p; }
    string Dir(string name) { var d = Path.Combine(folder, name); Directory.CreateDirectory(d); return d; }

    // Two drivers who qualified on tracks 1-3 (Ann faster), Ann with cash for a pack; their identities in their own profiles.
    void Seed(string server, params (string name, string profile, int cash, long best)[] drivers)
    {
        // Each driver gets a new secret written to its own profile folder, and an account keyed by
        // the secret's hash, so the client's identity matches a seeded account when it connects.
        var hub = new RROnlineHub(new OnlineDatabase(), null);
        foreach (var d in drivers)
        {
            string secret = RROnlineServer.Secret();
            File.WriteAllText(Path.Combine(d.profile, "online-local-identity.json"), JsonUtility.ToJson(new OnlineLocalIdentity { secret = secret }));
            var a = hub.Account(RROnlineServer.Hash(secret), d.name); a.cash = d.cash;
            foreach (int t in RROnlineRules.RequiredTracks) { var r = a.Track(t); r.completed = true; r.bestMilliseconds = d.best; }
        }
        // The server reads this account file from its profile folder when it starts.
        File.WriteAllText(Path.Combine(server, "online-accounts.json"), JsonUtility.ToJson(hub.database));
    }

    [Fact]
    public void ServerAndTwoClientsRaceHeadToHead()
    {
        string server = Dir("server"), ann = Dir("ann"), ben = Dir("ben");
        Seed(server, ("Ann", ann, 100, 60000), ("Ben", ben, 0, 61000));
        // Ben's client starts before the server: it keeps trying, and joins once the server runs.
        var b = Start("--rr-online-client", ("RR_ONLINE_PROFILE", ben), ("RR_ONLINE_NAME", "Ben"));
        // The client shows the connection error first, then keeps retrying until the server is up.
        b.WaitScreen("Cannot reach the local test server.");
        Start("--rr-online-server", ("RR_ONLINE_PROFILE", server)).WaitOutput("RR_ONLINE_SERVER_READY");
        var a = Start("--rr-online-client", ("RR_ONLINE_PROFILE", ann), ("RR_ONLINE_NAME", "Ann"));
        a.WaitScreen("Ann   ·   RATING 1000"); b.WaitScreen("Ben   ·   RATING 1000");

        a.Type("click DECK", "click SAVE DECK & DRAW ORDER"); a.WaitScreen("Online deck and qualifying draw order saved.");
        // The $80 pack takes Ann from $100 to $20.
        a.Type("click SHOP", "click BUY · $80"); a.WaitScreen("Pack opened: ");
        a.WaitScreen("$20 ONLINE CASH");

        a.Type("click FIND HEAD-TO-HEAD"); b.Type("click FIND HEAD-TO-HEAD");
        a.WaitScreen("CHOOSE YOUR CIRCUIT"); b.WaitScreen("CHOOSE YOUR CIRCUIT");
        // The ballot's buttons are off while a poll is in flight: click until the choice shows locked.
        a.WaitScreen("CHOICE LOCKED", 20, () => a.Type("click CHOOSE & LOCK"));
        b.WaitScreen("LAP 1 / 2", 20, () => b.Type("click CHOOSE & LOCK"));
        a.WaitScreen("SIDE-BY-SIDE START"); a.Type("click START LEFT");
        b.WaitScreen("HIT THE GAS");
        // Ben's reaction shows on Ann's screen with his name.
        b.Type("click REACTIONS", "wait 0.5", "click NICE ONE"); a.WaitScreen("Ben · NICE ONE");
        // Each turn both drivers play their first card (select, play) and hit GO.
        a.WaitScreen("HEAD-TO-HEAD RESULTS", 240, () => { foreach (var p in new[] { a, b }) p.Type("key Alpha1", "key Alpha1", "key Space"); });
        b.WaitScreen("HEAD-TO-HEAD RESULTS");
        a.Type("click CONTINUE"); a.WaitScreen("FIND HEAD-TO-HEAD");
        a.Type("click TRACKS", "click RATE TRACK", "wait 0.5", "click 4 ★"); a.WaitScreen("Your rating has been updated.");
        // Read after the race, so the server's saved database must already hold the settlement and
        // the rating.
        var db = JsonUtility.FromJson<OnlineDatabase>(File.ReadAllText(Path.Combine(server, "online-accounts.json")));
        Assert.All(db.accounts, x => Assert.Equal(1, x.wins + x.losses + x.draws));
        Assert.Equal(2000, db.accounts.Sum(x => x.rating));
        Assert.Contains(db.accounts, x => x.tracks.Any(t => t.stars == 4));
    }

    static string Post(string secret, string json)
    {
        using var http = new HttpClient();
        // The server listens on the loopback address at RROnlineServer.Port under /online, and the
        // secret travels as a Bearer token.
        var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + RROnlineServer.Port + "/online") { Content = new StringContent(json) };
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + secret);
        return http.Send(request).Content.ReadAsStringAsync().Result;
    }

    [Fact]
    public void HomeServerNeedsItsKeyAndBlocksAccounts()
    {
        var bad = Start("--rr-online-server", ("RR_ONLINE_PROFILE", Dir("bad")), ("RR_HOME_SERVER", "1"), ("RR_ONLINE_HOST_KEY", "not-a-key"));
        // A malformed host key makes the home server exit with code 1.
        Assert.True(bad.process.WaitForExit(30000)); Assert.Equal(1, bad.process.ExitCode);
        string key = RROnlineServer.Secret(), player = RROnlineServer.Secret(), build = Application.version;
        Start("--rr-online-server", ("RR_ONLINE_PROFILE", Dir("home")), ("RR_HOME_SERVER", "1"), ("RR_ONLINE_HOST_KEY", key)).WaitOutput("RR_ONLINE_SERVER_READY");
        // Any unknown secret can create a profile, here named Pat.
        Assert.Contains("\"name\":\"Pat\"", Post(player, "{\"op\":\"profile\",\"name\":\"Pat\",\"build\":\"" + build + "\"}"));
        // The block list names accounts by the hash of their secret.
        string block = "{\"op\":\"_host_access\",\"build\":\"" + build + "\",\"blocked\":[\"" + RROnlineServer.Hash(player) + "\"]}";
        // A player's secret cannot change access; only the host key can.
        Assert.Contains("Host authentication required.", Post(player, block));
        Assert.Equal("{\"ok\":true}", Post(key, block));
        // Once blocked, the same player is told their online access is deactivated.
        Assert.Contains("Online access for this account is deactivated.", Post(player, "{\"op\":\"profile\",\"build\":\"" + build + "\"}"));
    }
}
