/*
 * Starts the game as its own process with its data home in a fresh temp folder, feeds it a fixed
 * command script on stdin, then checks the exit code, the two printed screens and the players file
 * written on first start.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The start program as a process, from a clean data folder, driven by typed commands on stdin.
public class StartTests
{
    [Fact]
    public void TitleShowsItsControlsAndEscapeExitEndsTheProgramWithCodeZero()
    {
        string data = Directory.CreateTempSubdirectory("rr-start-").FullName;
        // Prefers the native app host next to the test binaries and falls back to running the dll
        // through dotnet.
        string apphost = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "RogueRacing.exe" : "RogueRacing");
        var start = File.Exists(apphost) ? new ProcessStartInfo(apphost) : new ProcessStartInfo("dotnet", "RogueRacing.dll");
        start.WorkingDirectory = AppContext.BaseDirectory;
        start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
        start.Environment["XDG_DATA_HOME"] = data;
        using var game = Process.Start(start);
        // Both streams are read asynchronously before waiting, so a full pipe buffer cannot stall
        // the child process.
        var output = game.StandardOutput.ReadToEndAsync();
        var errors = game.StandardError.ReadToEndAsync();
        game.StandardInput.Write("wait 1\nscreen\nkey Escape\nwait 0.5\nscreen\nclick EXIT TO WINDOWS\n");
        game.StandardInput.Flush();
        bool ended = game.WaitForExit(30000);
        // On timeout the game is killed so it does not outlive the test, and stderr goes into the
        // failure message.
        if (!ended) game.Kill();
        Assert.True(ended, "still running; stderr: " + errors.Result);
        Assert.Equal(0, game.ExitCode);
        // Each screen command's output ends with this marker, so screens[0] is the title and
        // screens[1] is the prompt shown after Escape.
        string[] screens = output.Result.Split("--- end of screen ---");
        Assert.Contains("Button \"ENTER GARAGE\"", screens[0]);
        Assert.Contains("Button \"TRACK DESIGN STUDIO\"", screens[0]);
        Assert.Contains("Label \"EXIT TO WINDOWS?\"", screens[1]);
        string players = Path.Combine(data, "ZenneVik", "Rogue Racing Unity", "players.json");
        Assert.Contains("\"profiles\"", File.ReadAllText(players));
    }
}
