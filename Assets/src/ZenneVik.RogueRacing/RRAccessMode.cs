namespace ZenneVik.RogueRacing
{
    /// <summary>Values of Profile.accessMode: 1 opens the extra series garages (as the version-2
    /// migration grants old profiles), 2 is the all-modes driver (overhead view, every card discovered).</summary>
    public static class RRAccessMode
    {
        /// <summary>
        /// These numbers are stored in profiles, so renumbering changes what saved profiles unlock.
        /// </summary>
        public const int ExtraGarages = 1, Veteran = 2;
    }
}
