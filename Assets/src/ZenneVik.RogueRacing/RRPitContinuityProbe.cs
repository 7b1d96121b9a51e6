/*
 * Records, frame by frame, how fast the first car is drawn moving while in pit phase 0 or 2, to
 * check that rendered motion stays continuous across simulation turns. Each LateUpdate measures
 * the distance between the car's local position and the previous frame's, converts it to track
 * units per second via lap/length, and logs a CSV row. It also keeps running minimum and maximum
 * speed ratios and the largest frame time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public sealed class RRPitContinuityProbe : MonoBehaviour
    {
        public RRGame game;
        public readonly List<string> rows = new() { "turn,phase,blend,frame_ms,rendered_metres_per_second,boundary" };
        public int boundaryFrames;
        public int movingFrames;
        public float minRatio = 100f, maxRatio;
        public float maxFrameMs;
        private bool lastValid;
        private int lastTurn, lastPhase;
        private Vector3 lastPosition;

        private void LateUpdate()
        {
            if (game?.sim == null || game.world.cars.Count == 0) return;
            var racer = game.sim.state.racers[0];
            var previous = game.world.previous[0];
            float dt = Time.unscaledDeltaTime;
            int phase = racer.pitVisit?.phase ?? -1;
            // A frame counts only when the game is busy, unpaused and unfrozen, and the live and
            // previous sim states agree on the pit phase.
            bool valid = !game.paused && !game.validationFreeze && game.busy
                && (phase == 0 || phase == 2)
                && previous.pitVisit?.phase == phase;
            var position = game.world.cars[0].localPosition;
            // Measuring needs two consecutive valid frames in the same phase and a frame time
            // above 0 and under 100 ms, so the first frame of a phase only seeds lastPosition.
            if (valid && lastValid && phase == lastPhase && dt > 0 && dt < .1f)
            {
                float producedSpeed = Vector3.Distance(position, lastPosition)
                    * game.sim.track.lap / game.sim.track.length / dt;
                // A boundary frame is one where the sim turn advanced since the previous frame.
                bool boundary = lastTurn != game.sim.state.turn;
                float ratio = producedSpeed / 24.000002f;
                movingFrames++;
                if (boundary) boundaryFrames++;
                minRatio = Mathf.Min(minRatio, ratio);
                maxRatio = Mathf.Max(maxRatio, ratio);
                maxFrameMs = Mathf.Max(maxFrameMs, dt * 1000f);
                rows.Add($"{game.sim.state.turn},{phase},{game.world.movementBlend:F5},{dt * 1000f:F3},{producedSpeed:F3},{boundary}");
            }
            // These are updated every frame, valid or not, so any invalid frame breaks the
            // measurement chain.
            lastPosition = position; lastTurn = game.sim.state.turn; lastPhase = phase; lastValid = valid;
        }
    }
}
