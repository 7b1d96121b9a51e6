using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    /// <summary>
    /// The card wheel the race is played on: the speed readout, grip, battery, fuel (or card uses), the card tank, the
    /// dashboard lamps, the message strip with its history, the redraw and PIT controls, the hand of cards and the separate
    /// GO pedal. RRWorld builds two: one in the cockpit (view 1) and one for the overhead view. The face is laid out in a
    /// 1000x500 design space (RRTutorialPage's focus rects use it); on screen it sits at the bottom centre of the 1920x1080
    /// UI, and the wheel's plane (`assembly`, with a "Card symbol N" per hand card) holds the same layout in metres.
    /// Clicks arrive as screen points (CleanClick, HandleWheelEvent) or wheel-plane points (Hit) and end in one place (Act).
    /// </summary>
    public class RRWheelScreen : MonoBehaviour
    {
        /// <summary>
        /// True for the overhead-view wheel, false for the cockpit one.
        /// </summary>
        public bool overlay;
        public Transform assembly;
        public Camera displayCamera;
        RRGame game;
        float historyScroll;
        /// <summary>
        /// One plane object per hand slot. The list grows with the hand, and surplus objects are
        /// hidden, not destroyed, when the hand shrinks.
        /// </summary>
        readonly List<Transform> symbols = new List<Transform>();

        // Design space -> wheel plane: 1250 design units a metre, the plane's origin at the design point (500, 480).
        const float UnitsPerMetre = 1250, OriginY = 480;
        // The face's place in the 1920x1080 UI, and the layout of its parts (design space, y down).
        static readonly Rect Face = new Rect(460, 580, 1000, 500);
        static readonly Rect Speed = new Rect(397, 98, 212, 87), Grip = new Rect(193, 92, 137, 48), Battery = new Rect(193, 140, 137, 47);
        static readonly Rect Tank = new Rect(675, 92, 133, 94), Lamps = new Rect(610, 105, 62, 80), Fuel = new Rect(812, 100, 130, 78);
        static readonly Rect Refresh = new Rect(36, 220, 92, 92), PitButton = new Rect(865, 220, 92, 92), Pedal = new Rect(1030, 280, 130, 300);
        /// <summary>
        /// History starts above the face (y -300) and ends at 178, just above the message strip at
        /// 188.
        /// </summary>
        static readonly Rect Hand = new Rect(215, 225, 570, 190), Status = new Rect(190, 425, 620, 30), History = new Rect(170, -300, 660, 478);
        /// <summary>
        /// Five 110-wide cards share the 570-wide hand in 114-unit steps. A raised card is 192.5 x
        /// 332.5 and centred on y 142, so its top, at -24.25, rises above the face.
        /// </summary>
        const float CardWidth = 110, RaisedScale = 1.75f, RaisedCentreY = 142;

        /// <summary>The message strip, in the 1000-wide design space (scale by CleanBounds.width / 1000).</summary>
        public static Rect MessageReadoutBounds => new Rect(190, 188, 620, 26);

        public void Build(RRGame owner, Transform car, bool overlayWheel)
        {
            game = owner; overlay = overlayWheel;
            // The cockpit wheel rides in the car in front of the driver; the overhead one stays on its own stage below the world.
            if (!overlay) { transform.SetParent(car, false); transform.localPosition = new Vector3(0, .72f, .62f); }
            else transform.localPosition = new Vector3(0, -500, 0);
            // The camera's culling mask and every child object use this layer, which keeps the two
            // wheels apart.
            gameObject.layer = overlay ? 10 : 9;
            assembly = new GameObject("Wheel face") { layer = gameObject.layer }.transform;
            assembly.SetParent(transform, false);
            displayCamera = new GameObject("Wheel display camera") { layer = gameObject.layer }.AddComponent<Camera>();
            displayCamera.transform.SetParent(transform, false);
            displayCamera.orthographic = true; displayCamera.nearClipPlane = .01f; displayCamera.farClipPlane = 10;
            displayCamera.cullingMask = 1 << gameObject.layer;
            displayCamera.enabled = false; // the face is drawn in the UI pass; the camera maps screen and plane
            // Places the symbols and camera at once. It returns early until the race is live.
            LateUpdate();
        }

        /// <summary>
        /// Racer 0 is the player.
        /// </summary>
        Racer Me => game.sim.state.racers[0];
        bool Live => game != null && game.sim != null && game.world != null && game.screen == "race";
        /// <summary>
        /// Each wheel shows only in its own view. After the player finishes, only the tutorial
        /// keeps it.
        /// </summary>
        bool Visible => Live && (overlay ? game.world.view != 1 : game.world.view == 1) && !game.world.ceremony && !game.tutorialExample
            && (Me.finished == 0 || game.sim.state.tutorial);

        // ---- coordinates ----
        float PixelsPerUnit => CleanBounds.width / 1000f;
        /// <summary>
        /// At 1920x1080 the face sits at (460, 580) with one pixel per unit, so screen (960, 700)
        /// maps to design (500, 120).
        /// </summary>
        Vector2 ToDesign(Vector2 screen) => (screen - CleanBounds.position) / PixelsPerUnit;
        Rect ToScreen(Rect d) => new Rect(CleanBounds.x + d.x * PixelsPerUnit, CleanBounds.y + d.y * PixelsPerUnit, d.width * PixelsPerUnit, d.height * PixelsPerUnit);
        /// <summary>
        /// Design y runs down and plane y runs up. Design (500, 480) is the plane origin, and
        /// design (500, 0) is 0.384 m above it.
        /// </summary>
        static Vector3 ToPlane(Vector2 d) => new Vector3((d.x - 500) / UnitsPerMetre, (OriginY - d.y) / UnitsPerMetre, 0);
        static Vector2 FromPlane(Vector2 local) => new Vector2(500 + local.x * UnitsPerMetre, OriginY - local.y * UnitsPerMetre);

        /// <summary>The face on screen, in GUI pixels (y down); its lower part may run off the bottom of the screen.</summary>
        public Rect CleanBounds
        {
            get
            {
                // One uniform scale fits 1920x1080 into the screen, centred, with bars on the
                // longer side. At 2560x1080, s is 1 and the face moves right by 320.
                float s = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f);
                Vector2 offset = new Vector2((Screen.width - 1920 * s) / 2, (Screen.height - 1080 * s) / 2);
                return new Rect(offset.x + Face.x * s, offset.y + Face.y * s, Face.width * s, Face.height * s);
            }
        }
        public Rect HistoryPixelBounds => ToScreen(History);
        public float HistoryScroll => historyScroll;
        /// <summary>The GO pedal beside the wheel, in GUI pixels; it runs below the bottom of the screen.</summary>
        public Rect PedalBounds => ToScreen(Pedal);
        /// <summary>
        /// Passes raised, so the selected card reports its enlarged rect.
        /// </summary>
        public Rect HandCardBounds(int index) => ToScreen(CardRect(index, true));

        // Card `index` of the hand: its slot, or (raised) the enlarged card lifted above the hand.
        Rect CardRect(int index, bool raised)
        {
            // With no live race, five cards are assumed.
            int n = Live ? Me.hand.Count : 5;
            // Up to five cards get fixed 114-wide slots centred in the hand. More cards are
            // squeezed so the last one ends at the right edge: seven cards step by about 76.7 and
            // overlap by about 33.
            float step = n <= 5 ? Hand.width / 5 : (Hand.width - CardWidth) / Mathf.Max(1, n - 1);
            float x = n <= 5 ? Hand.x + (Hand.width - step * n) / 2 + index * step + (step - CardWidth) / 2 : Hand.x + index * step;
            var slot = new Rect(x, Hand.y, CardWidth, Hand.height);
            if (!raised || !Live || game.selectedCard != index) return slot;
            float w = CardWidth * RaisedScale, h = Hand.height * RaisedScale;
            // The raised card is kept inside the face horizontally.
            return new Rect(Mathf.Clamp(slot.center.x - w / 2, 0, 1000 - w), RaisedCentreY - h / 2, w, h);
        }
        // The part of card `index` that later cards leave uncovered.
        Rect VisibleCard(int index)
        {
            var r = CardRect(index, false);
            // A card is cut at the next card's left edge because later cards are drawn over it.
            // With five or fewer cards nothing is cut.
            return index + 1 < Me.hand.Count ? Rect.MinMaxRect(r.x, r.y, Mathf.Min(r.xMax, CardRect(index + 1, false).x), r.yMax) : r;
        }
        int CardAt(Vector2 d)
        {
            // The raised card is drawn on top, so it is tested first. The index is checked because
            // the hand may have shrunk since the card was selected.
            if (game.selectedCard >= 0 && game.selectedCard < Me.hand.Count && CardRect(game.selectedCard, true).Contains(d)) return game.selectedCard;
            // Goes from last to first, matching the draw order in which later cards cover earlier
            // ones.
            for (int i = Me.hand.Count - 1; i >= 0; i--) if (CardRect(i, false).Contains(d)) return i;
            return -1;
        }
        /// <summary>
        /// Treats the button as round with a radius of half its width, which holds because Refresh
        /// and PitButton are square.
        /// </summary>
        static bool InCircle(Rect r, Vector2 d) => Vector2.Distance(r.center, d) <= r.width / 2;

        // ---- input ----
        public void CleanClick(Vector2 point, int button = 0) { Act(ToDesign(point), button); }
        public void Hit(Vector2 local, int button) { Act(FromPlane(local), button); }

        public void HandleWheelEvent(Event e)
        {
            if (!Live) return;
            // The event is used only when the wheel took it, so other GUI still receives the rest.
            if (e.type == EventType.MouseDown) { if (Act(ToDesign(e.mousePosition), e.button)) e.Use(); }
            else if (e.type == EventType.ScrollWheel && game.wheelHistoryOpen)
            {
                // Scrolls 10 design units per wheel step, kept within the list height less the
                // 428-unit view that DrawHistory shows.
                historyScroll = Mathf.Clamp(historyScroll + e.delta.y * 10, 0, Mathf.Max(0, HistoryHeight() - (History.height - 50)));
                e.Use();
            }
        }

        // One click on the face (design space). True when the wheel took it.
        bool Act(Vector2 d, int button)
        {
            if (!Live) return false;
            // While the history is open, any click just closes it.
            if (game.wheelHistoryOpen) { game.wheelHistoryOpen = false; return true; }
            // The message strip lies over the hand (and a raised card), then the cards over the rest.
            if (button == 0 && MessageReadoutBounds.Contains(d)) { game.wheelHistoryOpen = true; historyScroll = 0; return true; }
            int card = CardAt(d);
            // Right-click toggles keep. Any other button selects the card.
            if (card >= 0) { if (button == 1) game.ToggleKeepCard(card); else game.SelectCard(card); return true; }
            if (button == 0)
            {
                // The pedal lies right of the face (x 1030), so it is checked against its own
                // rect.
                if (Pedal.Contains(d)) { game.Resolve(); return true; }
                if (InCircle(Refresh, d)) { game.RefreshHand(); return true; }
                if (InCircle(PitButton, d)) { game.Pit(); return true; }
                if (Tank.Contains(d)) { game.OpenCardPool(); return true; }
            }
            game.selectedCard = -1; // an empty click lowers the raised card
            // Clicks inside the face count as taken even when they hit nothing, so they do not
            // reach the world. Clicks outside it pass on but still lower the card.
            return new Rect(0, 0, 1000, 500).Contains(d);
        }

        // ---- the wheel plane and its camera ----
        void LateUpdate()
        {
            if (!Live || assembly == null) return;
            for (int i = 0; i < Me.hand.Count; i++)
            {
                if (symbols.Count <= i)
                {
                    var symbol = new GameObject("Card symbol " + i) { layer = gameObject.layer }.transform;
                    symbol.SetParent(assembly, false); symbols.Add(symbol);
                }
                var r = CardRect(i, true); bool raised = game.selectedCard == i;
                symbols[i].gameObject.SetActive(true);
                // The camera sits on the negative-z side, so the raised card at -0.05 lies in
                // front of the others at -0.01.
                symbols[i].localPosition = ToPlane(r.center) + new Vector3(0, 0, raised ? -.05f : -.01f);
                // The symbol matches its card's size in metres.
                symbols[i].localScale = new Vector3(r.width / UnitsPerMetre, r.height / UnitsPerMetre, 1);
            }
            for (int i = Me.hand.Count; i < symbols.Count; i++) symbols[i].gameObject.SetActive(false);
            // An orthographic camera facing the plane, placed so that the plane's design space lands on CleanBounds.
            float metre = assembly.lossyScale.y / UnitsPerMetre;
            displayCamera.transform.rotation = assembly.rotation;
            // Half the screen height in world units, so one design unit on the plane covers as
            // many pixels as it does on CleanBounds.
            displayCamera.orthographicSize = Screen.height / 2f / PixelsPerUnit * metre;
            // The design point under the screen centre. At 1920x1080 that is (500, -40).
            var centre = ToDesign(new Vector2(Screen.width / 2f, Screen.height / 2f));
            // The camera is backed off two plane-local units. A far plane of 4 times the scale
            // plus 1 keeps the plane inside the clip range.
            displayCamera.transform.position = assembly.TransformPoint(ToPlane(centre)) - assembly.forward * 2 * assembly.lossyScale.z;
            displayCamera.farClipPlane = 4 * assembly.lossyScale.z + 1;
        }

        // ---- drawing ----
        GUIStyle text;
        /// <summary>
        /// Returns one shared style that every call changes, so use the result before calling Style
        /// again.
        /// </summary>
        GUIStyle Style(int size, Color colour, TextAnchor anchor = TextAnchor.MiddleCenter, bool bold = true)
        {
            // GUI.skin can only be read during OnGUI, so the style is built lazily.
            if (text == null) text = new GUIStyle(GUI.skin.label) { wordWrap = true };
            text.fontSize = size; text.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal; text.alignment = anchor; text.normal.textColor = colour;
            return text;
        }
        static void Fill(Rect r, Color c) { var old = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old; }

        /// <summary>
        /// Must measure exactly as DrawHistory does (size 20, width less 40, gap 8), or scrolling
        /// stops short or overruns.
        /// </summary>
        float HistoryHeight()
        {
            float height = 0;
            foreach (var entry in game.sim.driverMessages.History)
                height += Style(20, Color.white, TextAnchor.UpperLeft, false).CalcHeight(new GUIContent("TURN " + entry.turn + " · " + entry.text), History.width - 40) + 8;
            return height;
        }

        void OnGUI()
        {
            if (!Visible) return;
            bool open = game.modal == "" && !game.paused;
            var e = Event.current;
            // Input is handled on every non-repaint event, and only when no modal is up and the
            // game is not paused. Drawing happens only on Repaint, so the GUI.Buttons below never
            // report clicks. They only draw and give tooltips, and Act does the clicking.
            if (e.type != EventType.Repaint) { if (open) HandleWheelEvent(e); return; }
            var oldMatrix = GUI.matrix; var oldEnabled = GUI.enabled;
            Rect bounds = CleanBounds;
            // From here on everything is drawn in design units. The matrix and enabled state are
            // restored at the end.
            GUI.matrix = Matrix4x4.TRS(new Vector3(bounds.x, bounds.y, 0), Quaternion.identity, new Vector3(PixelsPerUnit, PixelsPerUnit, 1));
            GUI.enabled = open;
            Color cyan = new Color(.25f, .9f, 1f), dim = new Color(.35f, .45f, .48f), lime = new Color(.55f, 1f, .35f), amber = new Color(1f, .69f, .2f);
            var me = Me; var sim = game.sim;
            Fill(new Rect(0, 40, 1000, 460), new Color(.03f, .05f, .06f, .92f));
            Fill(new Rect(180, 80, 640, 120), new Color(.01f, .02f, .025f, .95f));
            // Readouts: speed (with the grip bonus), grip, battery, fuel or card uses.
            GUI.Label(new Rect(Speed.x, Speed.y, Speed.width, 60), Mathf.RoundToInt(sim.Effective(me)).ToString(), Style(52, Color.white));
            GUI.Label(new Rect(Speed.x, Speed.y + 60, Speed.width, 27), "km/h", Style(18, dim));
            float grip = RaceSimulation.GripFraction(me);
            Fill(new Rect(Grip.x, Grip.y + 30, Grip.width, 12), dim); Fill(new Rect(Grip.x, Grip.y + 30, Grip.width * grip, 12), cyan);
            GUI.Label(new Rect(Grip.x, Grip.y, Grip.width, 28), "GRIP " + RaceSimulation.GripText(me), Style(18, Color.white));
            // Five lamps 28 apart. Energy above five lights all of them.
            for (int i = 0; i < 5; i++) Fill(new Rect(Battery.x + i * 28, Battery.y + 30, 22, 12), i < me.energy ? lime : dim);
            GUI.Label(new Rect(Battery.x, Battery.y, Battery.width, 28), "BATTERY " + me.energy + " / 5", Style(18, lime));
            // The same bar shows card uses when StintBattery is on, and fuel otherwise.
            float left = sim.StintBattery ? RRStintCards.Fraction(me) : RaceSimulation.FuelFraction(me.fuel);
            Fill(new Rect(Fuel.x, Fuel.y + 40, Fuel.width, 12), dim); Fill(new Rect(Fuel.x, Fuel.y + 40, Fuel.width * left, 12), amber);
            GUI.Label(new Rect(Fuel.x, Fuel.y, Fuel.width, 36), (sim.StintBattery ? "CARD USES " : "FUEL ") + Mathf.RoundToInt(left * 100) + "%", Style(18, Color.white));
            // Lamps: lit while an effect is armed.
            var lamps = new[] {
                ("MIRACLE", overlay ? me.miracle : game.MiracleHaloArmed), ("RHYTHM", me.rhythm),
                ("PIT PREP", me.pitPrepared), ("SERVICE KIT", me.serviceKit) };
            for (int i = 0; i < lamps.Length; i++)
            {
                var r = new Rect(Lamps.x, Lamps.y + i * 20, Lamps.width, 18);
                Fill(new Rect(r.x, r.y + 4, 10, 10), lamps[i].Item2 ? amber : dim);
                GUI.Label(new Rect(r.x + 12, r.y, r.width - 12, r.height), (lamps[i].Item2 ? "● " : "○ ") + lamps[i].Item1, Style(10, lamps[i].Item2 ? Color.white : dim, TextAnchor.MiddleLeft));
            }
            // The tank opens only with stint cards. The previous enabled state is put back
            // afterwards.
            bool enabled = GUI.enabled; GUI.enabled = open && sim.StintCards;
            GUI.Button(Tank, new GUIContent("CARD TANK", "Open the card tank"), Style(18, cyan));
            GUI.enabled = enabled;
            // REFRESH (lit while a redraw is possible) and PIT (lit while a stop is requested).
            bool refresh = game.RefreshArmed;
            Fill(Refresh, refresh ? new Color(0, .45f, .55f) : new Color(.08f, .1f, .11f));
            GUI.Button(Refresh, new GUIContent("⟳ REFRESH", refresh ? "Redraw ready (F)" : "Redraw unavailable"), Style(15, refresh ? Color.white : dim));
            Fill(PitButton, me.pitArmed ? new Color(.6f, .4f, 0) : new Color(.08f, .1f, .11f));
            GUI.Button(PitButton, new GUIContent("PIT", me.pitArmed ? "Pit requested (P)" : "Request a pit stop (P)"), Style(26, me.pitArmed ? Color.white : cyan));
            // The hand: later cards lie over earlier ones; the raised card over all.
            for (int i = 0; i < me.hand.Count; i++) if (i != game.selectedCard) DrawCard(i, false);
            // The raised card is drawn last so it covers the hand. The index check guards against
            // a hand that has shrunk.
            if (game.selectedCard >= 0 && game.selectedCard < me.hand.Count) DrawCard(game.selectedCard, true);
            // The message strip (click it for the history) and the status line.
            int priority; string status = sim.WheelStatus();
            string message = sim.driverMessages.Read(Time.realtimeSinceStartup, "", status, out priority);
            Fill(MessageReadoutBounds, new Color(0, .1f, .13f, .95f));
            // Messages of priority 2 and above are amber and bold.
            GUI.Button(MessageReadoutBounds, new GUIContent(message, "Message history"), Style(15, priority >= 2 ? amber : Color.white, TextAnchor.MiddleCenter, priority >= 2));
            // The status is shown separately only when the strip is showing something else.
            if (message != status) GUI.Label(Status, status, Style(15, dim));
            // The GO pedal.
            Fill(Pedal, game.busy ? new Color(.1f, .15f, .1f) : new Color(.05f, .35f, .12f));
            GUI.Button(new Rect(Pedal.x, Pedal.y, Pedal.width, 140), new GUIContent("GO", "Resolve the turn (Space)"), Style(40, Color.white));
            // Drawn last so the history covers everything else.
            if (game.wheelHistoryOpen) DrawHistory();
            GUI.matrix = oldMatrix; GUI.enabled = oldEnabled;
        }

        void DrawCard(int index, bool raised)
        {
            string token = Me.hand[index];
            var r = CardRect(index, raised);
            RRCardPainter.Shared.Draw(r, Catalog.Card(token), raised, Me.lockIndex == index);
            // A card costing more than the battery holds is dimmed.
            if (game.sim.CardCost(Me, token) > Me.energy) RRCardPainter.Shared.Dim(r);
            // The button covers only the uncovered part of the card, so the tooltip follows the
            // card under the pointer.
            GUI.Button(raised ? r : VisibleCard(index), new GUIContent(RRStintCards.Name(token), raised ? "Click again to play; right-click to keep" : "Card " + (index + 1)), GUIStyle.none);
        }

        void DrawHistory()
        {
            Fill(History, new Color(.01f, .03f, .04f, .97f));
            GUI.Label(new Rect(History.x + 20, History.y + 8, History.width - 40, 34), "MESSAGE HISTORY · wheel scrolls · click closes", Style(17, new Color(.25f, .9f, 1f), TextAnchor.MiddleLeft));
            // The group clips entries to the 428-high view. The newest entries come first.
            GUI.BeginGroup(new Rect(History.x + 20, History.y + 46, History.width - 40, History.height - 50));
            float y = -historyScroll;
            for (int i = game.sim.driverMessages.History.Count - 1; i >= 0; i--)
            {
                var entry = game.sim.driverMessages.History[i];
                var content = new GUIContent("TURN " + entry.turn + " · " + entry.text);
                var style = Style(20, entry.priority >= 2 ? new Color(1f, .69f, .2f) : Color.white, TextAnchor.UpperLeft, false);
                float h = style.CalcHeight(content, History.width - 40);
                // Every entry is measured so y advances, but only entries crossing the view are
                // drawn.
                if (y + h > 0 && y < History.height - 50) GUI.Label(new Rect(0, y, History.width - 40, h), content, style);
                y += h + 8;
            }
            GUI.EndGroup();
        }
    }
}
