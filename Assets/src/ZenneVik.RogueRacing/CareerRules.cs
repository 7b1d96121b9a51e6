/*
 * Runs a championship career stored on a Profile: it starts a season with twelve drivers in six
 * two-driver teams and a sixteen-race schedule, checks saved runs, applies finished races to
 * points, cash and placing counts, and handles buying, packs, team development and deck edits
 * between races. Begin creates the run. Record applies each finished simulation once and advances
 * run.race, which limits buying, card availability and development. Promote, after a run that
 * ended in promotion, calls Begin one series lower and carries the top drivers and team levels
 * forward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ZenneVik.RogueRacing
{
 public static class CareerRules
 {
  /// <summary>
  /// A null run is not empty, so NormalizeEmptyRun leaves a null run alone; only a run with no id,
  /// drivers or schedule counts as empty.
  /// </summary>
  public static bool EmptyRun(Career run) =>
   run != null && string.IsNullOrEmpty(run.id) && (run.drivers == null || run.drivers.Count == 0) &&
   (run.schedule == null || run.schedule.Length == 0);
  public static void NormalizeEmptyRun(Profile profile)
  {
   // Placings shorter than 12 are padded with zeros, so Record can count any finishing position up
   // to twelfth and Standings can compare all twelve points positions.
   if (profile?.run?.drivers != null) foreach (var d in profile.run.drivers) if (d != null && d.placings != null && d.placings.Length < 12) { var placings = d.placings; Array.Resize(ref placings, 12); d.placings = placings; }
   if (profile != null && EmptyRun(profile.run)) profile.run = null;
  }
  public static string RunIssue(Profile profile)
  {
   // An empty string means no problem; checks run from identity to schedule to field and report
   // the first failure.
   var run = profile?.run; if (run == null || EmptyRun(run)) return "";
   if (string.IsNullOrEmpty(run.id) || run.series < 1 || run.series > 3) return "The championship details are incomplete.";
   // Race may equal 16 only once the run has ended, because Record sets ended when the sixteenth
   // race is counted.
   if (run.schedule == null || run.schedule.Length != 16 || run.schedule.Any(id => !Catalog.Tracks.Any(t => t.id == id)) || run.race < 0 || run.race > 16 || (!run.ended && run.race == 16)) return "The championship schedule is incomplete.";
   // A full field of 12 is accepted, as is the series size: 4 in series 3, 6 in series 2, 8
   // otherwise.
   int expectedField = run.series == 3 ? 4 : run.series == 2 ? 6 : 8, field = run.drivers?.Count ?? 0;
   if (run.drivers == null || (field != 12 && field != expectedField) || !run.drivers.Any(d => d != null && d.id == profile.id) || run.drivers.Any(d => d == null || d.placings == null || d.placings.Length < 8 || d.deck == null || d.owned == null) || run.teams == null || run.drivers.Any(d => d.team < 0 || d.team >= run.teams.Count || run.teams[d.team] == null)) return "The championship field is incomplete.";
   return "";
  }
  /// <summary>
  /// Twelve entries match a full field; for example second place earns 6 in series 2 and 7 in
  /// series 1.
  /// </summary>
  public static int[] Points(int series) => series == 3 ? new[] { 8, 5, 3, 0, 0, 0, 0, 0, 0, 0, 0, 0 } : series == 2 ? new[] { 8, 6, 4, 2, 0, 0, 0, 0, 0, 0, 0, 0 } : new[] { 8, 7, 6, 5, 4, 3, 2, 1, 0, 0, 0, 0 };
  /// <summary>
  /// The name is trimmed and cut to at most 30 characters, and every Common card starts discovered.
  /// </summary>
  public static Profile NewProfile(string name) { Catalog.Load(); return new Profile { id = Guid.NewGuid().ToString("N"), name = name.Trim()[..Math.Min(30, name.Trim().Length)], discoveries = Catalog.Cards.Where(c => c.rarity == "Common").Select(c => c.name).ToList(), quickDeck = Catalog.PlayerStarter }; }
  /// <summary>
  /// Survivors fill the first slots in order and keep their id, name, cash and cards; the remaining
  /// slots get fresh drivers, and p.run is replaced.
  /// </summary>
  public static void Begin(Profile p, int series = 3, List<CareerDriver> survivors = null, List<TeamState> teams = null)
  {
    const int driverCount = 12; RandomStream rs = new((uint)DateTime.UtcNow.Ticks);
    var common = Catalog.Tracks.Where(t => !t.hard).Select(t => t.id).ToList(); var hard = Catalog.Tracks.Where(t => t.hard).Select(t => t.id).ToList(); rs.Shuffle(common); rs.Shuffle(hard);
    // Each block is three shuffled common tracks then one hard track, so rounds 4, 8, 12 and 16
    // are hard; this needs at least 12 common and 4 hard tracks.
    var schedule = new List<int>(); for (int i = 0; i < 4; i++) { schedule.AddRange(common.Skip(i * 3).Take(3)); schedule.Add(hard[i]); }
    var run = new Career { id = Guid.NewGuid().ToString("N"), series = series, schedule = schedule.ToArray() };
    var names = new[] { p.name, "Park", "Rao", "Reyes", "Sato", "Silva", "Diallo", "Novak", "Morgan", "Vega", "Quinn", "Costa" };
    for (int i = 0; i < driverCount; i++)
    {
     var old = survivors != null && i < survivors.Count ? survivors[i] : null;
     // availableAfter holds, per available card, the round from which it can be bought; 0 means
     // from the start.
     run.drivers.Add(new CareerDriver { id = old?.id ?? (i == 0 ? p.id : Guid.NewGuid().ToString("N")), name = old?.name ?? names[i], temperament = old?.temperament, personality = old?.personality ?? RRAIPersonality.Names[i % RRAIPersonality.Names.Length], team = i / 2, cash = old?.cash ?? 0, owned = old?.owned?.ToList() ?? (i == 0 ? Catalog.PlayerStarter.ToList() : RREnduranceBattery.GeneratedDeck(Catalog.Starter)), deck = old?.deck?.ToList() ?? (i == 0 ? Catalog.PlayerStarter.ToList() : RREnduranceBattery.GeneratedDeck(Catalog.Starter)), available = old?.available?.ToList() ?? p.discoveries.ToList(), availableAfter = old?.available?.Select(_ => 0).ToList() ?? p.discoveries.Select(_ => 0).ToList() });
     // Team colours cycle through six liveries, offset by the player's pattern, and team 0 takes a
     // copy of the player's livery.
     if (i % 2 == 0) // Two drivers share a constructor.
      run.teams.Add(new TeamState { name = Catalog.TeamLivery((i / 2 + Math.Max(0, p.livery.pattern)) % 6).name, livery = i == 0 ? p.livery.Copy() : Catalog.TeamLivery((i / 2 + Math.Max(0, p.livery.pattern)) % 6) });
     // Carried levels also become the base levels, so the Develop cap starts again from them.
     if (teams != null && i / 2 < teams.Count) { var team = run.teams[i / 2]; team.straight = teams[i / 2].straight; team.recharge = teams[i / 2].recharge; team.baseStraight = team.straight; team.baseRecharge = team.recharge; }
    }
    p.run = run;
    RRDriverTemperament.Ensure(run);
  }
  public static List<CareerDriver> Opponents(Profile p) => p.run?.drivers?.Where(d => d != null && d.id != p.id).ToList() ?? new List<CareerDriver>();
  public static List<CareerDriver> Standings(Career run)
  {
   var ordered = run.drivers.ToList();
   // Order is points, then counts of firsts, seconds and so on, then fewer cards in series 1 or
   // fewer turns otherwise, then id; a DNF adds a million to both, ranking it behind any finish.
   ordered.Sort((a, b) => { var r = b.points.CompareTo(a.points); if (r != 0) return r; for (int i = 0; i < Points(run.series).Length; i++) { r = b.placings[i].CompareTo(a.placings[i]); if (r != 0) return r; } r = (run.series == 1 ? a.cards : a.turns).CompareTo(run.series == 1 ? b.cards : b.turns); return r == 0 ? string.CompareOrdinal(a.id, b.id) : r; });
   return ordered;
  }
  /// <summary>
  /// Teams with no drivers are left out; ties go to the lower index. Develop spends points but not
  /// earned, so it does not change this order.
  /// </summary>
  public static List<int> TeamStandings(Career run) => Enumerable.Range(0, run.teams.Count).Where(t => run.drivers.Any(d => d.team == t)).OrderByDescending(t => run.drivers.Where(d => d.team == t).Sum(d => d.earned)).ThenBy(t => t).ToList();
  public static bool Record(Profile p, RaceSimulation sim)
  {
   // Results for another run, track or round, an already applied result id or an unfinished
   // simulation are refused, so a repeated call cannot count twice.
   var run = p.run; if (run == null || run.id != sim.state.runId || run.ended || run.race >= run.schedule.Length || run.schedule[run.race] != sim.track.id || run.appliedResult == sim.state.resultId || !sim.Complete) return false; var results = sim.Results(); run.lastResults.Clear();
   for (int i = 0; i < results.Count; i++)
   {
    // Index i is the finishing position; cash falls by 10 per place from 100, floored at 25, e.g.
    // fourth gets 70 and ninth gets 25.
    var r = results[i]; var d = run.drivers.First(x => x.id == r.id); int points = Points(run.series)[i], cash = Math.Max(25, 100 - i * 10); // Payment stays legitimate at every field size.
    d.points += points; d.earned += points; d.cash += cash; if (i >= d.placings.Length) { var placings = d.placings; Array.Resize(ref placings, 12); d.placings = placings; } d.placings[i]++; d.turns += r.dnf ? 1000000 : r.finished; d.cards += r.dnf ? 1000000 : r.cardsPlayed;
    run.lastResults.Add(new RaceResult { id = d.id, name = d.name, rank = i + 1, points = points, cash = cash, turns = r.finished, cards = r.cardsPlayed, dnf = r.dnf });
   }
   // The player's position is taken after this race has been counted.
   run.appliedResult = sim.state.resultId; run.race++; int prior = Standings(run).FindIndex(d => d.id == p.id);
   if (run.race == 15 && run.series > 1 && !p.unlocked.Contains(run.series - 1)) p.unlocked.Add(run.series - 1); // The future series unlocks before its final round.
   // Promotion needs a top-three finish, and the constructors' title goes to the player's team
   // only if it leads the team standings.
   if (run.race == 16) { run.ended = true; run.promoted = prior < 3; p.custom = true; int team = run.drivers.First(d => d.id == p.id).team; run.constructorsWon = TeamStandings(run).First() == team; }
   var market = new RandomStream((uint)(run.id.GetHashCode() + run.race));
   foreach (var d in run.drivers.Where(d => d.id != p.id)) RRAIPersonality.DevelopBetweenRaces(p, d, market);
   RRStory.AfterRace(p, sim);
   sim.state.awarded = true;
   return true;
  }
  public static int Price(string name) => Catalog.Card(name).rarity == "Common" ? 25 : Catalog.Card(name).rarity == "Uncommon" ? 60 : 120;
  /// <summary>
  /// A card can be bought only once run.race reaches its availableAfter round; pack cards get the
  /// next round, so they can be bought from the following race.
  /// </summary>
  public static bool Buy(Career run, CareerDriver d, string name) { if (RRStintPreview.Enabled) return false; var i = d.available.IndexOf(name); if (i < 0 || d.availableAfter[i] > run.race || d.cash < Price(name) || run.ended) return false; d.cash -= Price(name); d.owned.Add(name); return true; }
  public static int PackPrice(string theme) => theme == "Mixed" ? 60 : 80;
  public static string PackCategory(string theme) => theme switch { "Speed" => "Acceleration", "Braking" => "Braking", "Grip" => "Grip", _ => "", };
  public static List<string> Pack(Profile p, CareerDriver d, RandomStream random, bool discover = true, string theme = "Mixed")
  {
    // An empty list means nothing happened and no cash was taken.
    var cards = new List<string>(); var run = p.run; if (run == null || run.ended || !new[] { "Mixed", "Speed", "Braking", "Grip" }.Contains(theme) || d.cash < PackPrice(theme)) return cards;
    // A pack is three Common plus two Uncommon, or four Common plus one Rare, in shuffled order.
    var rarities = (random.Range(2) == 0 ?
     new[] { "Common", "Common", "Common", "Uncommon", "Uncommon" } : new[] { "Common", "Common", "Common", "Common", "Rare" }).ToList(); random.Shuffle(rarities);
    string category = PackCategory(theme);
    for (int i = 0; i < 5;)
    {
      // In a themed pack the first three slots come from the theme's category and the last two
      // from outside it; a Mixed pack takes any category.
      var options = Catalog.Cards.Where(c => !RRStintPreview.Enabled || !RREnduranceBattery.Retired(c.name)).Where(c => c.rarity == rarities[i] && (category == "" || (i < 3 ? c.Category == category : c.Category != category))).ToArray();
      // If any slot has no candidates, the whole pack is dropped before cash is taken.
      if (options.Length == 0) return new List<string>();
      cards.Add(options[random.Range(options.Length)].name); i++;
    }
    d.cash -= PackPrice(theme);
    foreach (var c in cards) { d.owned.Add(c); if (!d.available.Contains(c)) { d.available.Add(c); d.availableAfter.Add(run.race + 1); } if (discover && !p.discoveries.Contains(c)) p.discoveries.Add(c); }
    return cards;
  }
  public static bool Develop(Career run, CareerDriver d, string area)
  {
   if (RRStintPreview.Enabled) return false;
   // Each level costs one championship point from the driver.
   if (run.ended || d.points < 1) return false; TeamState t = run.teams[d.team]; int level = area == "straight" ? t.straight : t.recharge, baseLevel = area == "straight" ? t.baseStraight : t.baseRecharge;
   // The cap rises by 5 every four rounds: base+5 in rounds 0 to 3, base+10 in rounds 4 to 7, and
   // base+15 at round 9.
   if (level >= baseLevel + 5 * (run.race / 4 + 1)) return false;
   if (area == "straight") t.straight++; else t.recharge++; d.points--;
   return true;
  }
  public static bool SetDeck(CareerDriver owner, List<string> deck)
  {
   // Each deck entry must match its own owned copy, so two copies of a card need two owned.
   if (deck.Count < 5 || deck.Count > 40) return false; var remaining = owner.owned.ToList(); foreach (var c in deck) if (!remaining.Remove(c)) return false; owner.deck = deck.ToList(); return true;
  }
  public static bool Promote(Profile p)
  {
   if (p.run == null || !p.run.promoted || p.run.series <= 1) return false;
   // Series 3 carries its top three into the next run and series 2 its top four.
   int size = p.run.series == 3 ? 3 : 4;
   var survivors = Standings(p.run).Take(size).ToList(); if (!survivors.Any(d => d.id == p.id)) return false;
   // The player is moved first so Begin gives them slot 0 and team 0.
   var player = survivors.First(d => d.id == p.id); survivors.Remove(player); survivors.Insert(0, player);
   var previousTeams = p.run.teams; int series = p.run.series - 1;
   Begin(p, series, survivors, previousTeams);
   if (!RRStintPreview.Enabled) p.run.teams[0].straight += 5; // Promotion gives the player team a substantial improvement.
   return true;
  }
 }
}
