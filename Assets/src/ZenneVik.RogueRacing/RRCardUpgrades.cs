/*
 * Offers two upgrades priced at 60 cash. A power upgrade adds a " +" suffix and applies to
 * Accelerate 20, Brake 20, and Grip when stint preview is on. An endurance upgrade adds "
 * [Endurance]" and applies to other catalog cards when stint preview is on. Buy renames one owned
 * copy, and the deck copy when there is one. Catalog.Card sends names that pass IsTuned to
 * Definition, which builds and caches the changed CardDef.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public static class RRCardUpgrades
    {
        public const int Price = 60;
        /// <summary>
        /// " [Endurance]" is 12 characters and " +" is 2, so "Grip +" gives "Grip". Only one suffix
        /// is removed.
        /// </summary>
        public static string BaseName(string name) =>
            name != null && name.EndsWith(" [Endurance]") ? name[..^12]
                : name != null && name.EndsWith(" +") ? name[..^2] : name;
        public static bool IsEndurance(string name) => name != null && name.EndsWith(" [Endurance]");
        /// <summary>
        /// Only these three " +" names count as tuned. A " +" on any other name is not recognized
        /// here.
        /// </summary>
        public static bool IsTuned(string name) =>
            IsEndurance(name) || name == "Accelerate 20 +" || name == "Brake 20 +" || name == "Grip +";
        public static bool CanPower(string name) =>
            name == "Accelerate 20" || name == "Brake 20" || (RRStintPreview.Enabled && name == "Grip");
        public static bool CanEndure(string name) =>
            RRStintPreview.Enabled && !string.IsNullOrEmpty(name) && !IsTuned(name)
            && !RRObstacles.Is(name) && !RREnduranceBattery.Retired(name)
            && !RRStintCards.OncePerRace(name)
            && Catalog.Cards.Any(c => c.name == name);
        public static bool CanTune(string name) => CanPower(name) || CanEndure(name);

        public static CardDef Definition(string name)
        {
            // Cached per tuned name. The base entry is copied through JSON so the catalog entry
            // stays unchanged.
            if (definitions.TryGetValue(name, out CardDef def)) return def;
            def = JsonUtility.FromJson<CardDef>(JsonUtility.ToJson(
                Catalog.Cards.First(c => c.name == BaseName(name))));
            def.name = name;
            if (IsEndurance(name))
                def.description += " One extra use between pit stops. This copy cannot be upgraded again.";
            else if (BaseName(name) == "Grip")
            {
                def.gripBonus = 10;
                def.lines = new[] { "+30% GRIP" };
                def.description = "Restore 30% grip. Same battery cost. This copy cannot be upgraded again.";
            }
            else
            {
                // Speed becomes exactly ±30 whatever the base value. A negative-speed card becomes
                // -30, with line "-30 km/h".
                def.speed = def.speed > 0 ? 30 : -30;
                def.lines = new[] { (def.speed > 0 ? "+" : "") + def.speed + " km/h", "UPGRADED" };
                def.description = (def.speed > 0 ? "Gain" : "Lose") + " 30 km/h. Same battery cost. This copy cannot be upgraded again.";
            }
            definitions[name] = def;
            return def;
        }

        static readonly Dictionary<string, CardDef> definitions = new Dictionary<string, CardDef>();

        public static bool Buy(Career run, CareerDriver owner, string name, bool endurance = false)
        {
            if (run == null || run.ended || owner == null || !CanTune(name) || owner.cash < Price) return false;
            // A card that cannot take a power upgrade is forced to endurance. For power-capable
            // cards the flag decides.
            if (!CanPower(name)) endurance = true;
            if (endurance ? !CanEndure(name) : !CanPower(name)) return false;
            // Fails when the owner holds no untuned copy under this exact name.
            int copy = owner.owned.IndexOf(name);
            if (copy < 0) return false;
            string tuned = name + (endurance ? " [Endurance]" : " +");
            owner.owned[copy] = tuned;
            owner.cash -= Price;
            // Example: owned and deck each hold 2 "Grip". After the rename owned holds 1, and 2 >
            // 1, so one deck copy becomes "Grip +". With only 1 in the deck the test is 1 > 1 and
            // the deck stays as it is.
            if (owner.deck.Count(n => n == name) > owner.owned.Count(n => n == name))
                owner.deck[owner.deck.IndexOf(name)] = tuned;
            return true;
        }
    }
}
