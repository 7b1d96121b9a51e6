namespace ZenneVik.RogueRacing
{
    /// <summary>Guidance cue phases (RRGuidanceCue.phase, as RaceSimulation.NextControl and the generated gates number them).</summary>
    public static class RRGuidancePhase
    {
        /// <summary>
        /// Cue phases are compared against this numbering, so Entry stays at zero.
        /// </summary>
        public const int Entry = 0;
    }
}
