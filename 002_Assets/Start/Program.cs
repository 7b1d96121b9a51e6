// The game's start program. Unity's scene is not written: this does the scene's part (the GameObject
// holding RRGame) and runs the Unity stand-in's player loop with the command line and typed commands.
using System;
using UnityEngine;

namespace ZenneVik.RogueRacing {
    static class Program {
        static int Main(string[] args) {
            return StandInPlayer.Run(typeof(RRGame).Assembly, () => new GameObject("RogueRacing").AddComponent<RRGame>(), Console.In);
        }
    }
}
