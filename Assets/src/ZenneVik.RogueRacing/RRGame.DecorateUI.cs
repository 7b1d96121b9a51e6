/*
 * Draws the IMGUI screens for the scenery decorator, the driver and livery editor, the driver
 * biography modal, the display settings column and the driving-guide image pager. On each GUI
 * pass, DecorateUI routes mouse presses through DecorationPointerEvents first. It then draws the
 * toolbar, the numeric inspector for the current selection and the bottom tray of placeable
 * pieces, whose thumbnails are rendered once per kind and cached. Fields such as
 * decorationSelection, decorationNumbers and decorationInspectorOwner carry state between passes.
 * The guide needs OpenDrivingGuide before any page change, because that call fills guideFiles and
 * loads the first texture; CloseGuide releases the texture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
/// <summary>Clean IMGUI shell around the existing race and scenery engine.</summary>
public partial class RRGame : MonoBehaviour
{

    /// <summary>
    /// Shows editable position, rotation and size for the selection and applies typed values as one
    /// transform over every selected piece.
    /// </summary>
    private void DecorationInspector()
    {
        // Materialises the selection once, so the count, the first piece and the id signature
        // below all come from the same set.
        var selected = SelectedDecorations.ToList();
        if (selected.Count == 0) return;
        // Reserve height for the full editor; the panel itself still lives on the right.
        decorationInspectorScroll = GUI.BeginScrollView(
            new Rect(1590f, 180f, 315f, Mathf.Max(200f, TrayTop - 190f)), decorationInspectorScroll,
            new Rect(1590f, 180f, 295f, 570f), false, true);
        Panel(new Rect(1590, 180, 315, 570), .98f);
        // The regex splits camel case before upper-casing, so a name like BigRock is shown as BIG
        // ROCK; with several pieces only the count is shown.
        Text(new Rect(1610, 195, 275, 60), selected.Count == 1
            ? Regex.Replace(RRDecorations.Names[selected[0].kind], "([a-z])([A-Z])", "$1 $2").ToUpperInvariant()
            : selected.Count + " PIECES SELECTED", 24, Color.cyan);
        // Formatted/parsed with the canonical culture: on a comma-decimal locale a normal String.Format or a bare
        // Parse call would corrupt position values into missing (NaN) transform matrices.
        string signature = string.Join(";", selected.Select(d => d.id));
        // The text boxes are refilled only when the set of selected ids changes, so half-typed
        // values survive the repaint passes in between.
        if (decorationInspectorOwner != signature)
        {
            var c = CultureInfo.InvariantCulture;
            var p = DecorationPivot();
            var r = selected[0];
            // Position comes from the pivot of the whole selection, while rotation and scale are
            // read from the first selected piece only.
            float[] fields = {p.x, p.y, p.z, r.angle, r.scale.x, r.scale.y, r.scale.z};
            // Two-decimal invariant formatting, so 12.345 becomes "12.35" whatever the system
            // locale is.
            for (int f = 0; f < 7; f++) decorationNumbers[f] = fields[f].ToString("0.00", c);
            decorationInspectorOwner = signature;
        }
        var numberBox = new GUIStyle(GUI.skin.textField) { fontSize = 20, alignment = TextAnchor.MiddleLeft, padding=new RectOffset(8,8,2,2) };
        string[] captions = {"X", "HEIGHT", "Z", "ROTATION", "WIDTH", "HEIGHT SCALE", "DEPTH"};
        for (int n = 0; n < 7; n++)
        {
            Text(new Rect(1610, 265 + n * 43, 140, 35), captions[n], 16);
            // Each box accepts at most 12 characters.
            decorationNumbers[n] = GUI.TextField(new Rect(1755, 263 + n * 43, 130, 36), decorationNumbers[n], 12, numberBox);
        }
        bool apply = Button(new Rect(1610, 575, 275, 45), "APPLY VALUES", true);
        if (apply)
        {
            var parsed = new float[7];
            bool valid = true;
            // Every one of the seven fields must parse with the invariant culture and be finite; a
            // single bad field rejects the whole apply.
            for (int f = 0; f < 7; f++) valid &= float.TryParse(decorationNumbers[f], NumberStyles.Float,
                CultureInfo.InvariantCulture, out parsed[f]) && float.IsFinite(parsed[f]);
            if (valid)
            {
                // The snapshot is taken before any change, so RememberDecoration can store the
                // pre-edit state for undo.
                string before = DecorationSnapshot();
                var template = selected[0];
                // Height is clamped to -20..60; X and Z are taken as typed.
                Vector3 position = new Vector3(parsed[0], Mathf.Clamp(parsed[1], -20f, 60f), parsed[2]);
                // Each typed size is clamped to 0.1..8 and divided by the first piece's current
                // scale to give a multiplier: a current width of 2 and a typed 3 give a factor of
                // 1.5.
                Vector3 size = new Vector3(Mathf.Clamp(parsed[4], .1f, 8f) / template.scale.x,
                    Mathf.Clamp(parsed[5], .1f, 8f) / template.scale.y, Mathf.Clamp(parsed[6], .1f, 8f) / template.scale.z);
                // Everything is passed as deltas (offset from the current pivot, angle difference,
                // scale ratio), so grouped pieces keep their relative layout.
                TransformDecorations(position - DecorationPivot(), parsed[3] - template.angle, size);
                RememberDecoration(before);
                // Releases focus from the text fields after a successful apply.
                GUIUtility.keyboardControl = 0;
            }
            else notice = "Enter valid numbers for position, rotation and size.";
        }
        Text(new Rect(1610, 640, 275, 90), "Drag to move · Wheel rotates\nShift shows handles\nCtrl + wheel zooms", 17);
        GUI.EndScrollView();
    }

    /// <summary>
    /// Turns a left-button press in the viewport into a selection change and either a transform
    /// drag or a marquee selection.
    /// </summary>
    private void DecorationPointerEvents()
    {
        var e = Event.current;
        if (e.button != 0) return;
        // A release during a drag or marquee only sets decorationReleasePending; the gesture is
        // not ended here.
        if (e.type == EventType.MouseUp && (decorationDragging || decorationMarquee))
        {
            decorationReleasePending = true;
            return;
        }
        // Presses are ignored while a placement ghost exists or when they fall outside the
        // decoration viewport.
        if (e.type != EventType.MouseDown || decorationGhost != null || !DecorationViewport.Contains(e.mousePosition)) return;
        Vector2 guiPosition = e.mousePosition;
        bool additive = e.control, fine = e.shift;
        // Converts the GUI position (y grows downward) into screen space (y grows upward) by
        // scaling with sx and sy, adding uiOffset and flipping against Screen.height.
        Vector2 world = new Vector2(uiOffset.x + guiPosition.x * sx, Screen.height - uiOffset.y - guiPosition.y * sy);
        GUIUtility.keyboardControl = 0;
        decorationDown = guiPosition;
        decorationAdditive = additive;
        string hit = PickDecoration(world);
        int handle = DecorationHandle(guiPosition, fine);
        // Grabbing a handle targets the first selected piece even when the pick itself missed.
        if (handle >= 0 && SelectedDecorationCount > 0) hit = SelectedDecorations.First().id;
        if (hit != null)
        {
            // A plain click on a piece that is already selected keeps the multi-selection, so a
            // group can be dragged together.
            if (!decorationSelection.Contains(hit) || additive) SelectDecoration(hit, additive);
            // A drag starts only on non-additive clicks where DecorationPoint yields a ground
            // anchor.
            if (!additive && DecorationPoint(world, out decorationAnchor))
            {
                decorationCenter = DecorationPivot();
                decorationBefore = DecorationSnapshot();
                // Pivot, snapshot and a full copy of the decorations are captured at the press, so
                // the drag can be computed and undone against the starting state.
                decorationOriginal = RRDecorations.Copy(decorations);
                decorationDragging = true;
                // A grabbed handle overrides the toolbar mode for this drag.
                decorationDragMode = handle >= 0 ? handle : decorationMode;
            }
        }
        else
        {
            // A press on empty ground starts a marquee; without Ctrl the existing selection is
            // cleared first.
            decorationMarquee = true;
            if (!additive) decorationSelection.Clear();
        }
        // Consumes the press so controls drawn later in this pass do not also react to it.
        e.Use();
    }
    /// <summary>
    /// Runs the whole decorator screen each GUI pass: input first, then the toolbar, the inspector,
    /// the resizable tray divider and the piece tray.
    /// </summary>
    private void DecorateUI()
    {
        DecorationPointerEvents();
        DrawDecorationSelection();
        Panel(new Rect(10, 10, 1900, 150), .94f);
        Text(new Rect(30, 22, 720, 45), "DECORATE · " + world.simulation.track.name, 28, Color.white);
        string[] modes = { "MOVE  1", "ROTATE  2", "RESIZE  3", "STRETCH  4" };
        // Modes 0 to 3 map to move, rotate, resize and stretch; the active one gets a cyan
        // underline.
        for (int i = 0; i < 4; i++) { if (Button(new Rect(30 + i * 155, 83, 145, 52), modes[i])) { decorationMode = i; GUIUtility.keyboardControl = 0; } if (decorationMode == i) Rect(new Rect(38 + i * 155, 132, 129, 3), Color.cyan); }
        if (Button(new Rect(670, 83, 150, 52), "DUPLICATE", SelectedDecorationCount > 0))
            DuplicateDecorations();
        if (Button(new Rect(830, 83, 125, 52), "DELETE", SelectedDecorationCount > 0))
            DeleteDecorations();
        if (Button(new Rect(965, 83, 125, 52), "GROUP", SelectedDecorationCount > 1))
            GroupDecorations(false);
        if (Button(new Rect(1100, 83, 140, 52), "UNGROUP", SelectedDecorationCount > 0))
            GroupDecorations(true);
        if (Button(new Rect(1270, 83, 125, 52), "UNDO", decorationUndo.Count > 0)) UndoDecoration(false);
        if (Button(new Rect(1405, 83, 125, 52), "REDO", decorationRedo.Count > 0)) UndoDecoration(true);
        // The tray height goes into settings before Save, so the persisted data includes it.
        if (Button(new Rect(1580, 30, 140, 55), "SAVE")) { SaveDecoration(); data.settings.decoratorTrayHeight=decorationTray; Save(); }
        // Returns right away because the decorator has been left and the rest of the screen must
        // not draw.
        if (Button(new Rect(1730, 30, 160, 55), "SAVE & EXIT")) { data.settings.decoratorTrayHeight = decorationTray; LeaveDecorator(); return; }
        // Centres the camera on the selection pivot at a fixed zoom and stops it following.
        if (Button(new Rect(1270, 25, 125, 45), "FOCUS · F", SelectedDecorationCount > 0)) { world.focus=DecorationPivot();world.zoom=18f;world.follow=false; }
        if (Button(new Rect(1405, 25, 125, 45), decorationSnap ? "SNAP: ON" : "SNAP: OFF")) decorationSnap = !decorationSnap;
        Text(new Rect(780, 25, 475, 44), "Ctrl-click adds · Drag empty ground to select", 18);
        DecorationInspector();
        float divider = TrayTop;
        Rect(new Rect(0, divider - 8, 1920, 8), new Color(.1f, .7f, .75f));
        // The hit band is 16 pixels tall around the 8-pixel bar, which makes the divider easier to
        // grab.
        if (Event.current.type == EventType.MouseDown && new Rect(0, divider - 12, 1920, 16).Contains(Event.current.mousePosition))
        { decorationDivider = true; Event.current.Use(); }
        Panel(new Rect(0, divider, 1920, decorationTray), .98f);
        string clearance = DecorationClearance();
        // Priority is a clearance message, then any notice, then the fixed help line.
        if (string.IsNullOrEmpty(clearance)) clearance = !string.IsNullOrEmpty(notice) ? notice : "Drag from the tray · right-drag orbits · WASD pans · Ctrl+wheel zooms · Esc cancels a gesture";
        // Clearance warnings are detected by their prefix and drawn in orange.
        Text(new Rect(25, divider + 7, 1860, 48), clearance, 18, clearance.StartsWith("Clearance") ? new Color(1, .65f, .2f) : new Color(.72f, .84f, .86f));
        const float tileW = 310, tileH = 132;
        // Content height is the number of six-wide rows times the tile height: 20 kinds give
        // ceil(20/6) = 4 rows, so 528 pixels.
        decorationTrayScroll = GUI.BeginScrollView(new Rect(20, divider + 60, 1880, decorationTray - 68),
            decorationTrayScroll, new Rect(0, 0, 1850, Mathf.Ceil(RRDecorations.Names.Length / 6f) * tileH), false, true);
        for (int i = 0; i < RRDecorations.Names.Length; i++)
        {
            // Six tiles per row: kind 7 goes to column 1, row 1, at (310, 132).
            Rect r = new Rect(i % 6 * tileW, i / 6 * tileH, 298, 122);
            Panel(r, .98f);
            Texture2D thumbnail = DecorationThumbnail(i);
            if (thumbnail != null) GUI.DrawTexture(new Rect(r.x + 8, r.y + 4, 110, 110), thumbnail, ScaleMode.ScaleToFit, true);
            Text(new Rect(r.x + 125, r.y + 30, 160, 70),
                Regex.Replace(RRDecorations.Names[i], "([a-z])([A-Z])", "$1 $2").ToUpperInvariant(), 18, null, true);
            // A press on a tile starts placing that kind and consumes the event.
            if (Event.current.type == EventType.MouseDown && r.Contains(Event.current.mousePosition)) { BeginDecorationPlacement(i); Event.current.Use(); }
        }
        GUI.EndScrollView();
    }
    /// <summary>Renders one bundled model into a cached thumbnail for the wide tray cards.</summary>
    private Texture2D DecorationThumbnail(int kind)
    {
        // Thumbnails are cached by kind, so each model is rendered at most once while its render
        // succeeds.
        if (decorationThumbs.TryGetValue(kind, out Texture2D cached)) return cached;
        GameObject prefab = Resources.Load<GameObject>("Environment/" + RRDecorations.Names[kind]);
        // A missing prefab returns null without caching, so the load is retried on later passes.
        if (prefab == null) return null;
        var holder = new GameObject("Scenery thumbnail");
        // The model is parked far below the scene at y = -1000 while it is rendered.
        holder.transform.position = new Vector3(0, -1000f, 0);
        GameObject model = UnityEngine.Object.Instantiate(prefab, holder.transform);
        // Every child is moved to layer 11, which is the only layer the thumbnail camera's culling
        // mask includes.
        foreach (var transform in model.GetComponentsInChildren<Transform>()) transform.gameObject.layer = 11;
        // Frame the rendered geometry, including nested meshes rather than only the prefab root.
        var renderers = model.GetComponentsInChildren<Renderer>();
        // A model with no renderers has nothing to frame; it is destroyed and null is returned
        // uncached.
        if (renderers.Length == 0)
        {
            UnityEngine.Object.Destroy(holder);
            return null;
        }
        Bounds bounds = renderers[0].bounds;
        // Unions the bounds of all nested renderers.
        foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
        var cameraObject = new GameObject("Thumbnail camera");
        var camera = cameraObject.AddComponent<Camera>();
        // The camera is disabled so it draws only on the explicit Render call below.
        camera.enabled = false;
        camera.cullingMask = 1 << 11;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = new Color(0, 0, 0, 0);
        camera.orthographic = true;
        // Orthographic half-height is the bounds' half-diagonal plus 8% margin, never below 0.1.
        camera.orthographicSize = Mathf.Max(.1f, bounds.extents.magnitude * 1.08f);
        camera.farClipPlane = 1000f;
        camera.nearClipPlane = .01f;
        // Places the camera on a fixed diagonal, at a distance of the bounds' diagonal plus 10, so
        // it sits outside the model while looking at its centre.
        camera.transform.position = bounds.center + new Vector3(-1f, .65f, 1f).normalized * (bounds.size.magnitude + 10f);
        camera.transform.LookAt(bounds.center);
        var target = RenderTexture.GetTemporary(256, 256, 24, RenderTextureFormat.ARGB32);
        camera.targetTexture = target;
        // The active render texture is saved and restored after the read-back.
        var previousTarget = RenderTexture.active;
        camera.Render();
        RenderTexture.active = target;
        var pixels = new Texture2D(256, 256, TextureFormat.RGBA32, false);
        // ReadPixels copies from the active render texture, so target must be made active first.
        pixels.ReadPixels(new Rect(0, 0, 256, 256), 0, 0);
        pixels.Apply();
        RenderTexture.active = previousTarget;
        camera.targetTexture = null;
        RenderTexture.ReleaseTemporary(target);
        holder.SetActive(false);
        UnityEngine.Object.Destroy(holder);
        UnityEngine.Object.Destroy(cameraObject);
        // Stores the finished texture; the temporary objects above are already destroyed.
        decorationThumbs[kind] = pixels;
        return pixels;
    }

    /// <summary>
    /// Lazily builds a 32×32 tick sprite from two line segments and reuses it afterwards.
    /// </summary>
    private Texture2D DisplayTick()
    {
        if (displayTick != null) return displayTick;
        displayTick = new Texture2D(32, 32, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
        for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
        {
            // The y coordinate is flipped because texture rows count from the bottom.
            Vector2 p = new Vector2(x, 31 - y);
            float d = Mathf.Min(DistanceToSegment(p, new Vector2(6, 16), new Vector2(13, 24)), DistanceToSegment(p, new Vector2(13, 24), new Vector2(26, 7)));
            // Alpha is 2.2 minus the distance to the nearest segment, clamped: full within 1.2
            // pixels, fading to zero at 2.2. A distance of 1.7 gives alpha 0.5.
            displayTick.SetPixel(x, y, new Color(.7f,1f,.3f, Mathf.Clamp01(2.2f - d)));
        }
        displayTick.Apply();
        return displayTick;
    }
    /// <summary>
    /// Draws seven display switches 78 pixels apart; the soft-shadow switch is enabled only while
    /// shadows are on.
    /// </summary>
    private void DisplayControls(Rect r)
    {
        var c = new SwitchColumn { r = r, owner = this };
        data.settings.fullscreen = c.Switch(0, "Fullscreen", "Fill the display, or play in a window.", data.settings.fullscreen, true);
        data.settings.shadows = c.Switch(78, "Shadows", "Cars and scenery cast shadows. Turning this off reduces graphics work.", data.settings.shadows, true);
        data.settings.softShadows = c.Switch(156, "Soft shadow edges", "Soften shadow edges; available when shadows are on.", data.settings.softShadows, data.settings.shadows);
        data.settings.smoothEdges = c.Switch(234, "Smoother edges", "Reduce jagged edges on the cars, fences and track (4× anti-aliasing).", data.settings.smoothEdges, true);
        data.settings.sharpSurfaces = c.Switch(312, "Sharper road textures", "Keep surfaces sharper when viewed at an angle.", data.settings.sharpSurfaces, true);
        data.settings.distantDetail = c.Switch(390, "Detailed distant scenery", "Keep detailed scenery models visible farther away.", data.settings.distantDetail, true);
        data.settings.vsync = c.Switch(468, "Match display refresh", "Reduce screen tearing by matching the display refresh rate.", data.settings.vsync, true);
        // Display changes are applied and saved only on a pass where a switch changed.
        if (c.changed)
        {
            data.settings.displayConfigured = true;
            // Fullscreen uses the display's native size; windowed mode uses 1600×900.
            if (data.settings.fullscreen) Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, FullScreenMode.FullScreenWindow);
            else Screen.SetResolution(1600, 900, FullScreenMode.Windowed);
            RRDisplay.Apply(data.settings);
            Save();
        }
    }
    /// <summary>
    /// Shows a scrollable biography for the driver whose id is bioDriver within the current run.
    /// </summary>
    private void DriverBioUI()
    {
        var career = profile?.run;
        var selected = career?.drivers?.FirstOrDefault(d => d.id == bioDriver);
        // If the driver cannot be found, the modal closes instead of drawing.
        if (selected == null) { modal = ""; return; }
        Rect(new Rect(0, 0, 1920, 1080), new Color(0, 0, 0, .65f));
        MachinedPanel(new Rect(240, 100, 1440, 880));
        var team = career.teams[selected.team];
        TeamEmblem(new Rect(295, 157, 60, 60), team.name, team.livery.accent);
        Text(new Rect(385, 145, 1000, 65), selected.name.ToUpperInvariant(), 40, Color.white);
        Text(new Rect(385, 210, 1000, 45), team.name, 24, Color.cyan);
        // The player's own driver gets fixed text; other drivers use their temperament biography
        // or a generic line.
        string tx = selected.id == profile.id
            ? "Your story is still being written. The choices you make between races, the drivers you spend time with and the moments you leave on the circuit will belong to this career."
            : selected.temperament?.biography ?? "Their story is still being written.";
        var f = new GUIStyle(GUI.skin.label) { fontSize = 25, wordWrap = true, richText = false };
        f.normal.textColor = new Color(.78f, .84f, .85f);
        // Height is measured at 1200 pixels, the label's width, so the scroll area matches the
        // wrapped text; it is never less than 535.
        float h = f.CalcHeight(new GUIContent(tx), 1200f);
        bioScroll = GUI.BeginScrollView(new Rect(300, 295, 1320, 545), bioScroll,
            new Rect(0, 0, 1240, Mathf.Max(535, h + 30)));
        GUI.Label(new Rect(15, 10, 1200, h), tx, f);
        GUI.EndScrollView();
        if (Button(new Rect(1130, 875, 470, 65), "BACK TO CHAMPIONSHIP")) modal = "";
    }
    /// <summary>
    /// Seeds the editor's livery and suit state from a profile, or from defaults when p is null.
    /// </summary>
    private void InitDriverEdit(Profile p = null)
    {
        driverLivery = (p != null ? p.livery : null) ?? Catalog.TeamLivery(0);
        driverLivery = driverLivery.Copy();
        // A new driver defaults to a suit that matches the livery.
        matchSuit = p == null || p.suitMatchesLivery;
        // Stored suit colours are used only when the profile has a custom suit; otherwise the
        // current scheme's palette is used.
        suitBody = p != null && p.customSuit ? p.suitBody : RRDriverPortraits.Primary[creationScheme];
        suitTrim = p != null && p.customSuit ? p.suitTrim : RRDriverPortraits.Trim[creationScheme];
        colorPart = 0;
    }
    /// <summary>
    /// Edits red, green and blue on 0..1 sliders and shows each value as 0..255, so 0.2 reads 51.
    /// </summary>
    private Color ColorSliders(Rect r, Color c)
    {
        string[] names = { "R", "G", "B" };
        float[] values = { c.r, c.g, c.b };
        for (int i = 0; i < 3; i++)
        {
            Text(new Rect(r.x, r.y + i * 32, 26, 25), names[i], 16);
            values[i] = GUI.HorizontalSlider(new Rect(r.x + 38, r.y + 10 + i * 32, r.width - 105, 22), values[i], 0, 1);
            Text(new Rect(r.x + r.width - 58, r.y + i * 32, 55, 25), Mathf.RoundToInt(values[i] * 255).ToString(), 15, null, true);
        }
        // The returned colour has alpha 1; any alpha in c is dropped.
        return new Color(values[0], values[1], values[2]);
    }
    /// <summary>
    /// Draws the create/edit driver screen, where an empty editingProfile means a new driver.
    /// </summary>
    private void UnifiedDriverUI()
    {
        // State is set up only when driverLivery is null, so edits persist across passes.
        if (driverLivery == null) InitDriverEdit(editingProfile == "" ? null : data.profiles.FirstOrDefault(p => p.id == editingProfile));
        Background("menu-lounge-019");
        Panel(new Rect(45, 25, 1830, 1020), .94f);
        Text(new Rect(80, 50, 1260, 55), editingProfile == "" ? "CREATE DRIVER & TEAM" : "EDIT DRIVER & LIVERY", 34);
        // The preview profile is rebuilt every pass, so the portrait reflects unsaved edits.
        Profile previewProfile = new Profile { portrait = creationModel, outfitScheme = creationScheme, livery = driverLivery,
            suitMatchesLivery = matchSuit, customSuit = true, suitBody = suitBody, suitTrim = suitTrim };
        GUI.DrawTexture(new Rect(105, 145, 420, 410), portraits.Get(previewProfile), ScaleMode.ScaleToFit, true);
        // The portrait component is added once and reused.
        if (carPortrait == null) carPortrait = gameObject.AddComponent<RRCarPortrait>();
        GUI.DrawTexture(new Rect(640, 160, 1160, 395), carPortrait.Get(driverLivery), ScaleMode.ScaleToFit, true);
        Text(new Rect(95, 565, 290, 32), "DRIVER NAME", 18);
        profileName = GUI.TextField(new Rect(95, 610, 470, 50), profileName, 30);
        var commentaryName = RRCommentaryNames.Match(profileName);
        // The button is enabled only when the typed name has a commentary match.
        if (Button(new Rect(345, 560, 220, 40), "HEAR NAME", commentaryName != null))
        {
            if (namePreview == null) namePreview = gameObject.AddComponent<RRNamePreview>();
            namePreview.Play(commentaryName);
        }
        Text(new Rect(95, 661, 470, 23), commentaryName == null ? "Commentators will use general race calls." :
            "Commentators call you " + commentaryName.name + ".", 15);
        Text(new Rect(95, 685, 470, 30), "CHARACTER", 18);
        for (int i = 0; i < 4; i++) if (Choice(new Rect(95 + i * 120, 725, 110, 44), "DRIVER " + (i + 1), creationModel == i)) SelectDriverModel(i);
        Text(new Rect(95, 799, 470, 30), "SUIT", 18);
        if (Choice(new Rect(95, 840, 470, 50), matchSuit ? "MATCHING CAR LIVERY" : "INDEPENDENT SUIT COLOURS", matchSuit)) matchSuit = !matchSuit;
        // Suit scheme swatches appear only when the suit colours are independent of the livery.
        if (!matchSuit) for (int i = 0; i < 4; i++)
        {
            Rect r = new Rect(95 + i * 120, 909, 110, 45);
            if (Choice(r, "", creationScheme == i)) { creationScheme = i; suitBody = RRDriverPortraits.Primary[i]; suitTrim = RRDriverPortraits.Trim[i]; }
            Rect(new Rect(r.x + 25, r.y + 12, 28, 20), RRDriverPortraits.Primary[i]);
            Rect(new Rect(r.x + 55, r.y + 12, 28, 20), RRDriverPortraits.Trim[i]);
        }
        Text(new Rect(650, 555, 1100, 32), "TEAM PRESETS", 18);
        for (int i = 0; i < 6; i++)
        {
            var preset = Catalog.TeamLivery(i);
            // A preset is highlighted when its index equals the livery pattern.
            if (Choice(new Rect(650 + (i % 3) * 385, 603 + (i / 3) * 60, 370, 48), preset.name, driverLivery.pattern == i)) driverLivery = preset;
        }
        // Matching suits hide the two suit parts, leaving three editable parts instead of five.
        string[] parts = matchSuit ? new[] {"BODY","WINGS","ACCENT"} : new[] {"BODY","WINGS","ACCENT","SUIT","SUIT TRIM"};
        for (int i = 0; i < parts.Length; i++) if (Choice(new Rect(650 + i * (1150f / parts.Length), 741, 1140f / parts.Length, 42), parts[i], colorPart == i)) colorPart = i;
        // Keeps the index valid when parts shrink: with SUIT TRIM (4) selected, switching to a
        // matching suit moves it to ACCENT (2).
        colorPart = Mathf.Clamp(colorPart, 0, parts.Length - 1);
        Color selected = colorPart == 0 ? driverLivery.body : colorPart == 1 ? driverLivery.wings : colorPart == 2 ? driverLivery.accent : colorPart == 3 ? suitBody : suitTrim;
        Color edited = ColorSliders(new Rect(655, 811, 710, 110), selected);
        // The target colour is written only when a slider actually moved.
        if (edited != selected)
        {
            if (colorPart < 3) driverLivery.pattern = -1;   // preset became yours; repainting keeps layout
            if (colorPart == 0) driverLivery.body = edited;
            else if (colorPart == 1) driverLivery.wings = edited;
            else if (colorPart == 2) driverLivery.accent = edited;
            else if (colorPart == 3) suitBody = edited;
            else suitTrim = edited;
        }
        Text(new Rect(1420, 800, 365, 28), "LIVERY NAME", 17);
        driverLivery.name = GUI.TextField(new Rect(1420, 838, 365, 46), driverLivery.name, 24);
        // Enabled only when the name is not blank after trimming.
        if (Button(new Rect(1420, 950, 365, 60), editingProfile == "" ? "CREATE DRIVER" : "SAVE CHANGES", profileName.Trim().Length > 0)) CommitDriver();
        if (BackButton("Back")) Go("profiles");
    }
    public int GuidePage => guideIndex;
    /// <summary>
    /// The guide folder sits beside the data folder, one level above Application.dataPath.
    /// </summary>
    public static string GuideFolder => Path.Combine(Directory.GetParent(Application.dataPath).FullName, "Driving-Guide");
    public void OpenDrivingGuide()
    {
        // Ordinal sorting sets page order by file name, so "10.png" comes before "2.png".
        guideFiles = Directory.Exists(GuideFolder)
            ? Directory.GetFiles(GuideFolder, "*.png").OrderBy(x => x, System.StringComparer.Ordinal).ToArray()
            : Array.Empty<string>();
        // With no images, the rules modal opens instead.
        if (guideFiles.Length == 0) { modal = "RULES"; return; }
        guideIndex = 0; LoadGuidePage(); modal = "DRIVING GUIDE";
    }
    private void LoadGuidePage()
    {
        // Destroys the previous page's texture before loading the next one.
        if (guidePicture != null) UnityEngine.Object.Destroy(guidePicture);
        guidePicture = new Texture2D(2, 2, TextureFormat.RGB24, false);
        // LoadImage replaces the 2×2 placeholder with the decoded image at its own size.
        ImageConversion.LoadImage(guidePicture, File.ReadAllBytes(guideFiles[guideIndex]));
    }
    public void ChangeGuidePage(int delta)
    {
        // Paging is clamped to the available pages, and stepping past either end does nothing and
        // skips the reload.
        int next = Mathf.Clamp(guideIndex + delta, 0, guideFiles.Length - 1);
        if (next == guideIndex) return;
        guideIndex = next; LoadGuidePage();
    }
    private void CloseGuide()
    {
        modal = "";
        if (guidePicture != null) UnityEngine.Object.Destroy(guidePicture);
        guidePicture = null;
    }
    /// <summary>
    /// Returns true whenever the guide is open, even if no key was pressed.
    /// </summary>
    private bool GuideInput()
    {
        if (modal != "DRIVING GUIDE") return false;
        if (Input.GetKeyDown(KeyCode.Escape)) CloseGuide();
        else if (Input.GetKeyDown(KeyCode.RightArrow)) ChangeGuidePage(1);
        else if (Input.GetKeyDown(KeyCode.LeftArrow)) ChangeGuidePage(-1);
        return true;
    }
}
}
