/*
 * Runs an interactive hex-grid track editor. The player drags road tiles from a palette, moves
 * single pieces or the five-piece start/pit group, groups pieces into locked sections, builds
 * crossovers, and saves, validates, exports or imports the draft as JSON. Each frame, Tick reads
 * keys and the mouse and passes pointer state to HandlePointer. HandlePointer first offers the
 * event to ChunkPointer for section drags, and otherwise handles single tiles through
 * PlacementIssue, OfferCrossing, PlaceRoad and MoveStart. Piece edits made through these methods
 * call Remember before changing draft, and then Rebuild recreates the whole scene under a fresh
 * root. The first five entries of draft.pieces are treated as the start/pit section everywhere,
 * and the static Center, Piece and Path helpers define the axial hex geometry the rest relies on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public partial class RRHexEditor : MonoBehaviour
    {
        /// <summary>
        /// Index of the piece that was being moved when the crossing prompt opened; -1 means the
        /// candidate is a new tile. DrawCrossingChoice passes it back to PlaceCrossing as the
        /// replace argument.
        /// </summary>
        int crossingMove = -1;
        /// <summary>
        /// Current state of the hill-and-tunnel checkbox in the crossing prompt. OfferCrossing
        /// resets it to false each time the prompt opens.
        /// </summary>
        bool crossingTunnel;
        /// <summary>
        /// A non-null value means the crossing prompt is open. While it is set, Tick only listens
        /// for Escape and HandlePointer returns at once.
        /// </summary>
        HexPiece crossingCandidate;
        public RRGame game;
        public Transform root;
        public Camera camera;
        /// <summary>
        /// These four values feed UpdateCamera. Tick clamps zoom to 22.5–150 and pitch to 20–88
        /// degrees.
        /// </summary>
        public Vector3 focus = Vector3.zero;
        public float zoom = 51, yaw = 0, pitch = 65;
        public HexDraft draft = new HexDraft();
        /// <summary>
        /// pending is 99 when no tile is in hand, otherwise a road kind from -2 to 2. entry is the
        /// tile's entry port from 0 to 5. moving is the index of the picked-up piece, or -1.
        /// </summary>
        public int pending = 99, entry = 3, moving = -1;
        public string status = "Drag a road tile onto the table, or pick a placed hex to move it.";
        public string importPath = "";
        /// <summary>
        /// Axial offsets of the six neighbours, indexed by port number. The opposite port is always
        /// (i + 3) % 6: port 0 is (1,0) and port 3 is (-1,0).
        /// </summary>
        static readonly Vector2Int[] dirs = new Vector2Int[] {
            new Vector2Int(1,0),new Vector2Int(0,1),new Vector2Int(-1,1),
            new Vector2Int(-1,0),new Vector2Int(0,-1),new Vector2Int(1,-1)
        };
        /// <summary>
        /// hover is the last cell under the pointer and valid says whether the held tile may go
        /// there. palettePressed and fieldPressed record where the press began, so a release only
        /// finishes a placement that started on the palette or the map.
        /// </summary>
        Vector2Int hover; bool valid; bool dragged, rotated, palettePressed, fieldPressed;
        public bool CrossingPrompt { get { return crossingCandidate != null; } }
        /// <summary>
        /// ghost is the placement preview. ghostKey joins cell, kind, entry, validity and moving,
        /// so the preview is redrawn only when one of these changes.
        /// </summary>
        Transform ghost; string ghostKey = "";
        /// <summary>
        /// One rendered preview per road kind, filled lazily by Thumbnail and kept for the editor's
        /// lifetime.
        /// </summary>
        readonly Dictionary<int, Texture2D> thumbnails = new Dictionary<int, Texture2D>();
        /// <summary>
        /// chunkHeld is true while a section is being dragged. chunkIgnoreRelease swallows the one
        /// release that follows a shift-click or a refused press.
        /// </summary>
        bool chunkHeld, chunkIgnoreRelease;
        /// <summary>
        /// Number of 60° turns applied to the held section, always kept between 0 and 5.
        /// </summary>
        int chunkTurns;
        /// <summary>
        /// Cell where the section drag started, and the cell it is over now; their difference is
        /// the move offset.
        /// </summary>
        Vector2Int chunkPivot, chunkAt;
        /// <summary>
        /// JSON copy of draft taken at drag start. Every preview frame transforms this copy, so
        /// draft itself is untouched until release.
        /// </summary>
        HexDraft chunkSource;
        Transform chunkGhost; string chunkGhostKey = "";
        /// <summary>
        /// Indices into draft.pieces. Anything that reorders or replaces the list must clear or
        /// rebuild this set.
        /// </summary>
        readonly HashSet<int> chunkSelection = new HashSet<int>();
        public bool locationOpen;
        RRCareerGlobe locationGlobe;
        string submissionMessage = "";

        public int SelectedPieceCount { get { return chunkSelection.Count; } }
        public bool SelectionLocked
        {
            // True only when the selection is non-empty and every selected piece has a sectionId.
            // The pieces may still belong to different sections, which DrawSectionControls checks
            // separately.
            get { return chunkSelection.Count > 0 && chunkSelection.All(i => !string.IsNullOrEmpty(draft.pieces[i].sectionId)); }
        }

        /// <summary>
        /// Refuses while a drag is in progress, for fewer than two pieces, or for a selection that
        /// is not connected. Otherwise it gives all selected pieces one new 32-character hex id, so
        /// they share a section that is saved with the draft.
        /// </summary>
        public bool LockSelectedSection()
        {
            if (chunkHeld || chunkSelection.Count < 2 || !RRTrackChunks.Connected(draft, chunkSelection))
            { status = "Select a connected section of at least two pieces first."; return false; }
            Remember();
            // Format "N" gives the GUID digits without hyphens.
            string sectionId = Guid.NewGuid().ToString("N");
            foreach (var i in chunkSelection) draft.pieces[i].sectionId = sectionId;
            Rebuild();
            status = "Section locked. Click any member to select or drag the whole section. Saved with your draft.";
            return true;
        }

        /// <summary>
        /// Allowed when at least one selected piece is locked. It clears sectionId on every index
        /// RRTrackChunks.Expand returns for the selection, and then drops the selection.
        /// </summary>
        public bool UnlockSelectedSection()
        {
            if (chunkHeld || !chunkSelection.Any(i => !string.IsNullOrEmpty(draft.pieces[i].sectionId)))
            { status = "Select a locked section to unlock it."; return false; }
            Remember();
            foreach (var i in RRTrackChunks.Expand(draft, chunkSelection)) draft.pieces[i].sectionId = "";
            chunkSelection.Clear();
            Rebuild();
            status = "Section unlocked. Pieces can be selected individually; the five start/pit pieces stay together.";
            return true;
        }

        /// <summary>
        /// Section drag handler. It returns true when it consumed the event, which stops
        /// HandlePointer from treating it as a single-tile action. It only runs when
        /// RRStintPreview.Enabled is set.
        /// </summary>
        bool ChunkPointer(Vector2 screenPoint, bool pressed, bool released)
        {
            if (!RRStintPreview.Enabled || camera == null) return false;
            // The release that belongs to a shift-click or a refused press is eaten once here, so
            // it cannot complete a placement.
            if (chunkIgnoreRelease && released) { chunkIgnoreRelease = false; return true; }
            bool inMap = IsMapArea(RRGame.ScreenToVirtual(screenPoint, Screen.width, Screen.height));
            Ray ray = camera.ScreenPointToRay(screenPoint);
            Plane plane = new Plane(Vector3.up, 0f);
            float d;
            // A ray parallel to the ground never meets the plane; the event is then left to
            // HandlePointer.
            if (!plane.Raycast(ray, out d)) return false;
            var cell = Cell(ray.GetPoint(d));
            // When two pieces share the cell at a crossover, the overpass piece sorts first;
            // holding LeftAlt picks the lower one. An empty cell gives -1.
            var hovered = draft.pieces.Select((p, i) => new { p, i })
                .Where(v => v.p.q == cell.x && v.p.r == cell.y)
                .OrderByDescending(v => Input.GetKey(KeyCode.LeftAlt) ? !v.p.overpass : v.p.overpass)
                .Select(v => v.i).DefaultIfEmpty(-1).First();
            // A new section drag only starts on a press inside the map while no palette tile is in
            // hand.
            if (!chunkHeld && pressed && inMap && pending == 99)
            {
                // Shift-click only toggles membership and never starts a drag.
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                { if (hovered >= 0) ToggleChunkPiece(hovered); chunkIgnoreRelease = true; return true; }
                // A drag starts when the pressed piece is a start piece (index below 5), is
                // locked, or belongs to a selection of more than one. Pressing any other piece
                // clears the selection and falls through, so HandlePointer can move that piece on
                // its own.
                if (hovered >= 0 && (hovered < 5 || !string.IsNullOrEmpty(draft.pieces[hovered].sectionId)
                    || (chunkSelection.Count > 1 && chunkSelection.Contains(hovered))))
                {
                    // Pressing outside the current selection replaces it with whatever
                    // RRTrackChunks.Expand returns for the pressed piece.
                    if (!chunkSelection.Contains(hovered))
                    {
                        chunkSelection.Clear();
                        foreach (var i in RRTrackChunks.Expand(draft, new[] { hovered })) chunkSelection.Add(i);
                        Rebuild();
                    }
                    if (!RRTrackChunks.Connected(draft, chunkSelection))
                    {
                        status = "Select one connected section before moving it.";
                        chunkIgnoreRelease = true; return true;
                    }
                    // The JSON round trip makes a deep copy, so later edits to draft cannot leak
                    // into the drag baseline.
                    chunkSource = JsonUtility.FromJson<HexDraft>(JsonUtility.ToJson(draft));
                    chunkPivot = chunkAt = cell;
                    chunkTurns = 0;
                    chunkHeld = true;
                }
                else if (chunkSelection.Count > 0) { chunkSelection.Clear(); Rebuild(); }
            }
            if (!chunkHeld) return false;
            // Each call recomputes the moved layout from the untouched baseline. For example, with
            // pivot (0,0), pointer at (2,-1) and one R press, the offset is (2,-1) and the turn is
            // 60°.
            chunkAt = cell;
            HexDraft moved = RRTrackChunks.Transform(chunkSource, chunkSelection, chunkPivot, chunkAt - chunkPivot, chunkTurns);
            string issue = RRTrackChunks.Issue(chunkSource, moved, chunkSelection);
            string key = cell + ":" + chunkTurns;
            // The ghost is drawn by swapping root for a new child named with "ghost", which makes
            // DrawPiece use flat colours and skip bridges. root is restored right afterwards.
            if (inMap && (chunkGhost == null || chunkGhostKey != key))
            {
                if (chunkGhost != null) Destroy(chunkGhost.gameObject);
                var originalRoot = root; root = new GameObject("Chunk placement ghost").transform;
                root.SetParent(originalRoot, false);
                foreach (var i in chunkSelection) DrawPiece(moved.pieces[i], issue == "" ? new Color(.10f, .65f, .45f) : new Color(.65f, .1f, .1f));
                chunkGhost = root; root = originalRoot; chunkGhostKey = key;
            }
            status = issue == "" ? chunkSelection.Count + " pieces · R rotates 60° · release to place" : issue;
            // A release commits only inside the map with no reported issue. A release on the start
            // cell with no turns counts as a click that keeps the selection.
            if (released)
            {
                if (inMap && issue == "")
                {
                    if (chunkAt != chunkPivot || chunkTurns != 0)
                    {
                        // Remember runs before draft is replaced, so UNDO returns the layout from
                        // before the drag.
                        Remember(); draft = moved;
                        status = "Section placed. Either end can join; race direction follows the start/pit section.";
                    }
                    else status = chunkSelection.Count + " pieces selected. Drag to move; LOCK SECTION or UNLOCK below the pieces.";
                }
                else status = inMap ? issue : "Move cancelled; the original section stays in place.";
                // The selection survives (clearSelection false), so the placed section stays
                // highlighted after Rebuild.
                ClearChunk(false); Rebuild();
            }
            // While a drag is held, every pointer event belongs to the section.
            return true;
        }
        /// <summary>
        /// Shows one toggle button. It reads UNLOCK only when every selected piece shares exactly
        /// one sectionId. A selection spanning two locked sections therefore shows LOCK, and
        /// pressing it gives all of them one new id.
        /// </summary>
        void DrawSectionControls()
        {
            if (!RRStintPreview.Enabled) return;
            bool selectable = !chunkHeld && chunkSelection.Count > 1 && RRTrackChunks.Connected(draft, chunkSelection);
            bool locked = SelectionLocked && chunkSelection.Select(i => draft.pieces[i].sectionId).Distinct().Count() == 1;
            if (game.Button(new Rect(35, 485, 275, 34), locked ? "UNLOCK SECTION" : "LOCK SECTION", locked ? !chunkHeld : selectable))
            {
                if (locked) UnlockSelectedSection(); else LockSelectedSection();
            }
        }

        /// <summary>
        /// Wraps around after six presses: 5 goes back to 0.
        /// </summary>
        public void RotateHeldChunk() { if (chunkHeld) chunkTurns = (chunkTurns + 1) % 6; }

        /// <summary>
        /// Resets all drag state and destroys the section ghost. Passing false keeps the selected
        /// indices.
        /// </summary>
        void ClearChunk(bool clearSelection = true)
        {
            chunkHeld = false; chunkSource = null; chunkTurns = 0; chunkIgnoreRelease = false;
            if (clearSelection) chunkSelection.Clear();
            chunkGhostKey = ""; if (chunkGhost != null) Destroy(chunkGhost.gameObject); chunkGhost = null;
        }

        /// <summary>
        /// Draws a line along the piece's road path, lifted 0.16 above it. Selected pieces get a
        /// thick cyan line, pieces that are locked but not selected get a thin teal one, and other
        /// pieces get nothing.
        /// </summary>
        void ChunkHighlight(HexPiece p)
        {
            bool selected = chunkSelection.Contains(draft.pieces.IndexOf(p));
            var sectionWasLocked = !string.IsNullOrEmpty(p.sectionId);
            if (!selected && !sectionWasLocked) return;
            var marker = new GameObject(selected ? "Selected section" : "Locked section").AddComponent<LineRenderer>();
            marker.transform.SetParent(root, false);
            marker.useWorldSpace = false; marker.sharedMaterial = Flat(selected ? Color.cyan : new Color(.2f, .46f, .53f));
            marker.startWidth = marker.endWidth = selected ? .16f : .08f;
            // 25 positions match the 25 points Path builds (i = 0 to 24).
            marker.positionCount = 25;
            marker.SetPositions(RRCrossovers.Path(draft, p).Select(v => v + Vector3.up * .16f).ToArray());
        }

        /// <summary>
        /// Immediate-mode location page that runs instead of the main panels while locationOpen is
        /// set. The globe component is added once and reused.
        /// </summary>
        public void DrawLocation()
        {
            if (locationGlobe == null) locationGlobe = gameObject.AddComponent<RRCareerGlobe>();
            game.Panel(new Rect(170, 70, 1580, 940), .99f);
            game.Text(new Rect(220, 100, 1380, 55), "CIRCUIT LOCATION & REVIEW", 34, Color.white);
            game.Text(new Rect(220, 172, 540, 38), "Proposed circuit name", 20);
            draft.name = GUI.TextField(new Rect(220, 212, 570, 48), draft.name, 80);
            game.Text(new Rect(220, 280, 540, 35), "City", 20);
            // The fields are capped at 80 and 70 characters. A null city or country is shown and
            // stored as an empty string.
            draft.city = GUI.TextField(new Rect(220, 320, 570, 48), draft.city ?? "", 70);
            game.Text(new Rect(220, 386, 540, 35), "Country", 20);
            draft.country = GUI.TextField(new Rect(220, 426, 570, 48), draft.country ?? "", 70);
            game.Text(new Rect(220, 500, 560, 70), draft.locationSet ? draft.latitude.ToString("F3") + "°, " + draft.longitude.ToString("F3") + "°" :
              "Click the globe to place your circuit. Right-drag to rotate.", 22);
            // Pick writes latitude and longitude by ref. A successful pick marks the location as
            // set and asks RRTrackSubmission for a matching backdrop.
            if (locationGlobe.Pick(game, new Rect(920, 170, 620, 470), ref draft.latitude, ref draft.longitude))
            { draft.locationSet = true; draft.panoramaTrackId = RRTrackSubmission.Suggest(draft); }
            if (game.Button(new Rect(220, 588, 570, 55), "SUGGEST REGIONAL BACKDROP", draft.locationSet)) draft.panoramaTrackId = RRTrackSubmission.Suggest(draft);
            var panorama = RRScenery.Entries.FirstOrDefault(x => x.trackId == draft.panoramaTrackId);
            game.Text(new Rect(220, 664, 570, 115), panorama == null ? "No close match selected. ZenneVik will review the location before choosing a backdrop." :
              panorama.photoLocation + "\n" + panorama.matchNote, 21);
            if (panorama != null)
            {
                var photo = Resources.Load<Texture2D>(panorama.texture);
                if (photo != null) GUI.DrawTexture(new Rect(940, 680, 580, 165), photo, ScaleMode.ScaleToFit);
            }
            if (game.Button(new Rect(220, 810, 270, 48), "PREVIOUS PHOTO", true))
            {
                // FindIndex gives -1 when the current id is not in the list. With 10 entries,
                // PREVIOUS then picks index (−2 + 10) % 10 = 8 and NEXT picks index 0.
                int index = Array.FindIndex(RRScenery.Entries, p => p.trackId == draft.panoramaTrackId);
                draft.panoramaTrackId = RRScenery.Entries[(index - 1 + RRScenery.Entries.Length) % RRScenery.Entries.Length].trackId;
            }
            if (game.Button(new Rect(520, 810, 270, 48), "NEXT PHOTO", true))
            {
                int index = Array.FindIndex(RRScenery.Entries, p => p.trackId == draft.panoramaTrackId);
                draft.panoramaTrackId = RRScenery.Entries[(index + 1) % RRScenery.Entries.Length].trackId;
            }
            game.Text(new Rect(850, 870, 820, 65), "Preview this scenery with TEST DRIVE. Photos are regional stand-ins. ZenneVik reviews the location and lighting before publication.", 19);
            game.Text(new Rect(220, 876, 600, 55), submissionMessage, 18, Color.cyan);
            if (game.Button(new Rect(220, 940, 570, 50), "SEND PRIVATE REVIEW COPY", true))
            {
                try
                {
                    // The payload is built first; then the draft is saved and the copy queued.
                    // Either failure throws, and the catch shows that exception's message in place
                    // of the success text.
                    var payload = RRTrackSubmission.Payload(draft, game.profile?.name ?? "Creator");
                    if (!Store.Write("hex-track-draft-v1.json", draft)) throw new InvalidOperationException(Store.Error);
                    if (!game.gameObject.AddComponent<RRReports>().Queue(payload))
                        throw new InvalidOperationException("Could not save the review copy. Please check disk space and try again.");
                    submissionMessage = "Review copy queued. It will retry if offline. Your circuit remains private.";
                }
                catch (Exception e) { submissionMessage = e.Message; }
            }
            if (game.Button(new Rect(1130, 940, 480, 50), "SAVE & RETURN TO EDITOR", true))
            {
                // The page closes only after a successful save. Otherwise the store error is shown
                // and the page stays open.
                if (Store.Write("hex-track-draft-v1.json", draft)) { locationOpen = false; return; }
                submissionMessage = Store.Error;
            }
        }

        /// <summary>
        /// Looks for another piece already in the candidate's cell, ignoring the piece being moved.
        /// If one exists, it stores the candidate, opens the prompt and returns true so the caller
        /// stops.
        /// </summary>
        bool OfferCrossing(HexPiece p)
        {
            if (draft.pieces.Where((x, i) => i != moving).FirstOrDefault(x => RRCrossovers.SameCell(x, p)) == null) return false;
            crossingCandidate = p; crossingMove = moving; crossingTunnel = false;
            return true;
        }

        /// <summary>
        /// Places a crossing piece. replace of 5 or more overwrites the moved piece at its index;
        /// any other value appends. The new and existing pieces get opposite overpass flags and
        /// share the tunnel choice. Version 2 is written, and Validate accepts both 1 and 2.
        /// </summary>
        public bool PlaceCrossing(HexPiece p, bool over, bool tunnel = false, int replace = -1)
        {
            // PlacementIssue is checked again because the layout may have changed since the prompt
            // opened.
            string issue = PlacementIssue(p, replace); if (issue != "") { status = issue; return false; }
            var existing = draft.pieces.Where((x, i) => i != replace).FirstOrDefault(x => RRCrossovers.SameCell(x, p));
            if (existing == null) { status = "Choose a cell containing the road you want to cross."; return false; }
            Remember();
            if (replace >= 5) draft.pieces[replace] = p; else draft.pieces.Add(p);
            p.overpass = over; existing.overpass = !over; p.hillCrossing = existing.hillCrossing = tunnel; draft.version = 2;
            // Removes overpass flags left on pieces that no longer share a cell. For example, a
            // piece moved out of an old crossover leaves its partner alone, and the partner's flag
            // is cleared here.
            foreach (var tile in draft.pieces.Where(x => x.overpass).ToList())
                if (draft.pieces.Count(x => RRCrossovers.SameCell(tile, x)) < 2) tile.overpass = false;
            crossingCandidate = null; CancelPlacement(); Rebuild();
            status = "Crossover placed · " + RRCrossovers.Count(draft) + " / 2. Test Drive checks ramp clearance.";
            return true;
        }

        /// <summary>
        /// Modal crossing prompt. The hill checkbox is drawn after the two buttons, so a button
        /// press uses the value set on an earlier frame.
        /// </summary>
        void DrawCrossingChoice()
        {
            game.Panel(new Rect(480, 265, 980, 490), .94f);
            game.Text(new Rect(530, 300, 880, 60), "HOW SHOULD THESE ROADS CROSS?", 30);
            game.Text(new Rect(530, 380, 880, 95), "Both routes stay separate. Choose a bridge, or tick the hill option for an embankment with a lit tunnel below. Test Drive checks ramp clearance.", 23);
            if (game.Button(new Rect(530, 510, 410, 65), "NEW ROAD GOES OVER", true)) PlaceCrossing(crossingCandidate, true, crossingTunnel, crossingMove);
            if (game.Button(new Rect(980, 510, 410, 65), "NEW ROAD GOES UNDER", true)) PlaceCrossing(crossingCandidate, false, crossingTunnel, crossingMove);
            crossingTunnel = GUI.Toggle(new Rect(540, 600, 800, 45), crossingTunnel, " LANDSCAPED HILL + LIT TUNNEL");
            if (game.Button(new Rect(760, 670, 400, 55), "CANCEL", true)) { crossingCandidate = null; CancelPlacement(); }
        }

        /// <summary>
        /// Builds the pit lane, paint, pit buildings, gantry, chequered line and grid boxes around
        /// the given cell. The world's root is pointed at the editor root meanwhile, so everything
        /// is parented under the table or the ghost.
        /// </summary>
        void DrawStartArea(Vector2Int origin)
        {
            var previous = game.world.root; game.world.root = root;
            var center = Center(origin.x, origin.y);
            // The race direction runs from start piece 0 to start piece 4.
            var direction = (Center(draft.pieces[4].q, draft.pieces[4].r) - Center(draft.pieces[0].q, draft.pieces[0].r)).normalized;
            var rotation = Quaternion.FromToRotation(Vector3.right, direction);
            // StartPitSpan is about 23.38, i.e. 2.25 hex widths of 10.39, on each side of the
            // centre.
            var left = center - direction * StartPitSpan;
            var right = center + direction * StartPitSpan;
            var normal = Vector3.Cross(Vector3.up, direction);
            var path = RRPitRoute.Build(left, right, direction, direction, normal * 6f);
            game.world.Strip("Starter pit lane", path, new[] { new Vector2(-1.42f, .063f), new Vector2(1.42f, .063f) }, new[] { game.world.Surface("Asphalt") }, 0, false);
            foreach (float side in new[] { -1f, 1f })
                game.world.Strip("Starter pit boundary paint", path, new[] {
                    new Vector2(side*1.31f,.067f), new Vector2(side*1.35f,.067f) }.OrderBy(v => v.x).ToArray(),
                    new[] { game.world.Surface("PaintYellow") }, 0, false);
            game.world.BuildPitFacilities(new List<Vector3> {
                left, left + normal * 6f, right + normal * 6f, right }, normal,
                Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, true);
            // The heading is the compass angle of direction, from Atan2(x, z); the gantry is
            // turned 180° from it.
            game.world.EnvironmentProp("TimingGantry", center, Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg - 180f, .5f);
            // Two columns of 14 squares, each 0.3 long, centred on (i − 6.5) × 0.3, span −1.95 to
            // 1.95 across the road. Colours alternate by (i + lane) % 2.
            for (int lane = 0; lane < 2; lane++) for (int i = 0; i < 14; i++)
                    game.world.Box("Starter chequered line", center + rotation * new Vector3(lane * .22f, .085f, (i - 6.5f) * .3f),
                        new Vector3(.22f, .006f, .3f), game.world.Surface((i + lane) % 2 == 0 ? "PaintWhite" : "Graphite"), root).localRotation = rotation;
            // Eight grid boxes step back 1.6 each along local −x, which the rotation maps to
            // behind the line, and alternate sides at ±0.9.
            for (int box = 0; box < 8; box++)
                game.world.Box("Starter grid box", center + rotation * new Vector3(-2f - box * 1.6f, .085f, box % 2 == 0 ? -.9f : .9f),
                    new Vector3(.035f, .006f, .65f), game.world.Surface("PaintWhite"), root).localRotation = rotation;
            game.world.root = previous;
        }

        /// <summary>
        /// Renders one palette preview per kind into a 256×160 texture and caches it. The preview
        /// pieces are built 3000 units below the table on layer 12. The editor camera's mask ~(15
        /// &lt;&lt; 9) excludes layers 9 to 12, while this camera's mask sees only layer 12.
        /// </summary>
        Texture2D Thumbnail(int kind)
        {
            if (thumbnails.ContainsKey(kind)) return thumbnails[kind];
            var previousRoot = root; var previousWorld = game.world.root;
            var stage = new GameObject("Road palette preview").transform;
            stage.SetParent(transform, false); stage.localPosition = new Vector3(0, -3000, 0);
            root = stage; game.world.root = stage;
            DrawPiece(Piece(0, 0, kind, 3), Color.white);
            foreach (var item in stage.GetComponentsInChildren<Transform>()) item.gameObject.layer = 12;
            var cameraObject = new GameObject("Road preview camera").AddComponent<Camera>();
            cameraObject.transform.SetParent(stage, false);
            cameraObject.transform.localPosition = new Vector3(0, 10, -7);
            cameraObject.transform.LookAt(stage.position);
            cameraObject.orthographic = true; cameraObject.orthographicSize = 7.2f;
            cameraObject.clearFlags = CameraClearFlags.SolidColor;
            cameraObject.backgroundColor = new Color(.06f, .09f, .08f);
            // The camera is disabled so it draws only on the explicit Render call below.
            cameraObject.cullingMask = 1 << 12; cameraObject.enabled = false;
            var target = new RenderTexture(256, 160, 24);
            cameraObject.targetTexture = target; cameraObject.Render();
            // ReadPixels copies from RenderTexture.active, so the target is made active for the
            // read and the previous one restored.
            var previous = RenderTexture.active; RenderTexture.active = target;
            var output = new Texture2D(256, 160, TextureFormat.RGB24, false);
            output.ReadPixels(new Rect(0, 0, 256, 160), 0, 0); output.Apply();
            RenderTexture.active = previous; cameraObject.targetTexture = null;
            // The stage is deactivated, not destroyed; it stays as a child of this transform until
            // Close.
            target.Release(); Destroy(target); stage.gameObject.SetActive(false);
            root = previousRoot; game.world.root = previousWorld;
            thumbnails[kind] = output;
            return output;
        }

        /// <summary>
        /// Destroys every child of this transform: table, camera, light and preview stages. It then
        /// nulls the references so Rebuild makes a new camera on the next Open.
        /// </summary>
        public void Close()
        {
            CancelPlacement();
            foreach (Transform child in transform) Destroy(child.gameObject);
            root = null; camera = null; ghost = null;
        }
        /// <summary>
        /// Loads the saved draft without calling Validate. A missing draft, or one with fewer than
        /// five pieces, is replaced by five straights on row 0 from q = −2 to 2. With entry 3, each
        /// straight exits at port 0, so the road runs toward +q. Undo history is cleared.
        /// </summary>
        public void Open()
        {
            game.world.Clear();
            Shader.SetGlobalFloat("_RRWorldScale", 1);
            draft = Store.Read<HexDraft>("hex-track-draft-v1.json");
            if (draft == null || draft.pieces == null || draft.pieces.Count < 5)
            {
                draft = new HexDraft();
                for (int i = -2; i <= 2; i++) draft.pieces.Add(Piece(i, 0, 0, 3));
            }
            draft.tile_radius = TileRadius;
            undo.Clear(); redo.Clear(); CancelPlacement();
            focus = Vector3.zero; zoom = 51;
            Rebuild();
        }

        /// <summary>
        /// Saves the current draft to a backup file before resetting. The timestamp includes
        /// milliseconds plus six random hex digits, so two backups in the same moment get different
        /// names. If the write fails, nothing changes.
        /// </summary>
        public void NewMap()
        {
            string backup = "";
            if (draft != null && draft.pieces != null && draft.pieces.Count > 0)
            {
                backup = System.IO.Path.Combine("HexBackups", "draft-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") +
                  "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".json");
                Directory.CreateDirectory(Store.PathFor("HexBackups"));
                if (!Store.Write(backup, draft)) { status = Store.Error + ". New map cancelled; your current map is unchanged."; return; }
            }
            // Remember keeps the old map on the undo stack, so UNDO restores it.
            Remember();
            draft = new HexDraft { name = "Untitled circuit" };
            for (int i = -2; i <= 2; i++) draft.pieces.Add(Piece(i, 0, 0, 3));
            CancelPlacement(); focus = Vector3.zero; zoom = 51; yaw = 0; pitch = 65;
            // The import box is pre-filled with the backup's full path, so IMPORT JSON can reload
            // it at once.
            importPath = backup == "" ? "" : Store.PathFor(backup); Rebuild();
            draft.tile_radius = TileRadius;
            status = "New map started with the start/pit section. UNDO restores your previous map; its backup is ready below for IMPORT JSON.";
        }

        /// <summary>
        /// Saves a JSON snapshot before an edit. Any new edit clears redo, so history never
        /// branches.
        /// </summary>
        void Remember() { undo.Push(JsonUtility.ToJson(draft)); redo.Clear(); }
        /// <summary>
        /// Destroys and rebuilds the whole scene from draft: table, hex grid, pieces and
        /// highlights, start area and hill tunnels. It creates the camera and light only if the
        /// camera is missing, and then positions the camera.
        /// </summary>
        public void Rebuild()
        {
            draft.tile_radius = TileRadius;
            // The error text from Orient is discarded here; Validate reports it instead.
            if (RRStintPreview.Enabled) { string ignored; RRTrackFlow.Orient(draft, out ignored); }
            if (root != null) Destroy(root.gameObject);
            root = new GameObject("Hex creator table").transform; root.SetParent(transform);
            game.world.root = root;
            var grass = game.world.Surface("Grass");
            game.world.Box("Table", new Vector3(0, -.18f, 0), new Vector3(189, .25f, 159), grass, root);
            var gridMaterial = Flat(new Color(.20f, .29f, .23f));
            // Axial rows shift sideways by half a cell each, so cells beyond |x| 87 are skipped to
            // keep the grid roughly rectangular.
            for (int row = -7; row <= 7; row++) for (int col = -10; col <= 10; col++)
                {
                    var center = Center(col, row);
                    if (Mathf.Abs(center.x) > 87) continue;
                    for (int edge = 0; edge < 6; edge++)
                    {
                        // Corners sit at 30° + 60°·k with radius TileRadius, which gives
                        // pointy-top hexes; each cell draws six separate edge lines.
                        var a = (30 + edge * 60) * Mathf.Deg2Rad; var b = (30 + (edge + 1) * 60) * Mathf.Deg2Rad;
                        var segment = new GameObject("Hex grid").AddComponent<LineRenderer>();
                        segment.transform.SetParent(root, false); segment.useWorldSpace = false;
                        segment.sharedMaterial = gridMaterial; segment.startWidth = segment.endWidth = .025f;
                        segment.positionCount = 2;
                        segment.SetPosition(0, center + new Vector3(Mathf.Cos(a) * TileRadius, .015f, Mathf.Sin(a) * TileRadius));
                        segment.SetPosition(1, center + new Vector3(Mathf.Cos(b) * TileRadius, .015f, Mathf.Sin(b) * TileRadius));
                    }
                }
            foreach (var p in draft.pieces) { DrawPiece(p, new Color(.12f, .19f, .22f)); ChunkHighlight(p); }
            // pieces[2], the middle of the five start pieces, anchors the start area.
            var startOrigin = new Vector2Int(draft.pieces[2].q, draft.pieces[2].r);
            DrawStartArea(startOrigin);
            if (RRStintPreview.Enabled)
                foreach (var p in draft.pieces.Where(p => p.overpass && p.hillCrossing))
                {
                    var oldRoot = game.world.root; game.world.root = root;
                    game.world.BuildHillTunnel(RRHillTunnelShape.FromDraft(draft, p));
                    game.world.root = oldRoot;
                }
            if (camera == null)
            {
                camera = new GameObject("Hex creator camera").AddComponent<Camera>();
                camera.transform.SetParent(transform); camera.nearClipPlane = .03f; camera.farClipPlane = 700;
                // The ~(15 << 9) mask hides layers 9 to 12, including the layer-12 palette
                // previews.
                camera.orthographic = true; camera.cullingMask = ~(15 << 9); camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(.035f, .05f, .07f);
                var sun = new GameObject("Editor light").AddComponent<Light>(); sun.transform.SetParent(transform);
                sun.type = LightType.Directional; sun.intensity = 1; sun.transform.rotation = Quaternion.Euler(65, 20, 0);
            }
            UpdateCamera();
        }

        /// <summary>
        /// Each call makes a new material instance based on the UnlitEditor resource.
        /// </summary>
        Material Flat(Color color)
        {
            return new Material(Resources.Load<Material>("UnlitEditor")) { color = color };
        }

        /// <summary>
        /// Draws one piece's road surface, edge lines, kerbs, optional bridge and hex outline under
        /// the current root. A root whose name contains "ghost" marks a preview: flat colour, plain
        /// Path, no bridge.
        /// </summary>
        private void DrawPiece(HexPiece p, Color color)
        {
            bool ghostPreview = root.name.Contains("ghost");
            // Pieces already in the draft take their path from RRCrossovers, which can lift them;
            // the bridge check below relies on points above 0.05.
            var path = !ghostPreview && draft.pieces.Contains(p) ? RRCrossovers.Path(draft, p) : Path(p);
            var previousRoot = game.world.root; game.world.root = this.root;
            game.world.Strip("Hex asphalt road", path, new[]{ new Vector2(-2.1f, .07f), new Vector2(2.1f, .07f) },
                new[]{ ghostPreview ? Flat(color) : game.world.Surface("Asphalt") });
            foreach (float side in new[] { -1f, 1f })
            {
                // Ordering by x keeps each cross-section left to right; for side −1 the mirrored
                // values would otherwise be reversed.
                game.world.Strip("Hex road edge", path, new[] {
                    new Vector2(side * 1.98f, .078f), new Vector2(side * 2.03f, .078f) }.OrderBy(v => v.x).ToArray(),
                    new[] { game.world.Surface("PaintWhite") });
                // Only curved kinds get kerbs. They run from 2.13 to 2.52 out, and RoadEdge uses
                // the same 2.52 as the road's half width.
                if (p.kind != 0)
                    game.world.Strip("Hex contoured kerb", path, new[] {
                        new Vector2(side * 2.13f,.07f), new Vector2(side * 2.20f,.12f),
                        new Vector2(side * 2.52f,.10f) }.OrderBy(v => v.x).ToArray(),
                        new[] { game.world.Surface("PaintRed"), game.world.Surface("PaintWhite") }, .65f);
            }
            if (!ghostPreview && path.Any(v => v.y > .05f)) game.world.BridgeStructure(path);
            game.world.root = previousRoot;
            var center = Center(p.q, p.r);
            var outline = Flat(new Color(.28f, .38f, .31f));
            for (int edge = 0; edge < 6; edge++)
            {
                var a = (30 + edge * 60) * Mathf.Deg2Rad; var b = (30 + (edge + 1) * 60) * Mathf.Deg2Rad;
                var segment = new GameObject("Piece outline").AddComponent<LineRenderer>();
                segment.transform.SetParent(root, false); segment.useWorldSpace = false;
                segment.sharedMaterial = outline; segment.startWidth = segment.endWidth = .025f;
                segment.positionCount = 2;
                // Outlines sit at height 0.03, just above the 0.015 table grid, so they show over
                // it.
                segment.SetPosition(0, center + new Vector3(Mathf.Cos(a) * TileRadius, .03f, Mathf.Sin(a) * TileRadius));
                segment.SetPosition(1, center + new Vector3(Mathf.Cos(b) * TileRadius, .03f, Mathf.Sin(b) * TileRadius));
            }
        }

        /// <summary>
        /// Finds the nearest cell by brute force over 17 rows × 25 columns. A point off the grid
        /// maps to the closest edge cell, and ties keep the first cell found.
        /// </summary>
        Vector2Int Cell(Vector3 p)
        {
            var best = Vector2Int.zero; float d = float.MaxValue;
            for (int row = -8; row <= 8; row++) for (int col = -12; col <= 12; col++)
                { float dd = (Center(col, row) - p).sqrMagnitude; if (dd < d) { d = dd; best = new Vector2Int(col, row); } }
            return best;
        }

        /// <summary>
        /// A cell is free when it is on the table, not reserved for the pits, and empty. With
        /// RRStintPreview.Enabled, a cell holding one piece also counts as free, allowing a
        /// crossover. ignore removes the moved piece so it does not block itself.
        /// </summary>
        bool Available(Vector2Int cell, int ignore = -1)
        {
            var center = Center(cell.x, cell.y);
            if (Mathf.Abs(center.x) > 90 || Mathf.Abs(center.z) > 75) return false;
            if (RRTrackChunks.PitReserved(draft, cell)) return false;
            return RRStintPreview.Enabled
              ? draft.pieces.Where((p, i) => i != ignore).Count(p => p.q == cell.x && p.r == cell.y) < 2
              : !draft.pieces.Where((p, i) => i != ignore).Any(p => p.q == cell.x && p.r == cell.y);
        }

        /// <summary>
        /// Puts the camera 220 units back along its view direction from focus, then shifts it 12
        /// units toward its left, which moves the focus point right on screen.
        /// </summary>
        void UpdateCamera()
        {
            if (camera == null) return;
            camera.orthographicSize = zoom;
            var rotation = Quaternion.Euler(pitch, yaw, 0);
            camera.transform.position = focus - rotation * Vector3.forward * 220;
            camera.transform.rotation = rotation;
            camera.transform.position -= camera.transform.right * 12;
        }

        /// <summary>
        /// Resets all placement and selection state and destroys the tile ghost. It does not
        /// rebuild, so callers that need the scene updated call Rebuild.
        /// </summary>
        public void CancelPlacement()
        {
            ClearChunk(); pending = 99; moving = -1; original = null; rotated = false; palettePressed = fieldPressed = false; ghostKey = "";
            if (ghost != null) Destroy(ghost.gameObject); ghost = null;
        }

        /// <summary>
        /// Copy of every piece taken when a piece is picked up; start moves measure their offset
        /// from it.
        /// </summary>
        List<HexPiece> original;
        /// <summary>
        /// Distance from a hex centre to a corner; Center, the grid lines and the outlines all
        /// scale from it.
        /// </summary>
        public const float TileRadius = 6;

        /// <summary>
        /// Takes virtual screen coordinates and says whether the point is outside the left editor
        /// panel, the top bar and the status bar drawn by DrawUI.
        /// </summary>
        public static bool IsMapArea(Vector2 point)
        {
            var editorPanel = new Rect(15, 15, 320, 1050);
            var topPanel = new Rect(365, 20, 1520, 90);
            var statusPanel = new Rect(365, 935, 1520, 130);
            return !editorPanel.Contains(point) && !topPanel.Contains(point) && !statusPanel.Contains(point);
        }

        /// <summary>
        /// Per-frame input. The crossing prompt and the location page take only Escape and return
        /// early. Otherwise it handles keys, orbits with the right mouse button, zooms, pans,
        /// updates the camera and then passes the pointer on.
        /// </summary>
        public void Tick()
        {
            if (CrossingPrompt)
            {
                if (Input.GetKeyDown(KeyCode.Escape)) { crossingCandidate = null; CancelPlacement(); }
                return;
            }
            if (locationOpen)
            {
                if (Input.GetKeyDown(KeyCode.Escape)) locationOpen = false;
                return;
            }
            if (game.screen != "hex") return;
            if (Input.GetKeyDown(KeyCode.Escape)) { CancelPlacement(); Rebuild(); status = "Selection cleared."; }
            // R rotates the held section, or else the palette tile. Setting rotated stops
            // HandlePointer from re-aligning the tile automatically.
            if (Input.GetKeyDown(KeyCode.R)) { if (chunkHeld) RotateHeldChunk(); else { entry = (entry + 1) % 6; rotated = true; } }
            if (Input.GetKeyDown(KeyCode.Z) && Input.GetKey(KeyCode.LeftControl)) Undo();
            if (Input.GetMouseButton(1)) { yaw += Input.GetAxis("Mouse X") * 3; pitch = Mathf.Clamp(pitch - Input.GetAxis("Mouse Y") * 3, 20, 88); }
            // Zoom changes by 8% per scroll unit; at 51, one notch in gives 51 − 4.08 = 46.92.
            zoom = Mathf.Clamp(zoom - Input.mouseScrollDelta.y * zoom * .08f, 22.5f, 150);
            float dx = (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0);
            float dy = (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0);
            // Unscaled time keeps panning at 30 units per second even when the time scale is zero.
            focus += new Vector3(dx, 0, dy) * Time.unscaledDeltaTime * 30;
            UpdateCamera();
            HandlePointer(Input.mousePosition, Input.GetMouseButtonDown(0), Input.GetMouseButtonUp(0));
        }

        /// <summary>
        /// Single-tile pointer logic. Section drags are tried first. A press on a palette button
        /// picks a tile, and a press on the map may pick up a piece. Then it computes the hovered
        /// cell, auto-aligns the tile, redraws the ghost, and commits on release.
        /// </summary>
        public void HandlePointer(Vector2 screenPoint, bool pressed, bool released)
        {
            if (camera == null || CrossingPrompt) return;
            if (ChunkPointer(screenPoint, pressed, released)) return;
            var virtualPoint = RRGame.ScreenToVirtual(screenPoint, Screen.width, Screen.height);
            // Unlike ChunkPointer, this also requires the point to be inside the window.
            bool inMap = screenPoint.x >= 0 && screenPoint.x < Screen.width && screenPoint.y >= 0 && screenPoint.y < Screen.height && IsMapArea(virtualPoint);
            if (pressed)
            {
                palettePressed = fieldPressed = false;
                int[] kinds = { 0, -1, 1, -2, 2 };
                for (int i = 0; i < 5; i++)
                {
                    // These rectangles match the palette buttons drawn in DrawUI, whose click
                    // results are not used; the press is handled here.
                    var button = new Rect(35, 140 + i * 70, 280, 60);
                    if (button.Contains(virtualPoint))
                    {
                        CancelPlacement(); pending = kinds[i]; entry = 3; palettePressed = true;
                        status = "Road selected. Click the grass to place it, or drag it there. R rotates; Esc clears selection."; break;
                    }
                }
                if (!palettePressed && inMap) fieldPressed = true;
            }
            Ray ray = camera.ScreenPointToRay(screenPoint);
            var plane = new Plane(Vector3.up, 0);
            float distance;
            if (!plane.Raycast(ray, out distance)) return;
            hover = Cell(ray.GetPoint(distance));
            valid = Available(hover, moving);
            if (pressed && fieldPressed && pending == 99)
            {
                // FindIndex returns the first piece in the cell, which at a crossover is the one
                // with the lower index.
                moving = draft.pieces.FindIndex(p => p.q == hover.x && p.r == hover.y);
                if (moving >= 0)
                {
                    original = draft.pieces.Select(p => p.Copy()).ToList();
                    pending = draft.pieces[moving].kind; entry = draft.pieces[moving].entry; rotated = false;
                }
            }
            // Auto-alignment for a new tile while R has not been pressed. If a road's exit points
            // into the hovered cell, the tile enters facing it: exit 0 gives entry 3.
            if (pending != 99 && !rotated && moving < 0)
            {
                bool matched = false;
                foreach (var road in draft.pieces)
                    if (new Vector2Int(road.q, road.r) + dirs[road.exit] == hover)
                    {
                        if (!RRStintPreview.Enabled || RRCrossovers.Next(draft, road) == null)
                        { entry = (road.exit + 3) % 6; matched = true; break; }
                    }
                // Otherwise the tile's exit is aimed at a road's open entry. A straight has turn
                // 3; for road entry 3, this gives entry (3 + 3 − 3 + 6) % 6 = 3 and exit 0, which
                // is opposite the road's entry.
                if (!matched && RRStintPreview.Enabled)
                    foreach (var road in draft.pieces)
                        if (new Vector2Int(road.q, road.r) + dirs[road.entry] == hover && RRCrossovers.Next(draft, road, true) == null)
                        {
                            var candidateExit = Piece(0, 0, pending, 0).exit;
                            entry = (road.entry + 3 - candidateExit + 6) % 6; break;
                        }
            }
            valid = pending == 99 ? Available(hover, moving) :
              PlacementIssue(Piece(hover.x, hover.y, pending, entry), moving) == "";
            // Moving the start group is checked with CanMoveStart instead of the single-tile
            // rules.
            if (moving >= 0 && moving < 5 && original != null) valid = CanMoveStart(hover - new Vector2Int(original[moving].q, original[moving].r));
            var key = hover + ":" + pending + ":" + entry + ":" + valid + ":" + moving;
            if (pending != 99 && inMap)
            {
                if (ghost == null || ghostKey != key)
                {
                    ghostKey = key; if (ghost != null) Destroy(ghost.gameObject);
                    var originalRoot = root;
                    root = new GameObject("Hex placement ghost").transform; root.SetParent(originalRoot);
                    if (moving >= 0 && moving < 5 && original != null)
                    {
                        var delta = hover - new Vector2Int(original[moving].q, original[moving].r);
                        // The ghost for a start move redraws all five start straights and the pit
                        // area at the offset.
                        for (int i = 0; i < 5; i++) DrawPiece(Piece(original[i].q + delta.x, original[i].r + delta.y, 0, 3), valid ? new Color(.1f, .6f, .4f) : new Color(.6f, .1f, .1f));
                        DrawStartArea(new Vector2Int(original[0].q + delta.x + 2, original[0].r + delta.y));
                    }
                    else DrawPiece(Piece(hover.x, hover.y, pending, entry), valid ? new Color(.1f, .6f, .4f) : new Color(.6f, .1f, .1f));
                    // For a refused single tile, amber lines mark the pieces whose footprints it
                    // overlaps.
                    if (!valid && (moving < 0 || moving >= 5)) HighlightRoadConflict(Piece(hover.x, hover.y, pending, entry));
                    ghost = root; root = originalRoot;
                }
            }
            if (!inMap && ghost != null) { Destroy(ghost.gameObject); ghost = null; ghostKey = ""; }
            if (!released) return;
            // A release completes only a gesture whose press began on the palette or the map.
            bool finishedPaletteDrag = fieldPressed || palettePressed;
            palettePressed = fieldPressed = false;
            if (pending == 99 || !finishedPaletteDrag) return;
            if (!inMap)
            {
                // Dropping a picked-up piece outside the map cancels the move; a palette tile
                // stays in hand.
                if (moving >= 0) { CancelPlacement(); status = "Move cancelled; the original piece stays in place."; }
                else status = "Road selected. Click the grass to place it. R rotates; Esc clears selection.";
                return;
            }
            if (!valid)
            {
                status = moving >= 0 && moving < 5 ? "The start/pit section would overlap another piece or leave the table." : PlacementIssue(Piece(hover.x, hover.y, pending, entry), moving);
                if (moving >= 0) CancelPlacement();
                return;
            }
            // With RRStintPreview.Enabled, dropping onto an occupied cell opens the crossing
            // prompt instead of placing.
            if (RRStintPreview.Enabled && (moving < 0 || moving >= 5) && OfferCrossing(Piece(hover.x, hover.y, pending, entry))) return;
            if (moving >= 0 && moving < 5) MoveStart(hover - new Vector2Int(original[moving].q, original[moving].r));
            else PlaceRoad(hover.x, hover.y, pending, entry);
            // The tile never stays in hand after a release, whether it was placed or not.
            CancelPlacement();
        }

        /// <summary>
        /// Shifts the five start pieces on a copy and accepts the copy only if the pit block is
        /// clear and all five stay within the tighter limits of 84 by 69.
        /// </summary>
        public void MoveStart(Vector2Int delta)
        {
            if (delta == Vector2Int.zero) return;
            var candidate = draft.pieces.Select(p => p.Copy()).ToList();
            for (int i = 0; i < 5; i++) { candidate[i].q += delta.x; candidate[i].r += delta.y; }
            // origin is the middle start cell. The reserved block covers q within 2 of it on that
            // row and on the two rows below, a 5 × 3 area.
            var origin = new Vector2Int(candidate[0].q + 2, candidate[0].r);
            if (candidate.Skip(5).Any(p => (p.r - origin.y == 0 && Mathf.Abs(p.q - origin.x) <= 2) || ((p.r - origin.y == -1 || p.r - origin.y == -2) && Mathf.Abs(p.q - origin.x) <= 2)))
            { status = "The start/pit section would overlap another piece."; return; }
            if (candidate.Take(5).Any(p => Mathf.Abs(Center(p.q, p.r).x) > 84 || Mathf.Abs(Center(p.q, p.r).z) > 69))
            { status = "Start section must stay on the table."; return; }
            Remember(); draft.pieces = candidate; Rebuild();
            status = "Moved the complete start/pit section.";
        }

        /// <summary>
        /// Returns an error message, or the text beginning "CONNECTED" that callers test with
        /// StartsWith. It needs 5 to 300 pieces; ports from 0 to 5 that differ; |kind| at most 2;
        /// ports consistent with Piece; every tile on the table; valid crossovers; and one loop.
        /// </summary>
        public static string Validate(HexDraft d)
        {
            if (d == null || d.pieces == null || d.schema != "rogue-racing-hex" || (d.version != 1 && d.version != 2)) return "Unsupported hex file.";
            if (d.pieces.Count < 5 || d.pieces.Count > 300) return "A start section and connected roads are required.";
            foreach (var p in d.pieces)
            {
                if (p == null || p.entry < 0 || p.entry > 5 || p.exit < 0 || p.exit > 5 || p.entry == p.exit || Math.Abs(p.kind) > 2) return "Invalid tile ports.";
                if (Mathf.Abs(Center(p.q, p.r).x) > 90 || Mathf.Abs(Center(p.q, p.r).z) > 75) return "A tile is outside the table.";
                if (Piece(p.q, p.r, p.kind, p.entry).exit != p.exit) return "Tile shape and ports disagree.";
            }
            if (RRStintPreview.Enabled)
            {
                // Orient runs on a JSON copy, so validating never changes the caller's draft.
                d = JsonUtility.FromJson<HexDraft>(JsonUtility.ToJson(d));
                string issue;
                if (!RRTrackFlow.Orient(d, out issue)) return issue;
            }
            var crossovers = RRCrossovers.Validate(d); if (crossovers != "") return crossovers;
            foreach (var p in d.pieces) if (RRCrossovers.Next(d, p) == null) return "Open connection at hex " + p.q + ", " + p.r + ".";
            // Each piece is known to have a successor, so the walk from piece 0 stops at the first
            // repeated piece. Visiting fewer pieces than exist means there is more than one loop.
            var visited = new HashSet<HexPiece>(); var current = d.pieces[0];
            while (visited.Add(current)) current = RRCrossovers.Next(d, current);
            if (visited.Count != d.pieces.Count) return "Separate loops are not supported.";
            return "CONNECTED LOOP · ready to export";
        }

        /// <summary>
        /// Cancels placement first so no stale indices survive, then swaps the current state onto
        /// redo and restores the top undo snapshot.
        /// </summary>
        public void Undo()
        {
            CancelPlacement();
            if (undo.Count == 0) return; redo.Push(JsonUtility.ToJson(draft)); draft = JsonUtility.FromJson<HexDraft>(undo.Pop()); Rebuild();
        }
        void Redo()
        {
            CancelPlacement();
            if (redo.Count == 0) return; undo.Push(JsonUtility.ToJson(draft)); draft = JsonUtility.FromJson<HexDraft>(redo.Pop()); Rebuild();
        }

        /// <summary>
        /// Unbounded stacks of full-draft JSON strings.
        /// </summary>
        Stack<string> undo = new Stack<string>(), redo = new Stack<string>();
        /// <summary>
        /// Draws the main editor panels. The crossing prompt or the location page replaces them
        /// entirely while open.
        /// </summary>
        public void DrawUI()
        {
            if (CrossingPrompt) { DrawCrossingChoice(); return; }
            if (locationOpen) { DrawLocation(); return; }
            game.Panel(new Rect(15, 15, 320, 1050), .94f);
            game.Text(new Rect(35, 35, 280, 70), "HEX CREATOR", 28);
            string[] labels = { "STRAIGHT", "LEFT SWEEP", "RIGHT SWEEP", "LEFT TIGHT", "RIGHT TIGHT" };
            int[] kinds = { 0, -1, 1, -2, 2 };
            for (int i = 0; i < 5; i++)
            {
                var r = new Rect(35, 140 + i * 70, 280, 60);
                var oldColour = GUI.backgroundColor;
                if (pending == kinds[i] && moving < 0) GUI.backgroundColor = new Color(.35f, .95f, .8f);
                // The leading spaces leave room for the thumbnail drawn over the button's left
                // side.
                game.Button(r, "             " + labels[i], true); GUI.backgroundColor = oldColour;
                GUI.DrawTexture(new Rect(r.x + 5, r.y + 3, 92, 54), Thumbnail(kinds[i]), ScaleMode.ScaleToFit);
            }
            DrawSectionControls();
            if (game.Button(new Rect(35, 525, 130, 50), "UNDO", true)) Undo();
            if (game.Button(new Rect(180, 525, 130, 50), "REDO", true)) Redo();
            if (game.Button(new Rect(35, 600, 275, 55), "SAVE DRAFT", true)) { status = Store.Write("hex-track-draft-v1.json", draft) ? "Draft saved." : Store.Error; }
            if (game.Button(new Rect(35, 670, 275, 55), "LOAD DRAFT", true))
            {
                var loaded = Store.Read<HexDraft>("hex-track-draft-v1.json"); var loadError = Validate(loaded);
                // A loaded draft is kept when it parsed with at least five pieces and was not
                // rejected as Invalid or Unsupported. Drafts with open ends still load, and status
                // shows the problem.
                if (loaded != null && loaded.pieces != null && loaded.pieces.Count >= 5 && !loadError.Contains("Invalid") && !loadError.Contains("Unsupported"))
                { Remember(); CancelPlacement(); draft = loaded; Rebuild(); status = loadError; }
            }
            if (game.Button(new Rect(35, 740, 275, 55), "EXPORT JSON", true))
            {
                status = Validate(draft);
                if (status.StartsWith("CONNECTED"))
                {
                    var dir = Store.PathFor("Exports"); Directory.CreateDirectory(dir);
                    var path = System.IO.Path.Combine(dir, "rogue-racing-hex-track.json");
                    // Writes indented JSON to the same Exports file each time, replacing the
                    // previous export, and puts the path in the import box.
                    File.WriteAllText(path, JsonUtility.ToJson(draft, true)); status = "Exported: " + path; importPath = path;
                }
            }
            if (game.Button(new Rect(35, 810, 275, 55), "LOCATION & SUBMIT", true)) locationOpen = true;
            // Validate runs on every GUI pass to enable this button.
            if (game.Button(new Rect(35, 880, 275, 55), "TEST DRIVE LOOP", Validate(draft).StartsWith("CONNECTED"))) game.StartHexTest();
            if (game.IconButton(new Rect(35, 955, 80, 80), 0, "Back", true))
            {
                // The save result is ignored here; the editor scene and camera are destroyed
                // before navigating back.
                Store.Write("hex-track-draft-v1.json", draft); if (root != null) Destroy(root.gameObject);
                if (camera != null) Destroy(camera.gameObject);
                game.Go(game.studioBack);
            }
            game.Panel(new Rect(365, 20, 1520, 90), .94f);
            draft.name = GUI.TextField(new Rect(390, 42, 330, 45), draft.name, 120);
            if (game.Button(new Rect(745, 38, 210, 50), "NEW MAP", true)) NewMap();
            if (game.Button(new Rect(975, 38, 230, 50), "EXAMPLE LOOP", true))
            { Remember(); CancelPlacement(); draft = RRStintPreview.Enabled ? RRCrossoverExamples.Next() : ConnectedExample(); Rebuild(); status = "Connected example loaded. Move pieces or TEST DRIVE LOOP."; }
            game.Text(new Rect(1210, 40, 650, 55), RRStintPreview.Enabled ? "Shift-click select · LOCK SECTION keeps a group\nDrag to move · R rotate · Either end can connect" :
              "Click or drag pieces · R rotate · Right-drag orbit\nScroll zoom · WASD move", 16);
            game.Panel(new Rect(365, 935, 1520, 130), .94f);
            game.Text(new Rect(390, 945, 1470, 48), status, 18);
            importPath = GUI.TextField(new Rect(390, 1000, 1140, 40), importPath);
            if (game.Button(new Rect(1555, 995, 290, 48), "IMPORT JSON", true))
            {
                try
                {
                    // FileInfo.Length throws for a missing file, and the catch shows that message
                    // too.
                    if (new FileInfo(importPath).Length > 1000000) throw new Exception("File too large");
                    var d = JsonUtility.FromJson<HexDraft>(File.ReadAllText(importPath));
                    var info = Validate(d); if (d == null || d.pieces == null || d.pieces.Count < 5 || info.Contains("Invalid") || info.Contains("Unsupported")) throw new Exception(info);
                    Remember(); CancelPlacement(); draft = d; Rebuild(); status = info;
                }
                catch (Exception e) { status = "Import failed: " + e.Message; }
            }
        }

        /// <summary>
        /// True when the candidate has a port facing a lone, non-start road that has no port facing
        /// back. That is the side approach for a future crossing, allowed only while fewer than two
        /// crossovers exist. joinedPort is the direction from the candidate to the road.
        /// </summary>
        public bool IsCrossoverApproach(HexPiece candidate, HexPiece road, int ignore = -1)
        {
            if (!RRStintPreview.Enabled || draft.pieces.IndexOf(road) < 5 || RRCrossovers.Count(draft) >= 2) return false;
            int joinedPort = Array.IndexOf(dirs, new Vector2Int(road.q - candidate.q, road.r - candidate.r));
            if (joinedPort < 0 || !RRTrackFlow.HasPort(candidate, joinedPort) || RRTrackFlow.HasPort(road, (joinedPort + 3) % 6)) return false;
            return draft.pieces.Where((p, i) => i != ignore).Count(p => RRCrossovers.SameCell(p, road)) == 1;
        }
        /// <summary>
        /// True if any other piece qualifies as a side approach for the candidate.
        /// </summary>
        public bool HasCrossoverApproach(HexPiece candidate, int ignore = -1)
        { return draft.pieces.Where((p, i) => i != ignore).Any(p => IsCrossoverApproach(candidate, p, ignore)); }

        /// <summary>
        /// Returns "" when the candidate may be placed, otherwise the reason. It checks cell
        /// availability, the crossover rules, port alignment with neighbours and road footprint
        /// overlap. Without RRStintPreview.Enabled, the tile must also join at least one road.
        /// </summary>
        public string PlacementIssue(HexPiece candidate, int ignore = -1)
        {
            if (!Available(new Vector2Int(candidate.q, candidate.r), ignore)) return "That hex is occupied, reserved for the pits or outside the table.";
            var sameCell = draft.pieces.Where((p, i) => i != ignore && RRCrossovers.SameCell(p, candidate)).ToList();
            if (sameCell.Count > 0)
            {
                if (!RRStintPreview.Enabled || sameCell.Count > 1) return "Only two roads can share a crossing.";
                if (draft.pieces.IndexOf(sameCell[0]) < 5) return "The start/pit section cannot be a crossover.";
                if (!RRCrossovers.SeparatePorts(candidate, sameCell[0])) return "Crossing roads must use four different ports.";
                // The two-crossover limit is waived when the moved piece already shares a cell
                // with one other piece, because moving it does not add a crossover.
                if (RRCrossovers.Count(draft) >= 2 && (ignore < 0 || draft.pieces.Count(p => RRCrossovers.SameCell(p, draft.pieces[ignore])) != 2))
                    return "At most two crossovers are allowed per circuit.";
            }
            bool connected = false;
            var candidatePath = Path(candidate);
            foreach (var (p, index) in draft.pieces.Select((piece, index) => (piece, index))) {
                // Pieces in the same cell are skipped because a crossing is expected to overlap.
                if (index == ignore || RRCrossovers.SameCell(p, candidate)) continue;
                var delta = new Vector2Int(p.q - candidate.q, p.r - candidate.r); int edge = Array.IndexOf(dirs, delta);
                // A neighbour already joined to the road being crossed belongs to that road, not
                // to the candidate, so it is skipped.
                if (edge >= 0 && sameCell.Any(cross => RRStintPreview.Enabled ? RRTrackFlow.Joined(cross, p) : (cross.exit == edge && p.entry == (edge + 3) % 6) || (cross.entry == edge && p.exit == (edge + 3) % 6))) continue;
                // Without preview, joining means a facing pair of ports across the shared edge:
                // for edge 0, candidate exit 0 with neighbour entry 3, or candidate entry 0 with
                // neighbour exit 3.
                bool joined = RRStintPreview.Enabled ? RRTrackFlow.Joined(candidate, p) :
                  edge >= 0 && ((candidate.exit == edge && p.entry == (edge + 3) % 6) || (candidate.entry == edge && p.exit == (edge + 3) % 6));
                if (joined) { connected = true; continue; }
                // A port facing a lone neighbour without a matching port is rejected unless it is
                // a valid crossover approach.
                if (edge >= 0 && draft.pieces.Count(x => RRCrossovers.SameCell(x, p)) == 1 &&
                  (candidate.entry == edge || candidate.exit == edge || p.entry == (edge + 3) % 6 || p.exit == (edge + 3) % 6))
                    if (!IsCrossoverApproach(candidate, p, ignore)) return "The road ends do not line up. Rotate the piece to match the open connection.";
                // Footprint overlap is checked against every piece that is not joined, not only
                // neighbours.
                if (RoadFootprintsOverlap(candidatePath, Path(p))) return "The kerb crosses the amber road at hex " + p.q + ", " + p.r + ". Use a wider first bend or leave more clearance.";
            }
            return connected || RRStintPreview.Enabled ? "" : "Connect this piece to an open road end.";
        }

        /// <summary>
        /// Draws amber lines over existing pieces that are not joined and whose footprints overlap
        /// the candidate. The lines are parented to the current root, which is the ghost at call
        /// time, so they vanish with it.
        /// </summary>
        void HighlightRoadConflict(HexPiece candidate)
        {
            var candidatePath = Path(candidate);
            foreach (var existing in draft.pieces)
            {
                if (moving >= 0 && draft.pieces[moving] == existing) continue;
                var delta = new Vector2Int(existing.q - candidate.q, existing.r - candidate.r);
                int edge = Array.IndexOf(dirs, delta);
                bool joined = RRStintPreview.Enabled ? RRTrackFlow.Joined(candidate, existing) :
               edge >= 0 && ((candidate.exit == edge && existing.entry == (edge + 3) % 6) || (candidate.entry == edge && existing.exit == (edge + 3) % 6));
                if (joined || !RoadFootprintsOverlap(candidatePath, Path(existing))) continue;
                var line = new GameObject("Amber road clearance conflict").AddComponent<LineRenderer>();
                line.transform.SetParent(root, false); line.useWorldSpace = false; line.positionCount = 25;
                line.startWidth = line.endWidth = .2f; line.sharedMaterial = Flat(new Color(1f, .65f, .08f));
                line.SetPositions(Path(existing).Select(point => point + Vector3.up * .18f).ToArray());
            }
        }
        /// <summary>
        /// Offsets each path point 2.52 to both sides in the ground plane. The result alternates
        /// left and right points. The direction at each point uses its neighbours, clamped at the
        /// two ends.
        /// </summary>
        static Vector2[] RoadEdge(List<Vector3> path)
        {
            var edge = new Vector2[path.Count * 2];
            for (int i = 0; i < path.Count; i++)
            {
                var forward = (path[Mathf.Min(i + 1, path.Count - 1)] - path[Mathf.Max(i - 1, 0)]).normalized;
                var normal = new Vector3(-forward.z, 0, forward.x) * 2.52f;
                var left = path[i] - normal; var right = path[i] + normal;
                edge[i * 2] = new Vector2(left.x, left.z); edge[i * 2 + 1] = new Vector2(right.x, right.z);
            }
            return edge;
        }

        struct RoadQuad
        {
            public Vector2[] points; public Rect bounds;
        }
        /// <summary>
        /// Quad i joins path points i and i + 1 in the order left, right, next right, next left,
        /// which keeps each quad's winding consistent. A 25-point path gives 24 quads, each with a
        /// bounding rectangle for quick rejection.
        /// </summary>
        static RoadQuad[] RoadQuads(List<Vector3> path)
        {
            var edge = RoadEdge(path); var quads = new RoadQuad[path.Count - 1];
            for (int i = 0; i < quads.Length; i++)
            {
                var points = new[] { edge[i * 2], edge[i * 2 + 1], edge[i * 2 + 3], edge[i * 2 + 2] };
                var min = points[0]; var max = min;
                foreach (var point in points) { min = Vector2.Min(min, point); max = Vector2.Max(max, point); }
                quads[i] = new RoadQuad { points = points, bounds = Rect.MinMaxRect(min.x, min.y, max.x, max.y) };
            }
            return quads;
        }
        /// <summary>
        /// Quick rejection first: Bounds.Expand grows the size by 5.04, i.e. 2.52 on each side, so
        /// each box covers the road's full width. Only when the boxes meet are the quads compared,
        /// up to 24 × 24 pairs.
        /// </summary>
        public static bool RoadFootprintsOverlap(List<Vector3> a, List<Vector3> b)
        {
            var firstBounds = new Bounds(a[0], Vector3.zero);
            var secondBounds = new Bounds(b[0], Vector3.zero);
            foreach (var point in a) firstBounds.Encapsulate(point);
            foreach (var point in b) secondBounds.Encapsulate(point);
            firstBounds.Expand(new Vector3(5.04f, 1f, 5.04f)); secondBounds.Expand(new Vector3(5.04f, 1f, 5.04f));
            if (!firstBounds.Intersects(secondBounds)) return false;
            var firstQuads = RoadQuads(a); var secondQuads = RoadQuads(b);
            foreach (var first in firstQuads)
                foreach (var second in secondQuads)
                    if (first.bounds.Overlaps(second.bounds) && QuadsOverlap(first.points, second.points)) return true;
            return false;
        }
        /// <summary>
        /// Separating axis test on the normals of all eight edges. If the projections on any axis
        /// overlap by less than 0.015, the quads count as apart, so grazing contact is not a
        /// conflict.
        /// </summary>
        static bool QuadsOverlap(Vector2[] a, Vector2[] b)
        {
            foreach (var points in new[] { a, b }) for (int edge = 0; edge < 4; edge++)
                {
                    var diff = points[(edge + 1) % 4] - points[edge];
                    var axis = new Vector2(-diff.y, diff.x).normalized;
                    float aMin = float.MaxValue, aMax = float.MinValue, bMin = aMin, bMax = aMax;
                    foreach (var p in a) { float v = Vector2.Dot(p, axis); aMin = Mathf.Min(aMin, v); aMax = Mathf.Max(aMax, v); }
                    foreach (var p in b) { float v = Vector2.Dot(p, axis); bMin = Mathf.Min(bMin, v); bMax = Mathf.Max(bMax, v); }
                    if (Mathf.Min(aMax, bMax) - Mathf.Max(aMin, bMin) < .015f) return false;
                }
            return true;
        }
        /// <summary>
        /// Delegates to RRTrackGenerator and returns only its track.
        /// </summary>
        public static TrackDef CompileTrack(HexDraft draft)
        {
            return RRTrackGenerator.Compile(draft).track;
        }
        /// <summary>
        /// Runs the same table and pit-block tests as MoveStart without changing anything;
        /// HandlePointer uses it to colour the start ghost.
        /// </summary>
        public bool CanMoveStart(Vector2Int delta)
        {
            var startPieces = draft.pieces.Take(5).Select(p => new Vector2Int(p.q + delta.x, p.r + delta.y)).ToArray();
            var origin = new Vector2Int(startPieces[0].x + 2, startPieces[0].y);
            bool insideTable = !startPieces.Any(p => Mathf.Abs(Center(p.x, p.y).x) > 84 || Mathf.Abs(Center(p.x, p.y).z) > 69);
            bool overlapsOtherTrack = draft.pieces.Skip(5).Any(p => (p.r - origin.y == 0 && Mathf.Abs(p.q - origin.x) <= 2) || ((p.r - origin.y == -1 || p.r - origin.y == -2) && Mathf.Abs(p.q - origin.x) <= 2));
            return insideTable && !overlapsOtherTrack;
        }
        /// <summary>
        /// Places a single tile after PlacementIssue passes. An occupied cell opens the crossing
        /// prompt and returns false. A moved piece at index 5 or above is replaced in place,
        /// keeping its index; otherwise the tile is appended.
        /// </summary>
        public bool PlaceRoad(int q, int r, int kind, int orientation)
        {
            var candidate = Piece(q, r, kind, orientation);
            string issue = PlacementIssue(candidate, moving);
            if (issue != "") { status = issue; return false; }
            if (draft.pieces.Where((p, i) => i != moving).Any(p => RRCrossovers.SameCell(p, candidate))) { OfferCrossing(candidate); return false; }
            Remember(); if (moving >= 5) draft.pieces[moving] = candidate; else draft.pieces.Add(candidate);
            foreach (var tile in draft.pieces.Where(p => p.overpass).ToList())
                if (draft.pieces.Count(p => RRCrossovers.SameCell(p, tile)) < 2) tile.overpass = false;
            Rebuild(); status = HasCrossoverApproach(candidate) ? "Approach placed. Drop the next piece onto the occupied hex to choose OVER or UNDER." : "Piece placed. " + Validate(draft); return true;
        }
        /// <summary>
        /// Builds a 20-piece loop: the five start straights, then four groups of five tiles that
        /// use kinds 0 and -1 and bring the road back to the start at (-2,0).
        /// </summary>
        public static HexDraft ConnectedExample()
        {
            var d = new HexDraft { name = "Workshop test circuit" };
            for (int q = -2; q <= 2; q++) d.pieces.Add(Piece(q, 0, 0, 3));
            d.pieces.AddRange(new[] { Piece(3, 0, -1, 3), Piece(3, 1, 0, 4), Piece(3, 2, -1, 4), Piece(2, 3, 0, 5), Piece(1, 4, -1, 5) });
            for (int q = 0; q >= -4; q--) d.pieces.Add(Piece(q, 4, 0, 0));
            d.pieces.AddRange(new[] { Piece(-5, 4, -1, 0), Piece(-5, 3, 0, 1), Piece(-5, 2, -1, 1), Piece(-4, 1, 0, 2), Piece(-3, 0, -1, 2) });
            return d;
        }
        /// <summary>
        /// About 23.38, which is 2.25 × (√3 × 6 ≈ 10.39).
        /// </summary>
        public static float StartPitSpan { get { return Mathf.Sqrt(3) * TileRadius * 2.25f; } }
        /// <summary>
        /// Axial to world for pointy-top hexes: x = √3·6·(q + r/2) and z = 9r. For example, (1,0)
        /// gives x ≈ 10.39 and (0,1) gives (5.20, 9), both 10.39 from the origin.
        /// </summary>
        public static Vector3 Center(int q, int r) { return new Vector3(Mathf.Sqrt(3) * TileRadius * (q + r * .5f), 0, 9 * r); }
        public static HexPiece Piece(int q, int r, int kind, int entry = 3)
        {
            // 0 straight, -1 left sweep, 1 right sweep, -2 left tight, 2 right tight
            var turn = kind == 1 ? 2 : kind == 0 ? 3 : kind == -1 ? 4 : kind == 2 ? 1 : 5;
            // exit is entry plus the turn, mod 6. A straight on entry 3 exits at 0, kind 1 on
            // entry 3 exits at 5, and kind −1 on entry 3 exits at 1. Any kind other than 1, 0, −1
            // or 2 uses a turn of 5.
            return new HexPiece { q = q, r = r, kind = kind, entry = entry, exit = (entry + turn) % 6 };
        }
        /// <summary>
        /// Builds the 25-point centre line of a tile between the midpoints of its entry and exit
        /// edges. Straights are interpolated linearly. Curves are arcs whose radius comes from the
        /// chord: a sweep's chord of 9 at a 60° turn gives radius 9, and a tight bend's chord of
        /// 5.20 at 120° gives radius 3.
        /// </summary>
        public static List<Vector3> Path(HexPiece p)
        {
            var c = Center(p.q, p.r);
            var a = (c + Center(p.q + dirs[p.entry].x, p.r + dirs[p.entry].y)) / 2;
            var b = (c + Center(p.q + dirs[p.exit].x, p.r + dirs[p.exit].y)) / 2;
            var result = new List<Vector3>();
            if (p.kind == 0) { for (int i = 0; i <= 24; i++) result.Add(Vector3.Lerp(a, b, i / 24f)); return result; }
            var enter = (c - a).normalized; var leave = (b - c).normalized;
            float angle = Vector3.SignedAngle(enter, leave, Vector3.up);
            float radius = Vector3.Distance(a, b) / (2 * Mathf.Sin(Mathf.Abs(angle) * Mathf.Deg2Rad / 2));
            // The arc centre lies perpendicular to the entry direction, on the side the signed
            // angle turns toward.
            var centre = a + Vector3.Cross(Vector3.up, enter) * radius * Mathf.Sign(angle);
            for (int i = 0; i <= 24; i++) result.Add(centre + Quaternion.AngleAxis(angle * i / 24f, Vector3.up) * (a - centre));
            // The endpoints are set exactly so rounding cannot leave gaps where neighbouring tiles
            // meet.
            result[0] = a; result[24] = b; return result;
        }
    }
}
