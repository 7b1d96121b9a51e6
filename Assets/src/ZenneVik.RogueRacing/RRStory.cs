/*
 * Runs a between-race story system for a racing career. Scene data is loaded once from a JSON
 * resource, and each career's StoryState is created or migrated by Ensure, which every public
 * entry point calls first. After each race, AfterRace resets the break and may choose an incident
 * from race moments; Prepare fills the offers from eligible scenes, Select picks one, Respond
 * applies the chosen option, RespondIncident and ClaimReward may follow, and Finish marks the
 * break resolved. All randomness comes from a RandomStream seeded from s.random and written back
 * to it, so outcomes depend on the order of calls. Text helpers fill in rival and teammate names
 * and build the season ending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public static class RRStory
    {
        /// <summary>
        /// Index order matters: ClaimReward treats 0 and 1 as team upgrades and 2 to 4 as cards
        /// granted by this exact name.
        /// </summary>
        public static readonly string[] RewardOptions = { "Straight-line development", "Recharge development", "Engineer Call", "Risk Assessment", "Team Signal" };
        static StoryScene[] scenes;
        /// <summary>
        /// The catalogue is parsed on first access and cached, so later calls return the same
        /// array.
        /// </summary>
        public static StoryScene[] Scenes { get { return scenes ?? (scenes = JsonUtility.FromJson<StoryCatalogue>(Resources.Load<TextAsset>("Data/story-expanded").text).scenes); } }
        /// <summary>
        /// First throws when no scene has this id, so ids stored in offers or selected must exist
        /// in the catalogue.
        /// </summary>
        public static StoryScene Scene(string id) { return Scenes.First(s => s.id == id); }
        /// <summary>
        /// Get-or-create: an arc without an entry gets one added, so this changes s.progress. Step
        /// below is the read-only counterpart and returns 0 for an arc that has not started.
        /// </summary>
        public static StoryProgress Progress(StoryState s, string arc)
        {
            var value = s.progress.FirstOrDefault(x => x.arc == arc);
            if (value == null) { value = new StoryProgress { arc = arc }; s.progress.Add(value); }
            return value;
        }
        static int Step(StoryState s, string arc) { return s.progress.FirstOrDefault(x => x.arc == arc)?.step ?? 0; }
        static bool Main(StoryScene e) { return e.thread == "main"; }
        /// <summary>
        /// The "single" and "ambient" threads are neither main nor side.
        /// </summary>
        static bool Side(StoryScene e) { return e.thread == "side" || e.thread == "friends" || e.thread == "rival"; }
        public static StoryState Ensure(Career run)
        {
            if (run.story == null)
            {
                // This is a 32-bit FNV-1a hash over the run id's characters, with null treated as
                // empty, so the same run id always seeds the same story sequence.
                uint hash = 2166136261;
                var id = run.id ?? "";
                for (var index = 0; index < id.Length; index++) { unchecked { hash = (hash ^ id[index]) * 16777619; } }
                // breakRace and completedBreak start at the current race.
                run.story = new StoryState { version = 2, random = hash, breakRace = run.race, completedBreak = run.race };
            }
            var s = run.story;
            // Lists that are null after deserialization are replaced with empty ones so later code
            // can add to them without checks.
            s.progress = s.progress ?? new List<StoryProgress>();
            s.mainCandidates = s.mainCandidates ?? new List<string>();
            s.encounters = s.encounters ?? new List<string>();
            s.giftCards = s.giftCards ?? new List<string>();
            // Migrates counter-based state: the main counter becomes progress on arc M1, friends
            // becomes S1 and rival becomes S2.
            if (s.version < 2)
            {
                if (s.main > 0 || (s.selected ?? "").StartsWith("m"))
                {
                    s.activeMain = "M1";
                    Progress(s, "M1").step = s.main;
                }
                if (s.friends > 0) Progress(s, "S1").step = s.friends;
                if (s.rival > 0) Progress(s, "S2").step = s.rival;
                // Main entry closes if an arc is already active or the break is past race 2. It
                // reopens when m1 is still selected or offered, so with no active main at break 3
                // and m1 on offer, entry stays open.
                s.mainEntryClosed = s.activeMain != "" || s.breakRace > 2;
                if (s.activeMain == "")
                {
                    var entry = s.selected == "m1" || s.offers.Any(o => o.id == "m1");
                    if (entry) s.mainEntryClosed = false;
                }
                // A main count of 7 or more is treated as a reward already taken, recorded as
                // "legacy-project".
                s.rewardClaimed = s.main >= 7;
                s.rewardChoice = s.rewardClaimed ? "legacy-project" : "";
                s.version = 2;
            }
            // Draws three of the four main arcs once per career. Candidate 0 can start at break 1
            // and the other two at break 2, as Eligible checks.
            if (s.mainCandidates.Count == 0)
            {
                var rng = new RandomStream(s.random);
                var ids = new List<string> { "M1", "M2", "M3", "M4" };
                rng.Shuffle(ids);
                s.mainCandidates = ids.Take(3).ToList();
                // The advanced state is written back so the next draw does not repeat this one.
                s.random = rng.state;
            }
            // Copies rolls into seen entries that lack one, so Prepare reuses the same roll when
            // the scene returns.
            foreach (var offer in s.offers)
            {
                var seen = s.seen.FirstOrDefault(v => v.id == offer.id);
                if (seen != null && !seen.hasRoll) { seen.roll = offer.roll; seen.hasRoll = true; }
            }
            return s;
        }
        /// <summary>
        /// Reads state only and never creates it.
        /// </summary>
        public static bool Pending(Career run) { return run?.story != null && !run.story.resolved; }
        /// <summary>
        /// Groups breaks into four-race segments: breaks 1 to 4 give 0, 5 to 8 give 1, 9 to 12 give
        /// 2, and 13 or later clamp to 3. For example, break 9 gives 8 / 4 = 2.
        /// </summary>
        public static int Segment(StoryState s) { return Mathf.Clamp((s.breakRace - 1) / 4, 0, 3); }
        public static void AfterRace(Profile profile, RaceSimulation sim)
        {
            var run = profile.run;
            var s = Ensure(run);
            s.breakRace = run.race;
            s.resolved = false;
            // The chained assignment clears all six strings at once.
            s.selected = s.outcome = s.incident = s.incidentReply = s.incidentRivalId = s.giftUsed = "";
            s.offers.Clear();
            s.rewardPending = false;
            // The reset above still applies at break 16, so Prepare can offer the final scene or
            // the ending, but no incident is picked.
            if (s.breakRace >= 16) return;
            var me = sim.state.racers.First(r => r.id == profile.id);
            var moments = sim.state.moments ?? new List<RaceMoment>();
            var trust = "";
            var rival = "";
            // b is the last battle in which the player took either side.
            var b = moments.LastOrDefault(m => m.kind == "battle" && (m.driver == profile.id || m.other == profile.id));
            // Priority order: a DNF gives H3; an off-track moment gives H4 if the player also
            // recovered, otherwise H2; every fourth race gives H7; a battle gives H1 with the
            // other driver as rival; otherwise H5, H8 and H6 are tried below.
            if (me.dnf) trust = "H3";
            else if (moments.Any(m => m.driver == profile.id && m.kind == "off_track"))
                trust = moments.Any(m => m.driver == profile.id && m.kind == "recovery") ? "H4" : "H2";
            else if (run.race % 4 == 0) trust = "H7";
            else if (b != null) { trust = "H1"; rival = b.driver == profile.id ? b.other : b.driver; }
            else
            {
                // The teammate is another driver on the player's team. First throws if the player
                // is missing from drivers.
                var mate = run.drivers.FirstOrDefault(d => d.team == run.drivers.First(x => x.id == profile.id).team && d.id != profile.id);
                if (mate != null && run.lastResults.Any(r => r.id == mate.id && r.points > 0)) { trust = "H5"; rival = mate.id; }
                var played = sim.state.telemetry.SelectMany(t => t.cards);
                // giftUsed is the first gift card found in any telemetry card list. H8 overrides
                // H5 but keeps the rival that H5 set.
                s.giftUsed = s.giftCards.FirstOrDefault(c => played.Contains(c)) ?? "";
                if (s.giftUsed != "") trust = "H8";
                if (trust == "")
                {
                    // Only classified finishers, in result order, are considered. A neighbour at
                    // index distance 1 counts if its finishTick is within 0.3 of the player's.
                    var classified = sim.Results().Where(r => !r.dnf && r.finished > 0).ToList();
                    var mine = classified.FindIndex(r => r.id == profile.id);
                    var adjacent = classified.Where((r, i) => r.id != profile.id && Math.Abs(i - mine) == 1 && Mathf.Abs(r.finishTick - me.finishTick) <= .3f).FirstOrDefault();
                    if (adjacent != null) { trust = "H6"; rival = adjacent.id; }
                }
            }
            // The key joins segment, incident and rival, so the same incident with the same driver
            // fires at most once per four-race group.
            var key = Segment(s) + ":" + trust + ":" + rival;
            var rng = new RandomStream(s.random);
            // The roll is taken on every call, even with no incident, so the stream advances once
            // per race.
            var acknowledge = rng.Range(100) >= 45;
            s.random = rng.state;
            // A new incident shows only when the roll is below 45, except that H3 and H7 ignore
            // the roll. For example, a roll of 60 skips H1 but still shows H3.
            if (trust != "" && !s.encounters.Contains(key) && (!acknowledge || trust == "H3" || trust == "H7"))
            {
                s.incident = trust; s.incidentRivalId = rival; s.encounters.Add(key);
                // A battle opponent becomes the story rival only when arc S2 has not started and
                // no rival is set.
                if (trust == "H1" && Step(s, "S2") == 0 && s.rivalId == "") s.rivalId = rival;
            }
        }
        /// <summary>
        /// Falls back to the first driver on another team and stores that id, so later calls give
        /// the same name. Returns the placeholder text if no such driver exists.
        /// </summary>
        public static string Rival(Profile p)
        {
            var s = Ensure(p.run);
            var driver = p.run.drivers.FirstOrDefault(x => x.id == s.rivalId);
            if (driver == null)
            {
                driver = p.run.drivers.FirstOrDefault(x => x.id != p.id && x.team != p.run.drivers.First(y => y.id == p.id).team);
                if (driver != null) s.rivalId = driver.id;
            }
            return driver?.name ?? "your rival";
        }
        /// <summary>
        /// Overwrites teammateId on every call.
        /// </summary>
        public static string Teammate(Profile p)
        {
            var s = Ensure(p.run);
            var me = p.run.drivers.First(d => d.id == p.id);
            var mate = p.run.drivers.FirstOrDefault(d => d.id != p.id && d.team == me.team);
            s.teammateId = mate?.id ?? "";
            return mate?.name ?? "your teammate";
        }
        public static string Words(Profile p, string text)
        {
            var value = text ?? "";
            // Rival is called only when the placeholder is present, because it may write rivalId.
            // Teammate is always called, so teammateId is updated on every call.
            if (value.Contains("{rival}")) value = value.Replace("{rival}", Rival(p));
            return value.Replace("{teammate}", Teammate(p));
        }
        /// <summary>
        /// Checks run in order and the first failing one returns false. Ambient scenes skip the
        /// completion and minimum-race checks and stay eligible until break 16.
        /// </summary>
        public static bool Eligible(StoryState s, StoryScene e)
        {
            if (RRStintPreview.Enabled && e.choices.Any(c => c.spy)) return false;
            if (e.thread == "ambient") return s.breakRace < 16;
            if (s.completed.Contains(e.id) || s.breakRace < e.minRace) return false;
            var seen = s.seen.FirstOrDefault(v => v.id == e.id);
            // A single-thread scene stops after maxOffers offers or once the break passes its
            // first-seen race plus returnWindow. For example, firstRace 5 with returnWindow 2
            // stays eligible through break 7. A firstRace of 0 falls back to race.
            if (e.thread == "single" && seen != null && (seen.count >= e.maxOffers || s.breakRace > (seen.firstRace > 0 ? seen.firstRace : seen.race) + e.returnWindow)) return false;
            if (Main(e))
            {
                // At break 16 only step 8 of the active arc qualifies, and only after step 7.
                if (s.breakRace >= 16) return e.arc == s.activeMain && e.step == 8 && Step(s, e.arc) == 7;
                if (s.activeMain == "")
                {
                    // With no arc active, only step 1 of a candidate qualifies: candidate 0 at
                    // break 1, candidates 1 and 2 at break 2.
                    if (s.mainEntryClosed || e.step != 1) return false;
                    if (s.breakRace == 1) return e.arc == s.mainCandidates[0];
                    return s.breakRace == 2 && s.mainCandidates.Skip(1).Contains(e.arc);
                }
                // Caps apply per segment. At most 2 main steps count in segments 0 to 2 and 1 in
                // segment 3, from mainSegments as counted in Respond, with step ceilings 2, 4, 6
                // and 7. For example, in segment 1 after step 2, step 3 is eligible if
                // mainSegments[1] < 2.
                var segment = Segment(s); var limit = segment == 3 ? 1 : 2;
                return e.arc == s.activeMain && e.step == Step(s, e.arc) + 1 && e.step <= 7 && s.mainSegments[segment] < limit && e.step <= new[] { 2, 4, 6, 7 }[segment];
            }
            if (s.breakRace >= 16) return false;
            if (Side(e))
            {
                var started = Step(s, e.arc);
                // Side steps must follow the current one, and an unstarted arc cannot begin after
                // lastStart.
                if (e.step != started + 1 || (started == 0 && s.breakRace > e.lastStart)) return false;
                // S1 is closed while M3 is active, and S6 while M4 is active.
                if ((e.arc == "S1" && s.activeMain == "M3") || (e.arc == "S6" && s.activeMain == "M4")) return false;
            }
            // Every listed flag is required; a null list requires none.
            return e.requires == null || e.requires.All(f => s.flags.Contains(f));
        }
        public static void Prepare(Profile p)
        {
            var s = Ensure(p.run);
            // Returns early once offers or an answer exist, so repeated calls do not redraw.
            if (s.resolved || s.offers.Count > 0 || s.selected != "" || s.outcome != "") return;
            if (s.breakRace >= 16)
            {
                // At the final break the first eligible main scene is selected directly with no
                // offers. If there is none, the ending becomes the outcome.
                var final = Scenes.FirstOrDefault(e => Eligible(s, e) && Main(e));
                if (final != null) s.selected = final.id; else s.outcome = Ending(p);
                return;
            }
            // If no main arc was picked by the end of break 2, entry closes for the rest of the
            // season.
            if (s.breakRace > 2 && s.activeMain == "") s.mainEntryClosed = true;
            var rng = new RandomStream(s.random);
            var list = Scenes.Where(e => Eligible(s, e) && e.thread != "ambient").ToList();
            var chosen = new List<StoryScene>();
            // Takes two main scenes at break 2 with no active arc, which are the two remaining
            // candidates, and otherwise at most one.
            chosen.AddRange(list.Where(Main).Take(s.activeMain == "" && s.breakRace == 2 ? 2 : 1));
            // Then adds a side scene while fewer than two are chosen, a single-thread scene while
            // fewer than three, and finally fills to three from other non-main scenes, falling
            // back to ambient scenes not already chosen.
            if (chosen.Count < 2)
            {
                var candidate = Day(list.Where(Side).ToList());
                if (candidate != null) chosen.Add(candidate);
            }
            if (chosen.Count < 3)
            {
                var candidate = Day(list.Where(e => e.thread == "single").ToList());
                if (candidate != null) chosen.Add(candidate);
            }
            while (chosen.Count < 3)
            {
                var candidate = Day(list.Where(e => !chosen.Contains(e) && !Main(e)).ToList()) ?? Scenes.First(e => e.thread == "ambient" && !chosen.Contains(e));
                chosen.Add(candidate);
            }
            foreach (var e in chosen)
            {
                var seen = s.seen.FirstOrDefault(v => v.id == e.id);
                // A returning scene reuses its stored roll, so coming back cannot change the spy
                // outcome.
                var roll = seen != null && seen.hasRoll ? seen.roll : rng.Range(100);
                s.offers.Add(new StoryOffer { id = e.id, returning = seen != null, roll = roll });
                if (seen == null) { seen = new StorySeen { id = e.id, firstRace = s.breakRace }; s.seen.Add(seen); }
                seen.count++;
                seen.race = s.breakRace;
                seen.roll = roll;
                seen.hasRoll = true;
            }
            // Offer order is shuffled after all rolls are drawn, and state is saved after both
            // steps because Day draws from the same rng.
            rng.Shuffle(s.offers);
            s.random = rng.state;
            // Day is a local function that shares rng and s. When a draw below 45 lands, it
            // prefers scenes seen at the previous break fewer than three times. From break 11 it
            // prefers arcs already underway when a draw below 75 lands. Otherwise it picks from
            // scenes that are not exhausted.
            StoryScene Day(List<StoryScene> pool)
            {
                if (pool.Count == 0) return null;
                var returning = pool.Where(e => s.seen.Any(v => v.id == e.id && v.race == s.breakRace - 1 && v.count < 3)).ToList();
                if (returning.Count > 0 && rng.Range(100) < 45) return returning[rng.Range(returning.Count)];
                if (s.breakRace >= 11)
                {
                    var underway = pool.Where(e => Side(e) && Step(s, e.arc) > 0).ToList();
                    if (underway.Count > 0 && rng.Range(100) < 75) return underway[rng.Range(underway.Count)];
                }
                // Excludes scenes already seen three or more times whose arc never started.
                var fresh = pool.Where(e => !s.seen.Any(v => v.id == e.id && v.count >= 3 && Step(s, e.arc) == 0)).ToList();
                return fresh.Count > 0 ? fresh[rng.Range(fresh.Count)] : null;
            }
        }
        public static bool Select(Profile p, string id)
        {
            var s = Ensure(p.run);
            // Only an id on the current offer list is accepted, and only once per break.
            if (s.resolved || s.selected != "" || s.outcome != "" || !s.offers.Any(o => o.id == id)) return false;
            var first = Scene(id);
            // Choosing a main step commits to that arc. At break 2, choosing anything else also
            // closes main entry.
            if (Main(first) && s.activeMain == "") { s.activeMain = first.arc; s.mainEntryClosed = true; }
            else if (s.activeMain == "" && s.breakRace == 2) s.mainEntryClosed = true;
            s.selected = id;
            return true;
        }
        public static string Context(Profile p, StoryScene e)
        {
            var s = Ensure(p.run); var text = Words(p, e.body);
            var progress = s.progress.FirstOrDefault(x => x.arc == e.arc);
            // Adds the callback stored by the previous step's choice, from step 2 on.
            if (progress != null && e.step > 1 && progress.callback != "") text += "\n\n" + Words(p, progress.callback);
            if (e.arc == "M3" && e.step == 1 && Step(s, "S1") > 0) text += "\n\nNia remembers your last visit. This time she has the figures to show you.";
            if (e.arc == "S4" && s.flags.Contains("organise")) text += "\n\nJules still has the volunteer list you helped put together.";
            if (e.arc == "S7" && s.flags.Contains("spy-caught")) text += "\n\nYour earlier penalty remains on the record. This folder concerns a different question; nobody is offering to erase it.";
            if (e.arc == "M4" && e.step > 1 && s.flags.Contains("team-signal-used")) text += "\n\nYour teammate remembers the signal you actually used on track.";
            if (e.arc == "E14" && s.flags.Contains("ledger-advance")) text += "\n\nThis is the visit the supplier mentioned when you accepted its appearance advance. You can still decline; the earlier payment will not be reclaimed.";
            var seen = s.seen.FirstOrDefault(v => v.id == e.id);
            if (seen != null && seen.count > 1 && (e.arc == "S1" || e.arc == "S4" || e.arc == "S10")) text += "\n\nThe original meeting slot has passed. You catch up by video call, with the same conversation still waiting.";
            if (e.arc == "S5" && e.step == 1) text += "\n\nThe publication deadline is the end of this four-race group. A later conversation can still close the story privately, but the $40 licensing fee will no longer be available.";
            if (e.arc == "S5" && PhotoDeadlinePassed(s)) text += "\n\nThe publication deadline has passed. This can still become a private record or a gift, but there is no licensing payment.";
            if (Main(e) && e.step == 7) text += "\n\nAfter this conversation, choose your final-race support: $80 and one of three cards.";
            // This replacement overrides everything built above, so it must stay last.
            if (RRStintPreview.Enabled && e.choices.Any(c => c.spy)) text = "The visitor has withdrawn the development offer. There is nothing to buy tonight, and no fee or penalty for leaving.";
            return text;
        }
        public static string ChoiceDetails(StoryChoice c)
        {
            var parts = new List<string>();
            if (c.cost > 0) parts.Add("Cost $" + c.cost);
            if (c.cash > 0) parts.Add("Receive $" + c.cash);
            if (!string.IsNullOrEmpty(c.card)) parts.Add("Receive " + c.card);
            if (c.spy) parts.Add(RRStintPreview.Enabled ? "Offer withdrawn · walk away free" : "50% car upgrade / 50% lose 5 championship points");
            return string.Join(" · ", parts);
        }
        static bool PhotoDeadlinePassed(StoryState s)
        {
            var progress = s.progress.FirstOrDefault(x => x.arc == "S5");
            // The deadline is the end of the four-race group in which S5 started. For example,
            // startedRace 6 gives ((5 / 4) + 1) * 4 = 8, so the deadline has passed from break 9.
            return progress != null && progress.startedRace > 0 && s.breakRace > ((progress.startedRace - 1) / 4 + 1) * 4;
        }
        public static string ChoiceDetails(Profile p, StoryScene e, StoryChoice c)
        {
            // Replaces the cash description once the publication deadline has passed.
            if (e.arc == "S5" && c.cash > 0 && PhotoDeadlinePassed(Ensure(p.run))) return "Publication closed · no cash payment";
            return ChoiceDetails(c);
        }
        /// <summary>
        /// owned always gets an entry, while available and availableAfter gain one together only
        /// for a new card, keeping them index-aligned. Adding to giftCards lets AfterRace detect
        /// the card being played (H8).
        /// </summary>
        static void GrantCard(Profile p, string name)
        {
            var me = p.run.drivers.First(x => x.id == p.id);
            me.owned.Add(name);
            if (!me.available.Contains(name)) { me.available.Add(name); me.availableAfter.Add(p.run.race); }
            if (!p.discoveries.Contains(name)) p.discoveries.Add(name);
            var story = Ensure(p.run);
            if (!story.giftCards.Contains(name)) story.giftCards.Add(name);
        }
        public static bool Respond(Profile p, int index)
        {
            var run = p.run; var s = Ensure(run);
            // Requires a selected, unanswered scene that has not been completed.
            if (s.resolved || s.selected == "" || s.outcome != "" || s.completed.Contains(s.selected)) return false;
            var e = Scene(s.selected);
            if (index < 0 || index >= e.choices.Length) return false;
            var c = e.choices[index]; var me = run.drivers.First(d => d.id == p.id);
            // Returns before any state changes when cash is short or the option is a spy choice in
            // preview mode.
            if (me.cash < c.cost || (RRStintPreview.Enabled && c.spy)) return false;
            // After the S5 deadline the cash is zeroed but the cost is still paid.
            var changedCash = e.arc == "S5" && PhotoDeadlinePassed(s) ? 0 : c.cash;
            me.cash += changedCash - c.cost; s.trust += c.trust; s.friendship += c.friends; s.respect += c.rival;
            if (!string.IsNullOrEmpty(c.flag) && !s.flags.Contains(c.flag)) s.flags.Add(c.flag);
            var reply = Words(p, c.reply);
            if (!string.IsNullOrEmpty(c.card)) GrantCard(p, c.card);
            if (c.spy)
            {
                // The spy result uses the roll fixed in Prepare: below 50 gives the upgrade,
                // otherwise the penalty. It needs the offer entry to exist.
                var roll = s.offers.First(o => o.id == e.id).roll;
                var team = run.teams[me.team];
                if (roll < 50)
                {
                    team.straight += 5; team.baseStraight += 5;
                    reply = "The notes check out. The team develops one straight-line tier (+5%) for both cars. Your $100 is spent.";
                    s.flags.Add("spy-upgrade");
                }
                else
                {
                    me.points -= 5; me.earned -= 5;
                    reply = "The exchange is exposed. You lose five championship points, also deducted from the team's earned total. Your $100 is spent.";
                    s.flags.Add("spy-caught");
                }
            }
            if (e.arc == "S5" && changedCash != c.cash)
                reply = "The licensing window has closed. You keep the photographs as a private record. There is no fee, and no penalty for finishing the conversation later.";
            if (Main(e) || Side(e))
            {
                var progress = Progress(s, e.arc);
                // startedRace is set only on the first answered step; PhotoDeadlinePassed depends
                // on it.
                if (progress.startedRace == 0) progress.startedRace = s.breakRace;
                progress.step = e.step; progress.lastReply = c.label; progress.callback = c.callback ?? "";
            }
            // Main steps up to 7 count against the current segment's cap. Step 7 sets
            // rewardPending, which blocks Finish until ClaimReward runs.
            if (Main(e)) { s.activeMain = e.arc; s.main = e.step; if (e.step <= 7) s.mainSegments[Segment(s)]++; if (e.step == 7 && !s.rewardClaimed) s.rewardPending = true; }
            else if (e.arc == "S1") s.friends = e.step;
            else if (e.arc == "S2") s.rival = e.step;
            // Ambient scenes are never marked completed, so they can recur.
            if (e.thread != "ambient") s.completed.Add(e.id);
            s.journal.Add("After race " + s.breakRace + ": " + Words(p, e.title) + " — " + c.label + "\n" + reply);
            s.outcome = reply;
            // At the final break the ending is appended to the outcome.
            if (s.breakRace >= 16) { s.epilogueRead = true; s.outcome += "\n\n" + Ending(p); }
            return true;
        }
        public static bool ClaimReward(Profile p, int choice)
        {
            var s = Ensure(p.run);
            // In preview mode the two team upgrades cannot be chosen.
            if (RRStintPreview.Enabled && choice < 2) return false;
            // Valid only at breaks 13 to 15 after main step 7, with a choice from 0 to 4. For
            // example, choice 3 gives $80 and the "Risk Assessment" card.
            if (!s.rewardPending || s.rewardClaimed || s.main != 7 || s.breakRace < 13 || s.breakRace > 15 || choice < 0 || choice >= 5) return false;
            var me = p.run.drivers.First(d => d.id == p.id); var team = p.run.teams[me.team];
            if (choice == 0) { team.straight += 5; team.baseStraight += 5; }
            else if (choice == 1) { team.recharge += 5; team.baseRecharge += 5; }
            else { me.cash += 80; GrantCard(p, RewardOptions[choice]); }
            s.rewardClaimed = true; s.rewardPending = false; s.rewardChoice = RewardOptions[choice];
            var outcome = choice < 2 ? RewardOptions[choice] + ": one tier for both team cars." : "$80 and " + RewardOptions[choice] + ". The card is in your collection; edit the deck to use it.";
            s.outcome += "\n\n" + outcome; s.journal.Add("Final-race support: " + outcome);
            return true;
        }
        public static string IncidentArt(StoryState s)
        {
            switch (s.incident)
            {
                case "battle": return "h1";
                case "retirement": return "h3";
                case "off_track": return "h2";
                case "setback": return "h7";
                // Named incidents map to fixed art keys, and H codes are lowercased, so H5 gives
                // "h5".
                default: return s.incident.ToLowerInvariant();
            }
        }
        public static string Incident(Profile p)
        {
            var s = Ensure(p.run);
            var rival = p.run.drivers.FirstOrDefault(d => d.id == s.incidentRivalId)?.name ?? Rival(p);
            // Both the older names and the H codes are accepted.
            switch (s.incident)
            {
                case "battle":
                case "H1":
                    return rival + " meets you in the corridor. “We traded places out there. From my seat, one of those moves felt close. What did it look like from yours?”";
                case "retirement":
                case "H3":
                    return "Mara puts the unfinished race sheet down. “We can look at what stopped the car. Or we can leave the tools alone for tonight. What do you need?”";
                case "off_track":
                case "H2":
                    return "Mara has marked your off-track moment. “We know where it happened. That doesn't tell us everything about why. Want to look together?”";
                case "H4":
                    return "Mara pauses the trace where you returned to the circuit. “You got it moving again. Let's look at the recovery without pretending it was a clean lap.”";
                case "H5":
                    return Teammate(p) + " scored points today. A mechanic puts both result sheets side by side. “Two cars brought something back. Nice to see it on paper.”";
                case "H6":
                    return rival + " catches up beside the results board. “That finish felt close from inside the car.” The classification is settled; the two of you can still compare what you saw.";
                case "setback":
                case "H7":
                    return "The team manager opens the Big Race result. “That's another group behind us. We have the result we earned. Let's decide what to take into the next one.”";
                case "H8": return "Mara points to " + s.giftUsed + " in your recorded card plays. “You actually used it. Did it do what you wanted?”";
            }
            return "";
        }
        public static bool RespondIncident(Profile p, int answer)
        {
            var s = Ensure(p.run);
            // Requires the scene to be answered first and the answer to be 0 or 1, and allows only
            // one reply.
            if (s.resolved || s.outcome == "" || s.incident == "" || s.incidentReply != "" || answer < 0 || answer > 1) return false;
            s.incidentReply = answer == 0 ? "You compare what each of you saw. The discussion goes into the notes, without turning an impression into a fact." : "You ask to leave the discussion for another time. Your evening remains yours.";
            // Answer 0 raises trust, plus respect for battle incidents.
            if (answer == 0) { s.trust++; if (s.incident == "H1" || s.incident == "battle") s.respect++; }
            s.journal.Add(Incident(p) + "\n" + s.incidentReply);
            return true;
        }
        public static bool Finish(Profile p)
        {
            // Finish refuses while a reward is pending or an incident is unanswered.
            var s = Ensure(p.run); if (s.resolved || s.outcome == "" || s.rewardPending || (s.incident != "" && s.incidentReply == "")) return false;
            s.resolved = true; s.completedBreak = s.breakRace; if (s.breakRace == 16) s.epilogueRead = true; return true;
        }
        public static string Ending(Profile p)
        {
            // place is the 1-based position in the standings.
            var s = Ensure(p.run); var me = p.run.drivers.First(d => d.id == p.id); var order = CareerRules.Standings(p.run); var place = order.FindIndex(d => d.id == p.id) + 1;
            var lines = new List<string> { "You finish the season " + place + " / " + p.run.drivers.Count + " with " + me.points + " championship points." };
            if (s.activeMain == "") lines.Add("There was no single thread running through your evenings. The people you chose to see still made this season yours.");
            foreach (var progress in s.progress.Where(x => x.step > 0))
            {
                var scenes = Scenes.Where(e => e.arc == progress.arc).ToList(); if (scenes.Count == 0) continue;
                // An arc counts as complete when its step reaches the highest step in the
                // catalogue for that arc. The label uses the first matching scene's title.
                var complete = progress.step >= scenes.Max(e => e.step);
                lines.Add(complete ? scenes[0].title + ": you reached the last conversation." : scenes[0].title + ": there are still conversations left for another time.");
                if (progress.callback != "") lines.Add(Words(p, progress.callback));
            }
            if (s.rewardClaimed) lines.Add("Your final-race support was " + s.rewardChoice + ".");
            if (s.flags.Contains("spy-caught")) lines.Add("The penalty remains in the record. It is part of the season, not the whole of it.");
            return string.Join("\n\n", lines);
        }
    }
}
