using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;
using ZenneVik.RogueRacing;

// Reports reach stubs/FeedbackServer (the stand-in for the maker's feedback service), started as its own process.
[Collection("Game")]
public class ReportsTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("rr-reports-").FullName;
    string Received => Path.Combine(folder, "received");
    Process server;

    public ReportsTests()
    {
        Store.OverridePath = Path.Combine(folder, "profile");
        RRReports.SuppressNetwork = false;
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        RRReports.Endpoint = "http://127.0.0.1:" + port + "/api/desktop-feedback";
    }

    public void Dispose() { if (server != null && !server.HasExited) server.Kill(); }

    void StartServer()
    {
        var port = new Uri(RRReports.Endpoint).Port.ToString();
        server = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "FeedbackServer.dll"), port, Received }, RedirectStandardOutput = true });
        Assert.StartsWith("FEEDBACK_SERVER_READY", server.StandardOutput.ReadLine());
    }

    static void FramesUntil(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < 20) { StandInPlayer.Frame(); System.Threading.Thread.Sleep(10); }
        Assert.True(done());
    }

    [Fact]
    public void BugReportIsQueuedAndSent()
    {
        StartServer();
        StandInPlayer.Start(typeof(RRReports).Assembly, null);
        new GameObject("Game").AddComponent<RRReports>().QueueBug("The car spun at the hairpin", null, true);
        string id = Path.GetFileName(Directory.GetFiles(RRReports.Outbox).Single());
        FramesUntil(() => Directory.GetFiles(RRReports.Outbox).Length == 0);
        var stored = Json.Obj(Json.Parse(File.ReadAllText(Path.Combine(Received, id))));
        Assert.Equal("The car spun at the hairpin", Json.Str(Json.Obj(Json.Get(stored, "feedback")), "notes"));
        Assert.EndsWith("-bug", Json.Str(stored, "id"));
    }

    [Fact]
    public void UnsentReportStaysAndGoesAtTheNextStart()
    {
        StandInPlayer.Start(typeof(RRReports).Assembly, null);
        var reports = new GameObject("Game").AddComponent<RRReports>();
        reports.QueueBug("Sent while offline", null, false);
        string file = Directory.GetFiles(RRReports.Outbox).Single();
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < 2) StandInPlayer.Frame();
        Assert.True(File.Exists(file));
        Assert.False(Directory.Exists(Received));

        StartServer();
        var next = new GameObject("Game").AddComponent<RRReports>();
        next.StartCoroutine(next.Retry());
        FramesUntil(() => !File.Exists(file));
        Assert.True(File.Exists(Path.Combine(Received, Path.GetFileName(file))));
    }
}
