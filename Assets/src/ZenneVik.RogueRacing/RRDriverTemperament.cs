using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
// Defines driver tendencies encompassing risk, tactics, and resource management.
[Serializable] public class DriverTemperament {
    public int version = 1, risk, craft, resources;
    public uint seed;
    public string biography = "";
}
[Serializable] public class RRBiographyPool { public string id; public string[] lines; }
[Serializable] public class RRBiographyBank { public List<RRBiographyPool> pools; }

// Synthesizes driver personalities from hashed string identifiers.
// Exposes strategic variables like commitment and brake margins to the racing simulation.
public static class RRDriverTemperament {
    public static readonly string[] Risk = {"Measured", "Balanced", "Bold"};
    public static readonly string[] Craft = {"Rhythm", "Traffic", "Precision"};
    public static readonly string[] Resources = {"Reserve", "Balanced", "Spend"};
    private static RRBiographyBank bank;

    // Constructs a temperament profile. Uses a deterministic seed for reproducibility.
    public static DriverTemperament Create(string identity) {
        // The prefix separates this seed from other Seed uses of the same identity. Changing it
        // rerolls every driver.
        var seed = RROnlineRules.Seed("temperament-v1:" + identity);
        var random = new RandomStream(seed);
        // Each trait is 0-2 and indexes the Risk, Craft and Resources arrays.
        return new DriverTemperament { risk = random.Range(3), craft = random.Range(3), resources = random.Range(3), seed = seed };
    }
    public static string Key(DriverTemperament t) { return t == null ? "legacy" : t.risk + "/" + t.craft + "/" + t.resources; }
    public static bool Current(Racer r) { return r.temperament != null && r.temperament.version == 1; }
    // Lazily generates procedural temperaments and text biographies for all career entities.
    public static void Ensure(Career career) {
        if (career?.drivers == null) return;
        // Existing temperaments and biographies are kept; only missing ones are filled.
        foreach (var driver in career.drivers) if (driver.temperament == null) driver.temperament = Create(career.id + ":" + driver.id);
        foreach (var driver in career.drivers) if (string.IsNullOrEmpty(driver.temperament.biography)) {
            var others = career.drivers.Where(o => o.id != driver.id).ToList();
            // The mate prefers a same-team driver, else anyone. The rival prefers another team,
            // else the mate. A lone driver gets the placeholder names.
            var mate = others.FirstOrDefault(o => o.team == driver.team) ?? others.FirstOrDefault();
            var rival = others.FirstOrDefault(o => o.team != driver.team) ?? mate;
            driver.temperament.biography = Biography(driver.temperament, driver.name, mate?.name ?? "a friend", rival?.name ?? "another driver");
        }
    }
    // Assembles a varied narrative snippet from library fragments using a seeded sequence.
    public static string Biography(DriverTemperament t, string name, string mate, string rival) {
        if (bank == null) {
            var asset = UnityEngine.Resources.Load<TextAsset>("driver-biography-v1");
            if (asset == null) throw new InvalidOperationException("Driver biography library missing");
            bank = JsonUtility.FromJson<RRBiographyBank>(asset.text);
        }
        // The XOR gives biographies a stream separate from the trait rolls that share this seed.
        var random = new RandomStream(t.seed ^ 0x3f594ea1u);
        Func<string, string> pick = id => {
            var pool = bank.pools.First(p => p.id == id).lines;
            var line = pool[random.Range(pool.Length)];
            return line.Replace("{name}", name).Replace("{mate}", mate).Replace("{rival}", rival);
        };
        var paragraphs = new List<string> { pick("risk" + t.risk), pick("craft" + t.craft), pick("resources" + t.resources), pick("personal"), pick("relationship") };
        random.Shuffle(paragraphs);
        // The five shuffled fragments are grouped into three paragraphs in one of two equally
        // likely splits.
        return random.Range(2) != 0 ? paragraphs[0] + "\n\n" + paragraphs[1] + " " + paragraphs[2] + "\n\n" + paragraphs[3] + " " + paragraphs[4]
            : paragraphs[0] + " " + paragraphs[1] + "\n\n" + paragraphs[2] + "\n\n" + paragraphs[3] + " " + paragraphs[4];
    }

    // Defines mathematical tradeoffs. Bolder drivers approach limits, conservative ones maintain safe buffers.
    public static float BrakeMargin(Racer c) { return new[] { 6f, 5f, 4f }[c.temperament.risk]; }
    /// <summary>
    /// Example: risk 2 at grip fraction 0.5 gives 1.04 + 0.05 = 1.09.
    /// </summary>
    public static float Commitment(Racer c) { return c.temperament.risk == 0 ? 1f : (c.temperament.risk == 1 ? 1.01f + .025f * RaceSimulation.GripFraction(c) : 1.04f + .10f * RaceSimulation.GripFraction(c)); }
    public static float FuelMargin(Racer c) { return new[] { 220f, 140f, 70f }[c.temperament.resources]; }
    // Picks the target speed: near a corner, high within its speed range; otherwise a fixed cruising speed.
    public static float Target(Racer c, CornerDef corner, bool near) {
        if (!near) return 225;
        float quantile = .95f;
        return Mathf.Lerp(corner.min, corner.max, quantile);
    }
    // Adjusts AI weighting tables to bias card choices contextually towards specific driver styles.
    public static float CardBias(RaceSimulation sim, Racer c, string name, float score, bool near, float target, CornerDef corner) {
        if (!Current(c)) return score; var t = c.temperament; var card = Catalog.Card(name);
        bool overAnalog = sim.Effective(c) > corner.max && card.speed < 0;
        // A costed card is penalised when it would leave energy below 2 − resources: Reserve keeps
        // 2, Balanced 1, Spend 0. Braking while over the corner maximum is exempt.
        if (score > 0 && !overAnalog && card.cost > 0 && c.energy - card.cost < 2 - t.resources) score -= 3;
        if (t.resources == 2 && score > 0 && card.speed > 0 && sim.Effective(c) < target - 10) score += 2;
        if (t.craft == 0 && near && c.grip < 70 && (name == "Grip" || name == "Corner Rhythm")) score += 6;
        // Traffic drivers react to a running car ahead within 80 units.
        if (t.craft == 1 && sim.state.racers.Any(o => o != c && !o.off && o.finished == 0 && o.pos > c.pos && o.pos - c.pos < 80)) { if (name == "Slipstream") score += 5; if (card.speed > 0 && score > 0 && sim.Effective(c) < target - 10) score += 3; }
        if (t.craft == 2 && near && card.speed < 0 && score > 0) score += 3;
        return score;
    }
    // Determines the primary tactical theme of a driver based on their combined temperament.
    public static string Theme(CareerDriver d) { var t = d.temperament; return t.resources == 0 ? "Grip" : t.craft == 2 ? "Braking" : t.craft == 1 || t.risk == 2 ? "Speed" : "Mixed"; }
}
}
