using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public partial class RRRuntimeVerifier
    {
        // The other half of the decompiled iterator gz (RRRuntimeVerifier.3.cs): its state, captured values and Dispose.
        private sealed partial class gz
        {
            private int bon;
            private object boo;
            public RRRuntimeVerifier bop;
            public RRGame game;
            private ex boq;
            private Racer bor;
            private RaceSimulation bos;
            private RRPitContinuityProbe bot;
            private int bou;
            private Vector3 bov;
            private float bow;
            private bool boy;
            private RRHexEditor boz;
            private string bpa;
            private Vector3 bpb, bpc;
            private HexDraft bpd;
            private HexPiece bpe;
            private RRCrossingLayout bpf;
            private Racer bpg;
            private int bph, bpi;
            private Light[] bpj;
            private List<string> bpk;
            private bool[] bpl;
            private int bpm;
            private bool bpn;
            private double bpo;
            private int bpp;

            public gz(int state) {
                bon = state;
            }

            void System.IDisposable.Dispose() {
            }
        }

        // The closure of gz: the game under test, the crossing under test and the checks.
        private sealed class ex
        {
            public RRRuntimeVerifier ayy;
            public RRGame game;
            public TrackDef t;
            public Vector3 center;

            public void ayz(bool ok, string message) {
                ayy.Check(ok, message);
            }

            public bool aza(CareerDriver d) {
                return d.id == game.profile.id;
            }

            public float azb(bool upper) {
                var crossing = t.crossingLayouts.OrderBy(c => (t.At(c.upper) - center).sqrMagnitude).First();
                return upper ? crossing.upper : crossing.lower;
            }
        }

        // The closure of hf (VerifyTraining): the training progress and the lesson card it asks for.
        private sealed class fe
        {
            public TutorialProgress t;
            public System.Predicate<string> azv;

            public bool azw(string card) {
                return Catalog.BaseCardName(card) == t.required;
            }
        }
    }
}
