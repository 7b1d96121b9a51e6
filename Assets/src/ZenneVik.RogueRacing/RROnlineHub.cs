/*
 * Runs the server side of online play in memory: an account store saved through a caller-supplied
 * callback, a matchmaking queue and a list of matches. Handle is the per-request entry point. It
 * stamps presence, advances every match through Tick, applies one operation, records the request
 * id so repeats are ignored, saves, and returns a View built for that account. Head-to-head
 * matches go through ballot, loading, grid, planning and moving phases, and a qualifying attempt
 * is created with its simulation already built. Settle closes a match and applies rating, cash and
 * track completion.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenneVik.RogueRacing {
	public class RROnlineHub {
		/// <summary>
		/// The whole persisted store; Save hands this object to the persist callback each time.
		/// </summary>
		public OnlineDatabase database;
		public readonly List<OnlineMatch> matches = new List<OnlineMatch>();
		/// <summary>
		/// queue maps an account id to the time it joined, which drives pairing order and tolerance
		/// widening; queueSeen maps it to the last poll time, and TryMatch drops entries not seen
		/// for over 10000 ms.
		/// </summary>
		readonly Dictionary<string, long> queue = new Dictionary<string, long>(), queueSeen = new Dictionary<string, long>();

		/// <summary>
		/// May be null, in which case Save does nothing.
		/// </summary>
		readonly Action<OnlineDatabase> persist;
		public RROnlineHub(OnlineDatabase data, Action<OnlineDatabase> save) {
			// Loaded first because Account reads Catalog.Starter and the handlers read
			// Catalog.Tracks.
			Catalog.Load();
			database = data ?? new OnlineDatabase();
			persist = save;
		}

		/// <summary>
		/// Pulls the account out of matchmaking and settles each of its unsettled matches with
		/// result false, so no rating, cash or completion is applied.
		/// </summary>
		public void Deactivate(string account, long now) {
			queue.Remove(account);
			queueSeen.Remove(account);
			foreach (OnlineMatch match in matches.Where(x => !x.settled && x.seats.Any(y => y.account == account)).ToArray()) {
				match.outcome = "Session closed by the host. No rating or rewards changed.";
				Settle(match, now, false);
			}
		}

		/// <summary>
		/// Looking up an existing account also repairs it: the endurance migration runs, and every
		/// track record whose layoutRevision differs from the current one is passed back through
		/// account.Track. It saves only when something changed. For a new account, a blank name
		/// becomes "Driver" and any other is trimmed and cut to 24 characters, so "  Ana  " is
		/// stored as "Ana".
		/// </summary>
		public OnlineAccount Account(string id, string name = "") {
			OnlineAccount account = database.accounts.FirstOrDefault(x => x.id == id);
			if (account != null) {
				bool repaired = RREnduranceMigration.Collection(account);
				foreach (OnlineTrackRecord record in account.tracks.ToArray()) {
					if (record.layoutRevision != RROnlineRules.LayoutRevision(record.track)) {
						account.Track(record.track);
						repaired = true;
					}
				}
				if (repaired) Save();
				return account;
			}
			// Reaching this path creates a new account. Returning accounts relink to their
			// existing row forever, even if their ordinary name later changes.

			account = new OnlineAccount {
				id = id,
				name = string.IsNullOrWhiteSpace(name) ? "Driver" : name.Trim().Substring(0, Math.Min(name.Trim().Length, 24)),
				resourceRevision = 2
			};
			account.owned = RREnduranceBattery.GeneratedDeck(Catalog.Starter);
			account.deck = RREnduranceBattery.GeneratedDeck(Catalog.Starter);
			database.accounts.Add(account);
			Save();
			return account;
		}

		void Save() {
			if (persist != null) persist(database);
		}

		/// <summary>
		/// Returns the newest match that seats the account, settled or not, so results stay visible
		/// until the player dismisses that match.
		/// </summary>
		public OnlineMatch Current(string id) {
			OnlineMatch match = matches.LastOrDefault(x => x.seats.Any(s => s.account == id));
			return match == null || match.dismissed.Contains(id) ? null : match;
		}
		/// <summary>
		/// Unlike Current, Active ignores settled matches; Busy is true while queued or seated in
		/// an unsettled match.
		/// </summary>
		OnlineMatch Active(string id) { return matches.LastOrDefault(m => !m.settled && m.seats.Any(s => s.account == id)); }
		bool Busy(string id) { return queue.ContainsKey(id) || Active(id) != null; }
		/// <summary>
		/// Every validation failure becomes an InvalidOperationException, which Handle catches and
		/// turns into a reply with ok false and this message.
		/// </summary>
		static void Require(bool ok, string why) { if (!ok) throw new InvalidOperationException(why); }

		/// <summary>
		/// Presence is stamped before Tick so a player who is polling is not counted as missing,
		/// because Tick pauses a match when a seat has not been seen for 4000 ms. The "profile" op
		/// needs no request id. Any other request whose id is already logged returns the current
		/// view without being applied again.
		/// </summary>
		public OnlineReply Handle(string account, OnlineRequest request, long now) {
			// An unknown id creates a new account named "Driver", because no name is passed here.
			OnlineAccount a = Account(account); OnlineMatch m = Current(account);
			OnlineSeat seat = m == null ? null : m.seats.First(s => s.account == account);
			if (seat != null) seat.lastSeen = now;
			// queueSeen is refreshed only for accounts already queued; a poll does not enqueue
			// anyone.
			if (queue.ContainsKey(account)) queueSeen[account] = now;
			Tick(now);
			try {
				if (request.op == "profile") return View(a, now);
				Require(!string.IsNullOrEmpty(request.requestId) && request.requestId.Length <= 80, "Missing request identity.");
				if (a.operations.Contains(request.requestId)) return View(a, now);
				// Reactions skip the operations log; Reaction removes repeats through the seat's
				// lastReactionRequest instead.
				if (request.op == "reaction") return Reaction(a, m, request, now);
				string message = ""; List<string> pack = new List<string>();
				switch (request.op) {
				case "deck":
					// Busy covers both a queued account and an unsettled match, so the deck cannot
					// change while either is pending.
					Require(!Busy(a.id), "Leave the queue or finish the race before editing your deck.");
					Require(RROnlineRules.LegalDeck(a, request.deck), "Choose 5–40 cards from your online collection.");
					a.deck = request.deck.ToList(); message = "Online deck and qualifying draw order saved."; break;
				case "buy":
					Require(false, "Individual cards are no longer sold. Choose a pack.");
					Require(!Busy(a.id), "Finish racing before shopping.");
					CardDef bought = RROnlineRules.ShopCards.FirstOrDefault(c => c.name == request.card);
					Require(bought != null, "Unknown card.");
					int price = CareerRules.Price(bought.name);
					Require(a.cash >= price, "Not enough online cash.");
					a.cash -= price; a.owned.Add(bought.name); message = bought.name + " added to your online collection."; break;
				case "pack":
					Require(!Busy(a.id), "Finish racing before shopping.");
					Require(new[] { "Mixed", "Speed", "Braking", "Grip" }.Contains(request.theme), "Unknown pack.");
					// Pack yields the opened cards; any count other than five is reported to the
					// player as a lack of cash.
					pack = RROnlineRules.Pack(a, request.theme);
					Require(pack.Count == 5, "Not enough online cash.");
					message = "Pack opened: " + string.Join(", ", pack);
					break;
				case "rate":
					// The index field carries the star count. The stars live on the account's own
					// track record, so rating again overwrites the previous vote.
					Require(request.index >= 1 && request.index <= 5, "Choose one to five stars.");
					// A player can rate a track after their first completed qualifying attempt.
					OnlineTrackRecord ratingTrack = a.tracks.FirstOrDefault(t => t.track == request.track);
					Require(ratingTrack != null && (ratingTrack.completed || ratingTrack.history?.Any(h => h.completed) == true), "Complete this track before rating it.");
					ratingTrack.stars = request.index; message = "Your rating has been updated. One vote per account."; break;
				case "qualify":
					Require(!Busy(a.id), "Finish the current session first.");
					Require(Catalog.Tracks.Any(t => t.id == request.track), "Unknown track.");
					Require(a.Unlocked || RROnlineRules.RequiredTracks.Contains(request.track), "Complete the three introductory tracks first.");
					// attempts is read before it is incremented, so only the very first attempt
					// runs with ordered false. Later attempts use the player's arranged draw
					// order.
					OnlineTrackRecord qualifyingTrack = a.Track(request.track); bool ordered = qualifyingTrack.attempts > 0;
					qualifyingTrack.attempts++;
					// The seed comes only from the track id, not from the account or the time, so
					// every qualifying run on a track starts from the same seed.
					RaceSimulation qualification = RROnlineRules.Create(request.track, new[] { a }, true, ordered,
						RROnlineRules.Seed("qualifying:" + request.track));
					NewMatch(qualification, new[] { a }, true, ordered, now);
					message = ordered ? "Your arranged draw order is active." : "First attempt: repeatable opening order.";
					break;
				case "queue":
					Require(a.Unlocked, "Complete Basics Circuit, Planning Circuit and Switchback Park first.");
					Require(Active(a.id) == null, "Finish the current session first.");
					Require(RROnlineRules.LegalDeck(a, a.deck), "Your online deck is invalid.");
					// Re-queueing keeps the original join time, so the waiting time that widens
					// the rating tolerance is not reset.
					if (!queue.ContainsKey(a.id)) queue[a.id] = now;
					queueSeen[a.id] = now;
					// Pairing is tried at once, so a matching opponent already in the queue is
					// seated in this same request.
					TryMatch(now);
					break;
				case "cancel": queue.Remove(a.id); break;
				case "leave":
					// Leaving a ballot or a qualifying attempt voids it. Leaving a race hands the
					// win to the other seat and settles it with result true, so rating and cash
					// apply.
					Require(m != null && m.id == request.match, "This session has ended.");
					if (!m.settled) {
						if (m.phase == "ballot") { m.outcome = "Circuit selection cancelled. No rating or cash changes."; Settle(m, now, false); }
						else if (m.qualifying) { m.outcome = "Qualifying attempt abandoned."; Settle(m, now, false); }
						else { OnlineSeat other = m.seats.First(s => s.account != a.id); m.winner = other.account; m.outcome = a.name + " conceded."; Settle(m, now, true); }
					}
					queue.Remove(a.id);
					break;
				case "dismiss":
					// Adding to dismissed makes Current return null for this player, which clears
					// the results screen.
					Require(m == null || m.settled, "Finish or concede the current race first.");
					if (m != null) m.dismissed.Add(a.id);
					break;
				default:
					// Every other op acts on the player's live match and must name it, so requests
					// aimed at an older match are refused.
					Require(m != null && !m.settled && m.id == request.match, "This session has ended.");
					seat = m.seats.First(s => s.account == a.id);
					if (request.op == "vote") {
						// A trackVote of 0 means no vote yet. Once every seat has a nonzero vote
						// the ballot ends early, without waiting for phaseAt.
						Require(m.phase == "ballot" && !m.paused && now < m.phaseAt, "Circuit selection has ended or is reconnecting.");
						Require(seat.trackVote == 0, "Your circuit choice is already locked.");
						Require(m.trackChoices.Contains(request.track), "Choose one of the three offered circuits.");
						seat.trackVote = request.track; m.revision++;
						if (m.seats.All(s => s.trackVote != 0)) FinishBallot(m, now);
					} else if (request.op == "loaded") {
						// A seat that is already loaded may send this again; StartIfLoaded does
						// nothing until the phase is loading and every seat is loaded.
						Require(m.phase == "loading" || seat.loaded, "Wait for circuit selection to finish.");
						seat.loaded = true; StartIfLoaded(m, now);
					} else if (request.op == "side") {
						Require(m.phase == "grid" && m.pole == a.id, "Only the faster qualifier chooses the starting side.");
						Require(request.side == 0 || request.side == 1, "Unknown side.");
						// Choosing a side ends the grid phase at once; if the pole never chooses,
						// Tick applies side 0 when phaseAt passes.
						SetSide(m, a.id, request.side); BeginPlanning(m, now);
					} else {
						Require(m.phase == "planning" && !m.paused, "Wait for the next planning phase.");
						// The turn number must match the simulation's, so a click left over from a
						// turn that already resolved is refused.
						Require(request.turn == m.sim.state.turn, "That turn has already ended.");
						Require(!seat.ready, "You have already hit the gas.");
						// Qualifying has no planning clock; in races the seat deadline applies.
						Require(m.qualifying || now < seat.deadline, "The planning timer has expired.");
						Racer r = m.sim.state.racers.First(c => c.id == a.id);
						switch (request.op) {
						// Both the index and the card name must match, so a stale index into a
						// hand that has since changed cannot play a different card. The refusal
						// text comes from sim.Blocked.
						case "play": Require(request.index >= 0 && request.index < r.hand.Count && r.hand[request.index] == request.card, "Your hand has changed. Please select the card again."); Require(m.sim.Play(r, request.index, true), m.sim.Blocked(r, request.card)); break;
						case "refresh": Require(m.sim.Refresh(r), "Cannot redraw right now."); break;
						case "keep":
							Require(request.index >= 0 && request.index < r.hand.Count, "Card no longer in hand.");
							// Toggles the kept card: with lockIndex 2, a request for 2 clears it
							// to -1 and a request for 3 moves the lock to 3.
							r.lockIndex = r.lockIndex == request.index ? -1 : request.index;
							break;
						case "choose":
							// A pending "Risk Assessment", or a pending choice with no cards
							// offered, is cleared without a pick; otherwise the index must name
							// one of the offered cards.
							if (r.pendingChoice == "Risk Assessment" || (r.pendingChoice != "" && m.sim.ChoiceCards(r).Count == 0)) r.pendingChoice = "";
							else Require(m.sim.ChooseCard(r, request.index), "Choose one of the offered cards.");
							break;
						case "pit":
							Require(!m.qualifying && m.sim.track.CanPlanPit(r.pos, false) && !r.pitChargeLocked, "No pit request is available here.");
							// A second request disarms the pit call; the pit is never available
							// while qualifying.
							r.pitArmed = !r.pitArmed; break;
						case "ready": Require(string.IsNullOrEmpty(r.pendingChoice), "Finish the card choice before hitting the gas."); Lock(m, seat, now, true); break;
						default: throw new InvalidOperationException("Unknown online action.");
						}
					}
					break;
				}
				// Only successful requests are logged, so a request that failed can be retried
				// with the same id.
				a.operations.Add(request.requestId);
				// Keeps the newest 2000 ids: at 2003 entries the oldest three are removed, and
				// those ids would be applied again if resent.
				if (a.operations.Count > 2000) a.operations.RemoveRange(0, a.operations.Count - 2000);
				// The second Tick lets this request's effects take hold before the reply is built,
				// such as a final lock that makes every seat ready and steps the race.
				Save(); Tick(now);
				OnlineReply changed = View(a, now); changed.message = message; changed.pack = pack; return changed;
			} catch (InvalidOperationException error) {
				// The reply still carries the full current view, so the client can resynchronise
				// after a refusal.
				OnlineReply failed = View(a, now); failed.ok = false; failed.error = error.Message; return failed;
			}
		}

		/// <summary>
		/// The match takes the simulation's resultId as its id. For races the pole goes to the
		/// lower bestMilliseconds on this track, and an exact tie is broken with the simulation's
		/// own random stream, so the race seed decides it.
		/// </summary>
		OnlineMatch NewMatch(RaceSimulation sim, IList<OnlineAccount> accounts, bool qualifying, bool ordered, long now) {
			OnlineMatch m = new OnlineMatch {
				id = sim.state.resultId, sim = sim, qualifying = qualifying, ordered = ordered,
				created = now, lastTick = now, seats = accounts.Select(a => new OnlineSeat { account = a.id, lastSeen = now }).ToList()
			};
			if (!qualifying) {
				List<OnlineAccount> fastest = accounts.OrderBy(a => a.Track(sim.state.track).bestMilliseconds).ToList();
				if (fastest[0].Track(sim.state.track).bestMilliseconds == fastest[1].Track(sim.state.track).bestMilliseconds && sim.random.Range(2) == 1)
					fastest.Reverse();
				m.pole = fastest[0].id;
			}
			// publicBoundary is the snapshot that View shows to clients; it is refreshed only at
			// set points rather than on every change.
			m.publicBoundary = RROnlineRules.Clone(sim.state);
			matches.Add(m);
			return m;
		}

		void TryMatch(long now) {
			// Drops queue entries that have not been seen for more than 10000 ms.
			foreach (string id in queue.Keys.Where(id => !queueSeen.ContainsKey(id) || now - queueSeen[id] > 10000).ToArray()) { queue.Remove(id); queueSeen.Remove(id); }
			// Sorted by join time, so the players who have waited longest are paired first.
			var waiting = queue.OrderBy(x => x.Value).Select(x => database.accounts.First(a => a.id == x.Key)).ToList();
			for (int i = 0; i < waiting.Count; i++) for (int j = i + 1; j < waiting.Count; j++) {
				// Skips any account already paired earlier in this pass.
				OnlineAccount a = waiting[i], b = waiting[j]; if (!queue.ContainsKey(a.id) || !queue.ContainsKey(b.id)) continue;
				// The allowed rating gap starts at 100 and grows by 50 for each full 15 s that the
				// more recent joiner has waited, capped at 600. For waits of 40 s and 31 s, 31000
				// / 15000 gives 2 steps, so the gap is 200.
				int tolerance = 100 + (int)(Math.Min(now - queue[a.id], now - queue[b.id]) / 15000) * 50;
				if (Math.Abs(a.rating - b.rating) > Math.Min(600, tolerance)) continue;
				// Current pair only. Never inherit or expose a third player's circuits.
				List<int> eligible = Catalog.Tracks.Select(t => t.id).Distinct().Where(id => new[] { a, b }.All(account =>
					account.tracks.Any(t => t.track == id && t.completed && t.layoutRevision == RROnlineRules.LayoutRevision(id)))).ToList();
				if (eligible.Count < 3) continue;
				// A fresh seed per pairing drives the circuit shuffle and seat order. It is stored
				// as raceSeed so FinishBallot builds the race from the same stream.
				uint raceSeed = RROnlineRules.Seed(Guid.NewGuid().ToString()); RandomStream random = new RandomStream(raceSeed);
				random.Shuffle(eligible);
				OnlineAccount[] seatOrder = { a, b }; if (random.Range(2) == 1) Array.Reverse(seatOrder);
				// A ballot match has no simulation yet; phaseAt is the voting deadline that Tick
				// enforces.
				matches.Add(new OnlineMatch {
					id = Guid.NewGuid().ToString("N"), phase = "ballot", raceSeed = raceSeed,
					created = now, lastTick = now, phaseAt = now + RROnlineRules.TrackVoteMs,
					trackChoices = eligible.Take(3).ToList(),
					seats = seatOrder.Select(account => new OnlineSeat { account = account.id, lastSeen = now }).ToList()
				});
				queue.Remove(a.id); queue.Remove(b.id);
			}
		}
		void FinishBallot(OnlineMatch m, long now) {
			// The race is created from the stored seed, and its resultId is set to the match id.
			// The pole rule matches NewMatch. Seats are reset because loading and planning start
			// fresh, and created is restarted for the 65 s loading limit in Tick.
			int track = RROnlineRules.ResolveTrackVote(m.trackChoices, m.seats[0].trackVote, m.seats[1].trackVote);
			OnlineAccount[] racers = m.seats.Select(s => database.accounts.First(a => a.id == s.account)).ToArray();
			m.sim = RROnlineRules.Create(track, racers, false, false, m.raceSeed);
			m.sim.state.resultId = m.id;
			List<OnlineAccount> fastest = racers.OrderBy(a => a.Track(track).bestMilliseconds).ToList();
			if (fastest[0].Track(track).bestMilliseconds == fastest[1].Track(track).bestMilliseconds && m.sim.random.Range(2) == 1)
				fastest.Reverse();
			m.pole = fastest[0].id;
			m.publicBoundary = RROnlineRules.Clone(m.sim.state);
			m.phase = "loading"; m.created = m.lastTick = now; m.revision++;
			foreach (OnlineSeat s in m.seats) { s.loaded = s.ready = false; s.deadline = 0; }
		}
		void SetSide(OnlineMatch m, string account, int side) {
			// The chooser gets lane -0.72 for side 0 and 0.72 for side 1, and every other racer
			// the opposite; with side 1 the chooser sits at 0.72 and the opponent at -0.72.
			foreach (Racer r in m.sim.state.racers) r.lane = r.id == account ? (side == 0 ? -.72f : .72f) : (side == 0 ? .72f : -.72f);
			m.publicBoundary = RROnlineRules.Clone(m.sim.state);
		}
		void StartIfLoaded(OnlineMatch m, long now) {
			if (m.phase != "loading" || !m.seats.All(s => s.loaded)) return;
			if (m.qualifying) { BeginPlanning(m, now); return; }
			// The pole has 20 s to pick a side before Tick picks side 0.
			m.phase = "grid"; m.phaseAt = now + 20000;
		}
		void BeginPlanning(OnlineMatch m, long now) {
			m.phase = "planning"; m.paused = false; m.lastTick = now;
			// Racers still in the pit (pit above 0) start the turn already ready; every seat gets
			// a fresh planning deadline.
			foreach (OnlineSeat s in m.seats) { s.ready = m.sim.state.racers.First(r => r.id == s.account).pit > 0; s.deadline = now + RROnlineRules.PlanningMs; }
			m.publicBoundary = RROnlineRules.Clone(m.sim.state);
		}
		/// <summary>
		/// Timeouts pass false, so a forced lock does not restart the other seats' deadlines.
		/// </summary>
		void Lock(OnlineMatch m, OnlineSeat seat, long now, bool giveResponseTime = true) {
			seat.ready = true;
			// A player's first lock starts the response countdown for all opponents.
			if (!m.qualifying && giveResponseTime) foreach (OnlineSeat other in m.seats.Where(s => s != seat && !s.ready)) other.deadline = now + RROnlineRules.ReadyMs;
		}

		/// <summary>
		/// Runs on every request. A seat unseen for over 4000 ms pauses its match. While paused,
		/// the missing seats' grace drains by the elapsed time, and every deadline and phaseAt are
		/// pushed forward by the same amount so no timer runs out during the pause. When any
		/// missing seat's grace reaches 0 the match settles.
		/// </summary>
		public void Tick(long now) {
			TryMatch(now);
			foreach (OnlineMatch m in matches.Where(x => !x.settled).ToArray()) {
				// Clamped so that a clock reading earlier than lastTick cannot move the timers
				// backwards.
				long delta = Math.Max(0, now - m.lastTick); m.lastTick = now;
				List<OnlineSeat> missing = m.seats.Where(s => now - s.lastSeen > 4000).ToList();
				if (missing.Count > 0) {
					m.paused = true;
					foreach (OnlineSeat s in missing) s.grace = Math.Max(0, s.grace - delta);
					foreach (OnlineSeat s in m.seats) s.deadline += delta;
					m.phaseAt += delta;
					if (missing.Any(s => s.grace == 0)) {
						List<OnlineSeat> present = m.seats.Where(s => !missing.Contains(s)).ToList();
						bool matchStarted = m.phase != "ballot";
						// Only a started, non-qualifying match with exactly one player present is
						// rated, with that player as winner; otherwise it is voided.
						m.winner = matchStarted && !m.qualifying && present.Count == 1 ? present[0].account : "";
						m.outcome = present.Count == 0 ? "Connection lost. Match void; no rating change." : "Opponent did not reconnect.";
						if (!matchStarted) m.outcome = "Circuit selection lost connection. No rating or cash changes.";
						Settle(m, now, matchStarted && !m.qualifying && present.Count == 1);
					}
					continue;
				}
				m.paused = false;
				if (m.phase == "ballot") {
					if (now >= m.phaseAt) { m.outcome = "Circuit selection timed out. No rating or cash changes."; Settle(m, now, false); }
					continue;
				}
				if (m.phase == "loading") {
					// Loading is limited to 65 s, counted from created, which FinishBallot resets.
					if (now - m.created > 65000) { m.outcome = "Session did not finish loading. No rating change."; Settle(m, now, false); }
					continue;
				}
				if (m.phase == "grid") {
					if (now >= m.phaseAt) { SetSide(m, m.pole, 0); BeginPlanning(m, now); } continue;
				}
				if (m.phase == "moving") {
					if (now >= m.phaseAt) BeginPlanning(m, now);
					continue;
				}
				if (m.phase != "planning") continue;
				// A race seat that runs out of time is locked automatically; a pending choice
				// takes the first offered card, or is cleared if that fails.
				if (!m.qualifying) foreach (OnlineSeat s in m.seats.Where(s => !s.ready && now >= s.deadline)) {
					Racer driver = m.sim.state.racers.First(c => c.id == s.account);
					if (driver.pendingChoice != "" && !m.sim.ChooseCard(driver, 0)) driver.pendingChoice = "";
					Lock(m, s, now, false);
				}
				// Finished racers are always ready, so the other seat never waits on them.
				foreach (OnlineSeat s in m.seats) if (m.sim.state.racers.First(r => r.id == s.account).finished > 0) s.ready = true;
				if (m.seats.All(s => s.ready)) {
					m.sim.Step(.5f, false); m.revision++; m.publicBoundary = RROnlineRules.Clone(m.sim.state);
					// Ending after a finisher prevents a third simulated AI racer from
					// indefinitely delaying everyone's results after a head-to-head race has ended.
					if (m.sim.Complete || (!m.qualifying && m.seats.Count == 2 && m.sim.state.racers.Any(r => r.finished > 0 && !r.dnf))) {
						m.outcome = "Race complete."; Settle(m, now, true, true);
					}
					else { m.phase = "moving"; m.phaseAt = now + 1400; }
				}
			}
		}
		/// <summary>
		/// The settled flag stops repeat calls. database.settled stops a match id from paying out
		/// twice, even for an unsettled match object reaching Settle again. A qualifying time is
		/// (finishTick - 1) × 1800 ms, rounded: finishTick 31 gives 54000 ms. It replaces the best
		/// only if there is no best yet (0) or it is faster.
		/// </summary>
		void Settle(OnlineMatch m, long now, bool result, bool completedRace = false) {
			if (m.settled) return;
			m.settledAt = now; m.phase = "results"; m.settled = true; m.paused = false;
			if (database.settled.Contains(m.id)) return;
			if (m.qualifying) {
				Racer driver = m.sim.state.racers[0]; OnlineAccount account = database.accounts.First(x => x.id == driver.id);
				if (result && driver.finished > 0 && !driver.dnf) {
				long ticks = (long)Math.Round((driver.finishTick - 1) * 1800.0, MidpointRounding.AwayFromZero); OnlineTrackRecord record = account.Track(m.sim.state.track); record.completed = true;
				if (ticks > 0 && (record.bestMilliseconds == 0 || ticks < record.bestMilliseconds)) record.bestMilliseconds = ticks;
				m.outcome = "Qualifying complete · " + RROnlineRules.Time(ticks);
			} else if (result) m.outcome = "Lap not completed. Retry whenever you are ready.";
		} else if (result) {
				OnlineAccount a = database.accounts.First(x => x.id == m.seats[0].account), b = database.accounts.First(x => x.id == m.seats[1].account);
				// Without a set winner, the sole finisher wins; two finishers need finish times at
				// least 0.5 ms apart (ticks × 1800), otherwise the result is a draw.
				if (m.winner == "") {
					List<Racer> finished = m.sim.state.racers.Where(r => !r.dnf && r.finished > 0).OrderBy(r => r.finishTick).ToList();
					if (finished.Count == 1 || (finished.Count == 2 && Math.Abs(finished[0].finishTick - finished[1].finishTick) * 1800 >= 0.5))
						m.winner = finished[0].id;
				}
				double score = m.winner == "" ? .5 : (m.winner == a.id ? 1 : 0);
				// Zero-sum: whatever seat 0 gains, seat 1 loses.
				int change = RROnlineRules.RatingChange(a.rating, b.rating, score); a.rating += change; b.rating -= change;
				m.rating[a.id] = change; m.rating[b.id] = -change;
				if (score == .5) { a.draws++; b.draws++; } else if (score == 1) { a.wins++; b.losses++; } else { b.wins++; a.losses++; }
				// Cash is paid only when the race reached turn 6 and every racer played at least
				// two cards. A race ended without completion, such as a concession or a lost
				// connection, pays only the winner.
				bool full = m.sim.state.turn >= 6 && m.sim.state.racers.All(r => r.cardsPlayed >= 2);
				foreach (OnlineAccount acct in new[] { a, b }) {
					int cash = full ? (m.winner == "" ? RROnlineRules.DrawCash : m.winner == acct.id ? RROnlineRules.WinCash : RROnlineRules.LossCash) : 0;
					Racer racer = m.sim.state.racers.First(r => r.id == acct.id);
					if (!completedRace && acct.id != m.winner) cash = 0;
					acct.cash += cash; m.cash[acct.id] = cash;
					// Finishing a rated race also counts as completing the track, which opens it
					// for later ballots.
					if (racer.finished > 0 && !racer.dnf) acct.Track(m.sim.state.track).completed = true;
				}
			}
			database.settled.Add(m.id); Save();
		}

		/// <summary>
		/// Ratings average every account's stars above 0: stars 5, 4 and 0 give a count of 2 and an
		/// average of 4.5. The account copy has its operations cleared, so request ids are not sent
		/// to the client.
		/// </summary>
		public OnlineReply View(OnlineAccount a, long now) {
			OnlineReply r = new OnlineReply {
				account = RROnlineRules.Clone(a), queued = queue.ContainsKey(a.id), serverNow = now,
				trackRatings = Catalog.Tracks.Select(t => { var values = database.accounts.SelectMany(x => x.tracks).Where(x => x.track == t.id && x.stars > 0).ToArray(); return new OnlineTrackSummary { track = t.id, count = values.Length, average = values.Length == 0 ? 0 : (float)values.Average(x => x.stars) }; }).ToList()
			};
			r.account.operations.Clear();
			OnlineMatch m = Current(a.id); if (m == null) return r;
			OnlineSeat seat = m.seats.First(s => s.account == a.id);
			r.reactions = m.reactions.Where(x => x.expires > now).Select(RROnlineRules.Clone).ToList();
			// reactionWindowUntil is counted from settledAt, so the window is only meaningful once
			// the match has settled.
			r.reactionReadyAt = seat.reactionReadyAt; r.reactionWindowUntil = m.settledAt + RROnlineReactions.ResultsWindowMs;
			r.match = m.id; r.phase = m.phase; r.qualifying = m.qualifying; r.ordered = m.ordered; r.done = m.settled; r.paused = m.paused;
			r.pole = m.pole; r.deadline = m.phase == "grid" ? m.phaseAt : seat.deadline;
			// Reports the earliest possible reconnect deadline, taken from the seat with the least
			// grace left.
			r.reconnectDeadline = now + m.seats.Min(s => s.grace);
			r.locked = seat.ready; r.otherLocked = m.seats.Any(s => s != seat && s.ready); r.revision = m.revision;
			r.outcome = m.outcome; r.winner = m.winner; r.reward = m.cash.TryGetValue(a.id, out int cash) ? cash : 0; r.ratingChange = m.rating.TryGetValue(a.id, out int change) ? change : 0;
			// During the ballot there is no race to show, and the pole is hidden.
			if (m.sim == null) {
				r.trackChoices = m.trackChoices.ToList(); r.trackVote = seat.trackVote;
				r.otherVoted = m.seats.Any(s => s != seat && s.trackVote != 0);
				r.deadline = m.phaseAt;
				r.pole = ""; return r;
			}
			// Starts from the public snapshot and swaps in a live copy of the viewer's own racer
			// at index 0, so only their own hand is current.
			RaceSave race = RROnlineRules.Clone(m.publicBoundary);
			Racer own = m.sim.state.racers.First(x => x.id == a.id).Copy();
			race.racers.RemoveAll(x => x.id == a.id); race.racers.Insert(0, own);
			race.profileId = a.id; race.randomState = 0;
			r.choiceCards = m.sim.ChoiceCards(m.sim.state.racers.First(x => x.id == a.id));
			// Stint tokens are rewritten into a display form through RRStintCards; other cards
			// pass unchanged. Sorting the deck and discard ordinally hides the draw order from the
			// viewer.
			string Mask(string t) => RRStintCards.IsToken(t) ? RRStintCards.Name(t) + "§-1:" + RRStintCards.Remaining(t) + ":" + RRStintCards.Maximum(t) : t;
			foreach (Racer racer in race.racers) {
				// -1 tells the client that an opponent's deck size is not shown.
				racer.onlineDeckCount = racer.id == a.id ? racer.deck.Count : -1;
				racer.onlineDrawState = 0; racer.drawOrder.Clear();
				if (racer.id == a.id) {
					racer.deck = racer.deck.Select(Mask).OrderBy(t => t, StringComparer.Ordinal).ToList();
					racer.discard = racer.discard.Select(Mask).OrderBy(t => t, StringComparer.Ordinal).ToList();
				} else { racer.deck.Clear(); racer.discard.Clear(); }
				// Opponents' hands, exhausted cards and pending or committed picks are emptied, so
				// the client never receives them.
				if (racer.id != a.id) { racer.hand.Clear(); racer.exhausted.Clear(); racer.pendingChoice = ""; racer.committed = ""; racer.serviceRestore = ""; }
			}
			race.playedThisTurn.Clear(); race.telemetry.Clear(); race.driverTelemetry.Clear(); race.replayFrames.Clear();
			race.moments.Clear(); r.race = race; return r;
		}

		// Presets keep every displayed word server-authored and immune to browser tampering.
		OnlineReply Reaction(OnlineAccount account, OnlineMatch match, OnlineRequest request, long now) {
			// Allowed only in the head-to-head match the player is seated in, and after settlement
			// only until ResultsWindowMs has passed. Resending the same request id returns the
			// view unchanged. A cooldown spaces out new reactions, and each sender keeps at most
			// one live reaction, with expired ones pruned on each add.
			Require(match != null && match.id == request.match && !match.qualifying && match.seats.Count == 2, "Reactions are available in your head-to-head session.");
			Require(!match.settled || now < match.settledAt + RROnlineReactions.ResultsWindowMs, "The reaction window has closed.");
			Require(RROnlineReactions.Index(request.reaction) >= 0, "Choose a preset reaction.");
			OnlineSeat seat = match.seats.First(s => s.account == account.id);
			if (seat.lastReactionRequest == request.requestId) return View(account, now);
			Require(now >= seat.reactionReadyAt, "Please wait before sending another reaction.");
			seat.reactionReadyAt = now + RROnlineReactions.CooldownMs; seat.lastReactionRequest = request.requestId;
			match.reactions.RemoveAll(r => r.sender == account.id || r.expires <= now);
			match.reactions.Add(new OnlineReaction { sender = account.id, kind = request.reaction, at = now, expires = now + RROnlineReactions.DisplayMs });
			return View(account, now);
		}
	}
}
