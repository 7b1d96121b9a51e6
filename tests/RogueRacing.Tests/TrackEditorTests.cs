/*
 * Runs the game inside the test process and advances it frame by frame through typed commands to
 * exercise the hex track editor. It covers laying, moving, rotating and undoing pieces; saving,
 * loading, exporting and importing drafts; sections and crossovers; location submission; test
 * drives; decorating; the separate track lab process; and the validation rules. The constructor
 * starts the game with its data in a temp folder, turns off network sends for reports and opens
 * the editor. Dispose restarts the player with no game and turns network sends back on. Tests
 * share the "Game loop" collection with WheelTests, so xUnit never runs two of them at once
 * against the shared static player and input.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using ZenneVik.RogueRacing;

// The track design studio as the title screen opens it, driven with the stand-in's typed commands, and its rules.
[Collection("Game loop")]
public class TrackEditorTests : IDisposable
{
    /// <summary>
    /// Temp data folder; the store's files go to its profile subfolder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("rr-hex-").FullName;
    RRGame game;
    RRHexEditor Hex => game.hex;

    public TrackEditorTests()
    {
        // This is static, so Dispose has to switch it back for the next test.
        RRReports.SuppressNetwork = true; // the review copy stays in the outbox
        game = WheelTests.StartGame(folder, Path.Combine(folder, "profile"));
        Type("click TRACK DESIGN STUDIO");
        Type("click DESIGN LAYOUT");
        Assert.Equal("hex", game.screen);
    }

    /// <summary>
    /// Starting the player with no factory leaves no game running for the next test in the
    /// collection.
    /// </summary>
    public void Dispose() { StandInPlayer.Start(typeof(RRGame).Assembly, null); RRReports.SuppressNetwork = false; }

    static void Frames(int n) { for (int i = 0; i < n; i++) StandInPlayer.Frame(); }
    // A typed command, played to its end; Screen() is what `screen` prints.
    static void Type(string line) { StandInInput.Command(line); do Frames(1); while (StandInInput.Busy); Frames(1); }
    /// <summary>
    /// Runs one frame first so the printed screen reflects the latest state.
    /// </summary>
    static string Screen() { Frames(1); return StandInInput.Screen(); }

    // A table cell as typed-command pixels (the camera's screen point, y turned down).
    string Cell(int q, int r)
    {
        var p = Hex.camera.WorldToScreenPoint(RRHexEditor.Center(q, r));
        // Printed with invariant culture, no decimals and a leading space, so "click" + Cell(q, r)
        // reads "click x y".
        return string.Format(CultureInfo.InvariantCulture, " {0:0} {1:0}", p.x, UnityEngine.Screen.height - p.y);
    }

    [Fact]
    public void LayMoveRotateUndoRedoAndRefusals()
    {
        // After one R press the straight no longer fits the open connection at (3,0); six presses
        // in all make it fit.
        Type("click STRAIGHT"); Type("key R");
        Type("click" + Cell(3, 0));
        Assert.Equal("The road ends do not line up. Rotate the piece to match the open connection.", Hex.status);
        for (int i = 0; i < 5; i++) Type("key R");
        Type("click" + Cell(3, 0));
        // The placed piece is the sixth; a fresh map starts with five.
        Assert.Equal(6, Hex.draft.pieces.Count);
        Assert.StartsWith("Piece placed. Open connection at hex", Hex.status);
        Type("click STRAIGHT"); Type("click" + Cell(0, -1));
        Assert.Equal("That hex is occupied, reserved for the pits or outside the table.", Hex.status);
        // Clicking (0,0) tries to lay the held straight over the start piece, which counts as a
        // crossover and is refused.
        Type("click" + Cell(0, 0));
        Assert.Equal("The start/pit section cannot be a crossover.", Hex.status);
        // Escape drops the held piece, then the drag moves the placed piece from (3,0) to (3,1).
        Type("key Escape"); Type("drag" + Cell(3, 0) + Cell(3, 1));
        Assert.Equal((3, 1), (Hex.draft.pieces[5].q, Hex.draft.pieces[5].r));
        Type("click EXPORT JSON");
        // Export is refused while the loop has an open connection, and the status shows the
        // validator's message.
        Assert.StartsWith("Open connection at hex", Hex.status);
        // The first UNDO reverts the move, the second removes the placed piece, and REDO puts it
        // back.
        Type("click UNDO");
        Assert.Equal((3, 0), (Hex.draft.pieces[5].q, Hex.draft.pieces[5].r));
        Type("click UNDO"); Assert.Equal(5, Hex.draft.pieces.Count);
        Type("click REDO"); Assert.Equal(6, Hex.draft.pieces.Count);
    }

    [Fact]
    public void SaveLoadNewMapExportAndImportDrafts()
    {
        Type("click EXAMPLE LOOP");
        string example = JsonUtility.ToJson(Hex.draft);
        Type("click SAVE DRAFT");
        // The saved draft file has to match the in-memory example exactly.
        Assert.Equal(example, JsonUtility.ToJson(Store.Read<HexDraft>("hex-track-draft-v1.json")));
        Type("click EXPORT JSON");
        string exported = Path.Combine(Store.PathFor("Exports"), "rogue-racing-hex-track.json");
        Assert.Equal("Exported: " + exported, Hex.status);
        Type("click NEW MAP");
        // NEW MAP resets to five pieces and first backs up the replaced draft under HexBackups,
        // leaving importPath pointing at the backup.
        Assert.Equal(5, Hex.draft.pieces.Count);
        Assert.StartsWith(Store.PathFor("HexBackups"), Hex.importPath);
        Assert.Equal(example, JsonUtility.ToJson(JsonUtility.FromJson<HexDraft>(File.ReadAllText(Hex.importPath))));
        Type("click LOAD DRAFT");
        Assert.Equal(example, JsonUtility.ToJson(Hex.draft));
        // importPath is set directly, in place of typing the path.
        Type("click NEW MAP"); Hex.importPath = exported; Type("click IMPORT JSON");
        Assert.Equal(example, JsonUtility.ToJson(Hex.draft));
        // With the schema name changed, the file is refused as unsupported.
        File.WriteAllText(Hex.importPath = Path.Combine(folder, "other.json"), example.Replace("rogue-racing-hex", "other"));
        Type("click IMPORT JSON");
        Assert.Equal("Import failed: Unsupported hex file.", Hex.status);
        // A file of 1,000,001 spaces is refused for its size rather than reported as a parse
        // error.
        File.WriteAllText(Hex.importPath, new string(' ', 1000001));
        Type("click IMPORT JSON");
        Assert.Equal("Import failed: File too large", Hex.status);
    }

    [Fact]
    public void SectionsCrossingsAndHillTunnels()
    {
        Hex.draft = RRHexEditor.ConnectedExample(); Hex.Rebuild();
        // Pieces 7 to 9 are marked for the section, so after LOCK SECTION only they carry a
        // sectionId.
        for (int i = 7; i <= 9; i++) Hex.ToggleChunkPiece(i); // shift-clicks
        Frames(1); Type("click LOCK SECTION");
        Assert.Equal(new[] { 7, 8, 9 }, Enumerable.Range(0, Hex.draft.pieces.Count).Where(i => Hex.draft.pieces[i].sectionId != ""));
        Hex.draft = RRCrossoverExamples.FigureEight(true);
        // Takes out the last piece at (-1,1) of the figure eight and clears every crossing flag,
        // so the crossing must be laid again.
        var under = Hex.draft.pieces.Last(p => p.q == -1 && p.r == 1); Hex.draft.pieces.Remove(under);
        Hex.draft.pieces.ForEach(p => p.overpass = p.hillCrossing = false); Hex.Rebuild();
        // Placing it directly is refused; the crossing is then made through the two buttons
        // clicked next.
        Assert.False(Hex.PlaceRoad(under.q, under.r, under.kind, under.entry));
        Frames(1); Type("click LANDSCAPED HILL"); Type("click NEW ROAD GOES OVER");
        Assert.Equal("Crossover placed · 1 / 2. Test Drive checks ramp clearance.", Hex.status);
        // The hill crossing adds between three and six tunnel lamps.
        Assert.InRange(Hex.root.GetComponentsInChildren<RRTunnelLamp>().Length, 3, 6);
        Hex.draft = RRCrossoverExamples.DoubleCrossing(); Hex.Rebuild();
        // DoubleCrossing already holds two crossovers, so a third at (-1,0) is refused.
        Assert.Equal("At most two crossovers are allowed per circuit.", Hex.PlacementIssue(RRHexEditor.Piece(-1, 0, 0, 1)));
    }

    [Fact]
    public void LocationAndPrivateReviewCopy()
    {
        Hex.draft = RRHexEditor.ConnectedExample(); Hex.Rebuild();
        Type("click LOCATION & SUBMIT");
        Type("click 505 344"); Type("type London");
        Type("click 505 450"); Type("type United Kingdom");
        Type("click SEND PRIVATE REVIEW COPY");
        // The first send, made before any globe pick, is refused with this prompt.
        Assert.Contains("Place your circuit on the globe.", Screen());
        Type("click 1230 405"); // a pick on the globe
        Type("click SEND PRIVATE REVIEW COPY");
        Assert.Contains("Review copy queued.", Screen());
        // Because SuppressNetwork is on, the queued copy stays as the outbox's only file.
        string queued = File.ReadAllText(Directory.GetFiles(RRReports.Outbox).Single());
        // The \\n is a literal backslash-n, the newline as it is escaped inside the queued JSON.
        Assert.Contains("TRACK SUBMISSION · Workshop test circuit\\nProposed location: London, United Kingdom", queued);
        // Submitting also saves the city into the draft file.
        Assert.Equal("London", Store.Read<HexDraft>("hex-track-draft-v1.json").city);
    }

    [Fact]
    public void TestDriveStartsARaceSavedAsTheTestRace()
    {
        Hex.draft = RRCrossoverExamples.FigureEight(true); Hex.Rebuild(); Frames(1);
        Type("click TEST DRIVE LOOP");
        Assert.Equal("race", game.screen);
        Assert.True(game.sim.track.Generated && game.sim.track.crossingLayouts.Single().hill);
        var lamps = game.world.root.GetComponentsInChildren<RRTunnelLamp>();
        // Every tunnel lamp's light casts no shadows.
        Assert.True(lamps.Length >= 3 && lamps.Length <= 6 && lamps.All(l => l.GetComponent<Light>().shadows == LightShadows.None));
        var saved = Store.Read<PlayerData>("players.json");
        Assert.Equal("Crossing test · tunnel", saved.testRace.customTrack.name);
        // The test race gets its own result id, separate from the regular race entry.
        Assert.NotEqual(saved.testRace.resultId, saved.race.resultId);
    }

    [Fact]
    public void DecorateTheDraftAndAStockCircuit()
    {
        Hex.draft = RRHexEditor.ConnectedExample();
        Type("click Back"); // saves the draft
        Type("click DECORATE CIRCUIT"); Type("click Workshop test circuit");
        Assert.Equal("decorate", game.screen);
        // Reads the tray tile's position from the printed screen, where controls are listed as
        // "NAME" (x,y,...).
        var tile = Regex.Match(Screen(), "\"BROADLEAF TREE\" \\((\\d+),(\\d+)");
        string tray = " " + tile.Groups[1].Value + " " + tile.Groups[2].Value;
        int before = game.DecorationCount;
        Type("drag" + tray + " 900 450"); Type("drag" + tray + " 960 450");
        // New items are appended, so the indices before and before + 1 are the two items just
        // dropped.
        string a = game.DecorationItems[before].id, b = game.DecorationItems[before + 1].id;
        RRGame.Decoration Item(string id) => game.DecorationItems.First(d => d.id == id);
        // Sets the height to the ground at that spot before projecting, so the drag starts on the
        // item as it is drawn; 1080 flips y into the command's top-down pixels.
        var at = Item(a).position; at.y = game.world.DecorationGround(at);
        var s = game.world.cameraMain.WorldToScreenPoint(game.world.root.TransformPoint(at));
        Type(string.Format(CultureInfo.InvariantCulture, "drag {0:0} {1:0} 900 520", s.x, 1080 - s.y));
        Assert.NotEqual(at.z, Item(a).position.z);
        game.SelectDecoration(b, true); Frames(1); // a ctrl-click adds it
        Type("click GROUP");
        Assert.True(Item(a).group != "" && Item(a).group == Item(b).group);
        Type("click DUPLICATE");
        // DUPLICATE copies both selected items, giving the two dropped items plus two copies.
        Assert.Equal(before + 4, game.DecorationCount);
        Type("click SAVE & EXIT");
        Assert.Equal(before + 4, Store.Read<HexDraft>("hex-track-draft-v1.json").decorations.Count);
        Type("click DECORATE CIRCUIT"); Type("click " + Catalog.Tracks[1].name);
        Type("drag" + tray + " 900 450"); Type("click SAVE & EXIT");
        // Decorations on a stock circuit go to a per-track file, and the single item dropped there
        // has an empty baseKey.
        Assert.Single(Store.Read<RRGame.DecorationFile>("decoration-" + Catalog.Tracks[1].id + ".json").items, d => d.baseKey == "");
    }

    [Fact]
    public void TrackLabPreviewsTheExamplesAndDrivesOne()
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RogueRacing.dll")); info.ArgumentList.Add("--rr-track-lab");
        info.Environment["XDG_DATA_HOME"] = Path.Combine(folder, "lab");
        using var lab = Process.Start(info);
        // stderr is drained by an empty handler so the child cannot block on it; stdin is closed
        // once the script is written.
        lab.ErrorDataReceived += (_, _) => { }; lab.BeginErrorReadLine();
        lab.StandardInput.Write("wait 2\nclick HAIRPIN\nwait 1\nscreen\nclick DRIVE SOLO\nwait 1\nscreen\nquit\n"); lab.StandardInput.Close();
        string shown = lab.StandardOutput.ReadToEnd(); lab.WaitForExit();
        Assert.Contains("Label \"HAIRPIN\"", shown);
        Assert.Contains("LAP 1 / 2", shown); Assert.Contains("RETURN TO TRACK LAB", shown);
        Assert.Equal(0, lab.ExitCode);
    }

    [Fact]
    public void PlacementValidationCrossingLimitsAndJsonRoundTrip()
    {
        var d = RRHexEditor.ConnectedExample();
        Assert.Equal("CONNECTED LOOP · ready to export", RRHexEditor.Validate(d));
        string json = JsonUtility.ToJson(d);
        // The JSON has a fixed field order and defaults, checked here down to the first piece.
        Assert.StartsWith("{\"schema\":\"rogue-racing-hex\",\"version\":1,", json);
        Assert.Contains("\"laps\":0,\"tile_radius\":6", json);
        Assert.Contains("\"pieces\":[{\"q\":-2,\"r\":0,\"kind\":0,\"entry\":3,\"exit\":0,\"overpass\":false,\"hillCrossing\":false,\"sectionId\":\"\"}", json);
        Assert.Equal(json, JsonUtility.ToJson(JsonUtility.FromJson<HexDraft>(json)));
        Assert.Equal("Unsupported hex file.", RRHexEditor.Validate(JsonUtility.FromJson<HexDraft>(json.Replace("\"version\":1", "\"version\":3"))));
        // Adding one to piece 7's exit, with % 6 keeping it in 0–5, makes the tile's shape and
        // ports disagree.
        d.pieces[7].exit = (d.pieces[7].exit + 1) % 6;
        Assert.Equal("Tile shape and ports disagree.", RRHexEditor.Validate(d));
        // Removing the piece instead leaves an open connection.
        d.pieces.RemoveAt(7);
        Assert.StartsWith("Open connection at hex", RRHexEditor.Validate(d));
        Assert.Equal("A start section and connected roads are required.", RRHexEditor.Validate(new HexDraft()));
        var crossings = RRCrossoverExamples.DoubleCrossing();
        Assert.StartsWith("CONNECTED", RRHexEditor.Validate(crossings));
        crossings.pieces.Add(RRHexEditor.Piece(-1, 0, 0, 1));
        // A third crossover is refused by RRCrossovers.Validate as well as by the editor.
        Assert.Equal("At most two crossovers are allowed per circuit.", RRCrossovers.Validate(crossings));
    }
}
