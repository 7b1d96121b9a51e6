/*
 * Holds the serializable state of an online match and its seats, plus static rules that act on it:
 * resolving track votes, opening card packs, checking decks, deriving seeds, shuffling opening
 * hands, building the race simulation, ranking results and scoring rating. The seat and match
 * classes are plain data that `Clone` can copy through a JSON round-trip. `Create` relies on
 * `Seed` and `OpeningOrder` to give each racer its draw order. `Pack` is the only member that
 * changes an account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
[Serializable]
public class OnlineSeat {
    public string account;
    public int trackVote;
    public bool ready;
    public bool loaded;
    public long deadline;
    public long lastSeen;
    /// <summary>
    /// A new seat starts with the full reconnect allowance of 60000 ms.
    /// </summary>
    public long grace = RROnlineRules.ReconnectMs;
    public long reactionReadyAt;
    public string lastReactionRequest = "";
}
[Serializable]
public class OnlineMatch {
    public string id;
    public bool qualifying, ordered, paused, settled;
    public string phase = "loading", pole = "", winner = "", outcome = "";
    public int revision;
    public long created, lastTick, phaseAt, settledAt;
    public RaceSimulation sim;
    public RaceSave publicBoundary;
    public uint raceSeed;
    public List<int> trackChoices = new List<int>();
    public List<string> dismissed = new List<string>();
    public List<OnlineSeat> seats = new List<OnlineSeat>();
    public List<OnlineReaction> reactions = new List<OnlineReaction>();
    public Dictionary<string, int> cash = new Dictionary<string, int>(), rating = new Dictionary<string, int>();
}
public static class RROnlineRules {
    public const string RulesVersion = "online-5-card-endurance";
    public const int WinCash = 40, LossCash = 25, DrawCash = 30;
    public const long PlanningMs = 20000, ReadyMs = 10000, ReconnectMs = 60000, TrackVoteMs = 30000;
    public static readonly int[] RequiredTracks = { 1, 2, 3 };
    public static int LayoutRevision(int id) { return 4; }
    /// <summary>
    /// Needs exactly three distinct offered ids with both votes among them. Matching votes win
    /// outright; otherwise the circuit neither player chose is raced. For example, choices {1,2,3}
    /// with votes 1 and 2 give 3.
    /// </summary>
    public static int ResolveTrackVote(IList<int> choices, int first, int second) {
        if (choices == null || choices.Count != 3 || choices.Distinct().Count() != 3 || !choices.Contains(first) || !choices.Contains(second)) throw new InvalidOperationException("Choose one of the three offered circuits.");
        return first == second ? first : choices.Single(id => id != first && id != second);
    }
    public static CardDef[] ShopCards {
        get { return Catalog.Cards.Where(c => c.name != "Team Signal" && c.name != "Comeback" && !RREnduranceBattery.Retired(c.name)).ToArray(); }
    }
    public static List<string> Pack(OnlineAccount account, string theme) {
        // An unknown theme or too little cash returns an empty pack, and nothing is charged.
        if (!new[] { "Mixed", "Speed", "Braking", "Grip" }.Contains(theme) || account.cash < CareerRules.PackPrice(theme)) return new List<string>();
        // The seed comes from a fresh Guid, so packs cannot be reproduced.
        var random = new RandomStream(Seed(Guid.NewGuid().ToString()));
        // There is an even chance of three commons and two uncommons, or four commons and one
        // rare. The shuffle places the better cards at random slots.
        var rarities = (random.Range(2) == 0 ? new[] { "Common", "Common", "Common", "Uncommon", "Uncommon" } : new[] { "Common", "Common", "Common", "Common", "Rare" }).ToList();
        random.Shuffle(rarities);
        var category = CareerRules.PackCategory(theme);
        var result = new List<string>();
        for (var i = 0; i < 5; i++) {
            // With a category, slots 0–2 draw from it and slots 3–4 from other categories. An
            // empty category allows any card.
            var pool = ShopCards.Where(c => c.rarity == rarities[i] && (category == "" || (i < 3 ? c.Category == category : c.Category != category))).ToArray();
            // Any slot with no candidates aborts the whole pack before cash is taken.
            if (pool.Length == 0) return new List<string>();
            result.Add(pool[random.Range(pool.Length)].name);
        }
        account.cash -= CareerRules.PackPrice(theme);
        account.owned.AddRange(result);
        return result;
    }
    /// <summary>
    /// Only fields that JsonUtility serializes survive the copy.
    /// </summary>
    public static T Clone<T>(T data) { return JsonUtility.FromJson<T>(JsonUtility.ToJson(data)); }
    /// <summary>
    /// For example, 83045 ms formats as "1:23.045".
    /// </summary>
    public static string Time(long ms) { return ms <= 0 ? "—" : (ms / 60000) + ":" + ((ms / 1000) % 60).ToString("00") + "." + (ms % 1000).ToString("000"); }
    public static bool LegalDeck(OnlineAccount a, List<string> deck) {
        if (deck == null || deck.Count < 5 || deck.Count > 40) return false;
        var available = a.owned.ToList();
        // Each entry removes one owned copy, so a card used twice must be owned twice.
        return deck.All(n => n != null && available.Remove(n));
    }
    public static uint Seed(string text) {
        // This is FNV-1a over the string's UTF-16 chars. Zero is mapped to 1, so the seed is never
        // zero.
        uint h = unchecked(2166136261u);
        foreach (char c in text) h = unchecked((h ^ c) * 16777619u);
        return h == 0 ? 1 : h;
    }
    public static List<string> OpeningOrder(IEnumerable<string> cards, uint seed) {
        // Sorting first makes the shuffle depend only on the seed, not on the incoming order.
        var order = cards.OrderBy(x => x, StringComparer.Ordinal).ToList();
        new RandomStream(seed).Shuffle(order);
        // If the first positive-speed card sits at index 5 or later, it moves to index 0. The same
        // check then moves a late negative-speed card to index 1.
        foreach (var sign in new[] { 1, -1 }) {
            int group = order.FindIndex(n => Math.Sign(Catalog.Card(n).speed) == sign);
            if (group >= 5) { var c = order[group]; order.RemoveAt(group); order.Insert(sign == 1 ? 0 : 1, c); }
        }
        return order;
    }
    public static RaceSimulation Create(int trackId, IList<OnlineAccount> accounts, bool qualifying, bool ordered, uint seed) {
        Catalog.Load();
        var stock = Catalog.Tracks.First(t => t.id == trackId);
        TrackDef track = RRTrackGeometry.Stock(stock);
        // Qualifying runs one lap and a race runs two. The finish distance is the lap length times
        // the number of laps.
        track.laps = qualifying ? 1 : 2;
        track.finish = track.lap * track.laps;
        var save = new RaceSave { cardRulesVersion = 2, pitRulesVersion = 1, movementRulesVersion = 1, trackGeometryVersion = 1, trackWidthVersion = 1, online = true, orderedDraw = qualifying, customTrack = track, track = trackId, series = 3, view = 1, cornerRulesVersion = 1, obstaclesEnabled = false, randomState = seed, resultId = Guid.NewGuid().ToString("N"), profileId = accounts[0].id };
        var sim = new RaceSimulation(save);
        for (int i = 0; i < accounts.Count; i++) {
            var a = accounts[i];
            // Ordered qualifying keeps the deck as built. Other qualifying uses a per-track seed,
            // so every racer gets the same shuffle. Races mix the match seed with a per-seat
            // multiplier.
            var order = qualifying && ordered ? a.deck.ToList() : OpeningOrder(a.deck, (uint)(qualifying ? Seed("online-5-card-endurance:" + trackId) : seed ^ ((i + 1) * -1640531535)));
            var racer = new Racer { id = a.id, name = a.name, team = i == 0 ? 0 : 4, personality = "Balanced", grip = 60, gripScale = 20, pos = 0, lane = qualifying ? 0 : (i == 0 ? -.72f : .72f), speed = 100, targetSpeed = 100, fuel = RaceSimulation.FuelCapacity, energy = RREnduranceBattery.StartEnergy(), onlineDrawState = seed ^ unchecked((uint)((i + 1) * -2048144777)), drawOrder = order.ToList() };
            // `deck` holds `drawOrder` reversed.
            racer.deck = order.AsEnumerable().Reverse().ToList();
            save.racers.Add(racer);
            sim.Draw(racer);
        }
        // Saves the random state left after the opening draws, so the simulation continues from
        // it.
        save.randomState = sim.random.state;
        return sim;
    }
    public static List<Racer> ResultOrder(OnlineReply reply) {
        // The winner comes first, then clean finishers by finish tick, then racers still running
        // by furthest position, then DNFs.
        return reply.race.racers.OrderBy(r => r.id == reply.winner ? 0 : r.finished > 0 && !r.dnf ? 1 : r.dnf ? 3 : 2).ThenBy(r => r.finished > 0 && !r.dnf ? r.finishTick : float.MaxValue).ThenByDescending(r => r.pos).ToList();
    }
    public static int RatingChange(int rating, int opponent, double score) {
        // This is an Elo update with K = 24. Two players rated 1500 have an expected score of 0.5,
        // so a win gives +12.
        return Mathf.RoundToInt((float)(24 * (score - 1 / (1 + Math.Pow(10, (opponent - rating) / 400d)))));
    } }
}
