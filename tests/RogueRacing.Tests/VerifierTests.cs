using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The in-game release verifier: `RR_UNITY_VERIFY=1 RR_UNITY_VERIFY_DIR=<dir> RogueRacing --rr-verify` runs the default pass
// through the game's screens and quits, writing verification.txt (or runtime-errors.txt naming the first failed check).
public class VerifierTests
{
    [Fact]
    public void DefaultPassRunsFromStartToEnd()
    {
        string folder = Directory.CreateTempSubdirectory("rr-verify-").FullName, output = Path.Combine(folder, "out");
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RogueRacing.dll")); info.ArgumentList.Add("--rr-verify");
        info.Environment["RR_UNITY_VERIFY"] = "1"; info.Environment["RR_UNITY_VERIFY_DIR"] = output;
        info.Environment["XDG_DATA_HOME"] = Path.Combine(folder, "data");
        using var game = Process.Start(info);
        game.OutputDataReceived += (_, _) => { }; game.ErrorDataReceived += (_, _) => { };
        game.BeginOutputReadLine(); game.BeginErrorReadLine();
        string errors = Path.Combine(output, "runtime-errors.txt");
        // A failed check ends the pass's coroutine but not the player: stop at the first runtime error.
        var clock = Stopwatch.StartNew();
        while (!game.HasExited && !File.Exists(errors) && clock.Elapsed.TotalMinutes < 15) System.Threading.Thread.Sleep(500);
        if (!game.HasExited) { game.Kill(true); game.WaitForExit(); }
        Assert.False(File.Exists(errors), File.Exists(errors) ? File.ReadAllText(errors) : "");
        Assert.Equal(0, game.ExitCode);
        string report = File.ReadAllText(Path.Combine(output, "verification.txt"));
        Assert.StartsWith("PASS\n", report);
        Assert.Contains("Completed packaged field and podium", report);
        Assert.Contains("Two-lap cockpit tutorial", report);
    }
}
