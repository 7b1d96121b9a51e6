using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    /// <summary>
    /// The floating race minimap at the top right: the circuit, the broken cyan pit lane and the chequered start/finish
    /// are drawn once per circuit into a 336x222 picture; the lap counter and the live car markers (the player's arrow,
    /// livery dots, the teammate's ring, crossed-out retired cars) are drawn over it every frame, spread apart where they
    /// would overlap.
    /// </summary>
    public class RRFloatingMinimap : MonoBehaviour
    {
        public const float Width = 336, Height = 222, Margin = 15;
        const float Spacing = 8.5f;
        TrackDef track;
        Texture2D image;
        Vector2 centre, axisX, axisY;
        float scale, offsetX, offsetY;
        Vector2[] layout = new Vector2[0];
        float laidOutAt = -1;

        /// <summary>Times the static picture was built: once per circuit.</summary>
        public int GeometryBuilds { get; private set; }

        public void Prepare(TrackDef value)
        {
            // Rebuilds only for a different TrackDef reference; editing the same object in place
            // keeps the old picture.
            if (value == track && image != null) return;
            track = value; GeometryBuilds++;
            // 401 samples include both ends, so the outline closes at one full lap.
            var outline = Enumerable.Range(0, 401).Select(i => track.At(i / 400f * track.lap)).ToList();
            var pit = RRPitRoute.Build(track, -track.PitEntryOffset, track.PitExitOffset);
            // Turn the circuit (never mirror it) so that its pit lane sits on the near side, then fit it without distortion.
            Vector3 middle = outline.Aggregate(Vector3.zero, (s, p) => s + p) / outline.Count;
            Vector3 pitMiddle = pit.Count > 0 ? pit.Aggregate(Vector3.zero, (s, p) => s + p) / pit.Count : middle;
            Vector2 down = new Vector2(pitMiddle.x - middle.x, pitMiddle.z - middle.z);
            // If the pit centre coincides with the circuit centre, the normal at the start line is
            // used instead.
            if (down.sqrMagnitude < .001f) { var t = track.Tangent(0); down = new Vector2(-t.z, t.x); }
            axisY = down.normalized; axisX = new Vector2(-axisY.y, axisY.x);
            // Fixes the handedness so the map is always a rotation, never a mirror image.
            if (axisX.x * axisY.y - axisX.y * axisY.x > 0) axisX = -axisX;
            centre = new Vector2(middle.x, middle.z);
            var all = outline.Concat(pit).Select(Turn).ToList();
            float minX = all.Min(p => p.x), maxX = all.Max(p => p.x), minY = all.Min(p => p.y), maxY = all.Max(p => p.y);
            // The extra 6 pixels leave room for the 2-pixel line radius. Max(1, …) avoids dividing
            // by a zero extent.
            scale = Mathf.Min((Width - 2 * Margin - 6) / Mathf.Max(1, maxX - minX), (Height - 2 * Margin - 6) / Mathf.Max(1, maxY - minY));
            offsetX = Width / 2 - (minX + maxX) / 2 * scale; offsetY = Height / 2 - (minY + maxY) / 2 * scale;
            // Textures are not garbage-collected, so the previous one is destroyed explicitly.
            if (image != null) Destroy(image);
            image = new Texture2D((int)Width, (int)Height, TextureFormat.RGBA32, false) { name = "Minimap " + track.name };
            var pixels = new Color[(int)(Width * Height)];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(.01f, .03f, .045f, .72f);
            void Dot(Vector2 p, int radius, Color c)
            {
                for (int x = -radius; x <= radius; x++) for (int y = -radius; y <= radius; y++)
                {
                    // Texture rows run bottom-up while map points have their origin at the top
                    // left, hence the flip.
                    int px = Mathf.RoundToInt(p.x) + x, py = (int)Height - 1 - (Mathf.RoundToInt(p.y) + y);
                    if (px >= 0 && px < Width && py >= 0 && py < Height) pixels[py * (int)Width + px] = c;
                }
            }
            void Path(IList<Vector3> points, int radius, Color c, bool broken)
            {
                for (int i = 1; i < points.Count; i++)
                {
                    Vector2 a = Project(points[i - 1]), b = Project(points[i]);
                    // Two dots per pixel of length leave no gaps.
                    int steps = Mathf.CeilToInt(Vector2.Distance(a, b) * 2) + 1;
                    // Broken lines draw segments in runs of three, alternating on and off.
                    for (int s = 0; s <= steps; s++) if (!broken || (i / 3) % 2 == 0) Dot(Vector2.Lerp(a, b, s / (float)steps), radius, c);
                }
            }
            Path(outline, 2, new Color(.62f, .72f, .76f), false);
            Path(pit, 1, new Color(0, .85f, 1), true);
            var start = Project(track.At(0)); var along = (Project(track.At(3)) - start).normalized; var across = new Vector2(-along.y, along.x);
            // Draws a 7×2 checker across the road at the start line.
            for (int i = -3; i <= 3; i++) for (int j = 0; j < 2; j++) Dot(start + across * i * 2 + along * j * 2, 1, (i + j) % 2 == 0 ? Color.white : Color.black);
            image.SetPixels(pixels); image.Apply();
        }

        Vector2 Turn(Vector3 p) { var d = new Vector2(p.x, p.z) - centre; return new Vector2(Vector2.Dot(d, axisX), Vector2.Dot(d, axisY)); }

        /// <summary>A circuit-space point (as RRWorld's root holds the cars) in map pixels, (0,0) at the map's top left.</summary>
        public Vector2 Project(Vector3 point) { var p = Turn(point); return new Vector2(offsetX + p.x * scale, offsetY + p.y * scale); }

        /// <summary>Where racer `index` is now: the visible car, as RRWorld moves it between turns.</summary>
        public Vector2 MarkerPoint(RRGame game, int index)
        {
            Prepare(game.sim.track);
            var w = game.world;
            // Prefers the visible car, then the displayed position, then the simulated position.
            if (w.cars.Count > index && w.cars[index] != null) return Project(w.cars[index].localPosition);
            return Project(track.At(w.displayed.Count > index ? w.displayed[index] : game.sim.state.racers[index].pos));
        }

        /// <summary>Spreads markers that would touch into columns along the road (schematic, not overtaking room).</summary>
        public void LayoutMarkers(RRGame game, bool force)
        {
            int n = game.sim.state.racers.Count;
            // Re-lays out at most every 0.1 s unless forced or the racer count changed.
            if (!force && layout.Length == n && Time.unscaledTime - laidOutAt < .1f) return;
            laidOutAt = Time.unscaledTime;
            var points = Enumerable.Range(0, n).Select(i => MarkerPoint(game, i)).ToArray();
            // Up to 60 relaxation rounds, ending early once no pair overlaps.
            for (int round = 0; round < 60; round++)
            {
                bool moved = false;
                for (int a = 0; a < n; a++) for (int b = 0; b < a; b++)
                {
                    Vector2 d = points[a] - points[b]; float gap = d.magnitude;
                    if (gap >= Spacing) continue;
                    if (gap < .01f)
                    {
                        // Coincident markers are pushed across the road, alternating sides by
                        // index parity.
                        var t = Project(track.At(game.sim.state.racers[a].pos + 2)) - Project(track.At(game.sim.state.racers[a].pos));
                        d = t.sqrMagnitude < .0001f ? new Vector2(1, 0) : new Vector2(-t.y, t.x); d *= (a % 2 == 0 ? 1 : -1); gap = d.magnitude;
                    }
                    // Each marker moves half the shortfall: a gap of 4.5 moves each by 2. The Min
                    // keeps a nonzero push just under Spacing.
                    Vector2 push = d / gap * (Spacing - Mathf.Min(gap, Spacing - .01f)) * .5f;
                    points[a] += push; points[b] -= push; moved = true;
                }
                if (!moved) break;
            }
            layout = points;
        }

        /// <summary>
        /// Markers not yet laid out sit at the map's top left.
        /// </summary>
        public Vector2 LayoutPoint(int index) => index < layout.Length ? layout[index] : Vector2.zero;

        public void Draw(RRGame game, Vector2 topLeft)
        {
            Prepare(game.sim.track);
            GUI.DrawTexture(new Rect(topLeft.x, topLeft.y, Width, Height), image);
            var racers = game.sim.state.racers; var me = racers[0];
            // Clamped to 1..laps so a car past the finish still shows the last lap.
            int lap = Mathf.Clamp(Mathf.FloorToInt(Mathf.Max(0, me.pos) / track.lap) + 1, 1, track.laps);
            var style = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            GUI.Label(new Rect(topLeft.x + Width / 2 - 60, topLeft.y + Height / 2 - 14, 120, 28), "LAP " + lap + " / " + track.laps, style);
            LayoutMarkers(game, false);
            var old = GUI.color;
            // Drawn in reverse so the player, index 0, ends up on top.
            for (int i = racers.Count - 1; i >= 0; i--)
            {
                var r = racers[i]; Vector2 p = topLeft + LayoutPoint(i);
                if (i == 0)
                {
                    var ahead = Project(track.At(r.pos + 4)) - Project(track.At(r.pos));
                    float angle = Mathf.Atan2(ahead.y, ahead.x) * Mathf.Rad2Deg;
                    var matrix = GUI.matrix;
                    // Rotates about the marker so the arrow points along the road.
                    GUI.matrix = matrix * Matrix4x4.TRS(new Vector3(p.x, p.y, 0), Quaternion.Euler(0, 0, angle), Vector3.one);
                    GUI.color = Color.white; GUI.DrawTexture(new Rect(-7, -5, 14, 10), Marker("You"));
                    GUI.color = Color.cyan; GUI.DrawTexture(new Rect(-5, -3, 10, 6), Marker("You"));
                    GUI.matrix = matrix;
                    continue;
                }
                bool teammate = r.team == me.team;
                if (teammate) { GUI.color = Color.white; GUI.DrawTexture(new Rect(p.x - 6, p.y - 6, 12, 12), Marker("Teammate")); }
                var liveries = game.world.liveries;
                // Colour comes from the team's livery, wrapping by team modulo the livery count.
                GUI.color = r.dnf ? Color.gray : liveries != null && liveries.Count > 0 ? liveries[r.team % liveries.Count].accent : Color.white;
                GUI.DrawTexture(new Rect(p.x - 4, p.y - 4, 8, 8), Marker(r.dnf ? "Retired" : "Car"));
                if (r.dnf) { GUI.color = Color.black; GUI.DrawTexture(new Rect(p.x - 5, p.y - 1, 10, 2), Marker("Retired")); }
            }
            GUI.color = old;
        }

        static readonly Dictionary<string, Texture2D> markers = new Dictionary<string, Texture2D>();
        static Texture2D Marker(string kind)
        {
            // The null check also catches textures already destroyed.
            if (!markers.TryGetValue(kind, out var t) || t == null)
            {
                t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Minimap " + kind.ToLowerInvariant() };
                // A white 2×2 texture takes its colour from GUI.color.
                t.SetPixels(Enumerable.Repeat(Color.white, 4).ToArray()); t.Apply(); markers[kind] = t;
            }
            return t;
        }

        void OnDestroy() { if (image != null) Destroy(image); }
    }
}
