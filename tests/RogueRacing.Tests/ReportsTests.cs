/*
 * Runs the game program and a local feedback server as two separate processes, and checks that bug
 * reports and completed-play reports end up as JSON files in the server's received folder. Each
 * test gets its own temp folder and a free loopback port, which the constructor picks. StartServer
 * has to run before the game tries to send, and Launch points the game's feedback endpoint at that
 * port. Sent waits until exactly one matching file has arrived and the outbox is empty, so it
 * covers both direct delivery and a report that was queued while no server was running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using ZenneVik.RogueRacing;

// Reports from the start program (RogueRacing with RR_FEEDBACK_ENDPOINT set) reach stubs/FeedbackServer, the stand-in for
// the maker's feedback service, run as its own process on this machine.
public class ReportsTests : IDisposable
{
    /// <summary>
    /// Per-test temp folder that holds both the server's received directory and the game's data,
    /// including its outbox.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("rr-reports-").FullName;
    readonly int port;
    string Received => Path.Combine(folder, "received");
    /// <summary>
    /// Reports not yet delivered are kept here, so this path has to match where the launched game
    /// stores its data under folder.
    /// </summary>
    string Outbox => Path.Combine(folder, "xdg", "ZenneVik", "Rogue Racing Unity", "feedback-outbox");
    Process server;
    OnlineProgramTests.Program game;

    /// <summary>
    /// Binding port 0 lets the OS choose a free loopback port; the listener is stopped at once so
    /// the server can take the port.
    /// </summary>
    public ReportsTests() { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }

    public void Dispose() { if (server != null && !server.HasExited) server.Kill(); game?.Dispose(); }

    void StartServer()
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "FeedbackServer.dll"), port.ToString(), Received }) info.ArgumentList.Add(arg);
        server = Process.Start(info);
        // Blocks until the server's first output line, which must announce readiness, so the game
        // never sends before the server is up.
        Assert.StartsWith("FEEDBACK_SERVER_READY", server.StandardOutput.ReadLine());
    }

    // The game's start (RRGame's Start sends what the outbox holds), driven by typed commands.
    void Launch()
    {
        // Any earlier game is disposed first, so a test can relaunch and only one game runs at a
        // time.
        game?.Dispose();
        game = new OnlineProgramTests.Program(folder, null, ("RR_FEEDBACK_ENDPOINT", "http://127.0.0.1:" + port + "/api/desktop-feedback"));
        Shows("Button \"ENTER GARAGE\"");
    }

    void Type(params string[] lines) => game.Type(lines);
    void Shows(string text) => game.WaitScreen(text);

    /// <summary>
    /// Polls every 100 ms until the limit; the final Assert evaluates done once more, so a
    /// condition met at the deadline still passes.
    /// </summary>
    void Until(Func<bool> done, int seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < seconds) Thread.Sleep(100);
        Assert.True(done());
    }

    // A new driver in the garage, then a single race on the first circuit with the saved deck.
    void SingleRace()
    {
        Type("click ENTER GARAGE", "click CREATE NEW DRIVER", "click 300 635", "type Ann Player", "click CREATE DRIVER",
            "click SKIP FOR NOW", "click SINGLE RACE", "click SAVED");
        Shows("Button \"START RACE  →\" (1420,805,395,80)\n");
        Type("click START RACE");
        Shows("tooltip \"Report a bug\"");
    }

    void ReportBug()
    {
        Type("click Report a bug", "click 960 480", "type The car spun at the hairpin", "click Include gameplay details", "click SEND REPORT");
        Shows("Report queued. Failed delivery will retry when online.");
    }

    Dictionary<string, object> Sent(string kind)
    {
        // Waits up to 150 s for exactly one file ending in kind plus ".json" (for example
        // "-bug.json") and an empty outbox, which means the report was delivered and taken off the
        // queue.
        Until(() => Directory.Exists(Received) && Directory.GetFiles(Received, "*" + kind + ".json").Length == 1 && Directory.GetFiles(Outbox).Length == 0, 150);
        // Single throws if the received folder holds any other file.
        string file = Directory.GetFiles(Received).Single();
        var report = Json.Obj(Json.Parse(File.ReadAllText(file)));
        Assert.Equal(Path.GetFileName(file), Json.Str(report, "id") + ".json");
        return report;
    }

    [Fact]
    public void BugReportTypedDuringARaceIsStoredByTheStandIn()
    {
        StartServer(); Launch(); SingleRace(); ReportBug();
        var report = Sent("-bug");
        Assert.Equal("The car spun at the hairpin", Json.Str(Json.Obj(Json.Get(report, "feedback")), "notes"));
        Assert.Equal("unity_race_summary", Json.Str(Json.Obj(Json.Arr(Json.Get(report, "events"))[0]), "event"));
    }

    [Fact]
    public void ReportAfterARaceWhenSharing()
    {
        StartServer(); Launch();
        Type("click Settings", "click 960 548"); // the PRIVACY drawer
        Shows("Share completed play reports");
        Type("click Share completed play reports", "click Save and return");
        SingleRace();
        Type("key Escape", "click CONCEDE RACE", "click SKIP TO RESULTS"); // the other cars run to the flag fast-forwarded
        // A completed-session report is sent only because sharing was switched on in Settings
        // above.
        Assert.Equal("Completed Unity play session", Json.Str(Json.Obj(Json.Get(Sent("-play"), "feedback")), "notes"));
    }

    [Fact]
    public void ReportQueuedWithNoServerGoesAtTheNextStart()
    {
        Launch(); SingleRace(); ReportBug();
        // With no server running, delivery fails, so after the game quits the report must still be
        // sitting in the outbox as a single file.
        Type("wait 2", "quit");
        Assert.True(game.process.WaitForExit(30000));
        string file = Directory.GetFiles(Outbox).Single();
        StartServer(); Launch();
        // A matching file name shows that the report delivered at the next start is the one queued
        // earlier, not a new one.
        Assert.Equal(Path.GetFileName(file), Json.Str(Sent("-bug"), "id") + ".json");
        Type("quit");
    }
}
