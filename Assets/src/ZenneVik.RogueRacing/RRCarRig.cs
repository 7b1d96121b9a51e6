/*
 * Animates a car model's wheels and steering wheel. The constructor caches the wheel transforms
 * found by name prefix, plus the steering pivot, along with their rest rotations. Animate
 * estimates a steering angle from the track's bend around the car's distance and passes it to
 * AnimateManual. AnimateManual smooths the steering, accumulates rolling spin from the distance
 * travelled, and applies both on top of the cached rest rotations.
 */
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public sealed class RRCarRig
    {
        readonly Transform[] wheels;
        readonly Quaternion[] rest;
        readonly Transform steering;
        readonly Quaternion steeringRest;
        float spin, steer;

        public RRCarRig(Transform car)
        {
            wheels = car.GetComponentsInChildren<Transform>()
                .Where(w => w.name.StartsWith("Wheel_Front_") || w.name.StartsWith("Wheel_Rear_")).ToArray();
            rest = wheels.Select(w => w.localRotation).ToArray();
            steering = car.GetComponentsInChildren<Transform>().FirstOrDefault(w => w.name == "Steering_Wheel_Pivot");
            steeringRest = steering != null ? steering.localRotation : Quaternion.identity;
        }

        public void Animate(TrackDef track, float distance, float travelled, float dt, bool cut)
        {
            // This converts 0.65 world units into track distance. Headings are sampled that far
            // behind and ahead, 1.3 units apart, so the angle divided by 1.3 gives the turn per
            // unit.
            float ahead = 0.65f * track.lap / track.length;
            RRReplayMotion.Pose(track, distance - ahead, 0f, out _, out var a);
            RRReplayMotion.Pose(track, distance + ahead, 0f, out _, out var b);
            float curvature = Vector3.SignedAngle(a, b, Vector3.up) * Mathf.Deg2Rad / 1.3f;
            // For example, a curvature of 0.1 gives atan(0.1196) ≈ 6.8°. Results are clamped to
            // ±28°.
            AnimateManual(Mathf.Clamp(Mathf.Atan(1.196f * curvature) * Mathf.Rad2Deg, -28f, 28f), travelled, dt, cut);
        }

        public void AnimateManual(float target, float travelled, float dt, bool cut)
        {
            steer = cut ? target : Mathf.Lerp(steer, target, 1f - Mathf.Exp(-dt * 14f));
            // Only travel between 0.00001 and 3 units per call adds spin, so cuts and large jumps
            // leave the wheels where they are. Distance divided by 0.11055 is the roll angle in
            // radians for a wheel of that radius.
            if (!cut && dt > 0f && travelled > 0.00001f && travelled < 3f)
                spin = Mathf.Repeat(spin + travelled / 0.11055001f * Mathf.Rad2Deg, 360f);
            for (int w = 0; w < wheels.Length; w++)
                wheels[w].localRotation = rest[w] *
                    Quaternion.AngleAxis(wheels[w].name.StartsWith("Wheel_Front_") ? steer : 0f, Vector3.up) *
                    Quaternion.AngleAxis(spin, Vector3.right);
            // The steering wheel turns twice the road-wheel angle, in the opposite sense, about
            // its local forward axis.
            if (steering != null) steering.localRotation = steeringRest * Quaternion.AngleAxis(-steer * 2f, Vector3.forward);
        }
    }
}
