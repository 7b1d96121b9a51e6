using UnityEngine;

namespace ZenneVik.RogueRacing
{
    /// <summary>Scenery models ship as Resources/Environment prefabs (RRWorld.EnvironmentProp loads them by name).</summary>
    public static class ModelFactory
    {
        public static bool HasApprovedModel(string name) => Resources.Load<GameObject>("Environment/" + name) != null;
    }
}
