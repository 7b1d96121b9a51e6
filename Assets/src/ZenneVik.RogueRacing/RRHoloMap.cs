/*
 * Builds a small holographic copy of the current track far below the scene and renders it once
 * into a texture, then draws live racer markers over that texture. `Prepare` clears any earlier
 * copy and builds the pieces on layer 12: a scanline-filled interior with grid lines, layered road
 * ribbons, kerbs, edge lines, direction chevrons, a pit road with garages, and seeded scenery. It
 * then points an orthographic camera, whose culling mask admits only layer 12, so the whole box
 * fits the 1440x488 texture, and renders a single frame. `Draw` blits that image and projects each
 * racer's position through the same camera with `Point`, so it needs `Prepare` to have run first.
 * Every mesh and material made here is recorded so `Clear` can destroy it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace ZenneVik.RogueRacing {
    public class RRHoloMap : MonoBehaviour {
        TrackDef track;
        GameObject stage;
        Camera cameraMap;
        RenderTexture image;
        /// <summary>
        /// Holds every runtime material and mesh made for the miniature, because destroying the
        /// stage GameObject does not free these assets.
        /// </summary>
        readonly List<Material> materials = new List<Material>();
        readonly List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// Even-odd ray cast on the XZ plane: each polygon edge, including the one that wraps from
        /// the last point back to the first, that straddles p.z and lies to the right of p flips
        /// the result.
        /// </summary>
        static bool Inside(Vector3 p, IList<Vector3> polygon) {
            bool inside = false;
            for (int j = 0, i = polygon.Count - 1; j < polygon.Count; i = j++) {
                Vector3 b = polygon[j], a = polygon[i];
                if ((b.z > p.z) != (a.z > p.z) && p.x < (a.x - b.x) * (p.z - b.z) / (a.z - b.z) + b.x) inside = !inside;
            }
            return inside;
        }
        /// <summary>
        /// Fills the inside of the outline with thin horizontal strips about 1/500 of the bounds
        /// depth, then lays a coarse grid clipped to the same shape.
        /// </summary>
        void Interior(IList<Vector3> polygon, Bounds b) {
            float cell = b.size.z / 500f;
            var vertices = new List<Vector3>();
            var tris = new List<int>();
            // Returns the sorted x values where the outline crosses the line at this z, so
            // consecutive pairs (0,1), (2,3) bound the spans that lie inside; an odd leftover
            // crossing is left unpaired.
            Func<float, List<float>> crossings = z => {
                var xs = new List<float>();
                for (int i = 1; i < polygon.Count; i++) {
                    var a = polygon[i - 1];
                    var c = polygon[i];
                    if ((a.z > z) != (c.z > z)) xs.Add(Mathf.Lerp(a.x, c.x, (z - a.z) / (c.z - a.z)));
                }
                xs.Sort();
                return xs;
            };
            for (float z = b.min.z; z < b.max.z; z += cell) {
                // Crossings are taken at the middle of the strip, but the quad spans the full
                // strip from z to z + cell.
                var xs = crossings(z + cell * .5f);
                for (int i = 1; i < xs.Count; i += 2) {
                    int n = vertices.Count;
                    vertices.AddRange(new[] { new Vector3(xs[i - 1], -.36f, z), new Vector3(xs[i], -.36f, z), new Vector3(xs[i - 1], -.36f, z + cell), new Vector3(xs[i], -.36f, z + cell) });
                    tris.AddRange(new[] { n, n + 2, n + 1, n + 1, n + 2, n + 3 });
                }
            }
            var fillMesh = new Mesh();
            fillMesh.SetVertices(vertices);
            fillMesh.SetTriangles(tris, 0);
            fillMesh.RecalculateNormals();
            meshes.Add(fillMesh);
            var fill = new GameObject("Circuit interior glass", typeof(MeshFilter), typeof(MeshRenderer)) { layer = 12 };
            fill.transform.SetParent(stage.transform, false);
            fill.GetComponent<MeshFilter>().sharedMesh = fillMesh;
            fill.GetComponent<Renderer>().sharedMaterial = Ink(new Color(0.008f, 0.025f, 0.045f));
            // The grid pitch is one twelfth of the longer side of the bounds; for example, bounds
            // 240 by 120 give a line every 20 units.
            float spacing = Mathf.Max(b.size.x, b.size.z) / 12f;
            for (float z = b.min.z; z < b.max.z; z += spacing) {
                var crossingValues = crossings(z);
                for (int i = 1; i < crossingValues.Count; i += 2)
                    Line("Interior grid", new[] { new Vector3(crossingValues[i - 1], -.3f, z), new Vector3(crossingValues[i], -.3f, z) }, .1f, new Color(.015f, .12f, .2f));
            }
            for (float x = b.min.x; x < b.max.x; x += spacing) {
                Vector3? start = null;
                // Marches in cell steps and opens a segment on entering the outline, closing it at
                // the last inside sample on leaving. The loop runs one cell past max.z so a
                // segment still open at the far edge reaches an outside sample and is closed.
                for (float z = b.min.z; z <= b.max.z + cell; z += cell) {
                    bool inside = Inside(new Vector3(x, 0, z), polygon);
                    if (inside && start == null) start = new Vector3(x, -.3f, z);
                    if (!inside && start != null) {
                        Line("Interior grid", new[] { start.Value, new Vector3(x, -.3f, z - cell) }, .1f, new Color(.015f, .12f, .2f));
                        start = null;
                    }
                }
            }
        }
        public bool PitIsNearSide { get; private set; }
        /// <summary>
        /// Each call clones the "UnlitEditor" resource material with a new tint and records the
        /// clone so `Clear` can destroy it.
        /// </summary>
        Material Ink(Color c) {
            var m = new Material(Resources.Load<Material>("UnlitEditor")) { color = c };
            materials.Add(m);
            return m;
        }
        void Line(string name, IEnumerable<Vector3> points, float width, Color color) {
            var g = new GameObject(name) { layer = 12 };
            g.transform.SetParent(stage.transform, false);
            var lr = g.AddComponent<LineRenderer>();
            // Points are in stage-local space, so the lines move with the stage placed at y -4000.
            lr.useWorldSpace = false;
            lr.positionCount = points.Count();
            lr.SetPositions(points.ToArray());
            lr.widthMultiplier = width;
            lr.sharedMaterial = Ink(color);
        }
        /// <summary>
        /// Builds a ribbon with a left and right vertex per point. Direction comes from a central
        /// difference, one-sided at the ends. For circuit roads the half width gains the track's
        /// own half width at that distance minus 2.1; for example, width 5.9 and HalfWidth 6 give
        /// an offset of 2.95 + 3.9 = 6.85.
        /// </summary>
        void Road(IList<Vector3> points, float width, Color color, bool circuit = false) {
            var vertices = new List<Vector3>();
            var tris = new List<int>();
            for (int i = 0; i < points.Count; i++) {
                var forward = (points[Mathf.Min(points.Count - 1, i + 1)] - points[Mathf.Max(0, i - 1)]).normalized;
                var normal = new Vector3(-forward.z, 0, forward.x) * (width / 2 + (circuit ? track.HalfWidth((float)i / (points.Count - 1) * track.lap) - 2.1f : 0));
                vertices.Add(points[i] + normal);
                vertices.Add(points[i] - normal);
                if (i > 0) {
                    int v = i * 2;
                    tris.AddRange(new[] { v - 2, v, v - 1, v - 1, v, v + 1 });
                }
            }
            var road = new Mesh();
            road.SetVertices(vertices);
            // Adds each triangle again with its three indices reversed, (a,b,c) becoming (c,b,a),
            // so the ribbon shows from both faces.
            road.SetTriangles(tris.Concat(tris.Select((v, i) => tris[i / 3 * 3 + 2 - i % 3])).ToArray(), 0);
            road.RecalculateNormals();
            meshes.Add(road);
            var surface = new GameObject("Holographic road", typeof(MeshFilter), typeof(MeshRenderer)) { layer = 12 };
            surface.transform.SetParent(stage.transform, false);
            surface.GetComponent<MeshFilter>().sharedMesh = road;
            surface.GetComponent<Renderer>().sharedMaterial = Ink(color);
        }
        public void Prepare(TrackDef value) {
            // Rebuilding is skipped only when the same track is already rendered.
            if (track == value && image != null) return;
            Clear();
            track = value;
            // The stage sits 4000 units down; layer 12 together with the camera's culling mask
            // keeps the miniature apart from the scene.
            stage = new GameObject("Holographic circuit miniature") { transform = { position = Vector3.down * 4000 } };
            // Samples 401 points from 0 to the full lap inclusive, so both ends are taken at the
            // lap boundary.
            var outline = Enumerable.Range(0, 401).Select(i => track.At(i / 400f * track.lap)).ToArray();
            var bounds = new Bounds(outline[0], Vector3.zero);
            foreach (var p in outline) bounds.Encapsulate(p);
            // Bounds.Expand grows the total size by 10, 5 on each side, which leaves outside
            // samples at the edges for the scanline and grid code.
            bounds.Expand(10);
            Interior(outline, bounds);
            var blue = new Color(.08f, .65f, .9f);
            // Three stacked ribbons, each narrower and higher than the one below: a dark base, a
            // bright band, then a dark top 4.8 wide, which leaves bright strips along both edges.
            Road(outline.Select(p => p + Vector3.down * .35f).ToArray(), 6.4f, new Color(.015f, .14f, .28f), true);
            Road(outline, 5.9f, new Color(.06f, .55f, .85f), true);
            Road(outline.Select(p => p + Vector3.up * .08f).ToArray(), 4.8f, new Color(.025f, .1f, .19f), true);
            for (int i = 0; i < 200; i++)
                for (int s = -1; s <= 1; s += 2) {
                    // Each of the 200 samples draws a segment only half the sample spacing long
                    // (lap/400) on both sides, so kerbs look dashed; colours alternate with i.
                    float u0 = i / 200f * track.lap;
                    if (RRCircuitFurniture.Kerb(track, u0)) Line("Miniature kerb", new[] { track.At(u0, s * (track.HalfWidth(u0) + .55f)) + Vector3.up * .14f, track.At(u0 + track.lap / 400, s * (track.HalfWidth(u0 + track.lap / 400) + .55f)) + Vector3.up * .14f }, .48f, i % 2 == 0 ? new Color(.65f, .95f, 1) : new Color(.12f, .35f, .7f));
                }
            for (int side = -1; side <= 1; side += 2)
                Line("Illuminated track edge", Enumerable.Range(0, 401).Select(i => track.At(i / 400f * track.lap, side * (track.HalfWidth(i / 400f * track.lap) + .35f)) + Vector3.up * .08f), .18f, blue);
            for (int i = 0; i < 8; i++) {
                // The 0.35 offset keeps the eight chevrons off the start line and spaces them one
                // eighth of a lap apart.
                float distance = (i + .35f) * track.lap / 8;
                var p = track.At(distance) + Vector3.up * .3f;
                var forward = track.Tangent(distance).normalized;
                var right = new Vector3(-forward.z, 0, forward.x);
                // The three points form a chevron: back right, tip ahead, back left.
                Line("Race direction", new[] { p - forward * 1.5f + right, p + forward * 1.5f, p - forward * 1.5f - right }, .4f, new Color(.3f, .85f, 1));
            }
            var pitRoad = RRPitRoute.Build(track, -track.PitEntryOffset, track.PitExitOffset);
            Road(pitRoad.Select(p => p + Vector3.up * .1f).ToArray(), 1.25f, new Color(.02f, .35f, .47f), false);
            for (int i = 0; i < 8; i++) {
                // Eight tiles across the line at distance 0, from -2.4 to 1.8 in steps of 0.6,
                // scaled by HalfWidth(0)/2.1; colours alternate to form a checker.
                float along = (-2.4f + i * .6f) * track.HalfWidth(0) / 2.1f;
                var p = track.At(0, along) + Vector3.up * .13f;
                var forward = track.Tangent(0);
                Line("Start finish", new[] { p - forward * .65f, p + forward * .65f }, .48f, i % 2 == 0 ? Color.white : new Color(.03f, .1f, .15f));
            }
            // A fixed seed gives the same tree and contour layout every time a given track is
            // built.
            var rng = new System.Random(134);
            for (int i = 0; i < 90; i++) {
                var p = new Vector3(Mathf.Lerp(bounds.min.x, bounds.max.x, (float)rng.NextDouble()), 0, Mathf.Lerp(bounds.min.z, bounds.max.z, (float)rng.NextDouble()));
                // A tree is kept only inside the circuit, more than 7 units from every outline
                // sample and more than 6 from every pit road point, compared as squared distances.
                if (Inside(p, outline) && !outline.Any(q => (q - p).sqrMagnitude < 49) && !pitRoad.Any(q => (q - p).sqrMagnitude < 36)) {
                    float height = 3 + (float)rng.NextDouble() * 3;
                    Cone(p, height);
                    for (int n = 0; n < 3; n++) {
                        float angle = n * Mathf.PI * 2 / 3;
                        var start = p + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * .8f;
                        Line("Hologram tree", new[] { start, p + Vector3.up * height }, .12f, new Color(.09f, .55f, .77f));
                    }
                }
            }
            for (int i = 0; i < 12; i++) {
                // Contour centres are inset 5 from the bounds and need clearances of 12 and 10,
                // which leaves room for the widest ring of radius 5.
                var p = new Vector3(Mathf.Lerp(bounds.min.x + 5, bounds.max.x - 5, (float)rng.NextDouble()), 0, Mathf.Lerp(bounds.min.z + 5, bounds.max.z - 5, (float)rng.NextDouble()));
                if (Inside(p, outline) && !outline.Any(q => (q - p).sqrMagnitude < 144) && !pitRoad.Any(q => (q - p).sqrMagnitude < 100)) {
                    for (int ring = 0; ring < 4; ring++) {
                        float radius = 5 - ring, height = ring * .65f;
                        // 25 points at steps of pi/12 run through a full turn and close each
                        // ellipse; rings shrink from radius 5 to 2, rise 0.65 each, and are
                        // squashed to 0.65 in z.
                        Line("Terrain contour", Enumerable.Range(0, 25).Select(n => p + new Vector3(Mathf.Cos(n * Mathf.PI / 12) * radius, height, Mathf.Sin(n * Mathf.PI / 12) * radius * .65f)), .18f, new Color(.03f, .25f + ring * .06f, .4f + ring * .07f));
                    }
                }
            }
            // About five garages are spread along the pit road, skipping two points at each end so
            // i - 1 and i + 1 stay valid; the step never drops below 1.
            for (int i = 2; i < pitRoad.Count - 2; i += Mathf.Max(1, pitRoad.Count / 5)) {
                var p = pitRoad[i];
                var forward = (pitRoad[i + 1] - pitRoad[i - 1]).normalized;
                var side = new Vector3(-forward.z, 0, forward.x);
                var garage = GameObject.CreatePrimitive(PrimitiveType.Cube);
                garage.name = "Miniature pit garage";
                garage.layer = 12;
                garage.transform.SetParent(stage.transform, false);
                garage.transform.localPosition = p + side * 3 + Vector3.up * .9f;
                garage.transform.localRotation = Quaternion.LookRotation(forward);
                garage.transform.localScale = new Vector3(2, 1.8f, 2.6f);
                garage.GetComponent<Renderer>().sharedMaterial = Ink(new Color(.04f, .48f, .72f));
                // The primitive's collider is removed so the miniature adds no physics bodies.
                UnityEngine.Object.Destroy(garage.GetComponent<Collider>());
                Line("Garage roof", new[] { p + side * 2 + Vector3.up * 1.9f, p + side * 4 + Vector3.up * 1.9f }, .3f, new Color(.3f, .9f, 1f));
            }
            cameraMap = new GameObject("Miniature capture").AddComponent<Camera>();
            cameraMap.transform.SetParent(stage.transform, false);
            cameraMap.transform.localRotation = Quaternion.Euler(53, -22, 0);
            cameraMap.orthographic = true;
            cameraMap.clearFlags = CameraClearFlags.SolidColor;
            // A transparent clear colour lets the map texture blend over whatever GUI lies behind
            // it.
            cameraMap.backgroundColor = new Color(0, 0, 0, 0);
            cameraMap.cullingMask = 1 << 12;
            cameraMap.nearClipPlane = 0.1f;
            cameraMap.farClipPlane = 1000;
            // The aspect matches the 1440x488 render texture so projection and texture agree.
            cameraMap.aspect = 1440f / 488f;
            var pitCenter = pitRoad.Aggregate(Vector3.zero, (sum, p) => sum + p) / pitRoad.Count;
            // The view faces from the pit centre toward the middle of the track. If the two nearly
            // coincide, it falls back to the sideways direction of the start-line tangent.
            var mapForward = bounds.center - pitCenter;
            mapForward.y = 0;
            if (mapForward.sqrMagnitude < .001f) {
                var tangent = track.Tangent(0);
                mapForward = new Vector3(-tangent.z, 0, tangent.x);
            }
            var mapRotation = Quaternion.Euler(28, Mathf.Atan2(mapForward.x, mapForward.z) * Mathf.Rad2Deg, 0);
            var basisInverse = Quaternion.Inverse(mapRotation);
            float halfWidth = 0, halfHeight = 0;
            // Projects the eight corners of the bounds box, with heights from -0.9 to 6 to cover
            // the ground layers and tallest trees, into camera space to find the extents the view
            // must cover.
            foreach (float x in new[] { bounds.min.x, bounds.max.x })
                foreach (float z in new[] { bounds.min.z, bounds.max.z })
                    foreach (float y in new[] { -.9f, 6 }) {
                        var extent = basisInverse * (new Vector3(x, y, z) - bounds.center);
                        halfWidth = Mathf.Max(halfWidth, Mathf.Abs(extent.x));
                        halfHeight = Mathf.Max(halfHeight, Mathf.Abs(extent.y));
                    }
            cameraMap.transform.localRotation = mapRotation;
            // Picks whichever axis is tighter and adds an 8% margin; for example, halfWidth 120,
            // halfHeight 30 and aspect 2.95 give max(30, 40.7) * 1.08 ≈ 44.
            cameraMap.orthographicSize = Mathf.Max(halfHeight, halfWidth / cameraMap.aspect) * 1.08f;
            // 250 units back is well inside the 1000-unit far clip.
            cameraMap.transform.localPosition = bounds.center - cameraMap.transform.forward * 250;
            // True when the pit centre sits at or below the bounds centre on the camera's vertical
            // axis, which is the lower half of the image.
            PitIsNearSide = (basisInverse * (pitCenter - bounds.center)).y <= .001f;
            image = new RenderTexture(1440, 488, 24, RenderTextureFormat.ARGB32) { antiAliasing = 2 };
            image.Create();
            cameraMap.targetTexture = image;
            // The camera is disabled and rendered by hand once, so the texture stays a static
            // snapshot until the next rebuild.
            cameraMap.enabled = false;
            cameraMap.Render();
        }
        void Cone(Vector3 p, float height) {
            var vertices = new List<Vector3>();
            var tris = new List<int>();
            for (int i = 0; i < 6; i++) {
                float from = i * Mathf.PI / 3, to = (i + 1) * Mathf.PI / 3;
                vertices.Add(p + new Vector3(Mathf.Cos(from) * 1.1f, 0, Mathf.Sin(from) * 1.1f));
                vertices.Add(p + Vector3.up * height);
                vertices.Add(p + new Vector3(Mathf.Cos(to) * 1.1f, 0, Mathf.Sin(to) * 1.1f));
                // Each of the six side faces is written in both windings so the cone shows from
                // either side.
                tris.AddRange(new[] { i * 3, i * 3 + 1, i * 3 + 2, i * 3 + 2, i * 3 + 1, i * 3 });
            }
            var cone = new Mesh();
            cone.SetVertices(vertices);
            cone.SetTriangles(tris, 0);
            meshes.Add(cone);
            var tree = new GameObject("Blue miniature tree", typeof(MeshFilter), typeof(MeshRenderer));
            tree.transform.SetParent(stage.transform, false);
            tree.layer = 12;
            tree.GetComponent<MeshFilter>().sharedMesh = cone;
            tree.GetComponent<Renderer>().sharedMaterial = Ink(new Color(.035f, .42f, .65f));
        }
        /// <summary>
        /// Maps a stage-local point to GUI coordinates; viewport y runs bottom-up while GUI y runs
        /// top-down, hence 1 - v.y.
        /// </summary>
        Vector2 Point(Rect r, Vector3 p) {
            var v = cameraMap.WorldToViewportPoint(stage.transform.TransformPoint(p));
            return new Vector2(r.x + v.x * r.width, r.y + (1 - v.y) * r.height);
        }
        public void Draw(Rect r, RRGame game) {
            if (image == null) return;
            GUI.DrawTexture(r, image);
            var racers = game.sim.state.racers;
            // Iterating backwards draws racer 0 last, so its marker stays on top.
            for (int i = racers.Count - 1; i >= 0; i--) {
                var rc = racers[i];
                var p = track.At(game.world.displayed.Count > i ? game.world.displayed[i] : rc.pos);
                // A car transform, when present, overrides the track-distance position.
                if (game.world.cars.Count > i) p = game.world.cars[i].localPosition;
                var sp = Point(r, p);
                var colour = i == 0 ? Color.white : game.world.liveries[rc.team % game.world.liveries.Count].accent;
                if (rc.dnf) colour = Color.gray;
                // Dividing by the GUI scale keeps markers a near-constant on-screen size; the 0.4
                // floor caps the enlargement at 2.5 times.
                float pixelScale = Mathf.Max(.4f, GUI.matrix.lossyScale.x);
                float markerRadius = (i == 0 ? 4 : 2.4f) / pixelScale;
                var oldColor = GUI.color;
                GUI.color = new Color(.005f, .02f, .03f);
                GUI.DrawTexture(new Rect(sp.x - markerRadius - 2, sp.y - markerRadius - 2, (markerRadius + 2) * 2, (markerRadius + 2) * 2), Texture2D.whiteTexture);
                // Racers on racer 0's team get a white ring drawn over the dark backing, 0.5
                // smaller, so a thin dark border remains.
                if (i != 0 && rc.team == racers[0].team) { GUI.color = Color.white; GUI.DrawTexture(new Rect(sp.x - markerRadius - 1.5f, sp.y - markerRadius - 1.5f, (markerRadius + 1.5f) * 2, (markerRadius + 1.5f) * 2), Texture2D.whiteTexture); }
                GUI.color = colour;
                var old = GUI.matrix;
                // Racer 0's square is rotated 45 degrees about its own centre to make a diamond.
                if (i == 0) GUI.matrix = old * Matrix4x4.Translate(sp) * Matrix4x4.Rotate(Quaternion.Euler(0, 0, 45)) * Matrix4x4.Translate(-sp);
                GUI.DrawTexture(new Rect(sp.x - markerRadius, sp.y - markerRadius, markerRadius * 2, markerRadius * 2), Texture2D.whiteTexture);
                GUI.matrix = old;
                GUI.color = oldColor;
                if (i == 0) {
                    // Heading is taken from the screen projection of a point 3 units ahead along
                    // the track tangent, so the chevron follows the camera's view.
                    var facing = (Point(r, p + track.Tangent(rc.pos) * 3) - sp).normalized;
                    var side = new Vector2(-facing.y, facing.x);
                    MarkerLine(sp - facing * 5 + side * 5, sp + facing * 9, Color.cyan, 3);
                    MarkerLine(sp - facing * 5 - side * 5, sp + facing * 9, Color.cyan, 3);
                }
                else if (rc.dnf) MarkerLine(sp - new Vector2(4, 4), sp + new Vector2(4, 4), Color.black, 2);
            }
        }
        void MarkerLine(Vector2 a, Vector2 b, Color color, float width) {
            var oldMatrix = GUI.matrix;
            var oldColor = GUI.color;
            var delta = b - a;
            // Rotates the GUI space about a to the segment's angle, then draws a bar of the
            // segment's length centred on width.
            GUI.matrix = oldMatrix * Matrix4x4.TRS(new Vector3(a.x, a.y, 0), Quaternion.Euler(0, 0, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg), Vector3.one);
            GUI.color = color;
            GUI.DrawTexture(new Rect(0, -width / 2, delta.magnitude, width), Texture2D.whiteTexture);
            GUI.color = oldColor;
            GUI.matrix = oldMatrix;
        }
        void Clear() {
            // Deactivating first hides the stage right away, because Destroy only takes effect at
            // the end of the frame.
            if (stage != null) { stage.SetActive(false); Destroy(stage); }
            if (image != null) { image.Release(); Destroy(image); }
            foreach (var m in materials) Destroy(m);
            foreach (var m in meshes) Destroy(m);
            materials.Clear();
            meshes.Clear();
        }
        void OnDestroy() { Clear(); }
    }
}
