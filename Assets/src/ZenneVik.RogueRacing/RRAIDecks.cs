/*
 * Builds an AI racer's starting card list. Variants 1 to 4 each spell out a fixed list, and any
 * other variant copies the catalog starter. The list then goes through
 * RREnduranceBattery.GeneratedDeck, and that result is returned.
 */
namespace ZenneVik.RogueRacing
{
    public static class RRAIDecks
    {
        public static readonly string[] Names = { "Balanced", "Power", "Braking", "Grip", "Endurance" };

        public static System.Collections.Generic.List<string> Create(int variant)
        {
            var deck = new System.Collections.Generic.List<string>();
            // Appends count copies of one name; a count of zero or less adds nothing, and the
            // copies stay adjacent.
            void add(string name, int count) { for (int i = 0; i < count; i++) deck.Add(name); }
            switch (variant)
            {
                // Example: variant 1 adds 2+3+2+1+3+2+2+5+4+3 = 27 names; variants 2, 3 and 4 also
                // add 27 each.
                case 1: add("Accelerate 20", 2); add("Accelerate 40", 3); add("Accelerate 60", 2); add("Boost", 1); add("Brake 20", 3); add("Brake 40", 2); add("Brake 60", 2); add("Grip", 5); add("Charge", 4); add("Charge 1", 3); break;
                case 2: add("Accelerate 20", 3); add("Accelerate 40", 3); add("Accelerate 60", 1); add("Brake 20", 3); add("Brake 40", 2); add("Brake 60", 2); add("Brake Harvest", 1); add("Settle the Car", 1); add("Grip", 5); add("Charge", 3); add("Charge 1", 3); break;
                case 3: add("Accelerate 20", 3); add("Accelerate 40", 2); add("Accelerate 60", 1); add("Boost", 1); add("Brake 20", 3); add("Brake 40", 2); add("Brake 60", 1); add("Grip", 5); add("Fresh Rubber", 1); add("Corner Rhythm", 1); add("Warm-up Lap", 1); add("Charge", 3); add("Charge 1", 3); break;
                case 4: add("Accelerate 20", 3); add("Accelerate 40", 2); add("Accelerate 60", 1); add("Boost", 1); add("Brake 20", 3); add("Brake 40", 2); add("Brake 60", 1); add("Grip", 5); add("Fuel", 1); add("Fuel Margin", 1); add("Lift and Coast", 1); add("Charge", 3); add("Charge 1", 3); break;
                // Covers 0, negative values and anything above 4.
                default: deck.AddRange(Catalog.Starter); break;
            }
            return RREnduranceBattery.GeneratedDeck(deck);
        }
    }
}
