/*
 * Adjusts card rules for endurance stints and migrates saved card names, but only while
 * RRStintPreview.Enabled is set. GeneratedDeck swaps retired cards for their replacements and caps
 * Charge copies. Definition returns a memoized copy of a catalog card with stint costs, use counts
 * and texts overridden. RREnduranceMigration rewrites stored tokens through the same Replacement
 * mapping for accounts, profiles and race saves, each gated by a revision number so it runs once.
 * Load backs up the players file before saving migrated data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
// Battery rules and stint-adjusted card definitions for endurance races.
public static class RREnduranceBattery {
    public static int TurnIncome { get { return 1; } }
    public static int StartingEnergy { get { return 3; } }
    public static int Income() { return TurnIncome; }
    public static int StartEnergy() { return StartingEnergy; }
    /// <summary>
    /// Battery costs keyed by base card name; cards absent here keep their catalog cost in
    /// Definition.
    /// </summary>
    private static readonly Dictionary<string,int> costs = new Dictionary<string,int>{
        {"Charge",1},{"Draw 1",1},{"Draw 2",2},{"Draw 3",3},
        {"Accelerate 20",1},{"Brake 20",1},{"Accelerate 40",2},{"Brake 40",2},{"Accelerate 60",3},{"Brake 60",3},
        {"Boost",3},{"Trail Braking",2},{"Regenerative Braking",2},{"Slipstream",2},{"Fresh Rubber",4},
        {"Patient Launch",2},{"Deep Braking",4},{"Settle the Car",3},{"Brake Harvest",3},{"Lift and Coast",1},
        {"Warm-up Lap",2},{"Rubber Reserve",3},{"Overdrive",3},{"Last Push",1},{"Service Kit",2}};
    /// <summary>
    /// Memoizes definitions by full card name, so each card's overrides are computed once per
    /// process.
    /// </summary>
    private static readonly Dictionary<string,CardDef> cache = new Dictionary<string,CardDef>();
    // Replaces retired cards and keeps at most one large and two small Charges; extra Charges become basic cards in a fixed rotation.
    public static List<string> GeneratedDeck(IEnumerable<string> source) {
        if (!RRStintPreview.Enabled) return source.ToList();
        // largeLimit is 3/3 = 1 and rechargeLimit is 3 − 1 = 2, so one Charge and two Charge 1
        // survive per deck.
        var deck=new List<string>(); int largeLimit=3/3, rechargeLimit=Math.Max(0,3-largeLimit), large=0, recharge=0, replacements=0;
        string[] cycle=new[]{"Accelerate 20","Brake 20","Grip"};
        // Counters advance only for matching names because of short-circuit evaluation; with three
        // cards whose base name is Charge, the first is kept and the next two become Accelerate 20
        // and Brake 20, the rotation index being shared by both kinds.
        foreach (var reward in source){string replacement=Replacement(reward),name=Catalog.BaseCardName(replacement); bool repeated=(name=="Charge"&&++large>largeLimit)||(name=="Charge 1"&&++recharge>rechargeLimit); string selected=repeated?cycle[replacements++%cycle.Length]:replacement; deck.Add(selected);}
        return deck;
    }
    public static bool Retired(string token){return new[]{"Fuel","Fuel Margin","Final Lap Reserve"}.Contains(Catalog.BaseCardName(token));}
    public static string Replacement(string name){if(Catalog.BaseCardName(name)=="Fuel")return"Charge 1";if(Catalog.BaseCardName(name)=="Fuel Margin")return"Grip";if(Catalog.BaseCardName(name)=="Final Lap Reserve")return"Emergency Reserve";return name;}
    public static CardDef Definition(CardDef source) {
        if (!RRStintPreview.Enabled) return source;
        if (cache.TryGetValue(source.name, out var value)) return value;
        // A JSON round trip yields a separate object, so the overrides below never change the
        // catalog's own definition.
        value = JsonUtility.FromJson<CardDef>(JsonUtility.ToJson(source));
        if (costs.TryGetValue(Catalog.BaseCardName(source.name), out var cost)) value.cost = cost;
        // The label reads 1 / RACE for race-limited cards, otherwise for instance 2 / 2 USES when
        // the maximum is 2.
        value.maxUses = value.availableUses = RRStintCards.Maximum(source.name);
        value.raceLimited = RRStintCards.OncePerRace(source.name);
        value.useLabel = value.raceLimited ? "1 / RACE" : value.maxUses + " / " + value.maxUses + " USES";
        // Text overrides match on base name, so all variants of a card share these lines and
        // descriptions.
        if (Catalog.BaseCardName(source.name) == "Lift and Coast") { value.lines = new[] { "−20 km/h", "+1 BAT" }; value.description = "Lose 20 km/h and recover one battery after paying the cost. Once per turn."; }
        if (Catalog.BaseCardName(source.name) == "Clean Rhythm") { value.lines = new[] { "NEXT CLEAN CORNER", "+20% GRIP" }; value.description = "The next clean corner complex restores 20% grip."; }
        if (Catalog.BaseCardName(source.name) == "Brake Harvest") value.lines = new[] { "−60 km/h", "+2 BAT" };
        if (Catalog.BaseCardName(source.name) == "Grip") value.description = "Restore 20% grip, capped at 100%.";
        if (Catalog.BaseCardName(source.name) == "Charge") value.description = "Pay one battery, then restore three (net +2), capped at five. Two uses per stint. New starting decks contain one large Charge and two small Charges.";
        if (Catalog.BaseCardName(source.name) == "Overdrive") value.description = "Gain 60 km/h. Two uses per stint for this copy; completed pit service restores its uses.";
        if (Catalog.BaseCardName(source.name) == "Rubber Reserve") { value.lines = new[] { "+60% GRIP", "Maximum 100%" }; value.description = "Restore 60% grip, capped at 100%."; }
        cache[source.name] = value; return value;
    }
}
public static class RREnduranceMigration {
    /// <summary>
    /// A token whose card has no replacement comes back unchanged; otherwise the base name is
    /// swapped while keeping whatever follows it in the card name and whatever follows the card
    /// name in the token.
    /// </summary>
    public static string Card(string token){string name=RRStintCards.Name(token),replacement=RREnduranceBattery.Replacement(name);if(replacement==name)return token;string score=Catalog.BaseCardName(name);return replacement+name.Substring(score.Length)+token.Substring(name.Length);}
    public static List<string> Cards(List<string> cards){return(cards??new List<string>()).Select(Card).ToList();}
    /// <summary>
    /// Returns true only when it changed the account; revision 2 marks it as migrated, so later
    /// calls do nothing.
    /// </summary>
    public static bool Collection(OnlineAccount a){if(a.resourceRevision>=2)return false;a.owned=Cards(a.owned);a.deck=Cards(a.deck);a.resourceRevision=2;return true;}
    public static void Race(RaceSave state){
        if (state == null || state.online || state.cardRulesVersion >= 2) return;
        state.cardRulesVersion=2; state.pitRulesVersion=1;
        foreach (var c in state.racers) {
            // In the tutorial, the first racer's Fuel becomes Warm-up Lap before the general pass,
            // so it is not turned into Charge 1; the exhausted pile is not covered by this step.
            if (state.tutorial && c == state.racers[0]) { Func<string,string> replace=n=>Catalog.BaseCardName(n)=="Fuel"?"Warm-up Lap"+n.Substring(RRStintCards.Name(n).Length):n; c.hand=c.hand.Select(replace).ToList(); c.deck=c.deck.Select(replace).ToList(); c.discard=c.discard.Select(replace).ToList(); }
            c.hand = Cards(c.hand); c.deck = Cards(c.deck); c.discard = Cards(c.discard); c.exhausted = Cards(c.exhausted);
            // Racers without stint cards get stint state initialized, and their exhausted cards
            // are set to zero uses.
            if (!c.stintCards) { RRStintCards.Initialize(c); c.exhausted = c.exhausted.Select(t => RRStintCards.WithUses(t, 0)).ToList(); }
            // Tiers, charge, empty time and stall are cleared and fuel refilled to capacity under
            // the new rules.
            c.straightTier = c.rechargeTier = 0; c.charge = 0; c.emptySeconds = 0; c.stalled = false; c.fuel = RaceSimulation.FuelCapacity;
        }
        if (state.training != null && state.training.required == "Fuel") state.training.required = "Warm-up Lap";
    }
    /// <summary>
    /// Discoveries are deduplicated after migration because a replaced card can match one already
    /// discovered.
    /// </summary>
    public static bool Players(PlayerData data){if(!RRStintPreview.Enabled||data.resourceRevision>=2)return false;foreach(var profile in data.profiles){profile.quickDeck=Cards(profile.quickDeck);profile.discoveries=Cards(profile.discoveries).Distinct().ToList();if(profile.run?.drivers!=null)foreach(var driver in profile.run.drivers){driver.owned=Cards(driver.owned);driver.deck=Cards(driver.deck);driver.available=Cards(driver.available);}}Race(data.race);Race(data.testRace);data.resourceRevision=2;return true;}
    public static void Load(PlayerData data)
    {
        if(!RRStintPreview.Enabled||data.resourceRevision>=2)return; string file=Store.PathFor("players.json"), backup=Store.PathFor("players.before-0.1.35.json");
        // The backup is written only if none exists, so a later run never overwrites the
        // pre-migration copy.
        if(File.Exists(file)&&!File.Exists(backup))File.Copy(file,backup);
        // The file is rewritten only when Players reports a change.
        if(Players(data))Store.Write("players.json",data);
    }
}
}
