/*
 * Runs the built game as its own dotnet process on a fresh temporary data folder and checks that
 * each preview mode starts without error. Run pipes typed commands into standard input, gathers
 * the output and error text, and returns them with the exit code. The theory matches a line of a
 * mode's screen dump, and the fact reads the result the track lab writes to a folder it is given.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The preview modes as the start program runs them: each reaches what it sets up from a clean data folder.
public class PreviewModeTests
{
    static (int code, string shown, string errors) Run(string commands, string env, params string[] args)
    {
        // The game dll is started from the tests' own output folder, which is also the working
        // directory.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RogueRacing.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        // Each run gets a new temporary XDG_DATA_HOME, so no saved data carries over between runs.
        start.Environment["XDG_DATA_HOME"] = Directory.CreateTempSubdirectory("rr-preview-").FullName;
        if (env != null) start.Environment[env.Split('=')[0]] = env.Split('=')[1];
        using var game = Process.Start(start);
        // Both readers start before input is written and closed, so a full output pipe cannot
        // stall the game while it waits.
        var output = game.StandardOutput.ReadToEndAsync(); var errors = game.StandardError.ReadToEndAsync();
        game.StandardInput.Write(commands); game.StandardInput.Close();
        // Waits at most 180000 ms, three minutes, before killing the process.
        if (!game.WaitForExit(180000)) game.Kill();
        return (game.ExitCode, output.Result, errors.Result);
    }

    [Theory]
    [InlineData("--rr-panorama-test --rr-panorama-track=9", "Box \"ATLAS DESERT CIRCUIT · PANORAMA\\nF8: compare backgrounds")]
    [InlineData("--rr-story-pilot", "Label \"Race 1 is over. Where will you spend your time?\"")]
    [InlineData("--rr-reward-preview", "Label \"SUPPORT FOR THE FINALE\"")]
    public void ModeOpensItsScreen(string args, string expected)
    {
        // The commands wait, dump the screen once and quit; the argument string is split on
        // spaces.
        var (code, shown, errors) = Run("wait 4\nscreen\nquit\n", null, args.Split(' '));
        Assert.Equal(0, code);
        Assert.Contains(expected, shown);
        Assert.Equal("", errors);
    }

    [Fact]
    public void TrackLabVerificationWritesPass()
    {
        string dir = Directory.CreateTempSubdirectory("rr-lab-verify-").FullName;
        var (code, _, errors) = Run("", "RR_TRACK_LAB_VERIFY_DIR=" + dir, "--rr-track-lab");
        Assert.Equal(0, code);
        Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(dir, "verification.txt")));
        Assert.Equal("", errors);
    }
}
