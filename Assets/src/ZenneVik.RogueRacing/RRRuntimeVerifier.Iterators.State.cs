/*
 * Holds the working state of the stint iterator and two closure classes. The iterator keeps its
 * resume point, its current value, the verifier and game it runs against, and values carried
 * between yields. GameCrossingClosure forwards checks to the verifier, picks out the player's
 * career driver by id and finds the crossing nearest a centre point. TrainingProgressClosure tests
 * a card against the lesson's required card.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public partial class RRRuntimeVerifier
    {
        // The other half of the decompiled iterator VerifyStint035Iterator (RRRuntimeVerifier.Iterators.cs): its state, captured values and Dispose.
        private sealed partial class VerifyStint035Iterator
        {
            /// <summary>
            /// Resume point of the iterator; the constructor stores the value given, and
            /// VerifyStint035 starts it at 0.
            /// </summary>
            private int state;
            private object current;
            public RRRuntimeVerifier owner;
            public RRGame game;
            private GameCrossingClosure closure;
            private Racer racer;
            private RaceSimulation referenceSim;
            private RRPitContinuityProbe probe;
            private int savedTurn;
            private Vector3 pausedPosition;
            private float deadline;
            private bool serviceCaptured;
            private RRHexEditor editor;
            private string draftJson;
            private Vector3 grabPoint, dropPoint;
            private HexDraft figureEight;
            private HexPiece crossingPiece;
            private RRCrossingLayout crossing;
            private Racer tunnelRacer;
            private int savedVSyncCount, savedTargetFrameRate;
            private Light[] tunnelLights;
            private List<string> frameTimeRows;
            private bool[] lightingModes;
            private int lightingModeIndex;
            private bool lightsOn;
            private double timingStart;
            private int frameCount;

            public VerifyStint035Iterator(int state) {
                this.state = state;
            }

            /// <summary>
            /// Has no body, so ending the iterator early runs no cleanup.
            /// </summary>
            void System.IDisposable.Dispose() {
            }
        }

        // The closure of VerifyStint035Iterator: the game under test, the crossing under test and the checks.
        private sealed class GameCrossingClosure
        {
            public RRRuntimeVerifier verifier;
            public RRGame game;
            public TrackDef t;
            public Vector3 center;

            /// <summary>
            /// Forwards to the verifier's Check, so a failure throws and ends the pass as a direct
            /// check would.
            /// </summary>
            public void Check(bool ok, string message) {
                verifier.Check(ok, message);
            }

            public bool IsPlayer(CareerDriver d) {
                return d.id == game.profile.id;
            }

            /// <summary>
            /// Chooses the layout whose upper point lies nearest center by squared distance
            /// (OrderBy keeps the first of equals); First throws when t has no crossing layouts.
            /// </summary>
            public float CrossingPos(bool upper) {
                var crossing = t.crossingLayouts.OrderBy(c => (t.At(c.upper) - center).sqrMagnitude).First();
                return upper ? crossing.upper : crossing.lower;
            }
        }

        // The closure of VerifyTrainingIterator (VerifyTraining): the training progress and the lesson card it asks for.
        private sealed class TrainingProgressClosure
        {
            public TutorialProgress t;
            public System.Predicate<string> requiredCardPredicate;

            /// <summary>
            /// Compares base names, so any card whose base name equals t.required matches; t is
            /// read at each call.
            /// </summary>
            public bool IsRequiredCard(string card) {
                return Catalog.BaseCardName(card) == t.required;
            }
        }
    }
}
