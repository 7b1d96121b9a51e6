using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    /// <summary>The amber obstacle cards: race incidents dealt into each deck (RaceSimulation.InitializeObstacles)
    /// that must be resolved before GO. Names[0..2] are Debris, Oil and Cooling; RaceSimulation.ObstacleResponse
    /// and ResolveObstacle hold each card's two responses.</summary>
    public static class RRObstacles
    {
        /// <summary>
        /// Names, art, slowdown and lines are parallel arrays. A new obstacle needs an entry at the
        /// same index in each one.
        /// </summary>
        public static readonly string[] Names = { "Debris Ahead", "Oil on the Line", "Cooling Alarm" };
        public static readonly Color Amber = new Color(1f, .66f, .1f);
        static readonly string[] art = { "debris", "oil", "cooling" };
        // Speed taken off the safe (free) response: the next move is limited to effective speed minus this.
        static readonly float[] slowdown = { 30f, 40f, 50f };
        static readonly string[][] lines = {
            new[] { "SLOW DOWN", "OR RISK GRIP" },
            new[] { "SLOW DOWN", "OR 20% GRIP" },
            new[] { "SLOW DOWN", "OR 2 BATTERY" } };

        /// <summary>
        /// Only exact names match. Any other card is not an obstacle.
        /// </summary>
        public static bool Is(string card) => Array.IndexOf(Names, card) >= 0;

        public static CardDef Definition(string name)
        {
            // An unknown name falls back to index 0, the Debris art and lines, but keeps its own
            // name.
            int i = Math.Max(0, Array.IndexOf(Names, name));
            return new CardDef { name = name, rarity = "Obstacle", category = "Obstacle", art = art[i], cost = 0, speed = 0, draw = 0,
                description = "Resolve before GO: take it safely, or pay to keep your pace.", lines = lines[i] };
        }

        /// <summary>Obstacles dealt to each racer: two, three on a hard circuit; never more than one a lap.</summary>
        public static int Budget(TrackDef track) => Mathf.Min(Names.Length, track.hard ? 3 : 2, Mathf.Max(1, track.laps));

        public static string Difficulty(TrackDef track) => track.hard ? "HARD" : "STANDARD";

        /// <summary>
        /// Cards that are not obstacles return 0, so they set no speed limit.
        /// </summary>
        public static float Slowdown(string card) { int i = Array.IndexOf(Names, card); return i < 0 ? 0f : slowdown[i]; }
    }

    /// <summary>A racer's obstacle plan and the limit its last safe response set; saved with the race.</summary>
    [Serializable]
    public class ObstacleState
    {
        public List<ObstacleOffer> plan = new List<ObstacleOffer>();
        public int drawnTurn = -1;
        public float speedLimit;
        public string limitReason = "";
    }

    /// <summary>One planned obstacle: the lap it enters the deck, its depth there, the debris roll and its outcome.</summary>
    [Serializable]
    public class ObstacleOffer
    {
        public string card;
        public int lap, roll, depth;
        public bool added, resolved;
        public string outcome = "";
        public int resolvedTurn;
        public float resolvedAt;
    }
}
