/*
 * Immediate-mode GUI screens for the racing game and its fantasy league. The guide viewer, the
 * card pool and the card-choice modal read the running race simulation. The fantasy console edits
 * a driver and constructor lineup and a boost chip that can be dragged between cards. Screens
 * switch through the shared `modal` string. Scroll offsets, the risk preview and the drag state
 * live in fields, so they carry over from one GUI pass to the next. The chip drag spans passes:
 * `DrawChip` sets `chipHeld` on mouse-down, and `FantasyUI` draws the held chip and resolves the
 * drop on a later mouse-up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
public partial class RRGame : MonoBehaviour
{
    /// <summary>
    /// Draws one guide page full screen. If no picture is loaded, it switches the modal to "RULES"
    /// and draws nothing in this pass.
    /// </summary>
    private void DrivingGuideUI()
    {
        if (guidePicture == null)
        {
            modal = "RULES";
            return;
        }
        GUI.DrawTexture(new Rect(0, 0, 1920, 1080), guidePicture, ScaleMode.ScaleToFit);
        // The arrows are enabled only while the index stays within 0 to `guideFiles.Length - 1`,
        // so paging cannot run past either end.
        if (Button(new Rect(55, 1035, 90, 38), "←", guideIndex > 0)) ChangeGuidePage(-1);
        if (Button(new Rect(1775, 1035, 90, 38), "→", guideIndex + 1 < guideFiles.Length)) ChangeGuidePage(1);
        // The counter is 1-based: with `guideIndex` 0 and three files it reads "1 / 3".
        Text(new Rect(805, 1038, 310, 33), (guideIndex + 1) + " / " + guideFiles.Length, 19, new Color(.04f, .09f, .11f), true);
        if (Button(new Rect(1580, 1035, 165, 38), "CLOSE", true)) CloseGuide();
    }

    /// <summary>
    /// Opens the pool only when stint cards are in use and no busy, paused or other modal state
    /// blocks it. It resets the selection and scroll so the view starts at the top.
    /// </summary>
    public void OpenCardPool()
    {
        if (sim == null || !sim.StintCards || busy || paused || modal != "") return;
        selectedCard = -1;
        poolScroll = Vector2.zero;
        modal = "CARD POOL";
    }

    /// <summary>
    /// The stack key joins name and maximum uses, so same-named copies with different maximums form
    /// separate stacks.
    /// </summary>
    public static string PoolGroup(string token)
    {
        return RRStintCards.Name(token) + ":" + RRStintCards.Maximum(token);
    }

    /// <summary>
    /// Builds one `PoolCopy` for each non-obstacle token in the deck, hand and discard, each
    /// labelled with where it sits. It groups the copies into stacks, sorted by catalog category
    /// and then by name, and draws them five per row inside a scroll view.
    /// </summary>
    private void CardPoolUI()
    {
        var me = sim.state.racers[0];
        var copies = new List<PoolCopy>();
        copies.AddRange(me.deck.Where(t => !RRObstacles.Is(t)).Select(
            t => new PoolCopy { token = t, state = "DRAW" }
        ));
        // HELD is decided by comparing tokens, so every hand copy whose token equals the locked
        // card's token shows HELD, not just the one at `lockIndex`.
        copies.AddRange(me.hand.Where(t => !RRObstacles.Is(t)).Select(
            t => new PoolCopy { token = t, state = me.lockIndex >= 0 && me.hand[me.lockIndex] == t ? "HELD" : "HAND" }
        ));
        copies.AddRange(me.discard.Where(t => !RRObstacles.Is(t)).Select(
            t => new PoolCopy { token = t, state = "RECYCLE" }
        ));
        // Copies with no remaining uses are dropped before grouping, so they never appear as
        // stacks.
        var groups = copies.Where(t => RRStintCards.Remaining(t.token) > 0)
            .GroupBy(t => PoolGroup(t.token))
            .OrderBy(g => Catalog.Card(g.First().token).Category)
            .ThenBy(g => RRStintCards.Name(g.First().token)).ToList();
        Rect(new Rect(0, 0, 1920, 1080), new Color(0, 0, 0, .65f));
        MachinedPanel(new Rect(135, 55, 1650, 970));
        Text(new Rect(180, 85, 1370, 55), "YOUR CARD TANK", 35, Color.white);
        if (Button(new Rect(1575, 85, 150, 50), "CLOSE", true)) { modal = ""; return; }
        // These counts include copies with zero remaining uses, so they can exceed what the stacks
        // below show.
        Text(new Rect(180, 155, 1500, 50), me.deck.Count(t => !RRObstacles.Is(t)) + " in draw · "
            + me.hand.Count(t => !RRObstacles.Is(t)) + " in hand · " +
            me.discard.Count(t => !RRObstacles.Is(t)) + " waiting to recycle · "
            + me.exhausted.Count + " spent", 22, Color.cyan);
        Text(new Rect(180, 215, 1500, 60),
            "Bright = draw pile. Dim = already dealt. Each exposed top belongs to one copy; filled punches are uses left. Stacks do not reveal draw order.",
            21);
        // Pre-computes the content height. Each row of five stacks takes 315 px plus 24 px for
        // each extra copy in its tallest stack. For example, stacks of 1, 3 and 2 give 315 + 2 ×
        // 24 = 363.
        float height = 0;
        for (int page = 0; page * 5 < groups.Count; page++)
            height += 315 + groups.Skip(page * 5).Take(5).Max(
                g => g.Count() - 1
            ) * 24;
        // The content is at least 630 px tall, so a short pool still fills the 645 px viewport.
        poolScroll = GUI.BeginScrollView(new Rect(180, 300, 1540, 645), poolScroll,
            new Rect(0, 0, 1500, Mathf.Max(630, height)));
        float y = 0;
        for (int page = 0; page * 5 < groups.Count; page++)
        {
            var visible = groups.Skip(page * 5).Take(5).ToList();
            // Each stack orders its copies DRAW, then RECYCLE, then HAND/HELD, with fewer
            // remaining uses first within a state. The first copy supplies the title and the
            // ×count.
            for (int index = 0; index < visible.Count; index++)
            {
                // Duplicate copies sit behind the current top.
                var ordered = visible[index].OrderBy(v => v.state == "DRAW" ? 0 : v.state == "RECYCLE" ? 1 : 2)
                    .ThenBy(v => RRStintCards.Remaining(v.token)).ToList();
                float x = index * 300;
                Text(new Rect(x + 3, y, 280, 38), RRCardPainter.Title(Catalog.Card(ordered[0].token))
                    .Replace("\n", " ") + " ×" + ordered.Count, 20, null, true);
                for (int layer = 0; layer < ordered.Count; layer++)
                {
                    var copy = ordered[layer];
                    // Each layer sits 24 px lower than the one before, and odd layers shift 3 px
                    // right, which gives a staggered stack.
                    var r = new Rect(x + 35 + (layer % 2) * 3, y + 47 + layer * 24, 155, 250);
                    CardFace(r, copy.token, false, true);
                    // Only draw-pile copies keep full brightness, which matches the bright/dim
                    // legend above.
                    if (copy.state != "DRAW") RRCardPainter.Shared.Dim(r);
                    Text(new Rect(x + 202, r.y + 2, 92, 22), copy.state, 12,
                        copy.state == "DRAW" ? Color.cyan : new Color(.65f, .73f, .75f));
                }
            }
            // This uses the same row formula as the height pre-pass. The two must stay in step or
            // rows get clipped.
            y += 315 + visible.Max(
                g => g.Count() - 1
            ) * 24;
        }
        GUI.EndScrollView();
        Text(new Rect(180, 968, 1510, 35),
            "Scroll to inspect every copy. Escape or CLOSE returns to racing. Completed pit service restores ordinary uses; gold race-only cards stay spent.", 18);
    }

    /// <summary>
    /// Resolves the local racer's pending choice. Obstacle choices go to their own screen. Risk
    /// Assessment opens a sandbox preview; every other choice is picked from a card grid.
    /// </summary>
    private void CardChoiceUI()
    {
        var me = sim.state.racers[0];
        if (RRObstacles.Is(me.pendingChoice)) { ObstacleChoiceUI(); return; }
        MachinedPanel(new Rect(260, 160, 1400, 730));
        Text(new Rect(300, 185, 1300, 55), me.pendingChoice.ToUpperInvariant(), 30);
        if (me.pendingChoice == "Risk Assessment")
        {
            if (riskPreview == null)
            {
                // A JSON round trip gives a separate copy of the race state, so plays in the
                // preview leave `sim.state` untouched. The pending choice is cleared on the copy
                // only.
                var copy = JsonUtility.FromJson<RaceSave>(JsonUtility.ToJson(sim.state));
                copy.racers[0].pendingChoice = "";
                // The preview is kept across passes until RESET or RETURN sets it back to null.
                riskPreview = new RaceSimulation(copy);
                riskOutcome = "Try a sequence, then preview one GO. Your real hand and resources stay unchanged.";
            }
            var mine = riskPreview.state.racers[0];
            Text(new Rect(300, 250, 1300, 60), riskOutcome, 22);
            Text(new Rect(300, 315, 1300, 40),
                "Speed " + riskPreview.Effective(mine).ToString("F0") +
                " · Grip " + RaceSimulation.GripText(mine) + " · Battery " +
                mine.energy + (riskPreview.StintBattery ? " · Card uses " +
                    Mathf.RoundToInt(RRStintCards.Fraction(mine) * 100) + "%" :
                    " · Fuel " + mine.fuel.ToString("F0")), 22);
            for (int i = 0; i < mine.hand.Count; i++)
            {
                string token = mine.hand[i];
                var r = new Rect(310 + i % 5 * 260, 390 + i / 5 * 60, 250, 52);
                // A card is playable only while the outcome text still begins with "Try", that is,
                // before a preview GO. It also must not be Risk Assessment or one of the listed
                // choice-opening base cards, and `Blocked` must return an empty string for it.
                if (Button(r, token, riskOutcome.StartsWith("Try") &&
                    token != "Risk Assessment" &&
                        !new[] { "Engineer Call", "Commitment", "Switch Plan", "Service Kit" }
                            .Contains(Catalog.BaseCardName(token)) &&
                        riskPreview.Blocked(mine, token) == ""))
                    riskPreview.Play(mine, i);
            }
            if (Button(new Rect(320, 765, 360, 65), "PREVIEW GO", riskOutcome.StartsWith("Try")))
            {
                // Once the outcome text is replaced below, it no longer starts with "Try", which
                // disables the card buttons and PREVIEW GO until reset.
                riskPreview.Step(0.5f, !OnlineRace);
                // Movement is preview position minus real position: 1240 − 1100 gives "140 m".
                // Status is shown in order of precedence: DNF, then off track, then pit, then the
                // last corner.
                riskOutcome = "Projected movement " + (mine.pos - me.pos).ToString("F0") +
                    " m · " + (mine.dnf ? "DNF" : mine.off ? "OFF TRACK" :
                    mine.pit > 0 ? "PIT" : mine.lastCorner) +
                    ". Projection uses current rivals' plans.";
            }
            // Nulling the preview makes the next pass rebuild it from the current real state.
            if (Button(new Rect(700, 765, 360, 65), "RESET PREVIEW", true)) { riskPreview = null; riskOutcome = ""; }
            if (Button(new Rect(1080, 765, 510, 65), "RETURN TO PLANNING", true))
            {
                // Online, the server is told with index 0. Either way, the local choice and modal
                // are cleared and the race is saved.
                if (OnlineRace)
                {
                    online.Send(new OnlineRequest { op = "choose", index = 0 });
                }
                me.pendingChoice = ""; riskPreview = null; modal = ""; SaveRace();
            }
            return;
        }
        // The instruction text depends on the choice name. Any unrecognised name falls through to
        // the replace-a-card text.
        Text(new Rect(300, 250, 1300, 70), me.pendingChoice == "Service Kit"
            ? (sim.StintCards ? "Restore one use to an exhausted ordinary copy. It returns to the discard pile for the next shuffle. Once-per-race cards are excluded." : "Choose one exhausted card to restore at your next planned pit. Strict once-per-race cards are excluded.") : me.pendingChoice == "Engineer Call" ? "Choose an eligible card from the top three. The others keep their order; a second obstacle waits." : me.pendingChoice == "Commitment" ? "Choose a card to keep for next turn at one less battery. It cannot be played this turn." : "Choose an ordinary card to replace. Obstacles cannot be discarded.", 23);
        // Online races take the eligible cards from the server view; local races compute them from
        // the simulation.
        List<string> cards = OnlineRace ? online.view.choiceCards : sim.ChoiceCards(me);
        // The grid has seven columns of 280 px rows, with a 380 px minimum. Nine cards give
        // ceil(9/7) = 2 rows, which is 560 px.
        cardChoiceScroll = GUI.BeginScrollView(new Rect(300, 340, 1300, 390), cardChoiceScroll,
            new Rect(0, 0, 1260, Mathf.Max(380, Mathf.Ceil(cards.Count / 7f) * 280)));
        for (int i = 0; i < cards.Count; i++)
        {
            Rect r = new Rect(i % 7 * 180 + 12, i / 7 * 280, 155, 250);
            // An invisible button covers each card face. The chosen list index is sent or applied,
            // and `break` stops drawing once the modal has closed.
            CardFace(r, cards[i], false, true); if (GUI.Button(r, GUIContent.none, GUIStyle.none))
            { if (OnlineRace) {
                    online.Send(new OnlineRequest { op = "choose", index = i });
                } else { sim.ChooseCard(me, i); } modal = ""; SaveRace(); break; }
        }
        GUI.EndScrollView();
        // With no eligible cards, this is the only way out. It clears the choice the same way a
        // pick does.
        if (cards.Count == 0 && Button(new Rect(600, 780, 700, 60), "CONTINUE — NO ELIGIBLE CARDS", true)) { if (OnlineRace) { online.Send(new OnlineRequest { op = "choose", index = 0 }); } me.pendingChoice = ""; modal = ""; SaveRace(); }
    }

    /// <summary>
    /// Caches loaded textures by id. A failed load stores null under the id, so that id is never
    /// reloaded.
    /// </summary>
    private Texture2D Photo(string id)
    {
        if (!photos.ContainsKey(id))
            photos[id] = Resources.Load<Texture2D>("Fantasy/" + id);
        return photos[id];
    }

    /// <summary>
    /// Shows a sign-in panel until both a token and a profile exist. Otherwise it shows the team
    /// console, in either an editing layout or a viewing layout.
    /// </summary>
    private void FantasyUI()
    {
        Background("fantasy-console-v2");
        if (fantasy.token == "" || fantasy.profile.Count == 0)
        {
            Panel(new Rect(510, 240, 900, 560));
            Text(new Rect(570, 280, 780, 90), "ROGUE RACING FANTASY LEAGUE", 34, null, true);
            Text(new Rect(570, 410, 780, 150), fantasy.notice, 24, null, true);
            if (Button(new Rect(650, 610, 620, 70), fantasy.busy ? "WAITING FOR SIGN-IN…" : "SIGN IN / CREATE ACCOUNT", !fantasy.busy)) fantasy.StartLogin();
            if (Button(new Rect(650, 710, 620, 55), "← GARAGE", true)) Go("modes");
            return;
        }

        // Console header: team and live price.
        Panel(new Rect(200, 45, 1520, 195));
        // `editing` is read once per pass, so pressing TRANSFER shows the editing layout from the
        // next pass on.
        bool editing = fantasy.editing;
        Text(new Rect(235, 65, 1000, 60), fantasy.created ? fantasy.teamName.ToUpper() : "CREATE YOUR TEAM", 34, null);
        Text(new Rect(1340, 75, 330, 50), "$" + fantasy.Cost + "m / $100m", 30, null, true);
        // The team name can be typed only while creating a team, with at most 32 characters.
        if (editing && !fantasy.created) fantasy.teamName = GUI.TextField(new Rect(235, 135, 850, 47), fantasy.teamName, 32);
        else Text(new Rect(235, 139, 900, 60), "ROUND " + Json.Num(fantasy.Weekend, "round", 1) + " · " + (fantasy.Locked ? "LOCKED" : "PLANNING OPEN"), 24);
        Text(new Rect(1335, 145, 340, 60), "SEASON TOTAL\n" + Json.Num(fantasy.profile, "total", 0) + " PTS", 21, null, true);
        if (Button(new Rect(1740, 65, 155, 55), "SIGN OUT", !fantasy.busy)) fantasy.SignOut();

        Panel(new Rect(200, 265, 1070, 360));
        Panel(new Rect(1300, 265, 420, 360));
        Text(new Rect(235, 278, 1000, 40), "DRIVERS", 22, null, true);
        Text(new Rect(1315, 278, 390, 40), "CONSTRUCTORS", 22, null, true);
        // Maps each filled driver slot to its rectangle. These are the only drop targets for the
        // chip; constructor cards are not added.
        var cards = new Dictionary<string, Rect>();
        for (int i = 0; i < 5; i++)
        {
            string id = i < fantasy.drivers.Count ? fantasy.drivers[i] : "";
            var r = new Rect(235 + i * 200, 330, 185, 265);
            FantasyCard(r, id, "DRIVER " + (i + 1));
            if (id != "")
            {
                cards[id] = r;
                // While editing, a left click on a driver removes it. The exception is a click on
                // that driver's own boost chip, which is left for `DrawChip` to start a drag.
                // Removing the boosted driver also clears the boost.
                if (editing && Event.current.type == EventType.MouseDown && r.Contains(virtualMouse) && Event.current.button == 0)
                {
                    var chip = new Rect(r.x + 100, r.y - 10, 75, 75);
                    if (!(fantasy.boost == id && chip.Contains(virtualMouse)))
                    {
                        fantasy.drivers.Remove(id);
                        if (fantasy.boost == id) fantasy.boost = "";
                        Event.current.Use();
                    }
                }
                // The chip is hidden on its driver while it is being dragged, because the dragged
                // copy is drawn at the pointer instead.
                if (fantasy.boost == id && !chipHeld) DrawChip(new Rect(r.x + 100, r.y - 10, 75, 75), id);
            }
        }
        for (int i = 0; i < 2; i++)
        {
            string id = i < fantasy.teams.Count ? fantasy.teams[i] : "";
            var r = new Rect(1317 + i * 197, 330, 185, 265);
            FantasyCard(r, id, "CONSTRUCTOR " + (i + 1));
            // Constructor removal does not check the mouse button, so any button removes one.
            if (id != "" && editing && Event.current.type == EventType.MouseDown && r.Contains(virtualMouse)) { fantasy.teams.Remove(id); Event.current.Use(); }
        }
        if (editing)
        {
            if (Button(new Rect(230, 650, 240, 52), "DRIVERS", true)) fantasy.constructors = false;
            if (Button(new Rect(485, 650, 280, 52), "CONSTRUCTORS", true)) fantasy.constructors = true;
            Panel(new Rect(200, 712, 1520, 235));
            // Lists unpicked items of the selected kind whose price still fits the 100m budget. At
            // a cost of 96, only items priced 4 or less appear.
            var options = Catalog.Fantasy.Where(c =>
            c.constructor == fantasy.constructors && !fantasy.drivers.Contains(c.id) &&
            !fantasy.teams.Contains(c.id) && fantasy.Cost + c.price <= 100).ToList();
            scroll = GUI.BeginScrollView(new Rect(220, 730, 1480, 200), scroll,
            new Rect(0, 0, 1430, Mathf.Max(195, Mathf.Ceil(options.Count / 7f) * 220)), false, true);
            for (int i = 0; i < options.Count; i++)
            {
                var item = options[i];
                var r = new Rect(i % 7 * 202, i / 7 * 220, 187, 205);
                FantasyCard(r, item.id, "");
                // Inside the scroll view, hit tests use the event position, which is in
                // scroll-local coordinates, rather than `virtualMouse`.
                if (Event.current.type == EventType.MouseDown && r.Contains(Event.current.mousePosition)) { fantasy.Toggle(item); Event.current.Use(); }
            }
            GUI.EndScrollView();
            if (Button(new Rect(1300, 980, 520, 65), fantasy.busy ? "SAVING…" : (fantasy.created ? "SAVE TRANSFERS" : "CREATE TEAM"), !fantasy.busy)) fantasy.Save(false, false);
            // Reloading the profile discards unsaved transfers.
            if (fantasy.created && Button(new Rect(1000, 980, 270, 65), "CANCEL", true)) StartCoroutine(fantasy.Load());
        }
        else
        {
            if (Button(new Rect(235, 650, 240, 55), "STANDINGS", true)) { fantasy.teamDetail = null; modalScroll = Vector2.zero; modal = "LEAGUE"; }
            if (Button(new Rect(490, 650, 240, 55), "RULES", true)) modal = "FANTASY RULES";
            Panel(new Rect(220, 735, 715, 210)); Panel(new Rect(965, 735, 735, 210));
            Text(new Rect(250, 751, 655, 38), "LAST RACE", 26, null, true);
            // Sorted by round, highest first, so the first entry is the latest race.
            var latest = Json.Arr(Json.Get(fantasy.profile, "history", null)).Select(Json.Obj).OrderByDescending(h => Json.Num(h, "round", 0)).ToList();
            if (latest.Count > 0)
            {
                var last = latest[0];
                Text(new Rect(250, 807, 645, 110), Json.Str(last, "name") + "\n" + Json.Str(last, "date") + " · " + Json.Num(last, "points", 0) + " PTS", 23, null, false);
            }
            else Text(new Rect(250, 820, 645, 70), "No completed race yet. Points pending.", 22, null, false);
            Text(new Rect(990, 751, 680, 38), "NEXT RACE", 26, null, true);
            Text(new Rect(990, 805, 680, 50), Json.Str(fantasy.Weekend, "name", "Awaiting published weekend"), 24);
            Text(new Rect(990, 865, 680, 65), fantasy.Countdown(), 23, new Color(.75f, .9f, .45f), false);
            // The home chip appears only when no driver holds the boost.
            if (!chipHeld && fantasy.boost == "") DrawChip(new Rect(870, 645, 80, 80), "");
            if (!fantasy.Locked && !fantasy.DeadlinePassed && Button(new Rect(1180, 980, 270, 65), "TRANSFER", true)) { fantasy.editing = true; scroll = Vector2.zero; }
            // The same button locks or unlocks: `Save(true, false)` locks and `Save(false, true)`
            // unlocks.
            if (Button(new Rect(1480, 980, 370, 65), fantasy.Locked ? "UNLOCK WEEKEND" : "LOCK WEEKEND", !fantasy.busy && !fantasy.DeadlinePassed)) fantasy.Save(!fantasy.Locked, fantasy.Locked);
            // Reuses the LEAGUE modal, filled with the player's own name, history and lineup.
            if (Button(new Rect(780, 650, 360, 55), "SEASON HISTORY", true))
            { fantasy.teamDetail = new Dictionary<string, object> { { "name", fantasy.teamName }, { "history", Json.Get(fantasy.profile, "history") }, { "lineup", Json.Get(fantasy.profile, "team") } }; modal = "LEAGUE"; }
        }
        Text(new Rect(420, 1000, 730, 45), fantasy.notice, 17);
        if (Button(new Rect(70, 980, 270, 65), "← GARAGE", true)) Go("modes");
        if (chipHeld)
        {
            // Offsetting by the grab hotspot keeps the chip from jumping under the pointer, and it
            // keeps the size of the rectangle it was picked up from.
            var r = new Rect(virtualMouse.x - chipHotspot.x, virtualMouse.y - chipHotspot.y, chipSource.width, chipSource.height);
            Image(r, "boost-chip");
            foreach (var item in cards) if (item.Value.Contains(virtualMouse)) Rect(new Rect(item.Value.x, item.Value.y, item.Value.width, 4), Color.cyan);
            if (Event.current.type == EventType.MouseUp && Event.current.button == 0)
            {
                // If several cards contain the pointer, the last match wins. A drop on no card and
                // outside the home spot leaves `target` null, and the boost is unchanged.
                string target = null; foreach (var item in cards) if (item.Value.Contains(virtualMouse)) target = item.Key;
                // Dropping the chip on its home spot unequips it.
                if (new Rect(770, 630, 220, 100).Contains(virtualMouse)) target = "";
                // The team is saved only when the drop hit a target.
                chipHeld = false; if (target != null) { fantasy.boost = target; fantasy.Save(false, false); }
                Event.current.Use();
            }
            // Escape cancels the drag without changing the boost.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { chipHeld = false; Event.current.Use(); }
        }
    }

    /// <summary>
    /// Draws a chip and starts a drag on a left click, but only while the weekend is unlocked, the
    /// deadline has not passed and no save is pending. It records the grab offset, the source
    /// rectangle and the source id.
    /// </summary>
    private void DrawChip(Rect r, string source)
    {
        Image(r, "boost-chip");
        if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && r.Contains(virtualMouse) && !fantasy.Locked && !fantasy.DeadlinePassed && !fantasy.busy)
        { chipHeld = true; chipSource = r; chipHotspot = virtualMouse - r.position; droppedBoost = source; Event.current.Use(); }
    }

}
}
