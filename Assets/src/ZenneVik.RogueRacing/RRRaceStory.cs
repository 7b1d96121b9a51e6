using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    /// <summary>
    /// One incremental watcher for finalized race events. Keeping a single observed
    /// stream prevents independent systems from reacting to different snapshots or
    /// duplicating mutable flags across a tournament checkpoint restoration.
    /// </summary>
    public sealed class RRRaceStory
    {
        public string player, theme = "race";
        public int processed;
        /// <summary>
        /// Build walks anchors in stored order and matches them to clips by time.
        /// </summary>
        public readonly List<RaceMoment> events = new(), anchors = new();
    }
}
