/*
 * Frames a highlight clip with one of four camera styles chosen by clip index modulo 4. Begin
 * resolves which racer indices to keep in view, fixes the style's rotation and places a tripod
 * point beside the focus car. Each Draw call then frames all active subject cars. It eases the
 * look target toward the centre of their bounds and pulls the camera back far enough that every
 * bounds corner fits inside reduced field-of-view margins. Begin must run before the first Draw,
 * and its first flag makes that Draw snap instead of easing.
 */
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    /// <summary>A deterministic four-shot language: crane, trackside tripod,
    /// front three-quarter and helicopter. It consumes only existing replay poses.</summary>
    public sealed class RRBroadcastCamera
    {
        /// <summary>
        /// Holds racer indices, which Draw uses directly as indices into its cars array, so both
        /// must share the racer order.
        /// </summary>
        public int[] Subjects { get; private set; } = new int[0];
        public int Style { get; private set; }
        public string ShotName => new[] { "CRANE", "TRACKSIDE", "FRONT THREE-QUARTER", "HELICOPTER" }[Style];

        Quaternion orientation;
        Vector3 target, tripod;
        float distance;
        bool first;

        public void Begin(RaceSave source, RaceSave replay, TrackDef track, HighlightClip clip, int index)
        {
            Style = index % 4;
            first = true;
            // A clip driver not found among the source racers falls back to racer 0.
            int focus = source.racers.FindIndex(r => r.id == clip.driver);
            if (focus < 0) focus = 0;
            // Unknown subject ids are dropped, and the focus racer is put first if the clip did
            // not list it.
            var subjects = clip.subjects.Select(id => source.racers.FindIndex(r => r.id == id)).Where(i => i >= 0).ToList();
            if (!subjects.Contains(focus)) subjects.Insert(0, focus);
            // The first clip frames every replay racer. Otherwise a lone focus gains its nearest
            // running rival, meaning one not in the pit and not DNF, but only when that rival is
            // within 80 in pos. For example, with the focus at 500 and others at 430 and 610, the
            // car at 430 (distance 70) is added.
            if (index == 0) subjects = Enumerable.Range(0, replay.racers.Count).ToList();
            else if (subjects.Count == 1)
            {
                int near = Enumerable.Range(0, replay.racers.Count).Where(i => i != focus && replay.racers[i].pit == 0 && !replay.racers[i].dnf)
                    .OrderBy(i => Mathf.Abs(replay.racers[i].pos - replay.racers[focus].pos)).DefaultIfEmpty(-1).First();
                if (near >= 0 && Mathf.Abs(replay.racers[near].pos - replay.racers[focus].pos) < 80f) subjects.Add(near);
            }
            // Distinct removes the duplicate that appears when the focus was both listed and
            // inserted.
            Subjects = subjects.Distinct().ToArray();

            Vector3 pos, dir;
            RRReplayMotion.Pose(track, replay.racers[focus].pos, 0f, out pos, out dir);
            float yaw = Quaternion.LookRotation(dir).eulerAngles.y;
            // Crane uses a 46° pitch and +35° yaw, front three-quarter uses 32° and +155° (looking
            // back toward the car's nose), and the other two use 58° and -65°. Trackside ignores
            // this rotation in Draw.
            orientation = Quaternion.Euler(Style == 0 ? 46f : Style == 2 ? 32f : 58f,
                                           yaw + (Style == 0 ? 35f : Style == 2 ? 155f : -65f), 0f);
            // The tripod is taken from the replay frame nearest the clip's midpoint, offset 19
            // units sideways from the focus car's heading and 13 units up.
            var mid = source.replayFrames.OrderBy(f => Mathf.Abs(f.time - (clip.start + clip.end) * 0.5f)).First();
            RRReplayMotion.Pose(track, mid.cars[focus].pos, 0f, out var start, out dir);
            tripod = start + Vector3.Cross(dir, Vector3.up) * 19f + Vector3.up * 13f;
        }

        public void Draw(Camera camera, Transform[] cars, float dt)
        {
            var bounds = new Bounds();
            bool any = false;
            foreach (int i in Subjects)
            {
                if (!cars[i].gameObject.activeSelf) continue;
                // Each active car adds a 2.6-unit cube to the bounds. Hidden cars are skipped.
                var b = new Bounds(cars[i].position, Vector3.one * 2.6f); if (!any) { bounds = b; any = true; } else bounds.Encapsulate(b);
            }
            // If no subject car is active, the frame falls back to the first subject's position.
            if (!any) bounds = new Bounds(cars[Subjects[0]].position, Vector3.one * 2.6f);
            // The ease factor 1-exp(-8·dt) does not depend on frame rate: at 60 fps it closes
            // about 12.5% of the gap each frame.
            target = first ? bounds.center : Vector3.Lerp(target, bounds.center, 1f - Mathf.Exp(-dt * 8f));
            var rot = Style == 1 ? Quaternion.LookRotation(target - tripod) : orientation;
            // These are minimum camera distances per style before the bounds fit is applied.
            float need = Style == 3 ? 24f : Style == 0 ? 22f : 18f;
            camera.orthographic = false;
            camera.fieldOfView = 52f;
            camera.nearClipPlane = 0.05f;
            // Scaling the half-angle tangents by 0.6 and 0.8 keeps the subjects within 60% of the
            // half-height and 80% of the half-width. At 52° this gives tan 26° ≈ 0.488, so the
            // vertical margin is about 0.293.
            float verticalTan = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * 0.6f;
            float horizontalTan = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * camera.aspect * 0.8f;
            for (int i = 0; i < 8; i++)
            {
                var corner = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                // The corner is moved into camera space, and a corner at depth z fits when |y| ≤
                // tan·(distance+z), so the required distance is |y|/tan − z. The same rule applies
                // horizontally.
                var v = Quaternion.Inverse(rot) * (corner - target);
                need = Mathf.Max(need, Mathf.Abs(v.y) / verticalTan - v.z, Mathf.Abs(v.x) / horizontalTan - v.z);
            }
            // Because trackside looks from the tripod toward the target, a distance equal to that
            // gap places the camera exactly on the tripod. A larger distance backs it further away
            // along the same line.
            if (Style == 1) need = Mathf.Max(need, (target - tripod).magnitude);
            // Distance never drops below the current need, so zooming out is immediate while
            // zooming in eases at rate 2.
            distance = first ? need : Mathf.Max(need, Mathf.Lerp(distance, need, 1f - Mathf.Exp(-dt * 2f)));
            camera.transform.SetPositionAndRotation(target - rot * Vector3.forward * distance, rot);
            first = false;
        }
    }
}
