using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// The in-game release verifier: `RR_UNITY_VERIFY=1 RR_UNITY_VERIFY_DIR=<dir> RogueRacing --rr-verify` drives the default pass
// through the game's screens. It ends writing verification.txt (PASS and its checks) and quits, or writes runtime-errors.txt
// naming the first check that fails. The stand-in draws nothing, so the pass stops at its first check of rendered pixels
// (the driver portrait): that is a named check, never a crash of the pass or of the game.
public class VerifierTests
{
    [Fact]
    public void DefaultPassEndsInPassOrANamedCheck()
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
        System.Threading.Thread.Sleep(500);
        if (!game.HasExited) { game.Kill(true); game.WaitForExit(); }
        Assert.True(File.Exists(Path.Combine(output, "01-menu.png")), "the pass did not start");
        if (File.Exists(errors))
        {
            var lines = File.ReadAllLines(errors);
            Assert.True(lines[0].StartsWith("System.Exception: ") && lines[1].Contains("RRRuntimeVerifier"), string.Join("\n", lines.Take(8)));
            return;
        }
        Assert.Equal(0, game.ExitCode);
        Assert.StartsWith("PASS\n", File.ReadAllText(Path.Combine(output, "verification.txt")));
    }
}
