/*
 * Draws the online racing menus with Unity's immediate-mode GUI, redrawn every frame from the
 * latest server view held in `online`. OnlineUI picks one screen from that view: the circuit
 * ballot, the access screen, a connecting panel, or the tracks, deck and shop tabs. Player actions
 * become OnlineRequest messages sent with online.Send instead of changing account data locally;
 * the deck editor is the exception, editing a local onlineDraft copy that reaches the server only
 * when saved. The card and rating modals are opened by setting the modal string together with
 * onlineInspect or onlineTrack. Reactions combine a local cooldown with the server's and persist
 * the mute setting through Save.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public partial class RRGame : MonoBehaviour
    {
        // Online racing

        void OnlineUI()
        {
            Background("menu-garage-019");
            MenuBrand("ONLINE RACING", RROnlineServer.IsTestClient ? "LOCAL DEVELOPMENT TEST · Separate test profiles" : "PRE-ALPHA TESTING · Online may not always be available. Test progress may be reset.");
            // Checked before the connection test, so a ballot or a finished match with no race
            // stays on screen even while disconnected. The null-conditional chain passes only when
            // online and its view exist, which OnlineBallotUI relies on.
            if (online?.view?.phase == "ballot" || (online?.view?.done == true && online.view.race == null)) { OnlineBallotUI(); return; }
            // Outside the test client, a missing account or a lost connection shows the access
            // screen. The test client falls through to the connecting panel below instead.
            if (!RROnlineServer.IsTestClient && (online?.view?.account == null || !online.connected))
            {
                OnlineAccessUI();
                return;
            }
            var view = online?.view;
            if (view?.account == null)
            {
                Panel(new Rect(370, 250, 1180, 470));
                // An empty message shows the connecting text. A null message, or a null online,
                // shows "Open Online to connect.". Any other message is shown as it is.
                Text(new Rect(430, 320, 1060, 180), online?.message != "" ? (online?.message ?? "Open Online to connect.") : "Connecting to the local test server…", 28, null, true);
                if (Button(new Rect(640, 580, 640, 65), "CONNECT AGAIN", true)) online?.Open();
                if (BackButton("Back")) Go("modes");
                return;
            }
            var account = view.account;
            Panel(new Rect(70, 200, 1780, 75));
            Text(new Rect(100, 220, 1720, 42), account.name + "   ·   RATING " + account.rating + "   ·   " + account.wins + " W / " + account.losses + " L / " + account.draws + " D   ·   $" + account.cash + " ONLINE CASH", 25);
            string[] tabs = { "tracks", "deck", "shop" };
            // Choosing any tab, including the current one, clears onlineDraft, so the deck editor
            // reloads the saved deck from the account the next time it is drawn.
            for (int i = 0; i < 3; i++) if (Choice(new Rect(80 + i * 370, 300, 350, 60), tabs[i].ToUpperInvariant(), onlineTab == tabs[i])) { onlineTab = tabs[i]; onlineDraft = null; }
            // One button does both jobs, sending "cancel" while queued and "queue" otherwise.
            // Joining needs account.Unlocked, but leaving is always allowed.
            if (Button(new Rect(1280, 300, 550, 60), view.queued ? "LEAVE QUEUE" : "FIND HEAD-TO-HEAD", view.queued || account.Unlocked)) online.Send(new OnlineRequest { op = view.queued ? "cancel" : "queue" });
            if (view.queued)
                Text(new Rect(1180, 375, 650, 60), "Searching shared tracks near your rating…\nYour deck is locked while queued.", 20, Color.cyan, true);
            if (onlineTab == "tracks") OnlineTracksUI(account, view);
            else if (onlineTab == "deck") OnlineDeckUI(account, view);
            else OnlineShopUI(account, view);
            Text(new Rect(100, 945, 1720, 65), online.message, 20, Color.cyan, true);
            // Backing out while queued sends a cancel first, so the queue is left before the menu
            // changes.
            if (BackButton("Back")) { if (view.queued) online.Send(new OnlineRequest { op = "cancel" }); Go("modes"); }
        }

        void OnlineBallotUI()
        {
            var view = online.view;
            // A finished ballot with no race shows only the outcome, and "dismiss" returns to the
            // normal online screens.
            if (view.done)
            {
                Panel(new Rect(330, 280, 1260, 490));
                Text(new Rect(390, 340, 1140, 180), view.outcome, 29, null, true);
                if (Button(new Rect(630, 620, 660, 65), "RETURN TO ONLINE", true)) online.Send(new OnlineRequest { op = "dismiss" });
                return;
            }
            Panel(new Rect(70, 200, 1780, 730), 0.97f);
            Text(new Rect(100, 225, 1720, 60), "CHOOSE YOUR CIRCUIT", 34, null, true);
            Text(new Rect(150, 300, 1620, 90), "Pick the same circuit: race there. Pick different circuits: race the one neither driver chose.\nYour locked choice stays hidden from your opponent.", 24, null, true);
            // Cards sit 570 px apart from x = 110. A choice whose id is missing from the catalog
            // is skipped but keeps its slot, because x depends on i.
            for (int i = 0; i < view.trackChoices.Count; i++)
            {
                int id = view.trackChoices[i];
                var t = Catalog.Tracks.FirstOrDefault(x => x.id == id);
                if (t == null) continue;
                float x = 110 + i * 570;
                bool picked = view.trackVote == id;
                Panel(new Rect(x, 415, 550, 370), .98f);
                Rect(new Rect(x, 415, 550, 5), picked ? Color.cyan : new Color(.3f, .45f, .48f));
                Text(new Rect(x + 20, 440, 510, 65), t.name.ToUpperInvariant(), 27, null, true);
                MiniMap(new Rect(x + 135, 510, 280, 120), t, null);
                Text(new Rect(x + 20, 640, 510, 35), "Your best: " + RROnlineRules.Time(view.account.tracks.FirstOrDefault(r => r.track == id)?.bestMilliseconds ?? 0), 22, null, true);
                // Voting works once per ballot: trackVote 0 means no vote yet. It is also blocked
                // while a request is in flight, while the match is paused, or once the estimated
                // server time reaches the deadline.
                if (Button(new Rect(x + 30, 695, 490, 68), picked ? "CHOICE LOCKED" : "CHOOSE & LOCK", view.trackVote == 0 && online.connected && !online.sending && !view.paused && online.EstimatedNow < view.deadline)) online.Send(new OnlineRequest { op = "vote", track = id });
            }
            // Remaining time is (deadline − EstimatedNow) / 1000, clamped at zero. For example,
            // 12,600 ms left rounds to "13".
            string status = !online.connected
                ? "Connection lost — reconnecting…"
                : view.paused
                    ? "Waiting for your opponent to reconnect…"
                    : (view.otherVoted ? "Opponent has locked a choice.  " : "Opponent is choosing.  ") + System.Math.Max(0d, (view.deadline - online.EstimatedNow) / 1000d).ToString("0") + " seconds remaining";
            Text(new Rect(130, 805, 1660, 50), status, 24, Color.cyan, true);
            Text(new Rect(130, 865, 1660, 40), "If either choice is missing when time runs out, the match is cancelled without a result.", 19, null, true);
            if (Button(new Rect(680, 960, 560, 60), "CANCEL MATCH", true)) online.Send(new OnlineRequest { op = "leave" });
        }

        void OnlineTracksUI(OnlineAccount a, OnlineReply view)
        {
            Text(new Rect(95, 385, 1080, 55), a.Unlocked ? "Qualified for head-to-head. Add more circuits whenever you like." : "Complete these three tracks to unlock head-to-head.", 23);
            // Content height is one 210 px row per three tracks, rounded up. For example, 7 tracks
            // give 3 rows, or 630 px, which is taller than the 475 px view, so it scrolls.
            onlineScroll = GUI.BeginScrollView(new Rect(80, 450, 1770, 475), onlineScroll, new Rect(0, 0, 1720, Mathf.Ceil(Catalog.Tracks.Length / 3f) * 210));
            for (int i = 0; i < Catalog.Tracks.Length; i++)
            {
                // Three columns, with i % 3 as the column and i / 3 as the row. For example, i = 4
                // lands at (570, 210).
                var t = Catalog.Tracks[i]; var r = new Rect((i % 3) * 570, (i / 3) * 210, 550, 195);
                Panel(r, 0.94f);
                var rec = a.tracks.FirstOrDefault(x => x.track == t.id);
                // A track with no summary from the server defaults to count 0 and shows "No
                // ratings".
                var rate = view.trackRatings.FirstOrDefault(x => x.track == t.id) ?? new OnlineTrackSummary { track = t.id };
                Text(new Rect(r.x + 18, r.y + 12, 510, 36), (rec != null && rec.completed ? "✓ " : "") + t.name, 25);
                Text(new Rect(r.x + 18, r.y + 55, 510, 32), "BEST " + RROnlineRules.Time(rec != null ? rec.bestMilliseconds : 0) + "  ·  " + (rate.count == 0 ? "No ratings" : rate.average.ToString("0.0") + " / 5 · " + rate.count + " ratings"), 18);
                // Before unlocking, only RequiredTracks can be qualified; after unlocking, any
                // track can. Qualifying is disabled while queued.
                bool required = a.Unlocked || RROnlineRules.RequiredTracks.Contains(t.id);
                if (Button(new Rect(r.x + 18, r.y + 100, 250, 48), rec != null && rec.attempts > 0 ? "QUALIFY AGAIN" : "QUALIFY", required && !view.queued)) online.Send(new OnlineRequest { op = "qualify", track = t.id });
                // && binds tighter than ||, so rating is allowed if the current record is
                // completed or if any history entry was completed.
                if (Button(new Rect(r.x + 285, r.y + 100, 245, 48), rec != null && rec.stars > 0 ? "CHANGE RATING" : "RATE TRACK", rec != null && rec.completed || rec?.history?.Any(h => h.completed) == true)) { onlineTrack = t.id; modal = "ONLINE TRACK RATING"; }
                // Shows best times from earlier revisions when any exist; otherwise a hint that
                // depends on whether the track has been attempted.
                Text(new Rect(r.x + 18, r.y + 160, 510, 25), rec?.history?.Any(h => h.bestMilliseconds > 0) == true ? "PREVIOUS RULES  " + string.Join("  /  ", rec.history.Where(h => h.bestMilliseconds > 0).Select(h => "r" + h.revision + " " + RROnlineRules.Time(h.bestMilliseconds))) : rec != null && rec.attempts > 0 ? "Retry uses your saved deck order" : "First attempt uses the shared opening order", 16);
            }
            GUI.EndScrollView();
        }

        void OnlineDeckUI(OnlineAccount a, OnlineReply view)
        {
            Panel(new Rect(80, 385, 820, 540), .97f); Panel(new Rect(930, 385, 900, 540), .97f);
            // Copied from the account deck only when null, so edits survive between frames until a
            // tab is chosen.
            if (onlineDraft == null) onlineDraft = a.deck.ToList();
            // owned holds one entry per physical copy. Distinct gives one row per card name,
            // sorted by category and then by name, while used and total count the copies.
            var owned = a.owned.Distinct().OrderBy(n => Catalog.Card(n).Category).ThenBy(n => n).ToList();
            Text(new Rect(100, 390, 820, 55), "ONLINE COLLECTION", 25);
            Text(new Rect(1000, 390, 820, 55), "DRAW ORDER · " + onlineDraft.Count + " / 40 CARDS", 25);
            for (int row = 0; row < 8; row++)
            {
                // Eight rows per page; for example, page 2 shows entries 16 to 23.
                int o = onlineCollectionPage * 8 + row; if (o >= owned.Count) break;
                string n = owned[o]; int used = onlineDraft.Count(x => x == n), total = a.owned.Count(x => x == n);
                float y = 460 + row * 48;
                CardFace(new Rect(100, y, 27, 43), n, false, true);
                Text(new Rect(145, y, 530, 42), n + "   " + used + " / " + total, 21);
                // An invisible button over the card and name opens the inspect modal. It ends at x
                // = 670, so it does not overlap the ADD button.
                if (GUI.Button(new Rect(100, y, 570, 42), GUIContent.none, GUIStyle.none)) { onlineInspect = n; modal = "ONLINE CARD"; }
                // A card can be added only while unused copies remain and the draft holds fewer
                // than 40 cards.
                if (Button(new Rect(700, y, 160, 38), "ADD", used < total && onlineDraft.Count < 40 && !view.queued)) onlineDraft.Add(n);
            }
            for (int row = 0; row < 8; row++)
            {
                int i = onlineDeckPage * 8 + row; if (i >= onlineDraft.Count) break;
                float y = 460 + row * 48;
                // The first five slots are tinted to match the note that the top five form the
                // opening hand.
                if (i < 5) Rect(new Rect(950, y - 2, 845, 44), new Color(0, .25f, .3f, .4f));
                Text(new Rect(960, y, 490, 40), (i + 1) + ". " + onlineDraft[i], 20);
                // Moves are done by removing and reinserting the card in the same list; the enable
                // checks keep i − 1 and i + 1 in range.
                if (Button(new Rect(1460, y, 80, 38), "↑", i > 0 && !view.queued)) { string c = onlineDraft[i]; onlineDraft.RemoveAt(i); onlineDraft.Insert(i - 1, c); }
                if (Button(new Rect(1550, y, 80, 38), "↓", i + 1 < onlineDraft.Count && !view.queued)) { string c = onlineDraft[i]; onlineDraft.RemoveAt(i); onlineDraft.Insert(i + 1, c); }
                // Removing shrinks the list during the loop. The bounds check at the top of each
                // row stops drawing once the page runs past the end.
                if (Button(new Rect(1640, y, 140, 38), "REMOVE", !view.queued)) onlineDraft.RemoveAt(i);
            }
            if (Button(new Rect(100, 855, 140, 42), "PREVIOUS", onlineCollectionPage > 0)) onlineCollectionPage--;
            if (Button(new Rect(260, 855, 140, 42), "NEXT", (onlineCollectionPage+1) * 8 < owned.Count)) onlineCollectionPage++;
            if (Button(new Rect(960, 855, 140, 42), "PREVIOUS", onlineDeckPage > 0)) onlineDeckPage--;
            if (Button(new Rect(1120, 855, 140, 42), "NEXT", (onlineDeckPage+1) * 8 < onlineDraft.Count)) onlineDeckPage++;
            // Sends a copy of the draft, so later local edits do not change the request. A deck
            // needs at least 5 cards to be saved.
            if (Button(new Rect(1360, 850, 420, 55), "SAVE DECK & DRAW ORDER", onlineDraft.Count >= 5 && !view.queued)) online.Send(new OnlineRequest { op = "deck", deck = onlineDraft.ToList() });
            Text(new Rect(420, 855, 500, 60), "Top five become your opening hand on qualifying retries. Head-to-head shuffles the deck.", 18);
        }

        void OnlineShopUI(OnlineAccount a, OnlineReply view)
        {
            string[] themes = { "Speed", "Braking", "Grip", "Mixed" };
            for (int i = 0; i < 4; i++)
            {
                string theme = themes[i]; float x = 100 + i * 435;
                Panel(new Rect(x, 450, 415, 190));
                Text(new Rect(x + 20, 470, 375, 40), theme.ToUpper() + " PACK", 25, null, true);
                Text(new Rect(x + 20, 520, 375, 45), theme == "Mixed" ? "5 random cards" : "3 themed + 2 other cards", 20, null, true);
                // Prices come from the career rules by theme; the button needs enough online cash
                // and no active queue.
                int p = CareerRules.PackPrice(theme);
                if (Button(new Rect(x + 30, 575, 355, 45), "BUY · $" + p, a.cash >= p && !view.queued)) online.Send(new OnlineRequest { op = "pack", theme = theme });
            }
            Text(new Rect(100, 685, 1650, 80), "Cards are sold in packs only. Duplicates are physical copies with their own uses. Online cash and decks remain separate from your career.", 24);
            Text(new Rect(100, 795, 1650, 85), "Each pack contains five cards. Rarity odds are the same for all packs: 50% three Common + two Uncommon; 50% four Common + one Rare.", 22);
        }

        void OnlineResultsUI()
        {
            Background("menu-garage-019");
            var view = online.view;
            MenuBrand(view.qualifying ? "QUALIFYING RESULT" : "HEAD-TO-HEAD RESULTS", view.outcome);
            Panel(new Rect(280, 250, 1360, 620));
            var order = RROnlineRules.ResultOrder(view);
            for (int i = 0; i < order.Count; i++)
            {
                var r = order[i];
                // Finish time is (finishTick − 1) × 1800 ms, rounded; for example, tick 41 gives
                // 72,000 ms. Otherwise the row shows RETIRED for a DNF, RACE ENDED for an
                // unfinished head-to-head racer once a winner exists, or a dash.
                string time = r.finished > 0 && !r.dnf ? RROnlineRules.Time((long)System.Math.Round((r.finishTick - 1) * 1800.0)) : r.dnf ? "RETIRED" : (!view.qualifying && view.winner != "" ? "RACE ENDED" : "—");
                // Rows are 100 px apart, and the player's own row is cyan.
                Text(new Rect(360, 310 + i * 100, 1200, 60), (i + 1) + "   " + r.name + "     " + time + (view.winner == r.id ? "   WINNER" : ""), 32, r.id == view.account.id ? Color.cyan : Color.white);
            }
            // Qualifying shows the personal best on this track. Head-to-head shows the reward and
            // the signed rating change, so a change of 0 shows "+0".
            Text(new Rect(360, 570, 1200, 70), view.qualifying ? "PERSONAL BEST  " + RROnlineRules.Time(view.account.tracks.FirstOrDefault(t => t.track == view.race.track)?.bestMilliseconds ?? 0) : "+$" + view.reward + " ONLINE CASH   ·   RATING " + view.account.rating + " (" + (view.ratingChange >= 0 ? "+" : "") + view.ratingChange + ")", 28, null, true);
            // Rating is offered only once the current record for this track is completed.
            if (Button(new Rect(410, 700, 490, 65), "RATE THIS TRACK", view.account.tracks.Any(t => t.track == view.race.track && t.completed))) { onlineTrack = view.race.track; modal = "ONLINE TRACK RATING"; }
            if (Button(new Rect(1020, 700, 490, 65), "CONTINUE", true)) online.Send(new OnlineRequest { op = "dismiss" });
            OnlineReactionsUI(true);
        }

        void OnlineCardUI()
        {
            Panel(new Rect(430, 180, 1060, 720));
            CardFace(new Rect(480, 250, 300, 490), onlineInspect, false, true);
            Text(new Rect(830, 260, 600, 60), Catalog.Card(onlineInspect).name, 30);
            Text(new Rect(830, 360, 590, 330), Catalog.Card(onlineInspect).description, 24);
            if (Button(new Rect(860, 770, 500, 60), "CLOSE", true)) modal = "";
        }

        void OnlineRatingUI()
        {
            var rec = online.view.account.tracks.FirstOrDefault(t => t.track == onlineTrack);
            Panel(new Rect(450, 250, 1020, 470));
            // onlineTrack must name a catalog track, because First throws when nothing matches.
            Text(new Rect(490, 280, 940, 60), Catalog.Tracks.First(t => t.id == onlineTrack).name, 32, null, true);
            Text(new Rect(490, 365, 940, 80), "One rating per account. Choosing again replaces your previous rating.", 24, null, true);
            // Stars 1 to 5 are sent as index. The modal closes at once, without waiting for the
            // server reply.
            for (int i = 1; i <= 5; i++) if (Choice(new Rect(520 + (i-1) * 175, 480, 155, 70), i + " ★", rec != null && rec.stars == i)) { online.Send(new OnlineRequest { op = "rate", track = onlineTrack, index = i }); modal = ""; }
            if (Button(new Rect(710, 610, 500, 60), "CLOSE", true)) modal = "";
        }

        void OnlineReactionsUI(bool results = false)
        {
            var view = online?.view;
            // Reactions exist only in a head-to-head match that has a race.
            if (view == null || view.qualifying || string.IsNullOrEmpty(view.match) || view.race == null) return;
            long now = online.EstimatedNow;
            float x = results ? 1170 : 1245, y = results ? 865 : 22;
            if (Button(new Rect(x, y, 330, 65), reactionTray ? "CLOSE REACTIONS" : "REACTIONS", true))
                reactionTray = !reactionTray;
            // Shows the newest unexpired reaction. While muted, only the player's own reactions
            // pass the filter.
            var last = (view.reactions ?? new List<OnlineReaction>())
                .Where(r => r.expires > now && (!data.settings.muteOnlineReactions || r.sender == view.account.id))
                .OrderByDescending(r => r.at).FirstOrDefault();
            if (last != null)
            {
                int index = RROnlineReactions.Index(last.kind);
                var sender = view.race.racers.FirstOrDefault(r => r.id == last.sender);
                // A banner appears only for a known reaction kind and a sender who is one of the
                // racers.
                if (index >= 0 && sender != null)
                {
                    var banner = results ? new Rect(400, 865, 720, 65) : new Rect(1245, 100, 635, 65);
                    Panel(banner, .95f);
                    GUI.DrawTexture(new Rect(banner.x + 10, banner.y + 6, 52, 52), RROnlineReactions.Icon(index));
                    Text(new Rect(banner.x + 76, banner.y + 16, banner.width - 86, 45),
                        sender.name + " · " + RROnlineReactions.Labels[index], 20, Color.white);
                }
            }
            if (!reactionTray) return;
            float trayY = results ? 480 : 178;
            Panel(new Rect(1245, trayY, 635, 205), .98f);
            // Takes the later of the local and server ready times. The local time is set on send,
            // so the tray disables before the server replies.
            long readyAt = System.Math.Max(localReactionReadyAt, view.reactionReadyAt);
            bool enabled = online.connected && now >= readyAt && !online.ReactionPending &&
                (!view.done || now < view.reactionWindowUntil);
            for (int i = 0; i < 5; i++)
            {
                var r = new Rect(1260 + i * 122, trayY + 12, 116, 115);
                // GUI.enabled is saved and restored around each button, so the disabled state also
                // dims its icon but does not leak into later controls.
                bool old = GUI.enabled;
                GUI.enabled = old && enabled;
                GUIStyle button = new GUIStyle(GUI.skin.button) { fontSize = 15, alignment = TextAnchor.LowerCenter, padding = new RectOffset(2, 2, 4, 9) };
                if (GUI.Button(r, RROnlineReactions.Labels[i], button))
                {
                    online.Send(new OnlineRequest { op = "reaction", reaction = RROnlineReactions.Kinds[i] });
                    // Starts the local cooldown at once and closes the tray.
                    localReactionReadyAt = now + RROnlineReactions.CooldownMs;
                    reactionTray = false;
                }
                GUI.DrawTexture(new Rect(r.x + 24, r.y + 6, 68, 68), RROnlineReactions.Icon(i));
                GUI.enabled = old;
            }
            Text(new Rect(1263, trayY + 140, 260, 45),
                now < readyAt ? "Ready in " + System.Math.Ceiling((readyAt - now) / 1000.0) + " s" : "One reaction every 8 s", 17);
            if (Button(new Rect(1535, trayY + 140, 325, 47), data.settings.muteOnlineReactions ? "REACTIONS MUTED" : "MUTE OPPONENT", true))
            {
                // Toggles the mute setting and saves it immediately so it persists.
                data.settings.muteOnlineReactions = !data.settings.muteOnlineReactions; Save();
            }
        }
        /// <summary>
        /// Sets the tab directly and, unlike the tab buttons, leaves onlineDraft untouched.
        /// </summary>
        public void OnlineReviewTab(string tab)
        {
            onlineTab = tab;
        }
        public void OnlineReviewRating(int track)
        {
            // Opens the same rating modal as the tracks tab, for any track id passed in.
            onlineTrack = track;
            modal = "ONLINE TRACK RATING";
        }

        void MenuBrand(string title, string subtitle = "")
        {
            Image(new Rect(35, 25, 180, 110), "rr-logo", ScaleMode.ScaleToFit);
            Text(new Rect(340, 65, 1240, 60), title, 36, null, true);
            // An empty subtitle skips the second line entirely.
            if (subtitle != "") Text(new Rect(370, 130, 1180, 55), subtitle, 20, null, true);
        }

        void Portrait(Rect r, Profile person)
        {
            GUI.DrawTexture(r, portraits.Get(person), ScaleMode.ScaleToFit, true);
        }

        bool Choice(Rect r, string label, bool selected)
        {
            bool pressed = Button(r, label, true);
            // A selected choice gets a 3 px underline along its bottom edge. The press is returned
            // whether or not the choice is selected.
            if (selected) Rect(new Rect(r.x + 2, r.y + r.height - 4, r.width - 4, 3), new Color(.68f, .9f, .46f));
            return pressed;
        }
    }
}
