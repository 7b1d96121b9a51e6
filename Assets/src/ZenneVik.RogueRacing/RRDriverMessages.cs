using System.Collections.Generic;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public struct RRDistanceBoard
    {
        public float distance;
        public float entry;
        public float side;
        public int metres;
    }

    /// <summary>
    /// What the driver is being guided to: a corner gate, the pit entry, the finish,
    /// the pit service or nothing further.
    /// </summary>
    public enum RRGuidanceTarget { Corner, PitEntry, Finish, PitService, Complete }

    /// <summary>
    /// The radio channel: every line the team says, ranked, with short holds so a routine turn
    /// call does not erase an urgent warning or a decision demand.
    /// </summary>
    public sealed class RRDriverMessages
    {
        public int CurrentTurn;
        private int importance;

        public int Revision { get; private set; }

        public void Post(string text, int priority = 1) { Post(text, priority, Time.realtimeSinceStartup); }
        public void Post(string text, int priority, float now)
        {
            Text = (text ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim();
            Revision++;
            // An empty or whitespace-only line clears both held lines, so Read falls back to the
            // hint or persistent text; Revision still advances.
            if (Text.Length == 0) { important = routine = ""; return; }
            // Only a repeat of the last line in the same turn is left out of History, so the same
            // call in a later turn is logged again.
            if (History.Count == 0 || History[History.Count - 1].text != Text || History[History.Count - 1].turn != CurrentTurn)
            {
                History.Add(new RRMessageEntry { text = Text, turn = CurrentTurn, priority = priority });
                if (History.Count > 500) History.RemoveAt(0);
            }
            // A newer urgent line replaces the held one even if its priority is lower.
            if (priority >= 2) { important = Text; importantAt = now; importance = priority; }
            else { routine = Text; routineAt = now; }
        }

        /// <summary>
        /// An urgent line holds for 6 s and outranks the hint. A routine line posted at 10 s shows
        /// until 12.5 s, unless a hint is set.
        /// </summary>
        public string Read(float now, string hint, string persistent, out int priority)
        {
            if (important != "" && now - importantAt < 6f) { priority = importance; return important; }
            if (!string.IsNullOrEmpty(hint)) { priority = 0; return hint; }
            if (routine != "" && now - routineAt < 2.5f) { priority = 1; return routine; }
            priority = 0; return persistent;
        }

        public string Text { get; private set; } = "";

        /// <summary>The lines the team said this session, in order, up to the last 500.</summary>
        public readonly System.Collections.Generic.List<RRMessageEntry> History = new System.Collections.Generic.List<RRMessageEntry>();
        private string important = "";
        private string routine = "";
        /// <summary>
        /// Starting at -100 means nothing counts as held before the first Post.
        /// </summary>
        private float importantAt = -100f;
        private float routineAt = -100f;
    }
}
