namespace ZenneVik.RogueRacing
{
    /// <summary>One line of the team radio history (RRDriverMessages.History).</summary>
    [System.Serializable]
    public class RRMessageEntry
    {
        /// <summary>
        /// Public fields on a Serializable class, so Unity's serializer stores the history line
        /// with the rest.
        /// </summary>
        public string text;
        public int turn;
        public int priority;
    }
}
