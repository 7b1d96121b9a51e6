using System;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    // A compiled crossing of a track: the distances of its upper and lower passes, and whether it is a hill with a tunnel.
    [Serializable]
    public class RRCrossingLayout
    {
        public float upper, lower;
        public bool hill;
    }

    // Marks a hill tunnel's lamp (its Light is on the same GameObject).
    public class RRTunnelLamp : MonoBehaviour { }
}
