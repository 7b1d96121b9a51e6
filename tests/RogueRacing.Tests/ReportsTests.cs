using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;
using ZenneVik.RogueRacing;
using static WheelTests; // Type, Frames, Until, Screen: typed commands played through the stand-in's loop

// Reports from the game's start reach stubs/FeedbackServer (the stand-in for the maker's feedback service), run as its own
// process on this machine; RRReports.Endpoint points at it.
[Collection("Game loop")]
public class ReportsTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("rr-reports-").FullName;
    string Received => Path.Combine(folder, "received");
    Process server;
    RRGame game;

    public ReportsTests()
    {
        StandInPlayer.QuitOnExit = false; RRReports.SuppressNetwork = false;
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        RRReports.Endpoint = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/api/desktop-feedback"; probe.Stop();
    }

    public void Dispose() { if (server != null && !server.HasExited) server.Kill(); StandInPlayer.Start(typeof(RRGame).Assembly, null); }

    void StartServer()
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "FeedbackServer.dll"), new Uri(RRReports.Endpoint).Port.ToString(), Received }) info.ArgumentList.Add(arg);
        server = Process.Start(info);
        Assert.StartsWith("FEEDBACK_SERVER_READY", server.StandardOutput.ReadLine());
    }

    // The game's start (RRGame's Start sends what the outbox holds), then a new driver in the garage.
    void Launch() => game = StartGame(folder);

    void SingleRace()
    {
        foreach (var line in new[] { "click ENTER GARAGE", "click CREATE NEW DRIVER", "click 300 635", "type Ann Player", "click CREATE DRIVER" }) Type(line);
        StartSingleRace();
        Assert.Equal("race", game.screen);
    }

    System.Collections.Generic.Dictionary<string, object> Sent(string kind)
    {
        Until(() => Directory.GetFiles(RRReports.Outbox).Length == 0 && Directory.Exists(Received) && Directory.GetFiles(Received, "*" + kind + ".json").Length == 1);
        return Json.Obj(Json.Parse(File.ReadAllText(Directory.GetFiles(Received).Single())));
    }

    [Fact]
    public void BugReportDuringARaceIsQueuedAndSent()
    {
        StartServer(); Launch(); SingleRace();
        Type("click Report a bug");
        Type("click 960 480"); Type("type The car spun at the hairpin");
        if (!game.data.settings.record) Type("click Include gameplay details");
        Type("click SEND REPORT");
        Assert.Equal("Report queued. Failed delivery will retry when online.", game.notice);
        var report = Sent("-bug");
        Assert.Equal("The car spun at the hairpin", Json.Str(Json.Obj(Json.Get(report, "feedback")), "notes"));
        Assert.Equal("unity_race_summary", Json.Str(Json.Obj(Json.Arr(Json.Get(report, "events"))[0]), "event"));
    }

    [Fact]
    public void ReportAfterARaceWhenSharing()
    {
        StartServer(); Launch();
        game.data.settings.shareReports = true;
        SingleRace();
        Type("key Escape"); Type("click CONCEDE RACE"); Type("click SKIP TO RESULTS");
        Until(() => game.modal == "RACE RESULTS", 120); // the other cars run to the flag fast-forwarded
        Assert.Equal("Completed Unity play session", Json.Str(Json.Obj(Json.Get(Sent("-play"), "feedback")), "notes"));
    }

    [Fact]
    public void UnsentReviewCopyStaysAndGoesAtTheNextStart()
    {
        Launch();
        var draft = RRHexEditor.ConnectedExample(); draft.city = "London"; draft.country = "United Kingdom"; draft.locationSet = true;
        Assert.True(game.gameObject.AddComponent<RRReports>().Queue(RRTrackSubmission.Payload(draft, "Ann Player")));
        string file = Directory.GetFiles(RRReports.Outbox).Single();
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < 2) Frames(1);
        Assert.True(File.Exists(file));
        StartServer(); Launch();
        var review = Sent("-bug");
        Assert.Equal(Path.GetFileName(file), Json.Str(review, "id") + ".json");
        Assert.Equal("track_creation_submission", Json.Str(Json.Obj(Json.Arr(Json.Get(review, "events"))[0]), "event"));
    }
}
