using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace ZenneVik.RogueRacing
{
    public partial class RRGame : MonoBehaviour
    {
        /// <summary>
        /// CheckForUpdates appends the current UTC tick count after the trailing "check=", so each
        /// request uses a different URL and cannot match a cached response to an earlier one.
        /// </summary>
        private const string UpdateFeedUrl = "https://updates.example/rogueracing/stable.json?check=";

        /// <summary>
        /// The entries line up by position with HelpCopy: both arrays hold 14 entries, and entry i
        /// here titles entry i there, so adding, removing or reordering a help page must change
        /// both arrays in the same way.
        /// </summary>
        public static readonly string[] HelpTitles = new string[]
        {
            "YOUR FIRST RACE",
            "CARDS & BATTERY",
            "CORNERS & GRIP",
            "ROAD WIDTH & PASSING",
            "FUEL & PIT STOPS",
            "OBSTACLES & BURNOUT",
            "BUILD YOUR DECK",
            "CAREER & STORIES",
            "RESULTS & HIGHLIGHTS",
            "ONLINE QUALIFYING",
            "HEAD-TO-HEAD RACING",
            "CREATE A CIRCUIT",
            "DECORATE A CIRCUIT",
            "RACE DISPLAY & MINIMAP"
        };

        /// <summary>
        /// Each string is one whole help page; "\n\n" inside a string separates its paragraphs, so
        /// paragraph breaks belong in the text rather than in extra array entries.
        /// </summary>
        public static readonly string[] HelpCopy = new string[]
        {
            "Two cockpit laps introduce your cards, the wheel display and one pit stop. Lap one guides each lesson; lap two lets you finish with fewer prompts. Press V for optional overhead view and V again to return.\n\nClick a card once to raise it; click it again to play. Play as many affordable cards as you need, then press GO or Space. Your rivals move from the same decision point.\n\nThe wheel shows a large speed readout, grip, battery and fuel. The floating minimap is at the top right; race order is at the top left. Click its message strip to read the recent history; scroll with the mouse wheel and click again to close.\n\nEscape pauses a race. Returning to the main menu keeps your last autosaved checkpoint. Escape on the title screen offers Exit to Windows.",
            "Acceleration adds speed; braking removes it. Card effects and battery costs are printed on each card. FREE cards need no battery.\n\nBattery charges with distance travelled. A clean corner complex earns one battery at its exit.\n\nGO discards unheld cards and deals a fresh hand for the next turn. Right-click one card to keep it; it counts toward your normal five cards. F or redraw costs one battery, once per turn, before playing any cards. Tactical Reset costs three battery and replaces your hand after you have started playing. Both preserve the held card. The refresh symbol glows when available and goes dark after use or any card play.\n\nDashboard lamps show armed effects. A dark lamp means inactive; an illuminated lamp means the effect is ready.",
            "Corner shape sets the demand. Grip is a 0–100% reserve; a Grip card restores 20 percentage points.\n\nTrackside boards name the corner and mark their fixed distance before entry. Each board compares raw speed with the pace at its own position: blue below, red above, neutral near it. Stronger colour means a larger adjustment. Advice uses raw speed and geometry, never current grip. Playing Grip does not raise the advice. Normal turning still wears grip.\n\nChecks follow entry, apexes and exit. Grip use depends on curvature, turning distance and speed. Excess speed uses extra grip and reduces travel immediately. A clean whole corner complex earns one battery.\n\nA slide carries momentum while slowing down. The next GO rejoins at reduced speed when clear. Two offline track-limit warnings are followed by +5 seconds for each further full excursion.\n\nRed-and-white kerbs mark bends; straights have plain edges. One straight can link bends into a complex; two straights separate them.",
            "Road width changes gradually. The first three qualifying circuits include broad passing areas, narrower two-car sections and a short single-file section.\n\nCars need room for their whole body and the path they take. An open-looking gap may be too small to enter safely. Faster cars can move out and pass when a legal route is clear.\n\nPainted runoff is a recovery area, not an extra racing lane. The road edges define the space available for passing.\n\nTrack shape, width and the corners on either side all contribute to the generated racing line and speed guidance.",
            "Fuel measures remaining travel distance. Watch the gauge and compare it with the distance still to race. Fuel cards can extend a stint.\n\nRequest a pit before the final lap. The car enters the pit lane at its entrance; new offline races drive the measured route at 60 km/h, then stop for 3.6 seconds of service. Pit Preparation halves only service to 1.8 seconds. Service restores fuel and grip. Traffic can add waiting. The approach begins within two GO actions of entry, or one for a late request.\n\nPit Preparation is strictly once per race. It cannot be restored with Service Kit.\n\nThe pit button shows an armed request. Corner lights stop guiding toward another corner when the requested pit entrance or final finish is nearer. Old races retain their saved pit rules. Online tests keep their current rules and enough fuel for two laps without a required stop.",
            "Amber obstacle cards add race incidents. They cannot be removed by redraw or pit service and must be resolved before GO. Read the choice and its consequences.\n\nObstacle cards are disabled in online testing and solo qualifying.\n\nSome cards have a use allowance; exhausted cards stop cycling for that race. Pit Preparation and Miracle remain strictly once per race, including when you play Service Kit.\n\nThe wheel message strip explains the result. Click it to check the full recent message history without covering it with more popups.",
            "Drag cards from the table into your deck. Pick up the deck to inspect its contents by category; drag unwanted cards back onto the table. Save when you are happy with it.\n\nSORT TABLE stacks matching cards. TEST STINT lets you try your current draft before committing it.\n\nThe shop sells individual cards and five-card packs. Speed, Braking and Grip packs cost $80 and contain three themed cards plus two other cards; a fully random pack costs $60.\n\nCareer cash can upgrade eligible individual copies once. Online has its own account-linked deck and cash, separate from your offline career.",
            "A season has 16 races in four groups of four. Poor results create setbacks; they do not end the season early. Driver and team standings show matching team symbols.\n\nAfter races 1–15, choose one of three illustrated invitations. Their positions change and no story category is revealed. Some skipped invitations return with new wording.\n\nYou can leave stories unfinished. Earned late-story rewards arrive before the finale; the last race leads to an epilogue. Race-related follow-ups use recorded events.\n\nTeam upgrades are currently unavailable. Saved upgrade records are retained but provide no racing bonus. Championship points remain for standings. Cash buys packs or upgrades eligible individual card copies.",
            "New offline races allow two track-limit warnings. The third full excursion adds 5 seconds; each further excursion adds another 5. Kerb touches do not count. Adjusted times determine classification and career points. Training and online are excluded in this test.\n\nResults combine standings, a circuit map and speed telemetry. Select a racer to inspect their recorded race; select a section to see the cards actually played there.\n\nThe smooth projected line illustrates a possible flow through the whole circuit. It is guidance, not a command to hit a separate maximum at every point.\n\nWATCH HIGHLIGHTS presents the start, finish and recorded action with Michael and Emma. Most reels last 30–60 seconds; especially busy races can reach 90 seconds.\n\nEscape leaves the reel and returns to results. Sound and subtitle settings are available separately.",
            "Online is a pre-alpha test and may be unavailable when the home server is stopped. Link a registered ZenneVik account; no invitation is required. Only the latest published game version can connect.\n\nComplete solo flying laps on Basics Circuit, Planning Circuit and Switchback Park to unlock matchmaking. There are no other cars or obstacle cards.\n\nThe initial qualifying attempt uses the prescribed repeatable order. After it, edit and arrange your online deck before another attempt. Your best completed time is stored per track.\n\nDeck changes do not erase a best time. A track rules revision can require a fresh qualifying run. Rate each completed track once from 1–5 stars; changing your rating replaces the previous vote.",
            "Queue for a similarly rated opponent. Both players receive three randomly selected published tracks they have qualified on.\n\nPick secretly: matching choices race that track; different choices race the third track. Better qualifying determines the preferred front-row position.\n\nEach turn starts with 20 seconds. When one player presses GO, the other gets a fresh 10 seconds, even if less remained. A late GO can extend the turn to 30 seconds. A timeout locks the current choices. Race time is simulated and shown to milliseconds.\n\nThe initial test is two racers, two laps, no obstacle cards and no required pit. The first finish ends the head-to-head for both players. Crossings in the same movement are compared by their finish times. Results affect rating and award online cash to both engaged racers. A host-deactivated session is closed without changing rating or rewards.",
            "Open TRACK DESIGN STUDIO on the main menu, or TRACK STUDIO in Settings. Choose DESIGN LAYOUT to build the route or DECORATE CIRCUIT to place scenery. Scenery stays with your saved design, test drive and private review copy. Published-circuit decoration practice stays private.\n\n Place straight, sweep and tight-turn segments, then join the route into one closed loop. The fixed physical scale makes one straight segment 30 metres.\n\nTEST DRIVE compiles the circuit: nearby pieces form corner complexes, a smooth racing line is calculated, and the shared geometry rules set grip demand, speed guidance and road width.\n\nLOCATION & SUBMIT lets you propose a name, city and country, place a globe pin and preview a regional backdrop. Click SEND PRIVATE REVIEW COPY to send that draft to ZenneVik.\n\nYour draft and test drive remain private. Other players can only race a creator circuit after ZenneVik approves and publishes it. A submission is not automatic acceptance.",
            "Drag a piece from the thumbnail tray to the ground. Click existing scenery to select it, then drag to move. The mouse wheel rotates your selection.\n\nKeys 1–4 choose Move, Rotate, Resize and Stretch. Shift reveals handles. Use the right inspector for exact position, height, rotation and separate width, height and depth.\n\nCtrl-click or drag a selection box for multiple pieces. Group them, duplicate, or undo/redo. F focuses the selection. Ctrl-wheel zooms, right-drag orbits and WASD pans. Resize the tray by dragging its divider.\n\nSAVE or SAVE & EXIT preserves your work. A clearance warning leaves the piece where you placed it. Working pit garages, the start gantry and the road remain fixed.\n\nStock-track practice stays private. Custom scenery follows the saved draft into test drives and private submissions.",
            "The top-right minimap shows the circuit and live car positions. The cyan-and-white arrow is you and points in your direction of travel. Coloured dots use each team’s livery; the white-ring dot is your teammate. A crossed-out dot marks a retired car.\n\nThe broken cyan line is the pit lane. The chequered marker shows the start/finish. Your current lap and total laps sit inside the map. Nearby markers spread into two columns along the road for readability; that spacing is schematic, not exact overtaking room.\n\nThe top-left tower lists the field in race order. Gaps are metres behind the leader, not seconds. Your row is cyan; your teammate is underlined. The wheel now carries the large speed readout.\n\nThe halo stays clear. Corner names and fixed distances are on the trackside signs. The map has no title or on-screen key. Escape opens the race menu."
        };

        /// <summary>
        /// Being static, the textures held here are shared by every RRGame instance and stay
        /// referenced until removed from the dictionary, whichever instance added them.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> teamMarks = new Dictionary<int, Texture2D>();

        /// <summary>Distance from a point to the closest point of a segment.</summary>
        internal static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            // Projects p onto the line through a and b, with t = Dot(p - a, b - a) / |b - a|²,
            // then clamps t to 0..1 so the closest point stays on the segment. For a = (0,0), b =
            // (10,0) and p = (4,3), t = 40 / 100 = 0.4, the closest point is (4,0) and the
            // distance is 3. For p = (15,2), t = 1.5 clamps to 1, so the closest point is b and
            // the distance is √29 ≈ 5.39.
            return Vector2.Distance(p, a + (b - a) * Mathf.Clamp01(Vector2.Dot(p - a, b - a) / (b - a).sqrMagnitude));
        }

        /// <summary>A settings row with a tick box, a title and a help line;
        /// clicking the row toggles the value and marks the page as changed.</summary>
        private bool CheckboxRow(Rect area, ref bool changed, float y, string title, string help, bool current, bool enabled = true)
        {
            // The caller's enabled state is saved here and restored below, so a disabled row
            // cannot leave later controls disabled.
            bool wasEnabled = GUI.enabled;
            // ANDing with the caller's state means enabled = true cannot re-enable a row inside an
            // area the caller has already disabled.
            GUI.enabled = wasEnabled & enabled;
            // The 28×28 tick box sits 4 pixels below the row top and lines up with the 38-pixel
            // title line beside it.
            Rect box = new Rect(area.x, area.y + y + 4f, 28f, 28f);
            Rect(box, new Color(0.36f, 0.48f, 0.52f));
            // The inner fill is inset 2 pixels on each side of the frame colour drawn above, which
            // leaves a 2-pixel border.
            Rect(new Rect(box.x + 2f, box.y + 2f, 24f, 24f), new Color(0.025f, 0.05f, 0.06f));
            if (current)
            {
                // The tick texture is drawn only for a true value; a false value shows the empty
                // box.
                GUI.DrawTexture(box, DisplayTick(), ScaleMode.StretchToFill, true);
            }
            Text(new Rect(area.x + 42f, area.y + y, 760f, 38f), title, 24, null, false);
            // The invisible button covers 820×72 pixels, so a click anywhere on the title or help
            // line flips the value. While GUI.enabled is false the button reports no click, so
            // next stays equal to current.
            bool next = GUI.Button(new Rect(area.x, area.y + y, 820f, 72f), GUIContent.none, GUIStyle.none) ? !current : current;
            // The help line is drawn after the caller's state is restored, so only the box, the
            // title and the button follow the row's own enabled flag.
            GUI.enabled = wasEnabled;
            Text(new Rect(area.x + 32f, area.y + y + 37f, 800f, 35f), help, 17, null, false);
            // Because != binds tighter than |, this reads changed | (next != current). The flag is
            // only ever raised here, so once any row on a page changes it stays true until the
            // caller clears it.
            changed = changed | next != current;
            return next;
        }
        /// <summary>
        /// SwitchColumn is a struct, so every copy carries its own changed flag. Callers must keep
        /// calling Switch on the same variable to read the combined result; calls made on a copy
        /// are lost.
        /// </summary>
        private struct SwitchColumn { public Rect r; public RRGame owner; public bool changed; public bool Switch(float y, string title, string help, bool current, bool enabled) => owner.CheckboxRow(r, ref changed, y, title, help, current, enabled); }

        private bool CanAddFantasyItem(FantasyItem c)
        {
            // An item qualifies only when all of these hold: its constructor equals
            // fantasy.constructors, its id is not already in drivers or teams, and the new total
            // stays within 100. The cap is inclusive: Cost 85 with price 15 gives exactly 100 and
            // is allowed, while price 16 gives 101 and is refused.
            return c.constructor == fantasy.constructors && !fantasy.drivers.Contains(c.id) && !fantasy.teams.Contains(c.id) && !(fantasy.Cost + c.price > 100);
        }

        private Vector2 MapPoint(Vector3 p, Rect area)
        {
            // The projection depends entirely on debriefMap, so points match whatever scale and
            // origin that map uses for the given area.
            return debriefMap.Project(area, p);
        }

        private bool OnCurrentTablePage(TableCard c)
        {
            // A card counts only when it is on the current page and TableVisible also accepts its
            // name, so filtering by name hides cards even on the right page.
            return c.page == tablePage && TableVisible(c.name);
        }

        internal static void TutorialExampleText(Rect r, string text, int size, Color color, bool bold = false)
        {
            // A new style is built from the skin's label on every call, so the size, colour and
            // wrap set here never change GUI.skin.label for other controls.
            GUIStyle style = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = true };
            style.normal.textColor = color;
            GUI.Label(r, text, style);
        }

        internal static void TutorialMechanicText(Rect r, string text, int size, Color color, bool bold = false)
        {
            // This produces the same label style as TutorialExampleText. The two are separate
            // methods, so restyling one leaves the other unchanged.
            GUIStyle style = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = true };
            style.normal.textColor = color;
            GUI.Label(r, text, style);
        }

        /// <summary>A title-screen menu panel: heading, rule and body text in one
        /// ink colour; the whole panel is a button when an action is given.</summary>
        private void DrawMenuPanel(Rect r, string title, string body, Action action, Color ink)
        {
            // The layout uses fixed offsets from the panel top: the title at 36, the rule at 103
            // (inset 35 on each side) and the body from 130.
            Text(new Rect(r.x + 20f, r.y + 36f, r.width - 40f, 52f), title, 30, ink, true);
            Line(new Vector2(r.x + 35f, r.y + 103f), new Vector2(r.xMax - 35f, r.y + 103f), ink, 1f);
            // The body height is r.height - 145, which is the 130 top offset plus a 15-pixel
            // bottom margin. A 400-pixel panel, for example, gets a 255-pixel body ending 15
            // pixels above its bottom edge.
            Text(new Rect(r.x + 35f, r.y + 130f, r.width - 70f, r.height - 145f), body, 26, ink, false);
            // The button is created after the text, so it covers the whole panel invisibly. With a
            // null action the && stops before any button is made, and the panel is display only.
            if (action != null && GUI.Button(r, GUIContent.none, GUIStyle.none))
            {
                action();
            }
        }

        /// <summary>Passes and battles inside the clip, up to the current highlight
        /// time and no more than four seconds old, that the current shot shows.</summary>
        private bool IsRecentHighlightAction(HighlightClip clip, RaceMoment e)
        {
            // Every other moment kind returns false without any time or shot test.
            if (e.kind == "pass" || e.kind == "battle")
            {
                // The moment must fall between the clip start and the current highlight time, both
                // ends included, and be less than 4 seconds old. With clip.start 10 and
                // highlightSource 20, a moment at 17 passes, 16 fails because exactly 4 seconds is
                // not under 4, and 21 fails because it lies ahead.
                if (e.time >= clip.start && e.time <= highlightSource && highlightSource - e.time < 4f)
                {
                    // Passing the time window is not enough: MomentInHighlightShot has the last
                    // word on whether the moment counts.
                    return MomentInHighlightShot(e);
                }
            }
            return false;
        }

        /// <summary>Fetches the release feed, verifies it and, when a newer version
        /// exists, waits for the idle title screen to show the update notice.</summary>
        private IEnumerator CheckForUpdates()
        {
            // Preview runs end here, before any network request is made.
            if (RRStintPreview.IsPreview)
            {
                yield break;
            }
            // Local playtests, the track lab, online test clients and runs with RR_UNITY_VERIFY
            // set to "1" also skip the check entirely.
            if (RRLocalPlaytest.Enabled || RRTrackLab.Active || RROnlineServer.IsTestClient || Environment.GetEnvironmentVariable("RR_UNITY_VERIFY") == "1")
            {
                yield break;
            }
            // The using block disposes the request even when the coroutine ends early through
            // yield break inside it.
            using (UnityWebRequest request = UnityWebRequest.Get(UpdateFeedUrl + DateTime.UtcNow.Ticks.ToString()))
            {
                // UnityWebRequest.timeout is in seconds, so a stalled feed gives up after 8
                // seconds.
                request.timeout = 8;
                yield return request.SendWebRequest();
                // Any failed result ends the check silently; the player sees nothing.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    yield break;
                }
                bool verified;
                try
                {
                    // Latest is assigned only if Verify returns normally. A throw leaves any
                    // earlier value in place.
                    RRReleaseUpdates.Latest = RRReleaseUpdates.Verify(request.downloadHandler.text);
                    verified = true;
                }
                catch
                {
                    // Every exception from reading or verifying the feed is treated as unverified
                    // rather than passed on.
                    verified = false;
                }
                // An unverified feed stops the coroutine before any version comparison can show a
                // notice.
                if (!verified)
                {
                    yield break;
                }
            }
            // Launching with the "--rr-update-checked" argument suppresses the notice. So does a
            // Latest value that Newer does not judge newer than Application.version.
            if (Environment.GetCommandLineArgs().Contains("--rr-update-checked") || !RRReleaseUpdates.Newer(RRReleaseUpdates.Latest, Application.version))
            {
                yield break;
            }
            // This polls once per frame until the title screen is showing with no modal open, so
            // the notice never replaces another dialog. If that state never comes, the coroutine
            // keeps waiting.
            while (screen != "title" || modal != "")
            {
                yield return null;
            }
            // The notice is raised only by setting the modal text.
            modal = "UPDATE AVAILABLE";
        }

        /// <summary>
        /// The Serializable attribute lets Unity's serializer, such as JsonUtility, include this
        /// nested class.
        /// </summary>
        [Serializable]
        private class DecorationHistory
        {
            /// <summary>
            /// The decorations and the selected strings are held together, so one instance keeps
            /// both lists as a single entry.
            /// </summary>
            public List<Decoration> items;
            public List<string> selected;
        }

        private class PoolCopy
        {
            public string token;
            public string state;
        }

        [Serializable]
        public class Decoration
        {
            /// <summary>
            /// A true value marks the entry as deleted while it stays in its list.
            /// </summary>
            public bool deleted;
            public int kind;
            public Vector3 position;
            public float angle;
            /// <summary>
            /// The string fields start as "" rather than null, so a newly constructed decoration
            /// can be compared or concatenated without null checks.
            /// </summary>
            public string id = "";
            public string group = "";
            public string baseKey = "";
            /// <summary>
            /// Scale starts at one rather than zero, so a newly created decoration has unit size on
            /// every axis.
            /// </summary>
            public Vector3 scale = Vector3.one;
        }

        [Serializable]
        public class DecorationFile
        {
            public int track;
            /// <summary>
            /// The list is created with the object, so a new file holds an empty list instead of
            /// null.
            /// </summary>
            public List<Decoration> items = new List<Decoration>();
        }

        private sealed class MarkerMesh
        {
            /// <summary>
            /// Each marker keeps its mesh filter and renderer together, so its geometry and its
            /// drawing can be handled as a pair.
            /// </summary>
            public MeshFilter filter;
            public Renderer renderer;
        }

        private sealed class MarkerGeometry
        {
            public Vector3[] vertices;
            public int[] triangles;
        }

        private sealed class MarkerState
        {
            public float nextCheck;
            /// <summary>
            /// The starting value of -1 is one that no non-negative timestamp takes, so it can show
            /// that no start time has been recorded.
            /// </summary>
            public float blockedSince = -1f;
            /// <summary>
            /// A new marker starts as visible.
            /// </summary>
            public bool visible = true;
        }

        private class TableCard
        {
            public string name;
            public Vector2 at;
            /// <summary>
            /// OnCurrentTablePage compares this page number with tablePage to decide whether the
            /// card belongs to the page being shown.
            /// </summary>
            public int page;
        }

        [Serializable]
        public struct ReplayMarkerPlacement
        {
            public int index;
            public string abbreviation;
            public Rect bounds;
            public Vector2 anchor;
            public Color color;
        }
    }
}
