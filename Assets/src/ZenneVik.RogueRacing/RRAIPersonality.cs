/*
 * Picks an AI driver's style and turns it into speed targets and margins. Between races it grows a
 * career driver's collection and rebuilds the deck. An explicit personality wins; an empty one
 * falls back to a name hashed from the id, so a driver keeps the same style. Each race-time getter
 * returns RRDriverTemperament's value when Current is true, and uses the style tables otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace ZenneVik.RogueRacing
{
    public static class RRAIPersonality
    {
        public static readonly string[] Names = { "Measured", "Attacking", "Technical", "Endurance", "Adaptive" };

        public static string ForIdentity(string id)
        {
            uint h = 2166136261;
            string s = id ?? "";
            // Each character is xored in and the product wraps within the uint, so the same id
            // always gives the same name; the unsigned modulo keeps the index inside Names.
            for (int i = 0; i < s.Length; i++) h = (h ^ s[i]) * 16777619;
            return Names[h % Names.Length];
        }
        public static string Style(Racer c) { return string.IsNullOrEmpty(c.personality) ? ForIdentity(c.id) : c.personality; }
        public static float FuelBuffer(Racer c) {
            if (RRDriverTemperament.Current(c)) return RRDriverTemperament.FuelMargin(c);
            return Style(c) == "Endurance" ? 240 : Style(c) == "Attacking" ? 70 : 140; }
        public static float BrakingBuffer(Racer c) {
            if (RRDriverTemperament.Current(c)) return RRDriverTemperament.BrakeMargin(c);
            return Style(c) == "Measured" ? 22 : Style(c) == "Attacking" ? 4 : Style(c) == "Technical" ? 10 : Style(c) == "Endurance" ? 18 : 8; }
        public static float CornerCommitment(Racer c) {
            if (RRDriverTemperament.Current(c)) return RRDriverTemperament.Commitment(c);
            // Measured and Endurance commit below 1 whatever the grip; the others scale with it,
            // e.g. Attacking at a GripFraction of 0.5 gives 1 + 0.04 * 0.5 = 1.02.
            return Style(c) == "Measured" ? 0.98f : Style(c) == "Attacking" ? 1 + 0.04f * RaceSimulation.GripFraction(c) : Style(c) == "Technical" ? 1 + 0.02f * RaceSimulation.GripFraction(c) : Style(c) == "Endurance" ? 0.99f : 1 + 0.025f * RaceSimulation.GripFraction(c); }
        public static float Target(Racer c, CornerDef corner, bool near, float ahead)
        {
            if (RRDriverTemperament.Current(c))
                return RRDriverTemperament.Target(c, corner, near);
            string s = Style(c);
            float top = s == "Measured" ? 190 : s == "Attacking" ? 220 : s == "Technical" ? 205 : s == "Endurance" ? 200 : 210;
            // Away from a corner the style's top speed is the target; unrecognised styles take the
            // last value, 210.
            if (!near) return top;
            float f = s == "Attacking" ? 0.78f : s == "Technical" ? 0.68f : s == "Measured" ? 0.38f : 0.55f;
            if (RaceSimulation.GripUnits(c) <= 1) f = Mathf.Min(f, 0.4f);
            // Example: Attacking with corner min 80 and max 140 targets 80 + 60 * 0.78 = 126.8; at
            // one grip unit or fewer, f is capped at 0.4, giving 104.
            return Mathf.Lerp(corner.min, corner.max, f);
        }
        public static void DevelopBetweenRaces(Profile p, CareerDriver driver, RandomStream rng)
        {
            // The hashed style is stored, so later races read it directly.
            if (string.IsNullOrEmpty(driver.personality)) driver.personality = ForIdentity(driver.id);
            string theme = driver.temperament != null ? RRDriverTemperament.Theme(driver)
                : driver.personality == "Attacking" ? "Speed" : driver.personality == "Technical" ? "Braking" : driver.personality == "Endurance" ? "Grip" : "Mixed";
            // Cash is read again after the pack, so the 60 check below sees what is left.
            if (driver.cash >= CareerRules.PackPrice(theme)) CareerRules.Pack(p, driver, rng, false, theme);
            else if (driver.cash >= 60) CareerRules.Pack(p, driver, rng, false, "Mixed");
            // First make the deck behave more like its character. Then invest points on matching upgrades.
            if (driver.cash >= 60 && p.run.race >= 4)
            {
                string best = (driver.temperament != null ? driver.temperament.craft == 2 : driver.personality == "Technical") ? "Brake 20" : "Accelerate 20";
                RRCardUpgrades.Buy(p.run, driver, best, false);
            }
            // Example: earned 20 with the 0.78 share gives ceil(15.6) = 16, never below 5;
            // development spends points only while they stay above this floor.
            int targetPoolSize = Math.Max(5, Mathf.CeilToInt(driver.earned * (driver.temperament != null
                ? (driver.temperament.resources == 0 ? 0.85f : driver.temperament.resources == 2 ? 0.7f : 0.78f)
                : driver.personality == "Measured" ? 0.85f : driver.personality == "Attacking" ? 0.7f : 0.78f)));
            string driverRoute = driver.temperament != null
                ? (driver.temperament.resources == 0 || driver.temperament.craft == 2 ? "recharge" : "straight")
                : (driver.personality == "Technical" || driver.personality == "Endurance" ? "recharge" : "straight");
            // At most five steps per break; the loop stops early when Develop reports failure or
            // stint preview is on.
            for (int development = 0; development < 5 && !RRStintPreview.Enabled && driver.points > targetPoolSize; development++)
            {
                if (!CareerRules.Develop(p.run, driver, driverRoute)) break;
            }
            // Regenerate from the grown collection. Tuned cards are favoured.
            driver.deck = BuildDeck(driver);
        }
        static float Value(string n, string style)
        {
            var def = Catalog.Card(n);
            // Example: a tuned Uncommon card with positive speed for an Attacking driver scores 3
            // + 2 + 3 = 8.
            float v = def.rarity == "Rare" ? 4 : def.rarity == "Uncommon" ? 3 : 1;
            if (RRCardUpgrades.IsTuned(n)) v += 2;
            if (style == "Attacking" && def.speed > 0) v += 3;
            if (style == "Technical" && def.speed < 0) v += 3;
            if (style == "Endurance" && (def.art == "fuel" || def.Category == "Resources")) v += 3;
            if (def.name == "Grip" || def.name.StartsWith("Charge")) v++;
            return v;
        }
        public static List<string> BuildDeck(CareerDriver d)
        {
            // Temperament checks run in order, so resources 0 means Endurance even when craft is
            // 2.
            string style = d.temperament == null ? d.personality : d.temperament.resources == 0 ? "Endurance" : d.temperament.craft == 2 ? "Technical" : d.temperament.craft == 1 || d.temperament.risk == 2 ? "Attacking" : "Adaptive";
            var pool = d.owned.ToList();
            var deck = new List<string>();
            void take(Func<string, bool> match, int count)
            {
                // Picks are copied to a list before removal, so the pool isn't changed while
                // enumerated; each pick consumes one owned copy.
                foreach (var n in pool.Where(match).OrderByDescending(n => Value(n, style)).Take(count).ToList()) { pool.Remove(n); deck.Add(n); }
            }
            // Categories fill in this order, so a card fitting several goes to the first. The
            // quotas total 26, and the last step tops up to 32 from what remains; with fewer owned
            // cards the deck comes out short.
            take(n => Catalog.Card(n).speed > 0, 7);
            take(n => Catalog.Card(n).speed < 0, 6);
            take(n => n == "Grip" || n == "Fresh Rubber" || n == "Rubber Reserve" || n == "Cold Tyres", 5);
            take(n => n == "Charge" || n == "Charge 1" || n == "Slow Charge" || n == "Second Wind", 6);
            take(n => Catalog.Card(n).art == "fuel", 2);
            take(_ => true, Math.Max(0, 32 - deck.Count));
            return deck;
        }
    }
}
