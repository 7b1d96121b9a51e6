/*
 * Serializable data model for the racing game: card, track, career, profile, settings and
 * race-save records that JsonUtility reads and writes, plus track geometry queries. TrackDef maps
 * a race distance to a point on its polyline, finds corners and the pit entry, and derives lane
 * limits from road width. Race distance runs in lap units from the start line, while points,
 * lengths and corner bounds are measured from the polyline origin. startOffset shifts between the
 * two, so every query converts through it before comparing. Generated tracks answer corner and
 * curvature queries from evenly spaced per-lap samples instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SceneManagement;
using UInput = UnityEngine.Input;

namespace ZenneVik.RogueRacing {
[Serializable] public class CardDef {
    public string name, rarity, art, description, category;
    public string useLabel;
    public int cost, speed, draw, gripBonus, availableUses, maxUses;
    public bool raceLimited;
    /// <summary>
    /// The checks run in order and the first match wins: an explicit category, then the named
    /// tactics cards, then the sign of speed, then the named grip cards. So a card named "Draw 2"
    /// with negative speed is Tactics, and a speed-boosting card named "Grip" is Acceleration.
    /// </summary>
    public string Category {
        get {
            if (!string.IsNullOrEmpty(category)) return category;
            if (new[] { "Slipstream", "Pit Preparation", "Draw 1", "Draw 2", "Draw 3" }.Contains(name)) return "Tactics";
            if (speed < 0) return "Braking";
            if (speed > 0) return "Acceleration";
            if (new[] { "Grip", "Fresh Rubber", "Miracle", "Corner Rhythm", "Perfect Sequence" }.Contains(name)) return "Grip";
            return "Resources";
        }
    }
    public string[] lines;
}
[Serializable] public class CardsFile { public CardDef[] items; public string[] starter; }
[Serializable] public class CornerDef {
    public string name; public float min, max, entry, exit;
}
[Serializable] public class TrackDef {
    public int id, laps, pitSide;
    public float pitEntryOffset, pitExitOffset;
    /// <summary>
    /// Values of zero or less count as unset and fall back to 120 (entry) or 110 (exit).
    /// </summary>
    public float PitEntryOffset { get { return pitEntryOffset > 0f ? pitEntryOffset : 120f; } }
    public float PitExitOffset { get { return pitExitOffset > 0f ? pitExitOffset : 110f; } }
    public Vector3 PitSideDirection {
        // Crossing the start tangent with up gives a horizontal vector on the same side as a
        // positive lane offset in At; a negative pitSide flips it.
        get { return Vector3.Cross(Tangent(0f), Vector3.up) * (pitSide < 0 ? -1f : 1f); }
    }
    public string name, region;
    public bool hard;
    public float lap, finish, startOffset, length;
    public Vector3[] points;
    public float[] lengths;
    public CornerDef[] corners;
    public RRCrossingLayout[] crossingLayouts;
    [NonSerialized] internal float[] racingGuide;
    public bool elevatedCrossings;
    public bool hillCrossings;
    public int geometryRules;
    public float[] generatedWidths;
    public float[] generatedCurvature;
    public float[] generatedCentreCurvature;
    public GeneratedCorner[] generatedCorners;
    public GeneratedGate[] generatedGates;
    public int panoramaTrackId;
    public string city, country;
    public float latitude, longitude;
    public float roadHalfWidth;
    public RoadWidthSection[] roadWidths;
    /// <summary>
    /// Needs lengths to be ascending cumulative distances that match points, because of the binary
    /// search. The lane offset is applied along the horizontal perpendicular of the current
    /// segment.
    /// </summary>
    public Vector3 At(float distance, float lane = 0f) {
        // Example: lap 1000, length 5000, startOffset 500 and distance 250 give 1250 + 4500 =
        // 5750, which wraps to polyline position 750.
        float source = Mathf.Repeat((distance / lap) * length + length - startOffset, length);
        int i = Array.BinarySearch(lengths, source);
        if (i < 0) i = ~i;
        // BinarySearch returns the complement of the next larger index when there is no exact hit.
        // Clamping keeps i-1 and i a valid segment at both ends.
        i = Mathf.Clamp(i, 1, points.Length - 1);
        Vector3 direction = (points[i] - points[i - 1]).normalized;
        Vector3 right = new Vector3(-direction.z, 0f, direction.x);
        return Vector3.Lerp(points[i - 1], points[i],
            Mathf.InverseLerp(lengths[i - 1], lengths[i], source)) + right * lane;
    }
    public Vector3 Tangent(float distance) {
        // Central difference over 0.2 race units around the distance; both samples run through At,
        // so the wrap at the start line is handled.
        return (At(distance + 0.1f) - At(distance - 0.1f)).normalized;
    }
    public float Entry(CornerDef c) {
        // Converts a corner entry from polyline-origin lap units to race distance. With lap 1000,
        // length 5000 and startOffset 500 the shift is 900, so an entry at 950 becomes 50.
        return Mathf.Repeat(c.entry - (length - startOffset) / length * lap, lap);
    }
    public CornerDef Next(float distance, out float ahead) {
        // Needs at least one corner. Returns the corner whose entry is the shortest forward
        // distance away, and ahead is 0 when exactly at an entry.
        ahead = float.MaxValue; var best = corners[0];
        foreach (var c in corners) {
            float d = Mathf.Repeat(Entry(c) - Mathf.Repeat(distance, lap), lap);
            if (d < ahead) { ahead = d; best = c; }
        }
        return best;
    }
    public float PitAhead(float distance) {
        // The pit entry sits PitEntryOffset before the lap line. With lap 1000 and offset 120 it
        // sits at 880, so distance 2850 (850 into the lap) gives 30.
        float ahead = Mathf.Repeat(lap - PitEntryOffset - Mathf.Repeat(distance, lap), lap);
        // Within 0.01 of the entry on either side counts as already there and returns 0.
        return ahead < .01f || ahead > lap - .01f ? 0f : ahead;
    }

    public bool CanPlanPit(float distance, bool allowFinalLap = false) {
        // The pit point must come before the final lap starts; allowFinalLap relaxes this to just
        // before the finish.
        return distance + PitAhead(distance) < finish - (allowFinalLap ? 0f : lap);
    }
    public bool OnFinalStraight(float distance) {
        // Only on the last lap; a non-positive lap always returns false.
        if (lap <= 0f || distance < finish - lap || distance >= finish) return false;
        float remaining = finish - distance;
        foreach (var c in corners) {
            float entry = Entry(c), span = Mathf.Repeat(c.exit - c.entry, lap);
            // False while inside a corner span, or when any corner entry still lies ahead within
            // the remaining distance; with no corners the whole last lap counts.
            if (Mathf.Repeat(distance - entry, lap) <= span || Mathf.Repeat(entry - distance, lap) < remaining)
                return false;
        }
        return true;
    }
    public bool InCorner(float distance) {
        if (Generated) return GeneratedGroup(distance) >= 0;
        // Maps distance to the polyline-origin lap scale and compares it directly with the raw
        // corner bounds, unlike the Entry-based methods.
        float p = Mathf.Repeat((distance / lap) * length + length - startOffset, length) / length * lap;
        return corners.Any(c => p >= c.entry && p <= c.exit);
    }
    public float Lane(float distance, float lane) {
        return Mathf.Clamp(lane, -LaneLimit(distance), LaneLimit(distance));
    }
    public float LegacyLane(float distance, float lane) {
        // Lanes are pulled toward ±0.9 over the 30 units before each corner entry and after each
        // exit, and fully inside a corner.
        float approach = 30f;
        float inc = InCorner(distance) ? 1f : 0f;
        foreach (var c in corners) {
            float toEntry = Mathf.Repeat(Entry(c) - distance, lap);
            float sinceExit = Mathf.Repeat(distance - Mathf.Repeat(c.exit - (length - startOffset) / length * lap, lap), lap);
            // Example: 15 units before an entry gives inc 0.5, so lane 0.3 moves to 0.6; the
            // strongest pull from any corner wins.
            inc = Mathf.Max(inc, Mathf.Clamp01(1f - Mathf.Min(toEntry, sinceExit) / approach));
        }
        // A lane of exactly 0 is pulled to +0.9.
        return Mathf.Lerp(lane, (lane < 0f ? -1f : 1f) * 0.9f, inc);
    }
    public bool Generated {
        // Generated geometry also needs more than two curvature samples; otherwise the hand-made
        // corner data is used.
        get { return geometryRules == 1 && generatedCurvature != null && generatedCurvature.Length > 2; }
    }
    public float SampleGenerated(float[] values, float distance) {
        // Samples are spread evenly over one lap and wrap from last to first. With 100 values, lap
        // 1000 and distance 1255, p is 25.5, halfway between values[25] and values[26].
        float p = Mathf.Repeat(distance, lap) / lap * values.Length;
        int i = Mathf.FloorToInt(p) % values.Length;
        return Mathf.Lerp(values[i], values[(i + 1) % values.Length], p - Mathf.Floor(p));
    }
    public float GeneratedCurvature(float distance, float lane) {
        float turn = SampleGenerated(generatedCurvature, distance);
        // Lane distance from the RRRacingLine.At lane, rescaled by lap/length.
        float offset = (lane - RRRacingLine.At(this, distance)) * lap / length;
        // Curvature at that lateral offset; the denominator floor of 0.35 caps the result at about
        // 2.86 times the sampled value.
        return turn / Mathf.Max(.35f, 1f + turn * offset);
    }
    public float GeneratedLimit(float distance, float grip, float lane) {
        float curvature = Mathf.Abs(GeneratedCurvature(distance, lane));
        const float a = 24f, b = .1f;
        // v = sqrt(a / curvature) with a = 24 + 0.1 × grip (grip clamped to 0..100), times 3.6,
        // capped at 240. Example: grip 50 and curvature 0.01 give sqrt(29 / 0.01) × 3.6 ≈ 194.
        return Mathf.Min(240f, 3.6f * Mathf.Sqrt((a + b * Mathf.Clamp(grip, 0f, 100f)) / Mathf.Max(.00001f, curvature)));
    }
    public int GeneratedGroup(float distance) {
        for (int i = 0; i < generatedCorners.Length; i++) {
            var c = generatedCorners[i];
            // Returns the first generated corner whose span covers the distance, with 0.001 of
            // slack at the exit; -1 means a straight.
            if (Mathf.Repeat(distance - c.entry, lap) <= c.span + .001f) return i;
        }
        return -1;
    }
    public bool VariableWidth { get { return roadHalfWidth > 0f && roadWidths != null && roadWidths.Length > 0; } }
    public float HalfWidth(float distance) {
        // Generated widths take precedence over the base width and any sections.
        if (generatedWidths != null && generatedWidths.Length > 0) {
            return SampleGenerated(generatedWidths, distance);
        }
        float half = roadHalfWidth > 0f ? roadHalfWidth : 2.1f;
        if (roadWidths != null && lap > 0f) {
            foreach (var section in roadWidths) {
                // Each section blends from the base width toward its own half-width, and the
                // narrowest result is kept, so sections can only narrow the road.
                half = Mathf.Min(half, Mathf.Lerp(roadHalfWidth > 0f ? roadHalfWidth : 2.1f,
                    section.halfWidth, section.Strength(distance, lap)));
            }
        }
        return half;
    }
    public float LaneLimit(float distance) {
        // Subtracts 0.39 + 0.16 from the half-width, with a floor of 0.08; the default half-width
        // 2.1 gives the same 1.55 as the fixed limit.
        return VariableWidth ? Mathf.Max(0.08f, HalfWidth(distance) - 0.39f - 0.16f) : 1.55f;
    }
    public float LineLimit(float distance) {
        // 78% of the lane limit, capped at 1.05; a 1.55 lane limit gives 1.21, which is capped to
        // 1.05.
        return VariableWidth ? Mathf.Min(1.05f, LaneLimit(distance) * 0.78f) : 1.05f;
    }
    public List<RRGame.Decoration> decorations = new List<RRGame.Decoration>();
}
[Serializable] public class TracksFile { public TrackDef[] items; }
[Serializable] public class FantasyItem {
    public string id, name, team;
    public int price;
    public bool constructor;
}
[Serializable] public class FantasyItems { public FantasyItem[] items; }
[Serializable] public class Livery {
    public int pattern = -1;
    public string name = "Surnia Motorsport";
    public Color body = new Color(.08f, .17f, .23f);
    public Color trim = new Color(.9f, .88f, .8f);
    public Color wings = new Color(.025f, .04f, .055f);
    public Color accent = new Color(.02f, .84f, .68f);
    public Livery Copy() {
        // A JSON round trip gives a deep copy, so editing the copy's colours leaves the original
        // unchanged.
        return JsonUtility.FromJson<Livery>(JsonUtility.ToJson(this));
    }
}
[Serializable] public class Profile {
    public string id;
    public string name;
    public int portrait;
    public int outfitScheme;
    public int accessMode;
    public int quickDeckMode;
    public bool custom;
    public bool onboardingPending;
    public bool tutorialComplete;
    public bool tutorialSkipped;
    public List<int> unlocked = new List<int> { 1, 2, 3 };
    public List<string> discoveries = new List<string>();
    public List<string> quickDeck = new List<string>();
    public Livery livery = new Livery();
    public bool suitMatchesLivery = true;
    public bool customSuit;
    public Color suitBody = new Color(.04f, .045f, .055f);
    public Color suitTrim = new Color(.22f, .23f, .25f);
    public Career run;
}
[Serializable] public class TeamState {
    public string name;
    public Livery livery = new Livery();
    public int straight;
    public int recharge;
    public int baseStraight;
    public int baseRecharge;
}
[Serializable] public class CareerDriver {
    public string id, name;
    public int team, points, earned, cash, turns, cards;
    public int[] placings = new int[12];
    public List<string> owned = new List<string>();
    public List<string> deck = new List<string>();
    public List<string> available = new List<string>();
    public List<int> availableAfter = new List<int>();
    public string personality;
    public DriverTemperament temperament;
}
[Serializable] public class Career {
    public string id;
    public int race;
    public int series = 3;
    public bool career = true;
    public bool ended, promoted, constructorsWon;
    public int[] schedule;
    public StoryState story;
    public List<CareerDriver> drivers = new List<CareerDriver>();
    public List<TeamState> teams = new List<TeamState>();
    public List<RaceResult> lastResults = new List<RaceResult>();
    public string appliedResult = "";
}
[Serializable] public class RaceResult {
    public string id, name;
    public int rank, points, cash, turns, cards;
    public bool dnf;
}
[Serializable] public class PlayerData {
    public int version = 2;
    public int resourceRevision;
    public string active = "";
    public List<Profile> profiles = new List<Profile>();
    public RaceSave race;
    public RaceSave testRace;
    public SettingsData settings = new SettingsData();
}
[Serializable] public class SettingsData {
    public bool testHideHints;
    public bool testContinuous;
    public bool muteOnlineReactions;
    public bool commentaryConfigured;
    public bool fullscreen;
    public bool record;
    public bool shareReports;
    public float decoratorTrayHeight = 300;
    public bool trusted;
    public bool displayConfigured;
    public float master = 0.7f, music = 0.35f, sfx = 0.65f, commentary = .8f;
    public string trustedStamp = "";
    public int quality = 2;
    public bool shadows = true, softShadows = true;
    public bool smoothEdges = true, sharpSurfaces = true, distantDetail = true, vsync = true;
    public List<Livery> liveries = new List<Livery>();
}

[Serializable] public class Racer {
    public string id, name, personality;
    public string deckArchetype;
    public int team;
    public int finished;
    public int pit;
    public int nextDraw;
    public int sequence;
    public float pos;
    public float speed = 100;
    public float lane;
    public int grip = 3;
    public int gripScale = 1;
    public int energy = 5;
    public float charge;
    public int refreshTurn = -1;
    public float fuel = RaceSimulation.FuelCapacity;
    public int cardsPlayed;
    public float emptySeconds;
    public float offSide = 1f;
    public int perfectTurn = -99;
    public bool miracleUsed, cleanRhythm, serviceKit;
    /// <summary>
    /// Turn markers start at -99, well before turn 1, and lockIndex starts at -1.
    /// </summary>
    public int lockIndex = -1, towTurn = -99, slowChargeTurn = -99, coastTurn = -99, switchTurn = -99;
    public int commitTurn = -99, signalTurn = -99;
    public float wait, pitEntry, pitExit, targetSpeed = 100, finishTick;
    public bool pitChargeLocked;
    public int lostPositions;
    public int doubleStint;
    public bool off, dnf, pitArmed, miracle, rhythm;
    public bool pitPrepared, pitPreparationUsed, stalled;
    public int straightTier, rechargeTier;
    public string serviceRestore = "";
    public string pendingChoice = "";
    public string committed = "", lastCorner = "";
    public List<string> exhausted = new List<string>();
    public List<string> hand = new List<string>();
    public List<string> deck = new List<string>();
    public List<string> discard = new List<string>();
    public List<string> checks = new List<string>();
    public List<float> timingSplits = new List<float>();
    public bool requiredPit;
    public bool requiredPitAnnounced;
    public bool finishedInPit;
    public int completedPitStops;
    public bool stintCards;
    public PitVisit pitVisit;
    public Racer Copy() {
        // A JsonUtility round trip copies public serializable fields, including the lists, so the
        // copy shares no list with the original.
        var copy = JsonUtility.FromJson<Racer>(JsonUtility.ToJson(this));
        // A pit visit that comes back without Valid set is dropped to null.
        if (copy.pitVisit != null && !copy.pitVisit.Valid) copy.pitVisit = null;
        return copy;
    }
    public int lastCardPlayedTurn = -1;
    public int onlineDeckCount = -1;
    public List<string> drawOrder = new List<string>();
    public List<PitSample> pitSamples;
    public List<CornerControl> cornerControl = new List<CornerControl>();
    public bool continuousHandPlayed, continuousHandRefreshed;
    public PitApproach pitApproach;
    public DriverTemperament temperament;
    public int trackLimitViolations;
    public int trackLimitPenaltySeconds;
    public float generatedGripCarry;
    public uint onlineDrawState;
    public RunoffMotion runoff;
    public ObstacleState obstacles;
}
[Serializable] public class RaceSave {
    public int version = 1;
    public int series = 3;
    public int view = 3, turn = 1, track;
    public uint randomState;
    public bool realTime, career, complete, awarded;
    public bool tutorial;
    public int requiredPitVersion;
    public bool localRealtimeTest;
    public float realDecisionClock;
    public int cardRulesVersion;
    public int pitRulesVersion;
    public int movementRulesVersion;
    public int trackGeometryVersion;
    public int trackWidthVersion;
    public bool online, orderedDraw;
    public int cornerRulesVersion;
    public bool obstaclesEnabled;
    public TutorialProgress training;
    public TrackDef customTrack;
    public float clock;
    public List<Racer> racers = new List<Racer>();
    public string profileId;
    public List<DriverTelemetry> driverTelemetry = new List<DriverTelemetry>();
    public List<ReplayFrame> replayFrames = new List<ReplayFrame>();
    public string runId, resultId;
    public List<string> playedThisTurn = new List<string>();
    public List<RaceMoment> moments = new List<RaceMoment>();
    public List<TurnRecord> telemetry = new List<TurnRecord>();
}

}
