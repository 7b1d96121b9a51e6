namespace ZenneVik.RogueRacing
{
    /// <summary>Pit visit phases (PitVisit.phase, RaceSimulation.AdvanceTimedPit): the car is in its service bay.</summary>
    public static class RRPit
    {
        /// <summary>
        /// Phase value meaning the car is standing in its service bay.
        /// </summary>
        public const int Work = 1;
    }
}
