namespace ZenneVik.RogueRacing
{
    /// <summary>The cockpit halo's height profile in car space (the display band sits on it); across -1..1.</summary>
    public static class RRHaloShape
    {
        /// <summary>
        /// The height falls off quadratically across the halo: across 0 gives 1.04, ±0.5 gives
        /// 1.02, and ±1 gives 0.96.
        /// </summary>
        public static float Height(float across) => 1.04f - .08f * across * across;
    }
}
