using UnityEngine;

namespace ZenneVik.RogueRacing
{
    /// <summary>Local playtest builds ("-local" versions such as 0.1.36-local) show the experimental test controls;
    /// a public build (0.1.36) never does.</summary>
    public static class RRLocalPlaytest
    {
        /// <summary>
        /// A plain suffix test on the build version. Any version not ending in "-local" keeps the
        /// test controls hidden.
        /// </summary>
        public static bool Enabled => Application.version.EndsWith("-local");
    }
}
