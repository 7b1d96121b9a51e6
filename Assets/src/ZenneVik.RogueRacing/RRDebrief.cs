/*
 * Renders a single overhead image of the circuit for the debrief. The camera is fitted to the
 * track points plus the pit route, and car renderers are hidden while it draws. The image is
 * cached for as long as the world root stays the same. Project turns track-local points into
 * positions inside a GUI rect using that same camera, so Get must run first. Release and OnDestroy
 * free the camera and texture.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public sealed class RRDebriefMapView : MonoBehaviour
    {
        Camera mapCamera;
        RenderTexture image;
        Transform source;

        public Texture Get(RRWorld world, float aspect)
        {
            // The cache is keyed on the root only, so a different aspect with the same root still
            // returns the old image.
            if (source == world.root && image != null) return image;
            Release();
            source = world.root;
            if (source == null) return null;

            mapCamera = new GameObject("Debrief circuit camera").AddComponent<Camera>();
            mapCamera.transform.SetParent(transform, false);
            mapCamera.enabled = false;
            mapCamera.orthographic = true;
            mapCamera.aspect = aspect;
            mapCamera.nearClipPlane = .1f;
            mapCamera.farClipPlane = 2500;
            mapCamera.allowHDR = false;
            // Clears bits 8 through 14, so objects on layers 8–14 are left out of the map.
            mapCamera.cullingMask = ~(127 << 8);
            mapCamera.clearFlags = CameraClearFlags.Skybox;

            TrackDef t = world.simulation.track;
            List<Vector3> points = t.points.Select(p => source.TransformPoint(p)).ToList();
            // The pit route runs from lap minus the entry offset to lap plus the exit offset, so
            // both ends are framed.
            points.AddRange(RRPitRoute.Build(t, t.lap - t.PitEntryOffset,
                t.lap + t.PitExitOffset).Select(p => source.TransformPoint(p)));
            Vector3 flat = source.TransformDirection(-t.PitSideDirection);
            // Looks down and away from the pit side. The direction mixes -flat with 0.72 of
            // straight down.
            mapCamera.transform.rotation = Quaternion.LookRotation((-flat + Vector3.down * .72f).normalized, Vector3.up);
            Quaternion toCamera = Quaternion.Inverse(mapCamera.transform.rotation);
            // Each point is rotated into camera-aligned axes, so lo and hi form a box that lines
            // up with the view.
            Vector3 lo = toCamera * points[0], hi = lo;
            foreach (Vector3 p in points)
            {
                lo = Vector3.Min(lo, toCamera * p);
                hi = Vector3.Max(hi, toCamera * p);
            }
            Vector3 center = mapCamera.transform.rotation * ((lo + hi) * .5f);
            // Backs the camera 900 units along its view. The far plane of 2500 still covers the
            // circuit behind the center.
            mapCamera.transform.position = center - mapCamera.transform.forward * 900;
            float margin = source.lossyScale.x * 3f;
            // Orthographic size is half the visible height, so the larger of half-height and
            // half-width ÷ aspect wins, plus 6%. Example: spans 200 × 60, aspect 2, margin 3 give
            // max(33, 51.5) × 1.06 ≈ 54.6.
            mapCamera.orthographicSize = Mathf.Max((hi.y - lo.y) * .5f + margin, ((hi.x - lo.x) * .5f + margin) / aspect) * 1.06f;

            // The height follows the aspect: at aspect 2 the texture is 1920 × 960.
            image = new RenderTexture(1920, Mathf.RoundToInt(1920 / aspect), 24, RenderTextureFormat.ARGB32)
            { antiAliasing = 4 };
            image.Create();
            mapCamera.targetTexture = image;
            // Collects only renderers that are currently enabled, so the restore step does not
            // switch on ones that were already hidden. The finally block restores them even if
            // Render throws.
            Renderer[] cars = world.cars.SelectMany(c => c.GetComponentsInChildren<Renderer>()).Where(r => r.enabled).ToArray();
            try
            {
                foreach (Renderer r in cars) r.enabled = false;
                mapCamera.Render();
            }
            finally
            {
                foreach (Renderer r in cars) if (r != null) r.enabled = true;
            }
            return image;
        }

        public Vector2 Project(Rect r, Vector3 local)
        {
            Vector3 p = mapCamera.WorldToViewportPoint(source.TransformPoint(local + Vector3.up * .08f));
            // Viewport y runs upward while GUI rects grow downward, hence 1 - p.y. The 0.08 lift
            // places the point just above the track surface.
            return new Vector2(r.x + p.x * r.width, r.y + (1 - p.y) * r.height);
        }

        public void Release()
        {
            if (mapCamera != null) Destroy(mapCamera.gameObject);
            if (image != null) { image.Release(); Destroy(image); }
            source = null;
        }

        void OnDestroy() => Release();
    }
}
