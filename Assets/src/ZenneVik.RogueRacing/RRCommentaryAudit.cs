using System;
using System.Collections.Generic;

namespace ZenneVik.RogueRacing
{
    /// <summary>The planned commentary cues, wrapped so that JsonUtility can write them (commentary-plan.json).</summary>
    [Serializable] public class RRCommentaryAudit { public List<RRCommentaryCue> cues; }
}
