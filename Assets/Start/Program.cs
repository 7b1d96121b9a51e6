// The game's start program. Unity's scene is not written: this does the scene's part (the GameObject
// holding RRGame) and runs the Unity stand-in's player loop with the command line and typed commands.
// RR_FEEDBACK_ENDPOINT, when set, is where bug reports go (RRReports.Endpoint) instead of the code's own address.
using System;
using UnityEngine;

namespace ZenneVik.RogueRacing {
    static class Program {
        static int Main(string[] args) {
            string endpoint = Environment.GetEnvironmentVariable("RR_FEEDBACK_ENDPOINT");
            if (!string.IsNullOrEmpty(endpoint)) RRReports.Endpoint = endpoint;
            return StandInPlayer.Run(typeof(RRGame).Assembly, () => new GameObject("RogueRacing").AddComponent<RRGame>(), Console.In);
        }
    }
}
