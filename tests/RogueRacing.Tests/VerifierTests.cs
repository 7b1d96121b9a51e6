using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// The in-game release verifier: `RR_UNITY_VERIFY=1 RR_UNITY_VERIFY_DIR=<dir> RogueRacing --rr-verify` drives the default pass
// through the game's screens. It ends writing verification.txt (PASS and its checks) and quits, or writes runtime-errors.txt
// naming the first check that fails. The stand-in draws nothing, so the pass stops at its first check of rendered pixels
// ("Male1 portrait is empty"), after the driver creation and persistence checks before it have passed.
public class VerifierTests
{
    [Fact]
    public void DefaultPassStopsAtTheMale1PortraitCheck()
    {
        string folder = Directory.CreateTempSubdirectory("rr-verify-").FullName, output = Path.Combine(folder, "out");
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RogueRacing.dll")); info.ArgumentList.Add("--rr-verify");
        info.Environment["RR_UNITY_VERIFY"] = "1"; info.Environment["RR_UNITY_VERIFY_DIR"] = output;
        info.Environment["XDG_DATA_HOME"] = Path.Combine(folder, "data");
        using var game = Process.Start(info);
        game.OutputDataReceived += (_, _) => { }; game.ErrorDataReceived += (_, _) => { };
        game.BeginOutputReadLine(); game.BeginErrorReadLine();
        // A failed check ends the pass's coroutine, not the player: stop at the first runtime error.
        string errors = Path.Combine(output, "runtime-errors.txt");
        var clock = Stopwatch.StartNew();
        while (!game.HasExited && !File.Exists(errors) && clock.Elapsed.TotalMinutes < 15) System.Threading.Thread.Sleep(500);
        // The extra half second lets the error file finish writing before it is read.
        System.Threading.Thread.Sleep(500);
        // Kill(true) also ends any child processes.
        if (!game.HasExited) { game.Kill(true); game.WaitForExit(); }
        Assert.True(File.Exists(errors), "the pass wrote no runtime-errors.txt");
        var lines = File.ReadAllLines(errors);
        // The only error is the portrait check: the checks before it (creation, persistence) threw nothing.
        Assert.True(lines[0] == "System.Exception: Male1 portrait is empty" && lines[1].Contains("RRRuntimeVerifier")
            && lines.Skip(1).All(l => l.StartsWith("   at ")), string.Join("\n", lines.Take(8)));
        // The created driver persisted, and the driver cards after the persistence check were captured.
        Assert.True(File.Exists(Path.Combine(output, "01e-combined-driver-cards.png")));
        // The pass keeps its own profile store under the output folder.
        using var players = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "profile", "players.json")));
        var made = players.RootElement.GetProperty("profiles").EnumerateArray().Single(p => p.GetProperty("name").GetString() == "New Driver Preview");
        Assert.Equal((2, 3, 2), (made.GetProperty("portrait").GetInt32(), made.GetProperty("outfitScheme").GetInt32(), made.GetProperty("accessMode").GetInt32()));
    }
}
