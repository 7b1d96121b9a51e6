/*
 * Builds a racing circuit scene under one root transform from a track definition: ground, road and
 * pit strips, bridges, boards, garages, podium facilities and seeded scenery. It also spawns one
 * car per racer and, every tick, turns simulation snapshots into car poses, camera placement and
 * lights. Setup runs Clear, then BuildTrack (road scene, then user decorations), then the cars,
 * cameras, mirrors and cockpit parts. Tick and PresentContinuousTurn both drive PresentTick, which
 * blends each racer from its previous snapshot to its current one and overlays pit and finish
 * routes. The sample lists, scenery discs and finish layout are filled during the build and read
 * by every placement check and GroundHeight, so they must exist before scenery is placed. Showroom
 * builds a separate, self-contained livery preview instead of a circuit.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZenneVik.RogueRacing
{
    /// <summary>Builds the circuit world and presents cars, cameras and ceremonies.</summary>
    public partial class RRWorld : MonoBehaviour
    {
        /// <summary>
        /// Replacement halo built by SetupCockpitPresentation; UpdateCockpitPresentation shows it
        /// only in the in-car view.
        /// </summary>
        Transform cockpitHalo;
        /// <summary>
        /// Stock halo renderers from the player car prefab; they are disabled while cockpitHalo is
        /// shown and re-enabled otherwise.
        /// </summary>
        Renderer[] originalHalo = System.Array.Empty<Renderer>();
        /// <summary>
        /// Created lazily by UpdateNextCorner under root, so it goes away with the root; the
        /// decorationPresentation setter hides it.
        /// </summary>
        LineRenderer nextCornerLine;
        /// <summary>
        /// Reused skybox material; ApplyCountryside only swaps its shader and properties after the
        /// first use.
        /// </summary>
        Material panoramaMaterial;
        Texture2D panoramaTexture;
        /// <summary>
        /// Resource path of panoramaTexture, so a repeated ApplyCountryside for the same panorama
        /// reuses the loaded texture instead of loading it again.
        /// </summary>
        string panoramaPath;
        public const float CooldownSpeed = 2f;
        /// <summary>
        /// Both wheels are built at the end of Setup around cars[0]; the second is parented to this
        /// component and built with the overhead flag set.
        /// </summary>
        public RRWheelScreen cockpitWheel, hudWheel;
    public RaceSimulation simulation;
        /// <summary>
        /// Parent of every generated scene object; Clear destroys it along with the other children
        /// and sets it to null, and most update methods return early while it is null.
        /// </summary>
        public Transform root;
        public Camera cameraMain;
        public Camera leftMirror, rightMirror;
        /// <summary>
        /// Render targets of the two mirror cameras, sampled by the remapped mirror glass materials
        /// on the player car.
        /// </summary>
        public RenderTexture mirrorLeft, mirrorRight;
        /// <summary>
        /// Yaw offset in degrees applied around world up to the cockpit gaze in UpdateCamera.
        /// </summary>
        public float look;
        /// <summary>
        /// Orbit point of the overhead camera in root-local space; while follow is true
        /// UpdateCamera eases it toward the player's displayed track position.
        /// </summary>
        public Vector3 focus;
        /// <summary>
        /// Racer snapshots taken by BeginMove (and Setup); UpdateCars blends each car from these
        /// toward the current state.
        /// </summary>
        public List<Racer> previous;
        public List<Livery> liveries;
        public bool ceremony;
        /// <summary>
        /// Seconds since StartCeremony; Ceremony staggers each podium car's drive-in against it.
        /// </summary>
        float ceremonyClock;
        Transform podiumRoot;
        public GameObject PreviewCar;
        public Camera PreviewCamera;
        /// <summary>
        /// One holder transform per racer, in the same order as simulation.state.racers; index 0 is
        /// the player car, which owns the camera, halo and mirrors.
        /// </summary>
        public List<Transform> cars = new List<Transform>();
        /// <summary>
        /// Overhead camera angles in degrees; zoom is the orthographic half-height and also scales
        /// pan speed.
        /// </summary>
        public float yaw = 25f, pitch = 53f, zoom = 40f;
        /// <summary>
        /// View 1 (Chassis) is the in-car camera and scales the root up threefold; any other value
        /// uses the orthographic overhead camera, and PrepareReplay forces 3 (Chase).
        /// </summary>
        public int view = 3;
        public const int Chassis = 1, Chase = 3;
        public bool follow = true;
        /// <summary>
        /// Track distance each car was last drawn at; the overhead camera follows displayed[0].
        /// </summary>
        public List<float> displayed = new List<float>();
        public List<Quaternion> orientations = new List<Quaternion>();
        /// <summary>
        /// Progress from the previous snapshot to the current one, 0 to 1; 1 means cars sit at
        /// their current positions.
        /// </summary>
        public float movementBlend = 1f;
        public string Error = "";
        /// <summary>
        /// Per-car suspension and steering animators; PresentCars rebuilds the array whenever its
        /// length no longer matches cars.
        /// </summary>
        RRCarRig[] motionRigs = System.Array.Empty<RRCarRig>();
        readonly   RRDisplaySpacing visualSpacing = new RRDisplaySpacing();
        public float VisualSpacingCorrection => visualSpacing.LargestCorrection;
        /// <summary>
        /// Counts unordered car pairs whose current transforms overlap, with a zero margin; n cars
        /// give n(n-1)/2 checks, for example 15 for six cars. A pair counts once however deep the
        /// overlap is.
        /// </summary>
        public int VisibleOverlaps()
        {
            int count = 0;
            for (int i = 0; i < cars.Count; i++)
            for (int j = i + 1; j < cars.Count; j++)
                if (RRTrafficGeometry.Overlap(
                    new RRCarPose(cars[i].localPosition, cars[i].localRotation * Vector3.forward, cars[i].gameObject.activeSelf),
                    new RRCarPose(cars[j].localPosition, cars[j].localRotation * Vector3.forward, cars[j].gameObject.activeSelf),
                    out _, 0f))
                    count++;
            return count;
        }
        /// <summary>
        /// Applies the final pose of every car to its transform, 0.065 above the pose, records the
        /// shown distance and rotation, drives the wheel and body rig, and finally sets visibility.
        /// </summary>
        void PresentCars(RRCarPose[] poses, float[] distances, float dt, bool cut)
        {
            // A count mismatch also makes UpdateCars pass cut as true, so the rebuilt rigs start
            // without easing from stale state.
            if (motionRigs.Length != cars.Count)
                motionRigs = cars.Select(c => new RRCarRig(c)).ToArray();
            // Spacing is solved on the incoming poses before any transform is written, so its
            // correction sees this frame's targets.
            visualSpacing.Solve(simulation.track, poses, distances, dt, cut);
            for (int i = 0; i < cars.Count; i++)
            {
                // Measured before the transform is overwritten: speed is the local distance moved
                // this frame, not a per-second rate, so it grows with frame time.
                float speed = Vector3.Distance(cars[i].localPosition, poses[i].position + Vector3.up * 0.065f);
                cars[i].localPosition = poses[i].position + Vector3.up * 0.065f;
                cars[i].localRotation = Quaternion.LookRotation(poses[i].forward, Vector3.up);
                displayed[i] = distances[i];
                orientations[i] = cars[i].localRotation;
                // With a route available, curvature is the signed heading change from the pose
                // 0.65 units back to the current pose, in radians per unit; for example 10° over
                // 0.65 gives 0.269, and atan(1.196 × 0.269) ≈ 17.8° of steer, clamped to ±28°.
                if (poses[i].routeBehind != null)
                {
                    float lateralCurvature =
                        Vector3.SignedAngle(poses[i].routeBehind(.65f).forward,
                            poses[i].forward, Vector3.up) * Mathf.Deg2Rad / .65f;
                    motionRigs[i].AnimateManual(
                        Mathf.Clamp(Mathf.Atan(1.196f * lateralCurvature) * Mathf.Rad2Deg,
                            -28f, 28f), speed, dt, cut);
                }
                else
                    motionRigs[i].Animate(simulation.track, distances[i], speed, dt, cut);
                // Visibility is applied last, so hidden cars still receive position and rig
                // updates and reappear in place.
                cars[i].gameObject.SetActive(poses[i].visible);
            }
        }
        /// <summary>
        /// Boards actually placed; a board with no clear spot on either side is left out.
        /// </summary>
        public readonly System.Collections.Generic.List<RRDistanceBoard> distanceBoards = new System.Collections.Generic.List<RRDistanceBoard>();
        readonly System.Collections.Generic.List<Renderer> startLights = new System.Collections.Generic.List<Renderer>();
        /// <summary>
        /// sceneryPositions and sceneryRadii are parallel lists of placed scenery discs, so
        /// SceneryClear can keep new props apart; they must always grow together.
        /// </summary>
        readonly System.Collections.Generic.List<Vector3> sceneryPositions = new System.Collections.Generic.List<Vector3>();
        readonly System.Collections.Generic.List<float> sceneryRadii = new System.Collections.Generic.List<float>();
        /// <summary>
        /// Per-racer post-finish state. road is track distance while the car cruises its cool-down
        /// lap; distance is arc length along path once it leaves the road; pitTail marks a racer
        /// that finished inside the pit and must first drive out along the pit path; parked is set
        /// when the drawn car reaches the end.
        /// </summary>
        class FinishMotion
        {
            public float road, distance, speed;
            public bool parked, pitTail;
            public List<Vector3> path;
            public float[] lengths;
        }
        /// <summary>
        /// Keyed by racer id; Clear empties it, so a new race starts with no finish routes.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, FinishMotion> finishMotions = new System.Collections.Generic.Dictionary<string, FinishMotion>();
        /// <summary>
        /// Landscape control point in root space; height 0 marks a flat node, which still pulls
        /// neighbouring heights down in HexHillHeight.
        /// </summary>
        struct HillNode
        {
            public Vector3 center;
            public float height;
        }
        readonly System.Collections.Generic.List<HillNode> hills = new System.Collections.Generic.List<HillNode>();
        readonly System.Collections.Generic.List<RRHillTunnelShape> activeTunnels = new System.Collections.Generic.List<RRHillTunnelShape>();
        readonly System.Collections.Generic.List<LitBoard> litBoards = new System.Collections.Generic.List<LitBoard>();
        /// <summary>
        /// Inputs from the last board recolour; UpdateLitDistanceBoards skips work while they
        /// barely change, and -1 forces the next call to run.
        /// </summary>
        float lastBoardSpeed = -1f, lastBoardCorner = -1f, lastBoardPosition = -1f;
        bool lastBoardActive;
        /// <summary>
        /// Shared property block, so recolouring boards needs no per-board material instances.
        /// </summary>
        MaterialPropertyBlock boardLight;
        /// <summary>
        /// Places each furniture board beside the road, trying its preferred side first and then
        /// the mirror side. A spot is rejected inside the finish reserve, within 2.1 of a pit
        /// sample, or within the local half-width plus 0.55 of any road sample. Boards that fail on
        /// both sides are skipped. Lit boards are built when RRMinimapPreview is enabled; otherwise
        /// a post, rim, white face and scaled number are built.
        /// </summary>
        void BuildDistanceBoards(TrackDef track)
        {
            distanceBoards.Clear();
            litBoards.Clear();
            lastBoardSpeed = -1f;
            lastBoardCorner = -1f;
            // Text meshes sample the built-in font atlas through the shared ink material.
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            var ink = new Material(Resources.Load<Shader>("Shaders/RRWorldLabel"));
            ink.mainTexture = font.material.mainTexture;
            // Requesting the glyphs can rebuild the font atlas, so the texture is assigned again
            // afterwards to pick up the current one.
            font.RequestCharactersInTexture("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 m", 96, FontStyle.Bold);
            ink.mainTexture = font.material.mainTexture;
            var face = Material("Reflective distance-board white", Color.white, 0f, .35f);
            face.EnableKeyword("_EMISSION");
            face.SetColor("_EmissionColor", Color.white * .35f);
            var dark = Surface("Graphite");
            foreach (var source in RRCircuitFurniture.Boards(track))
            {
                var board = source;
                var p = Vector3.zero;
                bool placed = false;
                foreach (float boardSide in new[] { source.side, -source.side })
                {
                    // The board stands 1.05 beyond the road edge, measured with the half-width at
                    // that distance, so it follows width changes.
                    p = track.At(board.distance, boardSide * (track.HalfWidth(board.distance) + 1.05f));
                    if (!FinishAreaClear(p, .5f)) continue;
                    if (pitSamples.Any(q => (q - p).sqrMagnitude < 2.1f * 2.1f)) continue;
                    bool onRoad = false;
                    for (int i = 0; i < roadSamples.Count; i++)
                    {
                        // Maps sample index to track distance; with 1001 samples, sample 500 lies
                        // half a lap in, and its local half-width sets the keep-out.
                        float turns = (float)i / (roadSamples.Count - 1) * track.lap;
                        if ((roadSamples[i] - p).sqrMagnitude < Mathf.Pow(track.HalfWidth(turns) + .55f, 2))
                        {
                            onRoad = true;
                            break;
                        }
                    }
                    if (onRoad) continue;
                    board.side = boardSide;
                    placed = true;
                    break;
                }
                if (!placed) continue;
                // The board is never set below the sculpted ground, though it may stay above it
                // where the road is raised.
                p.y = Mathf.Max(p.y, GroundHeight(p));
                var holder = new GameObject("Distance board " + board.metres + "m").transform;
                holder.SetParent(root, false);
                holder.localPosition = p;
                holder.localRotation = Quaternion.LookRotation(track.Tangent(board.distance));
                // Lit boards claim a 0.6 clearance disc instead of 0.45 and use the separate
                // builder.
                if (RRMinimapPreview.Enabled)
                {
                    BuildLitBoard(holder, board, track, font, ink, dark);
                    sceneryPositions.Add(p);
                    sceneryRadii.Add(.6f);
                    distanceBoards.Add(board);
                    continue;
                }
                Box("Marker post", new Vector3(0f, .26f, .035f), new Vector3(.045f, .52f, .045f), dark, holder);
                Box("Marker rim", new Vector3(0f, .65f, 0f), new Vector3(.56f, .57f, .055f), dark, holder);
                Box("Marker white face", new Vector3(0f, .65f, -.034f), new Vector3(.52f, .53f, .018f), face, holder);
                var m = new GameObject("Distance in metres").AddComponent<TextMesh>();
                m.transform.SetParent(holder, false);
                m.transform.localPosition = new Vector3(0f, .65f, -.047f);
                m.font = font; m.fontSize = 96; m.fontStyle = FontStyle.Bold; m.characterSize = .1f;
                m.anchor = TextAnchor.MiddleCenter; m.alignment = TextAlignment.Center;
                m.color = new Color(.025f, .03f, .035f); m.text = board.metres.ToString();
                m.GetComponent<Renderer>().sharedMaterial = ink;
                var size = m.GetComponent<Renderer>().localBounds.size;
                // Scales the text to fit a 0.45 by 0.34 face while keeping its aspect; text bounds
                // of 0.9 by 0.2 give min(0.5, 1.7) = 0.5. The 0.001 floor avoids division by zero
                // for empty bounds.
                m.transform.localScale = Vector3.one * Mathf.Min(.45f / Mathf.Max(.001f, size.x), .34f / Mathf.Max(.001f, size.y));
                sceneryPositions.Add(p);
                sceneryRadii.Add(.45f);
                distanceBoards.Add(board);
            }
        }
        /// <summary>
        /// Maps a halo coordinate to world space on the player car: across spreads over ±1.05,
        /// height follows RRHaloShape, down lowers by 0.13 per unit, and the surface pulls back
        /// with across⁴. across 0, down 0 gives (0, Height(0) + 0.065, 0.908) in car space, which
        /// is the same curve the halo display lines use.
        /// </summary>
        public Vector3 HaloPoint(float across, float down) =>
            cars[0].TransformPoint(new Vector3(across * 1.05f, RRHaloShape.Height(across) + .065f - .13f * down,
                .908f - .2f * across * across * across * across));
        public bool CountrysideVisible { get; private set; }
        public string CountrysideSource { get; private set; }

        public static bool HasCountryside(TrackDef track) => RRScenery.Find(track) != null;

        /// <summary>
        /// Switches the skybox and sun between a track's panorama and the default sky. A panorama
        /// with no texture path, or one whose texture fails to load, falls back to the default. The
        /// old texture is unloaded only after the swap, and only when it differs from the new one.
        /// </summary>
        void ApplyCountryside(TrackDef track)
        {
            var panorama = RRScenery.Find(track);
            var path = panorama?.texture;
            // Same path as last time reuses the cached texture; a null path yields no texture;
            // anything else is loaded from Resources.
            var texture = path == panoramaPath ? panoramaTexture : path == null ? null
                : Resources.Load<Texture2D>(path);
            var previousTexture = panoramaTexture;
            panoramaTexture = texture;
            panoramaPath = texture == null ? null : path;
            CountrysideVisible = texture != null;
            // CountrysideVisible and CountrysideSource report only a texture that actually loaded,
            // not just a configured panorama.
            CountrysideSource = texture == null ? null : panorama.sourceId;
            if (texture != null)
            {
                var shader = Resources.Load<Shader>("Environment/HorizonPanorama");
                // The shader is set again on an existing material, so a reused material always
                // uses the panorama shader.
                if (panoramaMaterial == null) panoramaMaterial = new Material(shader) { name = "Circuit panorama" };
                else panoramaMaterial.shader = shader;
                panoramaMaterial.SetTexture("_MainTex", texture);
                panoramaMaterial.SetColor("_Tint", Color.gray);
                panoramaMaterial.SetFloat("_Exposure", panorama.exposure);
                panoramaMaterial.SetFloat("_Rotation", panorama.rotation);
                panoramaMaterial.SetFloat("_HorizonTilt", panorama.horizonTilt);
                panoramaMaterial.SetFloat("_Mapping", 1f);
                panoramaMaterial.SetFloat("_ImageType", 0f);
                panoramaMaterial.SetFloat("_Layout", 0f);
                RenderSettings.skybox = panoramaMaterial;
                if (RenderSettings.sun != null)
                {
                    var sun = RenderSettings.sun;
                    sun.intensity = panorama.sunIntensity;
                    sun.color = panorama.lightColour;
                    // The light's forward axis is set to the negated LightDirection, so the sun
                    // shines along the opposite of that vector.
                    sun.transform.rotation = Quaternion.LookRotation(-RRScenery.LightDirection(panorama), Vector3.up);
                    sun.shadowStrength = panorama.shadowStrength;
                }
            }
            else
            {
                // The stale texture reference is dropped before the texture itself may be unloaded
                // below.
                if (panoramaMaterial != null) panoramaMaterial.SetTexture("_MainTex", null);
                RenderSettings.skybox = Resources.Load<Material>("Surfaces/CircuitSky");
                if (RenderSettings.sun != null)
                {
                    var sun = RenderSettings.sun;
                    // These fallback sun values match the ones Lighting sets, so disabling the
                    // countryside restores the initial lighting.
                    sun.transform.rotation = Quaternion.Euler(43f, -32f, 0f);
                    sun.intensity = 1.15f;
                    sun.color = new Color(1f, 0.96f, 0.87f);
                    sun.shadowStrength = 0.8f;
                }
            }
            if (previousTexture != null && previousTexture != texture) Resources.UnloadAsset(previousTexture);
        }

        /// <summary>
        /// Does nothing on tracks without a panorama; otherwise toggles it, and the GI update
        /// refreshes ambient light from the new skybox.
        /// </summary>
        public void CompareCountryside(bool enabled)
        {
            if (!HasCountryside(simulation?.track)) return;
            ApplyCountryside(enabled ? simulation.track : null);
            DynamicGI.UpdateEnvironment();
        }

        /// <summary>
        /// Clears the global skybox only when it is this component's material, so the scene is not
        /// left pointing at a destroyed material.
        /// </summary>
        void OnDestroy()
        {
            if (RenderSettings.skybox == panoramaMaterial) RenderSettings.skybox = null;
            if (panoramaMaterial != null)
            {
                panoramaMaterial.SetTexture("_MainTex", null);
                Destroy(panoramaMaterial);
            }
            if (panoramaTexture != null) Resources.UnloadAsset(panoramaTexture);
        }
        /// <summary>
        /// Surfaces that SurfacePresentation hides in the in-car view; BuildRoadScene clears the
        /// list for each new circuit.
        /// </summary>
        readonly System.Collections.Generic.List<Transform> slotSurfaces = new System.Collections.Generic.List<Transform>();
        /// <summary>
        /// Stepwise and timed pit state per racer id, each holding its own service crew object,
        /// which is destroyed when the stepwise motion ends.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, RRWorld.PitMotion> pitMotions = new System.Collections.Generic.Dictionary<string, RRWorld.PitMotion>();
        /// <summary>
        /// Pit state for real-time races: clock counts seconds within the current half (in or out),
        /// bayDistance is the arc length to the racer's bay, total is the full path length, and
        /// exiting marks the second half.
        /// </summary>
        class LegacyPitMotion
        {
            public float clock, bayDistance, total;
            public bool exiting;
            public Vector3 bay, fromOffset;
            public List<Vector3> path;
            public float[] lengths;
            public RRServiceCrew crew;
        }
        readonly System.Collections.Generic.Dictionary<string, LegacyPitMotion> legacyPitMotions = new System.Collections.Generic.Dictionary<string, LegacyPitMotion>();
        readonly System.Collections.Generic.List<Renderer> serviceLights = new System.Collections.Generic.List<Renderer>();
        /// <summary>
        /// Points along the racing line about 0.24 units apart, filled once per circuit; index i
        /// corresponds to distance i/(Count-1) of a lap.
        /// </summary>
        readonly System.Collections.Generic.List<Vector3> roadSamples = new System.Collections.Generic.List<Vector3>();
        /// <summary>
        /// Pit route points; they keep scenery clear and lower the ground around the pit lane.
        /// </summary>
        readonly System.Collections.Generic.List<Vector3> pitSamples = new System.Collections.Generic.List<Vector3>();
        /// <summary>
        /// phase 1 is driving in, 2 waiting in the bay, 3 driving out; from and to cache the
        /// snapshot positions, so a new move triggers a new route.
        /// </summary>
        class PitMotion
        {
            public float crewClock, from, to;
            public int phase;
            public RRPitTransition route;
            public RRServiceCrew crew;
            public Vector3 bay, heading;
        }
        /// <summary>
        /// Adds the deck underside, parapets and piers for the raised parts of a path, and does
        /// nothing when no point rises above 0.05. The hill flag swaps the deck shoulder to grass
        /// and names the supports wing walls.
        /// </summary>
        public void BridgeStructure(System.Collections.Generic.IList<Vector3> path, bool hill = false)
        {
            if (path == null || path.Count < 2 || !path.Any(p => p.y > 0.05f)) return;
            var surface = Surface("Asphalt");
            var shoulder = hill ? Surface("Grass") : surface;
            Strip("Bridge deck underside", path, new[] { new Vector2(-2.18f, -0.22f), new Vector2(-2.18f, 0.025f), new Vector2(2.18f, 0.025f), new Vector2(2.18f, -0.22f) },
                new[] { shoulder }, segment: i => path[i].y > 0.08f || path[i - 1].y > 0.08f);
            foreach (float side in new[] { -1f, 1f })
                Strip("Bridge parapet", path, new[] { new Vector2(side * 2.18f, 0.05f), new Vector2(side * 2.18f, 0.46f) },
                    new[] { surface }, segment: i => path[i].y > 0.45f);
            // Piers are tried every 12th point from index 2, and only where the deck is between
            // 0.8 and 1.6 high, so low ramps and very high spans get none.
            for (int i = 2; i < path.Count - 2; i += 12)
            {
                var p = path[i];
                if (p.y < 0.8f || p.y > 1.6f) continue;
                // Tangent from the neighbouring points; the side vector is its horizontal
                // perpendicular, so piers stand 2.38 out, just beyond the 2.18 parapets.
                var t = (path[i + 1] - path[i - 1]).normalized;
                var side = new Vector3(-t.z, 0f, t.x).normalized;
                foreach (float sign in new[] { -1f, 1f })
                {
                    var q = p + side * (sign * 2.38f);
                    // Each pier is centred at half the deck height and is 0.24 shorter than it,
                    // spanning from 0.12 up to 0.12 below the deck. A null parent makes Box use
                    // root.
                    Box(hill ? "Tunnel wing wall" : "Bridge pier", new Vector3(q.x, p.y * 0.5f - 0.12f, q.z),
                        new Vector3(0.2f, p.y - 0.24f, 0.2f), surface, null);
                }
            }
        }
        public float DecorationGround(Vector3 p) => GroundHeight(p);
        /// <summary>
        /// Tests a world-space footprint against the road and the pit lane. The bounds corners are
        /// converted to root space, and road samples whose ground lies more than 2 below the
        /// footprint's bottom are ignored, so elevated items may pass over the road. Road keep-out
        /// is the local half-width added to the footprint extents; the pit lane uses a fixed 1.8.
        /// </summary>
        public bool DecorationFootprintClear(Bounds bounds)
        {
            var min = root.InverseTransformPoint(bounds.min);
            var max = root.InverseTransformPoint(bounds.max);
            var center = (min + max) * 0.5f;
            var extents = (max - min) * 0.5f;
            for (int i = 0; i < roadSamples.Count; i++)
            {
                var point = roadSamples[i];
                if (min.y > GroundHeight(point) + 2f) continue;
                // The Max(1, …) guard keeps the index-to-distance mapping defined when only one
                // road sample exists.
                float clear = simulation.track.HalfWidth((float)i / Mathf.Max(1, roadSamples.Count - 1) * simulation.track.lap);
                if (Mathf.Abs(point.x - center.x) < extents.x + clear && Mathf.Abs(point.z - center.z) < extents.z + clear)
                    return false;
            }
            return !pitSamples.Any(p => min.y <= GroundHeight(p) + 2f &&
                Mathf.Abs(p.x - center.x) < extents.x + 1.8f && Mathf.Abs(p.z - center.z) < extents.z + 1.8f);
        }
        /// <summary>
        /// Loads Environment/&lt;name&gt; and throws on a missing asset. The prefab is placed under
        /// a new parent, so the default 0.335 scale, matching the cars, applies to the whole prop.
        /// Grandstands are also given a crowd.
        /// </summary>
        public Transform EnvironmentProp(string name, Vector3 position, float angle = 0f, float scale = 0.335f)
        {
            var prefab = Resources.Load<GameObject>("Environment/" + name);
            if (prefab == null) throw new System.Exception("Missing environment asset: " + name);
            var p = new GameObject(name).transform;
            p.SetParent(root, false);
            Object.Instantiate(prefab, p);
            p.localPosition = position;
            p.localRotation = Quaternion.Euler(0f, angle, 0f);
            p.localScale = Vector3.one * scale;
            if (name == "Grandstand") RRCrowd.Populate(p);
            return p;
        }
        /// <summary>
        /// Checks in order tunnel mouths, the finish reserve, the road at 3.3 plus radius, the pit
        /// at 1.8 plus radius, then other registered scenery with a 0.4 gap. A tree of radius 0.9
        /// next to a rock of radius 1 needs 2.3 between centres.
        /// </summary>
        bool SceneryClear(Vector3 p, float radius)
        {
            if (HillSceneryBlocked(p, radius))
                return false;
            if (!FinishAreaClear(p, radius)) return false;
            if (roadSamples.Any(q => (q - p).sqrMagnitude < Mathf.Pow(3.3f + radius, 2))) return false;
            if (pitSamples.Any(q => (q - p).sqrMagnitude < Mathf.Pow(1.8f + radius, 2))) return false;
            for (int i = 0; i < sceneryPositions.Count; i++)
                if (Vector3.Distance(p, sceneryPositions[i]) < radius + sceneryRadii[i] + 0.4f)
                    return false;
            return true;
        }
        /// <summary>
        /// Snaps the prop to the ground and registers its disc; props placed through
        /// EnvironmentProp alone are not registered and do not block later scenery.
        /// </summary>
        Transform PlaceScenery(string name, Vector3 p, float angle, float radius)
        {
            p.y = GroundHeight(p);
            var t = EnvironmentProp(name, p, angle);
            sceneryPositions.Add(p);
            sceneryRadii.Add(radius);
            return t;
        }
        /// <summary>
        /// Needs at least three pit points, with indices 1 and 2 bounding the garage row. Six
        /// garages sit from 25% to 75% along that row, 3.5 out on the pit side, each with a service
        /// light, trolley, apron and drain. With flat set, garages skip scenery registration.
        /// </summary>
        public void BuildPitFacilities(System.Collections.Generic.List<Vector3> pit, Vector3 side, float heading,
            bool flat = false)
        {
            float armco = Quaternion.LookRotation(-side).eulerAngles.y;
            var along = (pit[2] - pit[1]).normalized;
            // Sign of the pit side relative to the left-hand perpendicular of the garage row; it
            // flips the apron profile so it always spans from 1.1 to 5.15 on the garage side.
            float sideSign = Mathf.Sign(Vector3.Dot(side, new Vector3(-along.z, 0f, along.x)));
            var road = new[] { Vector3.Lerp(pit[1], pit[2], .25f) - along * 1.85f, Vector3.Lerp(pit[1], pit[2], .75f) + along * 1.85f };
            // The profile is sorted by x, so the strip's triangles keep the same winding whichever
            // side the garages face.
            Strip("Continuous garage-to-pit asphalt", road, new[] { new Vector2(sideSign * 5.15f, 0.075f), new Vector2(sideSign * 1.1f, 0.075f) }.OrderBy(v => v.x).ToArray(), new[] { Surface("Asphalt") });
            for (int i = 0; i < 6; i++)
            {
                var p = Vector3.Lerp(pit[1], pit[2], .25f + i * .1f) + side * 3.5f;
                var bay = flat ? EnvironmentProp("PitGarage", p, armco) : PlaceScenery("PitGarage", p, armco, 2.1f);
                foreach (var r in bay.GetComponentsInChildren<Renderer>())
                    r.sharedMaterials = r.sharedMaterials.Select(m => m.name.Contains("Concrete") ? Surface("Asphalt") : m).ToArray();
                // serviceLights index i equals the garage index; ServiceIndicators lights bay i
                // for teams with team % 6 == i.
                serviceLights.Add(Box("Pit service indicator", p - side * 1.5f + Vector3.up * 1.6f,
                    new Vector3(.25f, .1f, .1f), Material("Pit status", Color.green, 0f, .35f)).GetComponent<Renderer>());
                EnvironmentProp("PitServiceTrolley", p + along * 1.4f + side * .2f, armco);
                Box("Pit working apron", p - side * 1.5f + Vector3.up * .045f, new Vector3(3.2f, .055f, 2.2f),
                    Surface("Asphalt"), null).localRotation = Quaternion.LookRotation(-side);
                EnvironmentProp("KerbDrain", p - side * 2.6f, heading);
            }
        }
        /// <summary>
        /// Places circuit furniture and then seeded vegetation. The order matters: garages, boards
        /// and registered props claim their discs first, so later random scenery can only fill the
        /// gaps. Desert tracks get rocks and tufts and return before any trees.
        /// </summary>
        void BuildEnvironment(TrackDef track, Bounds bounds, System.Collections.Generic.List<Vector3> pit, Vector3 side)
        {
            startLights.Clear();
            sceneryPositions.Clear();
            sceneryRadii.Clear();
            float pitAngle = Quaternion.LookRotation(track.Tangent(0f)).eulerAngles.y;
            BuildPitFacilities(pit, side, pitAngle);
            BuildDistanceBoards(track);
            var gantry = EnvironmentProp("TimingGantry", track.At(0f), pitAngle + 180f, 0.5f);
            // Start lights are found by lens name, inactive children included, so hidden lenses
            // are still recoloured.
            startLights.AddRange(gantry.GetComponentsInChildren<Renderer>(true).Where(r => r.name.Contains("StartLight_lens")));
            for (int i = 0; i < 3; i++)
            {
                // Three timing gates at thirds of the lap, each with two teal posts 2.7 either
                // side; a marshal post goes 5.3 to one side where clear.
                float marker = i * track.lap / 3f;
                var tangent = track.Tangent(marker);
                var across = Vector3.Cross(tangent, Vector3.up);
                foreach (float side2 in new[] { -1f, 1f })
                    Box("Timing gate " + i, track.At(marker) + across * side2 * 2.7f + Vector3.up * .5f,
                        new Vector3(.055f, 1f, .055f), Surface("PaintTeal")).localRotation = Quaternion.LookRotation(tangent);
                var markerPosition = track.At(marker) + across * 5.3f;
                if (SceneryClear(markerPosition, 1f))
                    PlaceScenery("MarshalPost", markerPosition, Quaternion.LookRotation(-across).eulerAngles.y, 1f);
            }
            // About one barrier slot every 1.6 units of track length; a 160-unit track gets 100
            // slots, centred at half-step offsets around the lap.
            int barrierSpacing = Mathf.CeilToInt(track.length / 1.6f);
            for (int i = 0; i < barrierSpacing; i++)
            {
                float markerDistance = (i + .5f) * track.lap / barrierSpacing;
                float roadAngle = Quaternion.LookRotation(track.Tangent(markerDistance)).eulerAngles.y;
                foreach (float side2 in new[] { -1f, 1f })
                {
                    var barrier = track.At(markerDistance, side2 * 4.05f);
                    if (!FinishAreaClear(barrier, .5f) || HillSceneryBlocked(barrier, .7f)) continue;
                    if (roadSamples.Any(p => (p - barrier).sqrMagnitude < 3.5f * 3.5f) ||
                        pitSamples.Any(p => (p - barrier).sqrMagnitude < 3f * 3f)) continue;
                    // Every 13th slot gets tyres instead of armco, and every even slot also gets a
                    // fence 0.25 further out.
                    EnvironmentProp(i % 13 == 0 ? "TyreBarrier" : "ArmcoBarrier", barrier + Vector3.up * GroundHeight(barrier), roadAngle + 90f);
                    if (i % 2 == 0)
                        EnvironmentProp("SafetyFence", track.At(markerDistance, side2 * 4.3f) + Vector3.up * GroundHeight(barrier), roadAngle + 90f);
                }
                // Every 15th slot tries a light mast on the negative lateral side.
                if (i % 15 == 0)
                {
                    var lightPosition = track.At(markerDistance, -5.2f);
                    if (SceneryClear(lightPosition, .3f)) PlaceScenery("LightMast", lightPosition, roadAngle + 180f, .3f);
                }
            }
            for (int i = 0; i < track.corners.Length; i++)
            {
                var corner = track.corners[i];
                float entry = track.Entry(corner);
                var across = Vector3.Cross(track.Tangent(entry), Vector3.up);
                // A positive SignedAngle about up is a rightward turn, and Cross(tangent, up)
                // points left, so the stand lands 8.5 out on the outside of the corner.
                float turnSign = Vector3.SignedAngle(track.Tangent(entry), track.Tangent(entry + 35f), Vector3.up) > 0f ? 1f : -1f;
                var stand = track.At(entry) + across * turnSign * 8.5f;
                if (SceneryClear(stand, 3f)) PlaceScenery("Grandstand", stand, Quaternion.LookRotation(-across * turnSign).eulerAngles.y, 3f);
                // The apex sits halfway between entry and exit; Repeat keeps the span positive for
                // corners that cross the lap start.
                float apex = entry + Mathf.Repeat(corner.exit - corner.entry, track.lap) * .5f;
                float apexWidth = track.HalfWidth(apex) + .58f;
                EnvironmentProp("ApexBollard", track.At(apex, -turnSign * apexWidth), 0f);
            }
            bool snow = new[] { "Finland", "Iceland", "Sweden", "Switzerland" }.Contains(track.region);
            bool desert = RRScenery.IsDry(track);
            // Seeded by track id, so each track always produces the same scenery layout.
            var rng = new RandomStream((uint)(track.id * 1927 + 17));
            // Integer-stepped sites within the bounds grown by 8; the Max(1, …) guard keeps the
            // range positive for degenerate bounds.
            Vector3 RandomSite() => new Vector3(bounds.min.x - 8f + rng.Range(Mathf.Max(1, (int)bounds.size.x + 16)),
                0f, bounds.min.z - 8f + rng.Range(Mathf.Max(1, (int)bounds.size.z + 16)));
            if (desert)
            {
                // At most 45 desert items from 220 attempts; every fourth attempt is a grass tuft,
                // the rest are rock clusters.
                for (int placed = 0, attempts = 0; attempts < 220 && placed < 45; attempts++)
                {
                    var p = RandomSite();
                    string kind = attempts % 4 == 0 ? "GrassTuft" : "RockCluster";
                    float radius = kind == "GrassTuft" ? .2f : 1f;
                    if (!SceneryClear(p, radius)) continue;
                    PlaceScenery(kind, p, rng.Range(360), radius);
                    placed++;
                }
                return;
            }
            string[] kinds = snow ? new[] { "ScotsPine", "SpruceTree", "PineTree", "BirchTree", "OakTree" }
                : new[] { "OakTree", "BirchTree", "PoplarTree", "BroadleafTree", "ScotsPine", "SpruceTree" };
            // Five groves; those under 7 use a 3.5 spread, larger ones 7.5.
            int[] clusters = { 3, 4, 6, 14, 20 };
            void Tree(Vector3 p)
            {
                var kind = kinds[rng.Range(kinds.Length)];
                float radius = kind == "OakTree" ? 1.25f : kind == "PoplarTree" ? .7f : .9f;
                if (!SceneryClear(p, radius)) return;
                PlaceScenery(kind, p, rng.Range(360), radius).localScale *= 0.82f + rng.Range(39) / 100f;
            }
            foreach (int cluster in clusters)
            {
                float spread = cluster < 7 ? 3.5f : 7.5f;
                var center = RandomSite();
                // Up to 60 retries for a clear centre; after that the last candidate is used
                // anyway, and each tree is still checked on its own.
                for (int attempts = 0; attempts < 60 && !SceneryClear(center, spread * .65f); attempts++) center = RandomSite();
                for (int j = 0; j < cluster * 5; j++)
                {
                    // A fixed step of about 137.5° per tree with radius spread × sqrt((k +
                    // 0.5)/cluster) spreads trees evenly over a disc; for cluster 4 the radii
                    // cycle through spread × sqrt of 0.125, 0.375, 0.625 and 0.875.
                    float angle = j * 2.399963f;
                    float distance = spread * Mathf.Sqrt((j % cluster + .5f) / cluster);
                    var p = center + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                    // Trees more than 9 beyond the landscape bounds are dropped, so groves stay on
                    // the sculpted ground mesh.
                    if (p.x >= bounds.min.x - 9f && p.x <= bounds.max.x + 9f && p.z >= bounds.min.z - 9f && p.z <= bounds.max.z + 9f)
                        Tree(p);
                }
            }
            // 35 single trees and 12 tufts at random sites; any that fail SceneryClear are simply
            // skipped.
            for (int i = 0; i < 35; i++) Tree(RandomSite());
            for (int i = 0; i < 12; i++)
            {
                var p = RandomSite();
                if (SceneryClear(p, 0.2f)) PlaceScenery("GrassTuft", p, rng.Range(360), 0.2f);
            }
        }
        /// <summary>
        /// Updates the garage service lights, then colours the start lenses red while the race
        /// clock is at or below zero and green afterwards. Renderer.material creates a per-renderer
        /// material instance, so each lens is tinted on its own.
        /// </summary>
        public void UpdateTimingLights()
        {
            ServiceIndicators();
            foreach (var renderer in startLights)
                if (renderer != null)
                {
                    var lens = renderer.material;
                    lens.color = simulation.state.clock <= 0f ? Color.red : new Color(.1f, 1f, .25f);
                    lens.EnableKeyword("_EMISSION");
                    lens.SetColor("_EmissionColor", lens.color * .7f);
                }
        }
        /// <summary>
        /// True for a DNF or once the racer's finish route has parked; false for racers still
        /// driving.
        /// </summary>
        public bool FinishParked(int index) => simulation != null &&
            (simulation.state.racers[index].dnf || finishMotions.TryGetValue(simulation.state.racers[index].id, out var motion) && motion.parked);
        RRFinishLayout finishLayout;
        private Bounds landscapeBounds;
        /// <summary>
        /// Ranks are clamped to the three podium slots.
        /// </summary>
        Vector3 FinishPodium(int rank) => finishLayout.podium[Mathf.Clamp(rank, 0, 2)];
        /// <summary>
        /// Replaces a finished racer's pose with a post-race drive, in three stages: first the
        /// remaining pit path when the racer finished inside the pit, then a cool-down lap on the
        /// road, then a route into a podium or garage bay. It does nothing in the tutorial or
        /// ceremony, for DNFs, or before the finish line.
        /// </summary>
        void FinishPose(Racer racer, float raceDistance, float dt, ref Vector3 position, ref Vector3 tangent, ref float displayDistance,
            ref System.Func<float, RRCarPose> routeBehind)
        {
            if (racer.finished == 0 || racer.dnf || simulation.state.tutorial || ceremony) return;
            // Post-finish motion runs at twice the frame time.
            dt *= 2f;
            var track = simulation.track;
            // A new finish motion starts only once the drawn distance passes the finish; existing
            // ones continue regardless.
            if (!finishMotions.ContainsKey(racer.id) && raceDistance < track.finish - .001f) return;
            // A racer that finished in the pit waits until the move blend completes, so the pit
            // presentation hands over at the end of the move.
            if (racer.finishedInPit && movementBlend < .999f) return;
            if (!finishMotions.TryGetValue(racer.id, out var motion))
            {
                // Cool-down starts at the finish with the race speed clamped to 40–180.
                motion = new FinishMotion { road = track.finish, speed = Mathf.Clamp(racer.speed, 40f, 180f) };
                finishMotions[racer.id] = motion;
                if (racer.finishedInPit && racer.pitVisit != null)
                {
                    var pitPath = simulation.PitPath(racer);
                    motion.road = racer.pitVisit.exit;
                    motion.pitTail = true;
                    motion.path = new List<Vector3> { pitPath.At(racer.pitVisit.distance).position };
                    for (int i = 1; i < pitPath.points.Count; i++)
                        if (pitPath.lengths[i] > racer.pitVisit.distance + .0001f) motion.path.Add(pitPath.points[i]);
                    motion.lengths = new float[motion.path.Count];
                    for (int i = 1; i < motion.path.Count; i++)
                        motion.lengths[i] = motion.lengths[i - 1] + Vector3.Distance(motion.path[i - 1], motion.path[i]);
                }
            }
            if (motion.pitTail)
            {
                float length = motion.lengths.Last();
                // The tail advances at 60/3.6 per second, converted from road units to lap units
                // by length/lap, and stops at the path end.
                motion.distance = Mathf.Min(length, motion.distance + 60f / 3.6f * track.length / track.lap * dt);
                position = RRPitRoute.Sample(motion.path, motion.lengths, motion.distance, out tangent);
                displayDistance = track.finish;
                float behind = motion.distance;
                var tail = motion.path; var tailLengths = motion.lengths;
                routeBehind = distance => RRPitRoute.PoseWithRoadApproach(track, tail, tailLengths,
                    behind - distance, racer.pitVisit.entry);
                // When the tail ends, its path is dropped, so the podium or bay route is built
                // fresh from the road entry point.
                if (motion.distance >= length) { motion.pitTail = false; motion.path = null; motion.lengths = null; motion.distance = 0f; }
                return;
            }
            // Road point almost a full lap after the finish where the pit entry begins; the
            // cool-down lap ends there.
            float roadEntry = track.finish + track.lap - track.PitEntryOffset;
            if (motion.road < roadEntry)
            {
                var next = track.Next(motion.road + .01f, out var nextDistance);
                // Converts lap distance into the start-offset frame used by corner entry and exit
                // values, so the current corner can be found.
                float roadPosition = Mathf.Repeat(motion.road / track.lap * track.length + track.length - track.startOffset, track.length)
                    / track.length * track.lap;
                var currentCorner = track.corners.FirstOrDefault(c => roadPosition >= c.entry && roadPosition <= c.exit);
                // Targets the middle of the current corner's speed band, else the next corner's
                // band when it is within 120, else 180. A corner band of 80–120 clamps the speed
                // into it and then eases it toward 100 at 40 per second.
                float target = currentCorner != null ? (currentCorner.min + currentCorner.max) * .5f
                    : nextDistance < 120f ? (next.min + next.max) * .5f : 180f;
                if (currentCorner != null) motion.speed = Mathf.Clamp(motion.speed, currentCorner.min, currentCorner.max);
                motion.speed = Mathf.MoveTowards(motion.speed, target, 40f * dt);
                motion.road = Mathf.Min(roadEntry, motion.road + motion.speed / 3.6f * dt);
                // The lane offset fades smoothly to the centre over the last 100 before the pit
                // entry.
                float finishLane = track.Lane(motion.road, racer.lane) *
                    (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(roadEntry - 100f, roadEntry, motion.road)));
                position = track.At(motion.road, finishLane);
                tangent = track.Tangent(motion.road);
                displayDistance = motion.road;
                return;
            }
            if (motion.path == null)
            {
                // Rank among classified finishers; it decides between a podium route and a garage
                // bay.
                int classified = simulation.Results().Where(r => !r.dnf).ToList().IndexOf(racer);
                var pitPath = RRPitRoute.Build(track, roadEntry, roadEntry + track.PitEntryOffset + track.PitExitOffset);
                // The top three stop at route point 90; others stop at their team's garage point,
                // (0.25 + 0.1 × (team % 6)) × 120, which is 30, 42, 54, 66, 78 or 90, so team 2
                // stops at point 54.
                int bayIndex = classified < 3 ? 90 : Mathf.RoundToInt((.25f + racer.team % 6 * .1f) * 120f);
                motion.path = pitPath.Take(bayIndex + 1).ToList();
                var destination = motion.path.Last();
                var finalTangent = (destination - motion.path[motion.path.Count - 2]).normalized;
                var side = track.PitSideDirection;
                if (classified < 3)
                {
                    // Winners leave the route on a sweeping curve and rise into
                    // a centred, permanent podium bay beside the service road.
                    var pedestal = FinishPodium(classified);
                    float podiumHeight = PodiumHeight(classified);
                    var approach = finishLayout.approaches[classified];
                    // The podium route continues along the reserved approach, climbs 20 steps to
                    // the ramp top 1.35 out from the pedestal, then ends on the pedestal centre.
                    motion.path.AddRange(approach.Skip(1));
                    var approachEnd = approach.Last();
                    var top = pedestal + side * 1.35f + Vector3.up * podiumHeight;
                    for (int i = 1; i <= 20; i++)
                        motion.path.Add(Vector3.Lerp(approachEnd, top, i / 20f));
                    motion.path.Add(pedestal + Vector3.up * podiumHeight);
                }
                else
                {
                    // The first car of a team parks 0.65 behind the bay centre and teammates 0.65
                    // ahead, so two team cars don't share one spot.
                    int sideBay = simulation.state.racers.Where(r => r.team == racer.team).ToList().IndexOf(racer);
                    var busyBay = pitPath[bayIndex] + side * 2.5f + finalTangent * (sideBay == 0 ? -.65f : .65f);
                    // A cubic curve leaves along the route direction and arrives moving sideways
                    // into the bay, 2.5 toward the pit side.
                    AppendFinishCurve(motion.path, destination, destination + finalTangent * .8f,
                        busyBay - side * .8f, busyBay);
                }
                motion.lengths = new float[motion.path.Count];
                for (int i = 1; i < motion.path.Count; i++) motion.lengths[i] = motion.lengths[i - 1] + Vector3.Distance(motion.path[i - 1], motion.path[i]);
            }
            displayDistance = motion.road;
            float total = motion.lengths.Last();
            float remaining = total - motion.distance;
            // Speed along the final path is the remaining distance clamped to 0.3–1.6 per second,
            // so cars slow near the end; 5 left moves at 1.6, 0.5 left at 0.5.
            motion.distance = Mathf.Min(total, motion.distance + Mathf.Min(1.6f, Mathf.Max(.3f, remaining)) * dt);
            position = RRPitRoute.Sample(motion.path, motion.lengths, motion.distance, out tangent);
            int carIndex = simulation.state.racers.IndexOf(racer);
            // Parking waits until the drawn car is within 0.02 of the route end, so FinishParked
            // only reports cars that have visibly arrived.
            if (!motion.parked && motion.distance >= total && carIndex >= 0 &&
                Vector3.Distance(cars[carIndex].localPosition, position + Vector3.up * .065f) < 0.02f)
                motion.parked = true;
            float progress = motion.distance;
            // Behind-poses come from the same route, blending back onto the road before the pit
            // entry, and feed PresentCars' steering estimate.
            routeBehind = distance => RRPitRoute.PoseWithRoadApproach(track, motion.path, motion.lengths,
                progress - distance, roadEntry);
        }
        /// <summary>
        /// Hides trees, grandstands, trolleys and lamps whose horizontal distance to any path point
        /// is under sqrt(20) ≈ 4.47.
        /// </summary>
        void ClearFinishApproach(List<Vector3> path)
        {
            foreach (Transform piece in root)
            {
                string n = piece.name;
                if (!n.Contains("Tree") && !n.Contains("Grandstand") && !n.Contains("Trolley") && !n.Contains("Lamp")) continue;
                if (path.Any(p => new Vector2(p.x - piece.localPosition.x, p.z - piece.localPosition.z).sqrMagnitude < 20f))
                    piece.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// Appends 40 points of a cubic Bézier from a to d; a itself is not added, because it is
        /// already the path's last point.
        /// </summary>
        static void AppendFinishCurve(List<Vector3> path, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            for (int i = 1; i <= 40; i++)
            {
                float t = i / 40f, u = 1f - t;
                path.Add(a * u * u * u + b * 3f * u * u * t + c * 3f * u * t * t + d * t * t * t);
            }
        }
        /// <summary>
        /// Frames the whole circuit and the three podium points once the player has finished: it
        /// looks from the non-pit side of the start, pitched 34° down, toward a target 22% of the
        /// way from the circuit centre to first place. The distance is the smallest that keeps
        /// every point inside the frustum with a 15-unit margin, plus 6%.
        /// </summary>
        void FinishCamera()
        {
            if (simulation == null || simulation.state.tutorial || simulation.state.racers[0].finished == 0) return;
            leftMirror.enabled = rightMirror.enabled = false;
            var track = simulation.track;
            // Compose the circuit and the permanent three-step podium so every
            // point enters the camera's own frustum.
            var points = track.points.Select(p => root.TransformPoint(p)).ToList();
            for (int i = 0; i < 3; i++) points.Add(root.TransformPoint(FinishPodium(i)));
            var bounds = new Bounds(points[0], Vector3.zero);
            foreach (var p in points) bounds.Encapsulate(p);
            const float pitch = 34f * Mathf.Deg2Rad, margin = 15f;
            var classFirst = root.TransformPoint(FinishPodium(0));
            var target = Vector3.Lerp(bounds.center, classFirst, .22f);
            var away = root.TransformPoint(track.At(0f) - track.PitSideDirection * 25f + track.Tangent(0f) * 7f) - target;
            away.y = 0f; away.Normalize();
            var direction = (away + Vector3.up * Mathf.Tan(pitch)).normalized;
            cameraMain.orthographic = false;
            cameraMain.fieldOfView = 43f;
            cameraMain.transform.rotation = Quaternion.LookRotation(-direction, Vector3.up);
            var rotation = Quaternion.Inverse(cameraMain.transform.rotation);
            float tangent = Mathf.Tan(cameraMain.fieldOfView * .5f * Mathf.Deg2Rad);
            float distance = 1f;
            foreach (var point in points)
            {
                var q = rotation * (point - target);
                // For a point at camera-space (x, y, z) relative to the target, its depth is
                // distance + z, so it fits vertically when |y| + margin ≤ tan(fov/2) × (distance +
                // z). With a 43° field of view and y = 50, z = 0 that needs 65 / 0.394 ≈ 165.
                distance = Mathf.Max(distance,
                    (Mathf.Abs(q.y) + margin) / tangent - q.z,
                    (Mathf.Abs(q.x) + margin) / (tangent * cameraMain.aspect) - q.z);
            }
            cameraMain.transform.position = target + direction * distance * 1.06f;
            // The far plane grows with very large circuits but never drops below 1500.
            cameraMain.farClipPlane = Mathf.Max(1500f, distance * 3f);
        }
        /// <summary>
        /// Track id −2 gets no finish layout, which makes FinishAreaClear always pass; otherwise
        /// the reserved points grow the bounds, so the ground mesh covers the podium area.
        /// </summary>
        void PrepareFinishFacility(TrackDef track, ref Bounds bounds)
        {
            if (track.id == -2)
            {
                finishLayout = null; return;
            }
            finishLayout = RRFinishLayout.Build(track);
            foreach (var point in finishLayout.reserved) bounds.Encapsulate(point);
        }
        /// <summary>
        /// Horizontal test only: the point is blocked within radius + 1.6 of any reserved point.
        /// </summary>
        bool FinishAreaClear(Vector3 p, float radius) => finishLayout == null ||
            !finishLayout.reserved.Any(q => new Vector2(q.x - p.x, q.z - p.z).sqrMagnitude < (radius + 1.6f) * (radius + 1.6f));
        /// <summary>
        /// Builds the permanent podium: for each of three ranks an approach road, a pedestal (gold
        /// for first, grey otherwise) facing away from the pit side, a ramp from 4.95 out to the
        /// top, and a numeral.
        /// </summary>
        void BuildFinishFacility()
        {
            if (finishLayout == null) return;
            var side = simulation.track.PitSideDirection;
            for (int i = 0; i < 3; i++)
            {
                var stand = finishLayout.podium[i];
                float height = PodiumHeight(i);
                Road("Reserved podium approach", finishLayout.approaches[i], 3.1f, Surface("Asphalt"), .07f);
                var pedestal = Box("Permanent podium " + (i + 1), stand + Vector3.up * height / 2,
                    new Vector3(3.1f, height, 2.7f), Material("Podium brushed metal",
                    i == 0 ? new Color(.58f, .45f, .12f) : new Color(.35f, .4f, .44f), .6f, .35f));
                pedestal.localRotation = Quaternion.LookRotation(-side);
                var rampStart = stand + side * 4.95f;
                Road("Permanent podium ramp", new[] { rampStart, stand + side * 1.35f + Vector3.up * height,
                    stand + Vector3.up * height }, 2.6f, Surface("Asphalt"), .075f);
                BuildStandNumber(pedestal, i + 1);
            }
        }
        /// <summary>Many small overlapping domes form one lower, gently sculpted countryside mass.</summary>
        public int HillNodeCount => hills.Count;
        /// <summary>
        /// Lays a grid of hex centres scaled by 2/3 over up to 81 × 65 cells, keeping those within
        /// 12 of the bounds grown by 23. Each cell hashes its column, row and the track id, so
        /// hills are fixed per track. Values up to 0.48 give flat nodes; above that, height rises
        /// from 0.55 to 5.95, so r = 1 gives 5.95 and r = 0.74 gives about 2.82.
        /// </summary>
        void PrepareHexLandscape(TrackDef track, Bounds bounds)
        {
            hills.Clear();
            landscapeBounds = bounds;
            landscapeBounds.Expand(new Vector3(23f, 0f, 23f));
            for (int row = -32; row <= 32; row++)
                for (int col = -40; col <= 40; col++)
                {
                    var center = RRHexEditor.Center(col, row) * (2f / 3f);
                    if (center.x < landscapeBounds.min.x - 12f || center.x > landscapeBounds.max.x + 12f ||
                        center.z < landscapeBounds.min.z - 12f || center.z > landscapeBounds.max.z + 12f) continue;
                    int h = col * 73856093 ^ row * 19349663 ^ track.id * 83492791;
                    h ^= (int)((uint)h >> 13);
                    // Integer multiplication wraps in unchecked arithmetic; the unsigned modulo
                    // turns it into one of 1000 steps between 0 and 1.
                    float r = (uint)(h * 1274126177) % 1000u / 999f;
                    hills.Add(new HillNode { center = center, height = r > .48f ? .55f + 5.4f * Mathf.Pow((r - .48f) / .52f, 1.25f) : 0f });
                }
        }
        /// <summary>Shared height sculpt used by both ground and mound meshes.</summary>
        public float HexHillHeight(Vector3 p)
        {
            float h = 0f, weight = 0f;
            foreach (var hill in hills)
            {
                float d = new Vector2(p.x - hill.center.x, p.z - hill.center.z).sqrMagnitude / 121f;
                if (d >= 1f) continue;
                float f = Mathf.Pow(1f - d, 3f);
                h += f * hill.height;
                weight += f;
            }
            float fade = Mathf.Min(p.x - landscapeBounds.min.x, landscapeBounds.max.x - p.x,
                p.z - landscapeBounds.min.z, landscapeBounds.max.z - p.z);
            return weight > 0f ? h / weight * Mathf.SmoothStep(0f, 1f, fade / 4f) : 0f;
        }

        /// <summary>Duplicates a cross-section with reversed triangles for a visible underside.</summary>
        static void TunnelFaces(Mesh mesh)
        {
            var vertices = mesh.vertices; var uv = mesh.uv; var colours = mesh.colors; var triangles = mesh.triangles;
            mesh.vertices = vertices.Concat(vertices).ToArray();
            mesh.uv = uv.Concat(uv).ToArray();
            if (colours.Length == vertices.Length) mesh.colors = colours.Concat(colours).ToArray();
            mesh.triangles = triangles.Concat(triangles.Reverse().Select(i => i + vertices.Length)).ToArray();
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
        }
        /// <summary>
        /// Keeps only valid hill crossings; HillSceneryBlocked and the tunnel builder both read
        /// activeTunnels, so it must run before scenery is placed.
        /// </summary>
        void PrepareHillTunnels(TrackDef track)
        {
            activeTunnels.Clear();
            if (track.crossingLayouts == null) return;
            foreach (var layout in track.crossingLayouts.Where(c => c.hill))
            {
                var shape = RRHillTunnelShape.FromTrack(track, layout);
                if (shape.Valid) activeTunnels.Add(shape);
            }
        }
        bool HillSceneryBlocked(Vector3 p, float radius = 0f) => activeTunnels.Any(t => t.Blocks(p, radius));
        public int LitBoardCount => litBoards.Count;
        public int ActiveLitBoardCount { get; private set; }
        public Color LastBoardColour { get; private set; }
        public float LastBoardTarget { get; private set; }
        public bool BoardGuidanceActive { get; private set; }
        /// <summary>
        /// Looks a board up by entry (within 0.01) and distance label; First throws when no lit
        /// board matches.
        /// </summary>
        public float MarkerSpeed(RRDistanceBoard board) => litBoards.First(b =>
            Mathf.Abs(b.board.entry - board.entry) < .01f && b.board.metres == board.metres).target;
        public Color MarkerColour(RRDistanceBoard board) => litBoards.First(b =>
            Mathf.Abs(b.board.entry - board.entry) < .01f && b.board.metres == board.metres).colour;
        sealed class LitBoard
        {
            public RRDistanceBoard board;
            public Renderer edge;
            public float target;
            public Color colour;
        }
        /// <summary>
        /// Builds a lit board: a post, an unlit edge frame that takes the colour, a dark face, and
        /// white text for the corner name, distance and unit. The corner is the one whose entry
        /// lies closest to the board's entry around the lap; comparing as angles handles wrap, so
        /// on a 1000-long lap entries 990 and 10 are only 7.2° apart.
        /// </summary>
        void BuildLitBoard(Transform holder, RRDistanceBoard board, TrackDef track, Font font, Material ink, Material dark)
        {
            Box("Marker post", new Vector3(0f, .43f, .035f), new Vector3(.055f, .86f, .055f), dark, holder);
            var lit = Resources.Load<Material>("UnlitEditor");
            // Only this thin unlit edge is lit; the surrounding sign stays dark.
            var edge = Box("Illuminated sign edge", new Vector3(0f, .94f, 0f), new Vector3(.9f, .91f, .065f),
                lit, holder).GetComponent<Renderer>();
            Box("Dark distance-board face", new Vector3(0f, .94f, -.045f), new Vector3(.81f, .82f, .026f), dark, holder);
            var corner = track.corners.OrderBy(c => Mathf.Abs(Mathf.DeltaAngle(track.Entry(c) / track.lap * 360f, board.entry / track.lap * 360f))).First();
            string title = corner.name.ToUpperInvariant().Replace("CONTINUOUS TURN", "TURN");
            void Text(string name, string text, float y, float width, float height)
            {
                var m = new GameObject(name).AddComponent<TextMesh>();
                m.transform.SetParent(holder, false);
                m.transform.localPosition = new Vector3(0f, y, -.063f);
                m.font = font; m.fontSize = 96; m.fontStyle = FontStyle.Bold; m.characterSize = .1f;
                m.anchor = TextAnchor.MiddleCenter; m.alignment = TextAlignment.Center; m.color = Color.white; m.text = text;
                m.GetComponent<Renderer>().sharedMaterial = ink;
                var size = m.GetComponent<Renderer>().localBounds.size;
                m.transform.localScale = Vector3.one * Mathf.Min(width / Mathf.Max(.001f, size.x), height / Mathf.Max(.001f, size.y));
            }
            Text("Corner name", title, 1.21f, .73f, .105f);
            Text("Distance in metres", board.metres.ToString(), .94f, .68f, .38f);
            Text("Metre unit", "m", .66f, .2f, .1f);
            // The approach target speed is stored here; UpdateLitDistanceBoards compares it with
            // the player's speed on every recolour.
            litBoards.Add(new LitBoard { board = board, edge = edge,
                target = RRLitSigns.ApproachTarget(track, board.distance, corner, board.entry) });
        }

        /// <summary>
        /// Recolours lit boards from the player's speed against each board's target, lighting those
        /// that announce the corner next in the guidance cue. It skips the work while speed, next
        /// corner, position and active state are all almost unchanged. LastBoardTarget starts at
        /// 240 and drops to the lowest target among announced boards.
        /// </summary>
        public void UpdateLitDistanceBoards()
        {
            if (!RRMinimapPreview.Enabled || simulation == null || root == null || litBoards.Count == 0 ||
                simulation.state.racers.Count == 0) return;
            var car = simulation.state.racers[0];
            var track = simulation.track;
            var cue = RRRaceGuidance.Resolve(track, car, simulation.ProgressiveCorners);
            // −1 marks that no corner lies ahead, so no board matches it.
            float nextEntry = cue.IsCorner ? Mathf.Repeat(car.pos + cue.distance, track.lap) : -1f;
            float speed = car.speed;
            bool active = cue.IsCorner && !decorationPresentation && !replayPresentation;
            // The recolour is skipped while speed moves under 0.01, the corner entry under 0.01,
            // position under 0.25, and the active state is the same.
            if (Mathf.Abs(speed - lastBoardSpeed) < .01f && Mathf.Abs(nextEntry - lastBoardCorner) < .01f &&
                Mathf.Abs(car.pos - lastBoardPosition) < .25f && active == lastBoardActive) return;
            lastBoardSpeed = speed; lastBoardCorner = nextEntry; lastBoardPosition = car.pos; lastBoardActive = active;
            BoardGuidanceActive = active;
            if (boardLight == null) boardLight = new MaterialPropertyBlock();
            LastBoardTarget = 240f;
            ActiveLitBoardCount = 0;
            foreach (var lit in litBoards)
            {
                if (lit.edge == null) continue;
                // A board is announced when its entry lies within 0.1° of the next entry around
                // the lap, which is 1/3600 of a lap.
                bool announced = active && Mathf.Abs(Mathf.DeltaAngle(lit.board.entry / track.lap * 360f, nextEntry / track.lap * 360f)) < .1f;
                if (announced)
                {
                    ActiveLitBoardCount++;
                    LastBoardTarget = Mathf.Min(LastBoardTarget, lit.target);
                }
                var lamp = RRLitSigns.Colour(speed, lit.target, announced);
                lit.colour = lamp;
                boardLight.SetColor("_Color", lamp);
                boardLight.SetColor("_BaseColor", lamp);
                boardLight.SetColor("_EmissionColor", lamp * .8f);
                lit.edge.SetPropertyBlock(boardLight);
            }
            LastBoardColour = RRLitSigns.Colour(speed, LastBoardTarget, active);
        }
        /// <summary>
        /// Builds a bezel around a mirror glass from four rounded-rectangle rings of 48 vertices,
        /// each slightly larger or smaller and at a different depth. Adjacent rings are joined into
        /// three bands of quads. Vertices are converted from car space into the glass's local
        /// space, so the bezel moves and scales with the glass.
        /// </summary>
        void BuildMirrorInset(Transform car, Transform glass, Vector3 low, Vector3 high)
        {
            var centre = (low + high) * .5f;
            float halfWidth = (high.x - low.x) * .5f, halfHeight = (high.y - low.y) * .5f;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // A small polished lip stands proud of the stock side glass while a larger
            // recess catches the transplanted reflection. Centre remains clear for driving.
            var radii = new[] { new Vector3(halfWidth * .015f, halfHeight * .06f, -halfHeight * .03f),
                new Vector3(halfWidth * .01f, halfHeight * .045f, -halfHeight * .15f),
                new Vector3(-halfWidth * .015f, -halfHeight * .045f, -halfHeight * .15f),
                new Vector3(-halfWidth * .02f, -halfHeight * .06f, halfHeight * .01f) };
            for (int r = 0; r < radii.Length; r++)
                for (int i = 0; i < 48; i++)
                {
                    float a = i * Mathf.PI * 2f / 48f;
                    float hw = halfWidth + radii[r].x, hh = halfHeight + radii[r].y;
                    float inset = Mathf.Min(hw, hh) * .24f;
                    float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                    // Rounded rectangle: corner arcs of radius inset are centred at ±(hw − inset),
                    // ±(hh − inset), so a = 0 lands at x = hw and a = 90° at y = hh.
                    var p = new Vector3(centre.x + Mathf.Sign(cos) * (hw - inset) + cos * inset,
                        centre.y + Mathf.Sign(sin) * (hh - inset) + sin * inset, low.z + radii[r].z);
                    vertices.Add(glass.InverseTransformPoint(car.TransformPoint(p)));
                }
            for (int r = 0; r < radii.Length - 1; r++)
                for (int i = 0; i < 48; i++)
                {
                    // Wrapping with % 48 closes each band; a and b lie on ring r, c and d on the
                    // next ring.
                    int a = r * 48 + i, b = r * 48 + (i + 1) % 48, c = a + 48, d = b + 48;
                    triangles.AddRange(new[] { a, c, b, b, c, d });
                }
            var mesh = new Mesh { name = "Raised mirror lip and recessed glass seat" };
            mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var seat = new GameObject("Recessed mirror bezel", typeof(MeshFilter), typeof(MeshRenderer));
            seat.transform.SetParent(glass, false);
            seat.layer = glass.gameObject.layer;
            seat.GetComponent<MeshFilter>().sharedMesh = mesh;
            // Existing glass remains the reflective mirror; this provides its visible bezel.
            seat.GetComponent<MeshRenderer>().sharedMaterial = Material("Mirror graphite bezel", new Color(.065f, .085f, .09f), .55f, .65f);
        }
        /// <summary>
        /// Chooses a pit presentation in priority order: timed pit playback when it yields a pose,
        /// the legacy interpolator in real-time races, otherwise a stepwise route per move. Phase 1
        /// is entering (old outside, new inside), 2 staying inside, 3 leaving; the crew object
        /// lives in pitMotions until the racer is out of the pit in both snapshots.
        /// </summary>
        void PitPose(Racer racer, Racer old, float progress, float dt, ref Vector3 position,
            ref Vector3 tangent, ref System.Func<float, RRCarPose> routeBehind)
        {
            if (RRPitPlayback.Timed(simulation.track, old, racer, progress, simulation.state.localRealtimeTest ? .1f : 1.8f) is RRCarPose timed)
            {
                TimedPitCrew(racer, old, dt);
                position = timed.position;
                tangent = timed.forward;
                routeBehind = timed.routeBehind;
                return;
            }
            if (simulation.state.realTime)
            {
                LegacyPitPose(racer, Mathf.Lerp(old.pos, racer.pos, progress), dt, ref position, ref tangent, ref routeBehind);
                return;
            }
            pitMotions.TryGetValue(racer.id, out var motion);
            // Out of the pit in both snapshots: the crew is destroyed and the state dropped, and
            // the road pose is left unchanged.
            if (racer.pit == 0 && old.pit == 0)
            {
                if (motion != null)
                {
                    if (motion.crew != null) Destroy(motion.crew.gameObject);
                    pitMotions.Remove(racer.id);
                }
                return;
            }
            int phase = old.pit == 0 && racer.pit > 0 ? 1
                : racer.pit > 0 ? 2 : 3;
            if (motion == null)
            {
                motion = new PitMotion();
                pitMotions[racer.id] = motion;
                // The snapshot that is in the pit supplies the entry and exit used to build the
                // route and find the bay.
                var representative = racer.pit > 0 ? racer : old;
                var path = RRPitRoute.Build(simulation.track, representative.pitEntry, representative.pitExit);
                int bay = RRPitTransition.BayIndex(representative.team);
                motion.bay = path[bay];
                // The bay heading uses the neighbouring points, so the bay index must not be the
                // first or last route point.
                motion.heading = (path[bay + 1] - path[bay - 1]).normalized;
                var crewPiece = new GameObject("Service crew " + racer.name);
                crewPiece.transform.SetParent(root, false);
                crewPiece.transform.localPosition = motion.bay;
                crewPiece.transform.localRotation = Quaternion.LookRotation(motion.heading, Vector3.up);
                motion.crew = crewPiece.AddComponent<RRServiceCrew>();
                motion.crew.Build(liveries[racer.team % liveries.Count].body);
            }
            // Entry and exit routes are rebuilt only when the phase or the endpoints change, so
            // each frame of one move reuses the same route.
            if (motion.phase != phase || motion.from != old.pos || motion.to != racer.pos)
            {
                motion.phase = phase; motion.from = old.pos; motion.to = racer.pos;
                motion.route = phase == 3 ? RRPitTransition.Exit(simulation.track, old, racer)
                             : phase == 1 ? RRPitTransition.Enter(simulation.track, old, racer) : null;
            }
            motion.crewClock += dt;
            if (motion.route != null)
            {
                var p = motion.route.At(progress);
                position = p.position; tangent = p.forward; routeBehind = p.routeBehind;
            }
            else
            {
                position = motion.bay; tangent = motion.heading;
                // In phase 2 the car stays at the bay, and every behind-pose is the bay too.
                routeBehind = _ => new RRCarPose(motion.bay, motion.heading);
            }
            // The crew works during phase 2 and in the last 1% of the arrival, and switches to its
            // leaving pose in phase 3.
            if (motion.crew != null) motion.crew.Pose(motion.crewClock, phase == 2 ||
                phase == 1 && progress >= .99f, phase == 3);
        }
        /// <summary>
        /// Real-time pit drive in two timed halves, each eased with SmoothStep: into the bay over
        /// max(1.25, bayDistance/40) seconds, then, once the racer has left the pit, out to the
        /// path end plus however far the race has moved past the pit exit. State and crew are
        /// removed once the exit completes and the drawn car is within 0.025 of the final pose.
        /// </summary>
        void LegacyPitPose(Racer racer, float raceDistance, float dt, ref Vector3 position, ref Vector3 tangent,
            ref System.Func<float, RRCarPose> routeBehind)
        {
            if (!legacyPitMotions.TryGetValue(racer.id, out var motion))
            {
                if (racer.pit == 0) return;
                var path = RRPitRoute.Build(simulation.track, racer.pitEntry, racer.pitExit);
                var lengths = new float[path.Count];
                for (int i = 1; i < path.Count; i++) lengths[i] = lengths[i - 1] + Vector3.Distance(path[i - 1], path[i]);
                int bayIndex = Mathf.RoundToInt((.25f + racer.team % 6 * .1f) * 120f);
                motion = new LegacyPitMotion { path = path, lengths = lengths, total = lengths[lengths.Length - 1],
                    bayDistance = lengths[bayIndex], bay = path[bayIndex], fromOffset = position - path[0] };
                legacyPitMotions[racer.id] = motion;
                var crew = new GameObject("Service crew " + racer.name);
                crew.transform.SetParent(root, false);
                crew.transform.localPosition = motion.bay;
                RRPitRoute.Sample(path, lengths, motion.bayDistance, out var heading);
                crew.transform.localRotation = Quaternion.LookRotation(heading, Vector3.up);
                motion.crew = crew.AddComponent<RRServiceCrew>();
                motion.crew.Build(liveries[racer.team % liveries.Count].body);
            }
            // Before the racer reaches the pit entry, and before any progress, the road pose is
            // left alone.
            if (!motion.exiting && motion.clock == 0f && raceDistance < racer.pitEntry - .001f) return;
            // Race distance past the pit exit, converted from lap units to path units with
            // length/lap, lengthens the exit half so the car catches up with the simulation.
            float extra = Mathf.Max(0f, raceDistance - racer.pitExit) * simulation.track.length / simulation.track.lap;
            float entryDuration = Mathf.Max(1.25f, motion.bayDistance / 40f);
            // The exit half starts only after the entry half has fully played, even if the racer
            // already left the pit.
            if (racer.pit == 0 && !motion.exiting && motion.clock >= entryDuration) { motion.exiting = true; motion.clock = 0f; }
            float duration = motion.exiting ? Mathf.Max(1.25f, (motion.total - motion.bayDistance + extra) / 40f) : entryDuration;
            motion.clock += dt;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(motion.clock / duration));
            float distance = motion.exiting ? Mathf.Lerp(motion.bayDistance, motion.total + extra, t) : motion.bayDistance * t;
            var track = simulation.track; float targetLane = racer.lane;
            // On the path the pose follows the pit route; beyond its end it follows the road,
            // moving from the centre to the racer's lane over the extra distance.
            System.Func<float, RRCarPose> current = at =>
            {
                if (at <= motion.total) return RRPitRoute.PoseWithRoadApproach(track, motion.path, motion.lengths, at, racer.pitEntry);
                float beyond = at - motion.total;
                RRReplayMotion.Pose(track, racer.pitExit + beyond * track.lap / track.length,
                    targetLane * Mathf.Clamp01(beyond / Mathf.Max(.001f, extra)), out var p, out var h);
                return new RRCarPose(p, h);
            };
            var pose = current(distance);
            position = pose.position; tangent = pose.forward; routeBehind = d => current(distance - d);
            if (motion.crew != null) motion.crew.Pose(motion.clock, !motion.exiting && t >= 0.9f, motion.exiting);
            int index = simulation.state.racers.IndexOf(racer);
            bool visible = index >= 0 && index < cars.Count &&
                Vector3.Distance(cars[index].localPosition, position + Vector3.up * 0.065f) < 0.025f;
            if (motion.exiting && t >= 1f && visible)
            {
                if (motion.crew != null) Destroy(motion.crew.gameObject);
                legacyPitMotions.Remove(racer.id);
            }
        }
        /// <summary>
        /// Only poses the service crew for timed pit playback; the car pose comes from
        /// RRPitPlayback. The visit is taken from either snapshot, so the crew survives the step
        /// where one side has none.
        /// </summary>
        void TimedPitCrew(Racer racer, Racer old, float dt)
        {
            var visit = racer.pitVisit ?? old.pitVisit;
            if (visit == null) return;
            pitMotions.TryGetValue(racer.id, out var motion);
            if (motion == null)
            {
                motion = new PitMotion();
                pitMotions[racer.id] = motion;
                var pitPath = new RRTimedPitPath(simulation.track, visit);
                var pose = pitPath.At(pitPath.bay);
                motion.bay = pose.position; motion.heading = pose.forward;
                var crewPiece = new GameObject("Service crew " + racer.name);
                crewPiece.transform.SetParent(root, false);
                crewPiece.transform.localPosition = pose.position;
                crewPiece.transform.localRotation = Quaternion.LookRotation(pose.forward, Vector3.up);
                motion.crew = crewPiece.AddComponent<RRServiceCrew>();
                motion.crew.Build(liveries[racer.team % liveries.Count].body);
            }
            motion.crewClock += dt;
            if (motion.crew != null)
                motion.crew.Pose(motion.crewClock, visit.phase == 1, visit.phase >= 2);
        }
        /// <summary>
        /// Bay i glows orange while any racer with team % 6 == i is in the pit, green otherwise.
        /// </summary>
        void ServiceIndicators()
        {
            for (int i = 0; i < serviceLights.Count; i++)
            {
                if (serviceLights[i] == null) continue;
                bool busy = simulation.state.racers.Any(r => r.team % 6 == i && r.pit > 0);
                var m = serviceLights[i].material;
                m.color = busy ? new Color(1f, .47f, .05f) : new Color(.1f, .85f, .4f);
                m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", m.color * .5f);
            }
        }
        /// <summary>
        /// Start line shifted 1.3 along Cross(tangent, up), the left of the track direction; the
        /// ceremony podium is centred here.
        /// </summary>
        Vector3 PodiumBase => simulation.track.At(0f) + Vector3.Cross(simulation.track.Tangent(0f), Vector3.up) * 1.3f;
        float PodiumHeight(int rank) => rank == 0 ? 1.6f : rank == 1 ? 1.2f : .8f;
        readonly System.Collections.Generic.List<GameObject> podiumNames = new System.Collections.Generic.List<GameObject>();
        /// <summary>
        /// Builds a temporary podium at PodiumBase: renderable props within 8 are hidden, except
        /// surfaces, cars, the sun and names matching the listed patterns. Three steps sit at 0 and
        /// ±3.2 along the track, each with numeral, ramp and a name label that stays hidden until
        /// Ceremony brings its car up. A second call does nothing while a ceremony runs.
        /// </summary>
        public void StartCeremony()
        {
            if (ceremony) return;
            ceremony = true; ceremonyClock = 0f; podiumNames.Clear();
            var along = simulation.track.Tangent(0f); var across = Vector3.Cross(along, Vector3.up); var base0 = PodiumBase;
            foreach (Transform piece in root)
            {
                if (piece.GetComponent<RRTrackSurface>() != null || cars.Contains(piece) || piece.name == "Sun" || piece.name.Contains("Table") || piece.name.Contains("surface") || piece.name.Contains("Slot") || piece.name.Contains("floor") || piece.name.Contains("Pit lane")) continue;
                if (piece.GetComponentsInChildren<Renderer>().Length != 0 && Vector3.Distance(piece.localPosition, base0) < 8f) piece.gameObject.SetActive(false);
            }
            podiumRoot = new GameObject("Podium presentation").transform; podiumRoot.SetParent(root, false);
            // Top three classified finishers; fewer finishers build fewer steps, and Ceremony uses
            // the same order.
            var order = simulation.Results().Where(r => !r.dnf).Take(3).ToList();
            for (int rank = 0; rank < order.Count; rank++)
            {
                float side = rank == 0 ? 0f : rank == 1 ? -3.2f : 3.2f;
                float h = PodiumHeight(rank);
                var bottom = base0 + along * side; var step = Box("Podium " + (rank + 1), bottom + Vector3.up * h / 2f, new Vector3(2.8f, h, 2.7f), Material("Podium metal",
                    rank == 0 ? new Color(.58f, .45f, .12f) : rank == 1 ? new Color(.48f, .53f, .56f) : new Color(.38f, .22f, .12f), .6f, .35f), podiumRoot);
                step.localRotation = Quaternion.LookRotation(-across);
                BuildStandNumber(step, rank + 1);
                Ramp(bottom, along, across, h);
                var label = new GameObject("Driver name").AddComponent<TextMesh>(); label.transform.SetParent(podiumRoot, false);
                label.transform.localPosition = bottom - across * 1.36f + Vector3.up * .4f; label.transform.localRotation = Quaternion.LookRotation(across, Vector3.up);
                label.text = WrapName(order[rank].name); label.anchor = TextAnchor.MiddleCenter; label.alignment = TextAlignment.Center; label.fontSize = 64; label.characterSize = .035f; label.color = Color.white;
                label.gameObject.SetActive(false); podiumNames.Add(label.gameObject);
            }
        }
        /// <summary>
        /// Names over 16 characters split at the last space at or before index 16; if that space is
        /// before index 4 or absent, the name is cut at 16. A 20-character name with its last space
        /// at index 9 splits after 9 characters.
        /// </summary>
        string WrapName(string name)
        {
            if (name.Length <= 16) return name;
            int split = name.LastIndexOf(' ', Mathf.Min(16, name.Length - 1));
            if (split < 4) split = 16;
            return name.Substring(0, split).Trim() + "\n" + name.Substring(split).Trim();
        }
        /// <summary>
        /// Builds a wedge ramp 2.4 wide: at each end a triangle from the step face (1.35 out,
        /// ground and top) to the foot at 4.95 out, with end caps and three quad faces. The slope
        /// runs 3.6 horizontally, which Ceremony uses for the car's pitch.
        /// </summary>
        void Ramp(Vector3 p, Vector3 forward, Vector3 side, float height)
        {
            var vertices = new List<Vector3>();
            foreach (float offset in new[] { -1.2f, 1.2f })
            { vertices.Add(p + forward * offset + side * 1.35f); vertices.Add(p + forward * offset + side * 1.35f + Vector3.up * height); vertices.Add(p + forward * offset + side * 4.95f); }
            var mesh = new Mesh { };
            mesh.SetVertices(vertices);
            mesh.triangles = new[] { 0, 2, 1, 3, 4, 5, 1, 2, 4, 2, 5, 4, 0, 1, 3, 1, 4, 3, 0, 3, 2, 2, 3, 5 };
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var ramp = new GameObject("Podium approach ramp", typeof(MeshFilter), typeof(MeshRenderer));
            ramp.transform.SetParent(podiumRoot, false); ramp.GetComponent<MeshFilter>().sharedMesh = mesh;
            ramp.GetComponent<MeshRenderer>().sharedMaterial = Material("Ramp", new Color(.18f, .22f, .24f), .6f, .35f);
        }
        /// <summary>
        /// Plays the podium drive-in: cars off the podium are lined up behind the start line, 8 +
        /// 3i length units back, and each podium car drives 7 units in over 3 seconds, staggered
        /// 0.65 s per rank. It climbs while 4.95 to 1.35 remain, pitched to the ramp angle, and its
        /// name appears when it arrives. The camera is fixed 13 back and 7 up, looking at the
        /// podium.
        /// </summary>
        void Ceremony(float dt)
        {
            ceremonyClock += dt; var order = simulation.Results().Where(r => !r.dnf).Take(3).ToList();
            var across = simulation.track.Tangent(0f); var forward = Vector3.Cross(across, Vector3.up); var base0 = PodiumBase;
            foreach (var other in simulation.state.racers.Where(r => !order.Contains(r)))
            {
                int i = simulation.state.racers.IndexOf(other);
                // Length units are converted to lap distance with lap/length for both the position
                // and its lane.
                cars[i].localPosition = simulation.track.At(-(8 + i * 3) / simulation.track.length * simulation.track.lap, simulation.track.Lane(-(8 + i * 3) / simulation.track.length * simulation.track.lap, other.lane)) + Vector3.up * 0.065f;
            }
            for (int rank = 0; rank < order.Count; rank++)
            {
                int index = simulation.state.racers.IndexOf(order[rank]);
                float side = rank == 0 ? 0f : rank == 1 ? -3.2f : 3.2f;
                float h = PodiumHeight(rank);
                // Rank 2 starts at 1.3 s and arrives at 4.3 s; t reaches 1 and stays there.
                float t = Mathf.Clamp01((ceremonyClock - rank * .65f) / 3f);
                float remaining = Mathf.Lerp(7f, 0f, Mathf.SmoothStep(0f, 1f, t));
                // Height grows linearly over the ramp: 4.95 remaining gives 0, 1.35 gives the full
                // step height, and 3.15 gives half.
                float vertical = h * Mathf.Clamp01((4.95f - remaining) / 3.6f);
                var bottom = base0 + across * side;
                cars[index].localPosition = bottom + forward * remaining + Vector3.up * (vertical + 0.065f);
                cars[index].localRotation = Quaternion.LookRotation(-forward) * Quaternion.Euler(remaining > 1.35f && remaining < 4.95f ? -Mathf.Atan2(h, 3.6f) * Mathf.Rad2Deg : 0f, 0f, 0f);
                podiumNames[rank].SetActive(t >= 1f);
            }
            leftMirror.enabled = rightMirror.enabled = false;
            cameraMain.orthographic = false; cameraMain.fieldOfView = 45f;
            cameraMain.transform.position = root.TransformPoint(base0 - forward * 13f + Vector3.up * 7f);
            cameraMain.transform.LookAt(root.TransformPoint(base0 + Vector3.up * .8f));
        }
        /// <summary>
        /// Switches to the unscaled overhead view with mirrors off; TickReplay then drives the cars
        /// without pit or finish overrides.
        /// </summary>
        public void PrepareReplay()
        {
            replayPresentation = true; view = 3; root.localScale = Vector3.one;
            leftMirror.enabled = rightMirror.enabled = false; SurfacePresentation(); UpdateCockpitPresentation();
        }
        public Vector3[] ReplayDirections;
        /// <summary>
        /// Optional full poses per car index; when present they replace the computed pose and force
        /// it visible.
        /// </summary>
        public RRCarPose?[] ReplayPoses;
        public bool replayPresentation;
        /// <summary>
        /// Poses every car from its replay distance and lane, optionally overriding the heading
        /// with ReplayDirections (when nonzero) or the whole pose with ReplayPoses, then presents
        /// them and updates the lights.
        /// </summary>
        public void TickReplay(float dt, bool cut)
        {
            var poses = new RRCarPose[cars.Count];
            var distances = new float[cars.Count];
            for (int i = 0; i < cars.Count; i++)
            {
                var racer = simulation.state.racers[i];
                distances[i] = racer.pos;
                RRReplayMotion.Pose(simulation.track, racer.pos, racer.lane, out var p, out var h);
                if (ReplayDirections != null && i < ReplayDirections.Length && ReplayDirections[i].sqrMagnitude > .01f) h = ReplayDirections[i];
                poses[i] = new RRCarPose(p, h);
                if (ReplayPoses != null && i < ReplayPoses.Length && ReplayPoses[i].HasValue)
                {
                    poses[i] = ReplayPoses[i].Value;
                    poses[i].visible = true;
                }
            }
            PresentCars(poses, distances, dt, cut);
            UpdateTimingLights();
        }
        /// <summary>
        /// Builds a solid numeral from box bars: for 1 a stem, base and flag; for 2 and 3 three
        /// horizontals, an upper right vertical, and a lower vertical on the left for 2 or the
        /// right for 3. The inverse parent scale keeps the bars at their authored size on scaled
        /// pedestals, and z = 0.51 puts them just outside the unit cube face.
        /// </summary>
        void BuildStandNumber(Transform stand, int number)
        {
            var vertices = new List<Vector3>(); var triangles = new List<int>();
            if (number == 1)
            {
                StandDigitBar(vertices, triangles, 0f, 0f, .085f, .5f);
                StandDigitBar(vertices, triangles, 0f, -.235f, .24f, .07f);
                StandDigitBar(vertices, triangles, -.045f, .2f, .16f, .07f);
            }
            else
            {
                StandDigitBar(vertices, triangles, 0f, .24f, .35f, .07f);
                StandDigitBar(vertices, triangles, 0f, 0f, .35f, .07f);
                StandDigitBar(vertices, triangles, 0f, -.24f, .35f, .07f);
                StandDigitBar(vertices, triangles, .14f, .12f, .07f, .24f);
                StandDigitBar(vertices, triangles, number == 2 ? -.14f : .14f, -.12f, .07f, .24f);
            }
            var mesh = new Mesh { name = "Solid stand numeral " + number };
            mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var glyph = new GameObject("Stand number " + number, typeof(MeshFilter), typeof(MeshRenderer));
            glyph.transform.SetParent(stand, false);
            glyph.transform.localPosition = new Vector3(0f, .05f, .51f);
            glyph.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            var ownScale = stand.localScale;
            glyph.transform.localScale = new Vector3(1f / ownScale.x, 1f / ownScale.y, 1f / ownScale.z);
            glyph.GetComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = glyph.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = Material("Opaque stand numeral", new Color(.95f, .96f, .91f), 0f, .28f);
            renderer.shadowCastingMode = ShadowCastingMode.On; renderer.receiveShadows = true;
        }
        /// <summary>
        /// Appends one cuboid bar 0.025 deep as 8 vertices and 12 triangles, offset by the current
        /// vertex count.
        /// </summary>
        static void StandDigitBar(List<Vector3> vertices, List<int> triangles, float x, float y, float width, float height)
        {
            int start = vertices.Count; float l = x - width / 2f, r = x + width / 2f, b = y - height / 2f, t = y + height / 2f;
            vertices.AddRange(new[] { new Vector3(l, b, 0), new Vector3(r, b, 0), new Vector3(r, t, 0), new Vector3(l, t, 0),
                new Vector3(l, b, .025f), new Vector3(r, b, .025f), new Vector3(r, t, .025f), new Vector3(l, t, .025f) });
            foreach (int i in new[] { 0,3,2,0,2,1, 4,5,6,4,6,7, 0,1,5,0,5,4, 3,7,6,3,6,2, 0,4,7,0,7,3, 1,2,6,1,6,5 }) triangles.Add(start + i);
        }
        public bool DecorationClear(Vector3 p, int kind)
        {
            // Clearance radius by decoration kind: 3 for kind 3, 3.5 for kind 8, 2.1 for kinds 1
            // and 5, 1.25 for kind 0 and kinds 11 and up, 0.8 otherwise.
            float radius = kind == 3 ? 3f : kind == 8 ? 3.5f : kind == 1 || kind == 5 ? 2.1f : kind == 0 || kind >= 11 ? 1.25f : .8f;
            if (!FinishAreaClear(p, radius) ||
                pitSamples.Any(q => (q - p).sqrMagnitude < Mathf.Pow(1.8f + radius, 2))) return false;
            // The road test uses the local half-width plus 0.6, and SceneryClear below also
            // applies its fixed 3.3 road gap.
            for (int i = 0; i < roadSamples.Count; i++)
            {
                float turns = (float)i / (roadSamples.Count - 1) * simulation.track.lap;
                if ((roadSamples[i] - p).sqrMagnitude < Mathf.Pow(simulation.track.HalfWidth(turns) + .6f + radius, 2))
                    return false;
            }
            return SceneryClear(p, radius);
        }
        /// <summary>
        /// The stored y is a height above ground, so a decoration follows terrain changes; the name
        /// is reset after placement.
        /// </summary>
        public Transform UserDecoration(RRGame.Decoration d)
        {
            var p = d.position; p.y += GroundHeight(p);
            var t = EnvironmentProp(RRDecorations.Names[d.kind], p, d.angle);
            t.localScale = Vector3.Scale(t.localScale, RRDecorations.Size(d)); t.name = "User scenery";
            return t;
        }
        /// <summary>
        /// Applies user edits: any built prop whose base key matches an edit is hidden, and every
        /// edit not marked deleted is placed again, so deleting an edit with a base key removes the
        /// original prop.
        /// </summary>
        void BuildUserDecorations(TrackDef track)
        {
            var edits = RRDecorations.Copy(track.decorations);
            foreach (Transform item in root)
                if (edits.Any(d => !string.IsNullOrEmpty(d.baseKey) && d.baseKey == RRDecorations.BaseKey(item)))
                    item.gameObject.SetActive(false);
            foreach (var d in edits) if (!d.deleted) UserDecoration(d);
        }
        /// <summary>
        /// Returns the shared Resources material, not a copy, and throws when it is missing.
        /// </summary>
        public Material Surface(string name)
        {
            var path = "Surfaces/" + name;
            var material = Resources.Load<Material>(path);
            if (material == null) throw new System.Exception("Surface material missing: " + name);
            return material;
        }
        /// <summary>
        /// Ground height at a point: a fixed −0.035 inside the finish reserve. Elsewhere the ground
        /// rises with noise from 3.2 to 8.2 away from road or pit, and hills fade in from 6 to 12
        /// away from the road and 6.5 to 11.5 away from the pit. At 10 from the road and 20 from
        /// the pit, stage is 1 and the hills count at about 74%.
        /// </summary>
        public float GroundHeight(Vector3 p)
        {
            if (!FinishAreaClear(p, 1f)) return -.035f;
            // With no road samples a squared distance of 10 is used, about 3.16 away, which keeps
            // the ground almost at stage level.
            float road = roadSamples.Count == 0 ? 10f : roadSamples.Min(q => new Vector2(p.x - q.x, p.z - q.z).sqrMagnitude);
            if (pitSamples.Count > 0) road = Mathf.Min(road, pitSamples.Min(q => new Vector2(p.x - q.x, p.z - q.z).sqrMagnitude));
            // Blend the recessed track/pit stage back to the sculpted sampled plane.
            float stage = Mathf.SmoothStep(0f, 1f, (Mathf.Sqrt(road) - 3.2f) / 5f);
            float pitDistance = pitSamples.Count == 0 ? 100f : Mathf.Sqrt(pitSamples.Min(q => new Vector2(p.x - q.x, p.z - q.z).sqrMagnitude));
            float mound = Mathf.SmoothStep(0f, 1f, (Mathf.Sqrt(road) - 6f) / 6f)
                * Mathf.SmoothStep(0f, 1f, (pitDistance - 6.5f) / 5f);
            return -.035f + stage * (.06f + .12f * Mathf.PerlinNoise(p.x * .075f + 10f, p.z * .075f + 10f)) + mound * HexHillHeight(p);
        }
        /// <summary>
        /// Extrudes a 2D profile along a path into one mesh with a submesh per material. uv.x is
        /// the lateral offset and uv.y the distance travelled. alternate switches materials in
        /// bands, so 0.62 with two materials gives red from 0 to 0.62 and white from 0.62 to 1.24.
        /// segment skips path steps and include skips quads by their centre; closed uses a shared
        /// end tangent so the loop joins.
        /// </summary>
        public Transform Strip(string name, System.Collections.Generic.IList<Vector3> path, Vector2[] profile,
            Material[] materials, float alternate = 0f, bool closed = false,
            System.Func<Vector3, bool> include = null, System.Func<int, float, float> lateral = null,
            System.Func<int, bool> segment = null)
        {
            var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var colours = new List<Color>();
            var triangles = materials.Select(_ => new List<int>()).ToArray();
            float turns = 0f;
            for (int i = 0; i < path.Count; i++)
            {
                if (i > 0) turns += Vector3.Distance(path[i], path[i - 1]);
                var ahead = closed && (i == 0 || i == path.Count - 1) ? (path[1] - path[path.Count - 2]).normalized
                    : (path[Mathf.Min(i + 1, path.Count - 1)] - path[Mathf.Max(0, i - 1)]).normalized;
                var across = new Vector3(-ahead.z, 0f, ahead.x).normalized;
                foreach (var p in profile)
                {
                    float offset = lateral != null ? lateral(i, p.x) : p.x;
                    vertices.Add(path[i] + across * offset + Vector3.up * p.y);
                    uv.Add(new Vector2(offset, turns)); colours.Add(Color.white);
                }
                if (i == 0) continue;
                if (segment != null && !segment(i)) continue;
                int m = alternate > 0f ? Mathf.FloorToInt(turns / alternate) % materials.Length : 0;
                for (int j = 0; j < profile.Length - 1; j++)
                {
                    // a is profile point j on the previous path point and b the same point on the
                    // current one; each quad becomes two triangles.
                    int a = (i - 1) * profile.Length + j, b = i * profile.Length + j;
                    if (include == null || include((vertices[a] + vertices[a + 1] + vertices[b] + vertices[b + 1]) * .25f))
                        triangles[m].AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            }
            var mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetColors(colours); mesh.subMeshCount = materials.Length;
            for (int i = 0; i < materials.Length; i++) mesh.SetTriangles(triangles[i], i);
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
            var strip = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer), typeof(RRTrackSurface));
            strip.transform.SetParent(root, false); strip.GetComponent<MeshFilter>().sharedMesh = mesh;
            strip.GetComponent<MeshRenderer>().sharedMaterials = materials;
            return strip.transform;
        }
        /// <summary>
        /// Builds the terrain as a grid about 1.05 apart over the bounds grown by 23, with heights
        /// from GroundHeight, so road and pit samples must be filled first. Vertex shade varies
        /// with noise between 0.89 and 1.
        /// </summary>
        void GroundMesh(Bounds bounds, Material groundSurface)
        {
            float width = bounds.size.x + 23f, length = bounds.size.z + 23f;
            int gx = Mathf.CeilToInt(width / 1.05f), gz = Mathf.CeilToInt(length / 1.05f);
            var v=new List<Vector3>(); var uv=new List<Vector2>(); var colours = new List<Color>(); var t=new List<int>();
            for (int z=0;z<=gz;z++) for (int x=0;x<=gx;x++)
            { var p=bounds.center+new Vector3((float)x/gx*width-width/2f,0f,(float)z/gz*length-length/2f); p.y=GroundHeight(p); v.Add(p); uv.Add(new Vector2(p.x,p.z));
                    // Tiny shade variation hides tiling without relying on a flat texture alone.
                    float shade = 0.89f + .11f * Mathf.PerlinNoise(p.x * .11f + 17f, p.z * .11f + 2f);
                    colours.Add(new Color(shade, shade, shade, 1f));
                // For vertex i, i−1 is its left neighbour, i−gx−1 the one below, and i−gx−2 the
                // diagonal.
                if (x>0&&z>0){int i=z*(gx+1)+x;t.AddRange(new[]{i,i-gx-1,i-1,i-1,i-gx-1,i-gx-2});}}
            var mesh=new Mesh{name="Sculpted circuit verge",indexFormat=IndexFormat.UInt32 }; mesh.SetVertices(v); mesh.SetUVs(0,uv); mesh.SetColors(colours); mesh.SetTriangles(t,0); mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
            var ground=new GameObject("Scenery surface",typeof(MeshFilter),typeof(MeshRenderer),typeof(RRTrackSurface)); ground.transform.SetParent(root,false);
            ground.GetComponent<MeshFilter>().sharedMesh=mesh; ground.GetComponent<MeshRenderer>().sharedMaterial=groundSurface;
        }
        /// <summary>
        /// Builds the whole circuit in dependency order: lighting, then road and pit samples, then
        /// the finish reserve (which grows the bounds), landscape nodes and tunnels. Only then come
        /// the ground, which samples all of these, the road layers, paint, podium, and finally the
        /// scenery that checks against everything before it.
        /// </summary>
        void BuildRoadScene(TrackDef track)
        {
            Lighting(track);
            roadSamples.Clear(); pitSamples.Clear();
            slotSurfaces.Clear();
            // Road samples follow: ceil(length/0.24) + 1 points from 0 to a full lap inclusive, so
            // the first and last coincide and the loop closes.
            var bounds = new Bounds(track.points[0], Vector3.zero);
            foreach (var p in track.points) bounds.Encapsulate(p);
            {int road=Mathf.CeilToInt(track.length/.24f); for(int i=0;i<=road;i++) roadSamples.Add(track.At((float)i/road*track.lap));}

            var side = track.PitSideDirection;
            var pitEntry = track.At(track.lap - track.PitEntryOffset, 0f);
            var pitExit = track.At(track.lap + track.PitExitOffset, 0f);
            var bayS = pitEntry + side * 6f;
            var bayF = pitExit + side * 6f;
            pitSamples.AddRange(RRPitRoute.Build(track, track.lap - track.PitEntryOffset, track.lap + track.PitExitOffset));
            PrepareFinishFacility(track, ref bounds);
            bool desert = RRScenery.IsDry(track);
            // A panorama for track id 25 switches the ground to volcanic material; dry tracks get
            // gravel, the rest grass.
            bool volcanicGround = RRScenery.Find(track)?.trackId == 25;
            var groundSurface = Surface(volcanicGround ? "VolcanicGround" : desert ? "Gravel" : "Grass");
            PrepareHexLandscape(track, bounds);
            PrepareHillTunnels(track);
            GroundMesh(bounds, groundSurface);
            SurroundingGround(bounds, groundSurface);
            // The slab profile is authored for a half-width of 2.1; RoadStrip widens it to the
            // local half-width.
            RoadStrip(track, "Road slab edge", roadSamples,
                new[] { new Vector2(-2.16f, -0.02f), new Vector2(-2.16f, 0.045f),
                    new Vector2(-2.1f, 0.065f), new Vector2(2.1f, 0.065f),
                    new Vector2(2.16f, 0.045f), new Vector2(2.16f, -0.02f) }, new[] { Surface("Asphalt") },
                0f, true);
            if (track.elevatedCrossings) BridgeStructure(roadSamples);
            foreach (var tunnelShape in activeTunnels) BuildHillTunnel(tunnelShape);
            Strip("Pit lane", pitSamples, new[] { new Vector2(-1.42f, 0.063f), new Vector2(1.42f, 0.063f) }, new[] { Surface("Asphalt") });
            // Garage apron spots, used only to keep the yellow pit paint off the bays.
            var bays = Enumerable.Range(0, 6).Select(i => Vector3.Lerp(bayS, bayF, .25f + i * .1f) + side * 2f).ToArray();
            bool ClearOfPit(Vector3 p) => !pitSamples.Any(q => new Vector2(p.x - q.x, p.z - q.z).sqrMagnitude < 1.65f * 1.65f);
            // Pit paint is dropped within 2.25 of the road and inside each apron box, from 1.5 in
            // to 2 out from the bay and 1.82 along it.
            bool ClearOfRoadAndBays(Vector3 p) => !roadSamples.Any(q => new Vector2(p.x - q.x, p.z - q.z).sqrMagnitude < 2.25f * 2.25f) && !bays.Any(q => Mathf.Abs(Vector3.Dot(p - q, track.Tangent(0f))) < 1.82f && Vector3.Dot(p - q, side) > -1.5f && Vector3.Dot(p - q, side) < 2f);
            foreach (float s in new[] { -1f, 1f })
            {
                RoadStrip(track, "Road white edge", roadSamples, new[] { new Vector2(s * 1.99f, 0.068f), new Vector2(s * 2.025f, 0.068f) }.OrderBy(v => v.x).ToArray(), new[] { Surface("PaintWhite") }, 0f, true, ClearOfPit);
                // Kerbs appear only where RRCircuitFurniture.Kerb accepts the midpoint of each
                // segment, in red and white bands 0.62 long.
                RoadStrip(track, "Contoured red white kerb", roadSamples, new[] { new Vector2(s * 2.14f, 0.064f), new Vector2(s * 2.2f, 0.105f), new Vector2(s * 2.49f, 0.095f), new Vector2(s * 2.57f, 0.045f) }.OrderBy(v => v.x).ToArray(), new[] { Surface("PaintRed"), Surface("PaintWhite") }, .62f, true, ClearOfPit,
                    segment: i => RRCircuitFurniture.Kerb(track, (i - .5f) / (roadSamples.Count - 1) * track.lap));
                RoadStrip(track, "Runoff shoulder", roadSamples, new[] { new Vector2(s * 2.57f, 0.043f), new Vector2(s * 3.2f, -0.025f) }.OrderBy(v => v.x).ToArray(), new[] { volcanicGround ? groundSurface : Surface("Gravel") }, 0f, true, ClearOfPit);
                Strip("Pit boundary paint", pitSamples, new[] { new Vector2(s * 1.31f, .067f), new Vector2(s * 1.35f, .067f) }.OrderBy(v => v.x).ToArray(), new[] { Surface("PaintYellow") }, 0f, false, ClearOfRoadAndBays);
            }
            BuildPaintedRunoff(track);
            // 2 by 14 chequer tiles across the start line, scaled by half-width/2.1 so they span
            // wider roads.
            for (int x = 0; x < 2; x++) for (int y = 0; y < 14; y++)
                    Box("Start finish chequer", track.At(x * .12f / track.length * track.lap, (y - 6.5f) * (.3f * track.HalfWidth(0f) / 2.1f))
                        + Vector3.up * .083f, new Vector3(.3f * track.HalfWidth(0f) / 2.1f, .003f, .12f), (x + y) % 2 == 0 ? Surface("PaintWhite") : Surface("Graphite"), null).localRotation = Quaternion.LookRotation(track.Tangent(0f));
            // Eight grid marks every 9 units behind the line, cycling through lane offsets −1.15,
            // 0 and 1.15.
            for (int i = 0; i < 8; i++)
            {
                float m = -i * 9;
                Box("Grid box rear", track.At(m, track.Lane(m, (i % 3 - 1) * 1.15f))
                    + Vector3.up * .071f, new Vector3(.66f, .003f, .025f), Surface("PaintWhite"), null).localRotation = Quaternion.LookRotation(track.Tangent(m));
            }
            BuildFinishFacility();
            BuildEnvironment(track, bounds, new System.Collections.Generic.List<Vector3>
                { pitEntry, bayS, bayF, pitExit }, side);
        }
        /// <summary>
        /// The global _RRWorldScale is 3 in the in-car view to match the tripled root scale; slot
        /// surfaces are hidden in that view.
        /// </summary>
        void SurfacePresentation()
        {
            Shader.SetGlobalFloat("_RRWorldScale", view == 1 ? 3f : 1f);
            foreach (var slot in slotSurfaces)
                if (slot != null) slot.gameObject.SetActive(view != 1);
        }
        /// <summary>
        /// Flat square of half-size at least 1200 or six times the circuit size, at −0.055, just
        /// under the lowest GroundHeight value of −0.035, so the sculpted ground always draws on
        /// top.
        /// </summary>
        void SurroundingGround(Bounds bounds, Material groundSurface)
        {
            float radius = Mathf.Max(new[] { 1200f, bounds.size.x * 6f, bounds.size.z * 6f });
            var centre = new Vector3(bounds.center.x, -.055f, bounds.center.z);
            var vertices = new[] { centre + new Vector3(-radius, 0f, -radius),
                centre + new Vector3(-radius, 0f, radius), centre + new Vector3(radius, 0f, radius),
                centre + new Vector3(radius, 0f, -radius) };
            var mesh = new Mesh { name = "Continuous countryside" };
            mesh.vertices = vertices;
            mesh.uv = vertices.Select(p => new Vector2(p.x, p.z)).ToArray();
            mesh.colors = Enumerable.Repeat(Color.white, 4).ToArray();
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
            var ground = new GameObject("Surrounding countryside", typeof(MeshFilter), typeof(MeshRenderer), typeof(RRTrackSurface));
            ground.transform.SetParent(root, false);
            ground.GetComponent<MeshFilter>().sharedMesh = mesh;
            ground.GetComponent<MeshRenderer>().sharedMaterial = groundSurface;
        }
        /// <summary>
        /// Pushes each profile point outward by the local half-width minus 2.1, so shapes authored
        /// for a 2.1 half-width follow the actual road; at half-width 3, x = 2.16 becomes 3.06.
        /// </summary>
        Transform RoadStrip(TrackDef track, string name, IList<Vector3> path, Vector2[] profile,
            Material[] materials, float alternate = 0f, bool closed = false,
            System.Func<Vector3, bool> include = null, System.Func<int, bool> segment = null)
        {
            return Strip(name, path, profile, materials, alternate, closed, include,
                (i, x) => x + Mathf.Sign(x) * (track.HalfWidth((float)i / (path.Count - 1) * track.lap) - 2.1f), segment);
        }
        /// <summary>
        /// Strongest painted-section weight at a distance, 0 on fixed-width tracks.
        /// </summary>
        float PaintedStrength(TrackDef track, float distance)
        {
            if (!track.VariableWidth) return 0f;
            float strength = 0f;
            foreach (var section in track.roadWidths) if (section.painted) strength = Mathf.Max(strength, section.Strength(distance, track.lap));
            return strength;
        }
        /// <summary>
        /// Paints teal escape areas beside sections marked painted. On each side a ribbon spans
        /// from 0.49 past the road edge out toward max(3.2, edge + 0.5) by strength, with triangles
        /// only where either end has strength above 0.01. White diagonals every 2.8 length units
        /// are added where strength is at least 0.8 and the area is at least 0.25 wide.
        /// </summary>
        void BuildPaintedRunoff(TrackDef track)
        {
            if (!track.VariableWidth || !track.roadWidths.Any(section => section.painted)) return;
            foreach (float side in new[] { -1f, 1f })
            {
                var vertices = new List<Vector3>();
                var uv = new List<Vector2>();
                var triangles = new List<int>();
                float prior = 0f;
                for (int i = 0; i < roadSamples.Count; i++)
                {
                    float distance = (float)i / (roadSamples.Count - 1) * track.lap;
                    float strength = PaintedStrength(track, distance);
                    float edge = track.HalfWidth(distance) + .49f;
                    float outside = Mathf.Lerp(edge, Mathf.Max(3.2f, edge + .5f), strength);
                    // Near and far are swapped on the negative side, so both ribbons keep the same
                    // triangle winding.
                    float near = side > 0f ? edge : -outside;
                    float far = side > 0f ? outside : -edge;
                    vertices.Add(track.At(distance, near) + Vector3.up * .052f);
                    vertices.Add(track.At(distance, far) + Vector3.up * .052f);
                    uv.Add(new Vector2(near, distance * track.length / track.lap));
                    uv.Add(new Vector2(far, distance * track.length / track.lap));
                    if (i > 0 && (strength > .01f || prior > .01f))
                    {
                        int v = i * 2; triangles.AddRange(new[] { v - 2, v - 1, v, v - 1, v + 1, v });
                    }
                    prior = strength;
                }
                var mesh = new Mesh { name = "Painted corner escape area" };
                mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetColors(Enumerable.Repeat(Color.white, vertices.Count).ToList());
                mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
                var runoff = new GameObject("Painted runoff", typeof(MeshFilter), typeof(MeshRenderer), typeof(RRTrackSurface));
                runoff.transform.SetParent(root, false);
                runoff.GetComponent<MeshFilter>().sharedMesh = mesh;
                runoff.GetComponent<MeshRenderer>().sharedMaterial = Surface("PaintTeal");
                for (float distance = 0f; distance < track.length; distance += 2.8f)
                {
                    float turns = distance / track.length * track.lap;
                    float strength = PaintedStrength(track, turns);
                    if (strength < .8f) continue;
                    float edge = track.HalfWidth(turns) + .67f;
                    float normal = Mathf.Lerp(track.HalfWidth(turns) + .49f, 3.2f, strength) - .15f;
                    if (normal - edge < .25f) continue; // Too narrow for a readable diagonal.
                    var near = track.At(turns, side * edge) + Vector3.up * .057f;
                    // The far end sits 0.65 length units further along, which slants the line
                    // across the runoff.
                    var far = track.At(turns + .65f * track.lap / track.length, side * normal) + Vector3.up * .057f;
                    Box("Runoff diagonal marking", (near + far) * .5f, new Vector3(.055f, .003f, Vector3.Distance(near, far)),
                        Surface("PaintWhite")).localRotation = Quaternion.LookRotation(far - near);
                }
            }
        }
        /// <summary>
        /// While set, UpdateCars does nothing, lit-board guidance is off and the next-corner line
        /// is hidden.
        /// </summary>
        bool decoratingPresentation;
        public bool decorationPresentation
        {
            get => decoratingPresentation;
            set
            {
                decoratingPresentation = value;
                if (value && nextCornerLine != null) nextCornerLine.enabled = false;
            }
        }
        /// <summary>
        /// Creates a new Standard-shader material on every call, unlike Surface, which returns a
        /// shared asset.
        /// </summary>
        public Material Material(string name, Color color, float metallic = 0f, float smoothness = .35f)
        {
            var m=new Material(Shader.Find("Standard")){name=name,color=color};
            m.SetFloat("_Metallic",metallic); m.SetFloat("_Glossiness",smoothness); return m;
        }
        /// <summary>
        /// Cube primitive scaled to size, with its collider removed; a null parent puts it under
        /// root, and the position is local to that parent.
        /// </summary>
        public Transform Box(string name, Vector3 pos, Vector3 size, Material mat, Transform parent=null)
        {
            var g=GameObject.CreatePrimitive(PrimitiveType.Cube); g.name=name; g.transform.SetParent(parent??root,false); g.transform.localPosition=pos; g.transform.localScale=size; g.GetComponent<Renderer>().sharedMaterial=mat;
            Collider c=g.GetComponent<Collider>(); if(c!=null)Destroy(c); return g.transform;
        }
        /// <summary>
        /// Destroys every child of this component: root, cameras, wheels and preview objects. Unity
        /// destroys them at the end of the frame, not immediately, and the lists and the simulation
        /// reference are cleared at once.
        /// </summary>
        public void Clear(){
            decorationPresentation = replayPresentation = false;
            foreach(Transform child in transform)Destroy(child.gameObject);
            cars.Clear(); motionRigs = System.Array.Empty<RRCarRig>(); finishMotions.Clear(); pitMotions.Clear(); legacyPitMotions.Clear(); serviceLights.Clear(); displayed.Clear(); orientations.Clear(); ceremony=false; simulation=null; root=null;
            PreviewCar = null;
        }
        /// <summary>
        /// Builds a race scene: liveries, circuit, one prefab car per racer, the main camera,
        /// mirrors, cockpit parts and card wheels, then one immediate car and camera update. Online
        /// races use six catalogue liveries, career races the team liveries, and otherwise the
        /// player's livery followed by five catalogue liveries rotated by the player's pattern;
        /// pattern 2 gives teams 1–5 catalogue liveries 3, 4, 5, 0 and 1.
        /// </summary>
        public void Setup(RaceSimulation sim, Profile profile)
        {
            Clear(); simulation=sim; view=sim.state.view;
            root = new GameObject("Circuit world").transform; root.SetParent(transform,false);
            liveries = new System.Collections.Generic.List<Livery>();
            if (sim.state.online) liveries = Enumerable.Range(0, 6).Select(Catalog.TeamLivery).ToList();
            else if (sim.state.career) liveries = profile.run.teams.Select(t => t.livery.Copy()).ToList();
            else for (int i = 0; i < 6; i++)
                    liveries.Add(i == 0 ? profile.livery.Copy() : Catalog.TeamLivery((i + Mathf.Clamp(profile.livery.pattern, 0, 5)) % 6));
            BuildTrack(sim.track);
            for (int i=0;i<sim.state.racers.Count;i++){
                var r=sim.state.racers[i];
                var prefab = Resources.Load<GameObject>("Car/RogueFormula"); if(prefab==null){throw new System.Exception("Car prefab is missing");}
                var holder = new GameObject("Car_"+r.name); holder.transform.SetParent(root,false);
                var car=Object.Instantiate(prefab,holder.transform); holder.transform.localScale=Vector3.one*0.335f;
                var paint=car.GetComponent<FormulaLivery>(); var livery = liveries[r.team % liveries.Count]; paint.bodyColor=livery.body; paint.wingColor=livery.wings; paint.accentColor=livery.accent; paint.pattern=livery.pattern; paint.trimColor=livery.trim;
                // The profile's own racer is sorted first, so within a team it gets teammate index
                // 0.
                paint.teammate=sim.state.racers.Where(x=>x.team==r.team).OrderBy(x=>x.id==profile.id?0:1).ToList().FindIndex(x=>x.id==r.id);
                paint.Apply();
                // The prefab's authored cameras are only for standalone scene preview.
                foreach(var authoredCamera in holder.GetComponentsInChildren<Camera>()) authoredCamera.enabled=false;
                cars.Add(holder.transform); displayed.Add(r.pos);
                orientations.Add(Quaternion.identity);
                // The player car goes on layer 8; the mirror cameras exclude it, so the mirrors
                // never show the player's own car, while the main camera still draws it.
                if (i == 0)
                    foreach (var carPart in holder.GetComponentsInChildren<Transform>())
                        carPart.gameObject.layer = 8;
            }
            cameraMain=new GameObject("RaceCamera").AddComponent<Camera>(); cameraMain.transform.SetParent(transform,false);
            cameraMain.tag="MainCamera";
            cameraMain.nearClipPlane=0.015f;
            cameraMain.farClipPlane=1500f;
            cameraMain.allowHDR=true;
            cameraMain.backgroundColor = new Color(0.36f, 0.47f, 0.58f);
            cameraMain.clearFlags = CameraClearFlags.Skybox;
            cameraMain.gameObject.AddComponent<AudioListener>();
            focus=sim.track.At(sim.state.racers[0].pos); yaw=25f; pitch=53f; zoom=30f; look = 0f; follow=true;
            previous=sim.state.racers.Select(c=>c.Copy()).ToList(); movementBlend=1f;
            SetupMirrors();
            SetupCockpitPresentation();
            cameraMain.cullingMask = ~((1 << 9) | (1 << 10) | (1 << 11));
            cockpitWheel = new GameObject("Cockpit card wheel").AddComponent<RRWheelScreen>();
            cockpitWheel.Build(GetComponent<RRGame>(), cars[0], false);
            hudWheel = new GameObject("Overhead card wheel").AddComponent<RRWheelScreen>();
            hudWheel.transform.SetParent(transform, false);
            hudWheel.Build(GetComponent<RRGame>(), cars[0], true);
            // motionRigs is still empty here, so this first update passes cut as true and cars
            // start in place.
            UpdateCars(1f); UpdateCamera(1f/60f);
        }
        /// <summary>
        /// Creates a new sun under root with shadows matching the quality setting and the default
        /// sky and trilight ambient, then lets ApplyCountryside replace the sky and sun for the
        /// track. Showroom calls it with no track.
        /// </summary>
        void Lighting(TrackDef track = null)
        {
            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.transform.SetParent(root, false);
            sun.type = LightType.Directional;
            sun.intensity = 1.15f; sun.color = new Color(1f, .96f, .87f);
            sun.transform.rotation = Quaternion.Euler(43f, -32f, 0f);
            sun.shadows = QualitySettings.shadows == ShadowQuality.Disable ? LightShadows.None : QualitySettings.shadows == ShadowQuality.HardOnly ? LightShadows.Hard : LightShadows.Soft;
            sun.shadowStrength = .8f; sun.shadowBias = .025f;
            RenderSettings.sun = sun;
            RenderSettings.skybox = Resources.Load<Material>("Surfaces/CircuitSky");
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(0.4f, 0.47f, 0.57f);
            RenderSettings.ambientEquatorColor = new Color(0.27f, 0.3f, 0.32f);
            RenderSettings.ambientGroundColor = new Color(0.16f, 0.17f, 0.14f);
            RenderSettings.ambientIntensity = .85f;
            RenderSettings.reflectionIntensity = .75f;
            RenderSettings.fog = false;
            ApplyCountryside(track);
            DynamicGI.UpdateEnvironment();
        }
        /// <summary>
        /// Simple flat ribbon of a given width along a path; a degenerate direction falls back to
        /// world right. uv.y advances 0.1 per point, not per distance, and 32-bit indices are used
        /// only above 65535 vertices.
        /// </summary>
        public void Road(string name,IList<Vector3> path,float width,Material material,float y=.025f)
        {
            var v=new List<Vector3>();var u=new List<Vector2>();var t=new List<int>();
            for(int i=0;i<path.Count;i++){var f=(path[Mathf.Min(i+1,path.Count-1)]-path[Mathf.Max(0,i-1)]).normalized;if(f.sqrMagnitude<.01f)f=Vector3.right;var r=new Vector3(-f.z,0f,f.x)*width*.5f;v.Add(path[i]-r+Vector3.up*y);v.Add(path[i]+r+Vector3.up*y);u.Add(new Vector2(0,i*.1f));u.Add(new Vector2(1,i*.1f));if(i>0){int q=(i-1)*2;t.AddRange(new[]{q,q+1,q+2,q+1,q+3,q+2});}}
            var mesh=new Mesh{name=name};if(v.Count>65535)mesh.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;mesh.SetVertices(v);mesh.SetUVs(0,u);mesh.SetTriangles(t,0);mesh.RecalculateNormals();mesh.RecalculateTangents();mesh.RecalculateBounds();
            var go=new GameObject(name,typeof(MeshFilter),typeof(MeshRenderer));go.transform.SetParent(root,false);go.GetComponent<MeshFilter>().sharedMesh=mesh;go.GetComponent<MeshRenderer>().sharedMaterial=material;
        }
        void BuildTrack(TrackDef track)
        {
            BuildRoadScene(track);
            BuildUserDecorations(track);
        }
        void SetupMirrors()
        {
            // 2:1 targets with a 16-bit depth buffer; the mirror cameras render into them, and the
            // remapped glass samples them.
            mirrorLeft = new RenderTexture(768, 384, 16);
            mirrorRight = new RenderTexture(768, 384, 16);
            leftMirror = new GameObject("LeftMirrorCamera").AddComponent<Camera>();
            rightMirror = new GameObject("RightMirrorCamera").AddComponent<Camera>();
            foreach (var cam in new[] { leftMirror, rightMirror })
            {
                cam.transform.SetParent(transform, false);
                cam.nearClipPlane = .03f; cam.farClipPlane = 300f; cam.fieldOfView = 55f;
                // Layers 8 to 11 are hidden from the mirrors, so they show no player car.
                cam.cullingMask = ~((1 << 8) | (1 << 9) | (1 << 10) | (1 << 11));
                cam.clearFlags = CameraClearFlags.Skybox;
                cam.backgroundColor = new Color(0.36f, 0.47f, 0.58f);
            }
            leftMirror.targetTexture = mirrorLeft;
            rightMirror.targetTexture = mirrorRight;
        }
        /// <summary>
        /// Snapshots the racers as the start of the next move and restarts the blend from 0.
        /// </summary>
        public void BeginMove()
        {
            previous = simulation.state.racers.Select(c => c.Copy()).ToList();
            movementBlend = 0f;
        }
        /// <summary>
        /// While animating, the blend reaches 1 over 1.25 s; otherwise it snaps to 1, except in
        /// local real-time tests, where it is left as is.
        /// </summary>
        public void Tick(float dt, bool animating)
        {
            if (simulation == null) return;
            continuousTurnPresentation = false;
            if (animating) movementBlend = Mathf.Min(1f, movementBlend + dt / 1.25f);
            else if (!simulation.state.localRealtimeTest) movementBlend = 1f;
            PresentTick(dt);
        }
        /// <summary>
        /// The fraction is used directly as the blend, and UpdateCars skips the smoothing curve in
        /// this mode.
        /// </summary>
        public void PresentContinuousTurn(float dt, float fraction)
        {
            if (simulation == null) return;
            continuousTurnPresentation = true;
            movementBlend = Mathf.Clamp01(fraction);
            PresentTick(dt);
        }
        bool continuousTurnPresentation;
        /// <summary>
        /// Order matters: board colours use racer state, the camera follows the distances
        /// UpdateCars just stored, and the ceremony or finish camera then overrides the regular
        /// camera.
        /// </summary>
        void PresentTick(float dt)
        {
            UpdateLitDistanceBoards();
            UpdateCars(dt); UpdateCamera(dt);
            UpdateTimingLights();
            if (ceremony) Ceremony(dt);
            else FinishCamera();
            UpdateCockpitPresentation();
        }
        /// <summary>
        /// Builds every car's pose for this frame: the line between snapshots, replaced by
        /// progressive corner motion when enabled, then pit and finish overrides outside replays.
        /// Off-track and DNF racers are placed 3.15 to the side they left on.
        /// </summary>
        public void UpdateCars(float dt)
        {
            if (root == null || decorationPresentation) return;
            root.localScale = Vector3.one * (view == 1 ? 3f : 1f);
            SurfacePresentation();
            UpdateNextCorner();
            UpdateCockpitPresentation();
            // Smoothstep eases normal moves; real-time tests and continuous turns use the raw
            // blend, so speed stays steady.
            float blend = simulation.state.localRealtimeTest || continuousTurnPresentation ? movementBlend : Mathf.SmoothStep(0f, 1f, movementBlend);
            var poses = new RRCarPose[cars.Count];
            var distances = new float[cars.Count];
            for (int i = 0; i < cars.Count; i++)
            {
                var racer = simulation.state.racers[i];
                var old = previous != null && previous.Count > i ? previous[i] : racer;
                // A racer that left the pit during this move is interpolated from the pit exit,
                // not from its old in-pit position, unless it finished in the pit.
                float from = old.pit > 0 && racer.pit == 0 && !racer.finishedInPit ? racer.pitExit : old.pos;
                float distance = Mathf.Lerp(from, racer.pos, blend);
                distances[i] = distance;
                var pose = RRRacingLine.Travel(simulation.track, from, racer.pos,
                    old.off || old.dnf ? (old.offSide < 0f ? -1 : 1) * 3.15f : old.lane,
                    racer.off || racer.dnf ? (racer.offSide < 0f ? -1 : 1) * 3.15f : racer.lane, blend);
                if (simulation.ProgressiveCorners)
                    pose = RRProgressiveMotion.Pose(simulation.track, from, racer.pos, old.lane, racer.lane,
                        old.runoff, racer.runoff, old.off, racer.off, blend);
                var position = pose.position;
                var forward = pose.forward;
                var routeBehind = pose.routeBehind;
                if (!replayPresentation)
                {
                    PitPose(racer, old, blend, dt, ref position, ref forward, ref routeBehind);
                    FinishPose(racer, distance, dt, ref position, ref forward, ref distances[i], ref routeBehind);
                }
                // The fourth flag is true only outside replays for finished racers that
                // FinishParked reports as parked.
                poses[i] = new RRCarPose(position, forward, true, !replayPresentation && racer.finished > 0 && FinishParked(i));
                poses[i].routeBehind = routeBehind;
            }
            // A cut is requested when time did not advance or the rigs must be rebuilt, so nothing
            // is eased from stale values.
            PresentCars(poses, distances, dt, dt <= 0f || motionRigs.Length != cars.Count);
        }
        /// <summary>
        /// Overhead camera controls. WASD pans relative to yaw at a speed scaled by zoom;
        /// right-drag orbits with pitch held to 5–88°; Q and E rotate; middle-drag pans; the scroll
        /// wheel zooms by 8% per step within 8–160; Home resets to following the player. Any manual
        /// pan or orbit turns following off.
        /// </summary>
        public void CameraInput(float dt, bool blocked)
        {
            if (cameraMain == null || blocked) return;
            if (view == 1)
            {
                look = 0f;
                return;
            }
            var right = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
            var forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            float strafe = (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0);
            float advance = (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0);
            if (strafe != 0f || advance != 0f)
            {
                focus += (right * strafe + forward * advance) * dt * zoom * .7f;
                follow = false;
            }
            if (Input.GetMouseButton(1))
            {
                yaw += Input.GetAxis("Mouse X") * 3f;
                pitch = Mathf.Clamp(pitch - Input.GetAxis("Mouse Y") * 3f, 5f, 88f);
                follow = false;
            }
            if (Input.GetKey(KeyCode.Q)) yaw -= dt * 45f;
            if (Input.GetKey(KeyCode.E)) yaw += dt * 45f;
            if (Input.GetMouseButton(2))
            {
                focus -= right * Input.GetAxis("Mouse X") * zoom * .03f + forward * Input.GetAxis("Mouse Y") * zoom * .03f;
                follow = false;
            }
            zoom = Mathf.Clamp(zoom - Input.mouseScrollDelta.y * zoom * .08f, 8f, 160f);
            if (Input.GetKeyDown(KeyCode.Home))
            {
                focus = simulation.track.At(simulation.state.racers[0].pos);
                follow = true;
                zoom = 30f;
            }
        }
        /// <summary>
        /// In view 1 the camera sits at the car's cockpit anchor (or 1 above the car), raised 0.14
        /// in car scale and tilted slightly down, and places the two mirror cameras at ±0.6, facing
        /// backward and outward. Otherwise it uses an orthographic camera set back max(180, 3 ×
        /// zoom) along the view direction and shifted down by 0.18 × zoom.
        /// </summary>
        void UpdateCamera(float dt)
        {
            if (cameraMain == null || cars.Count == 0) return;
            var car = cars[0];
            if (view == 1)
            {
                cameraMain.orthographic = false;
                cameraMain.fieldOfView = 78f;
                cameraMain.nearClipPlane = .015f;
                // The anchor is searched by name every frame; without one, the car's position plus
                // world up is used.
                var anchor = car.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "Cockpit_Camera_Anchor");
                var eye = anchor != null ? anchor.position : car.position + Vector3.up;
                eye += car.TransformVector(new Vector3(0f, .14f, 0f));
                cameraMain.transform.position = eye;
                var gaze = Quaternion.AngleAxis(look, Vector3.up) * car.forward;
                cameraMain.transform.rotation = Quaternion.LookRotation((gaze + Vector3.down * .18f).normalized, Vector3.up);
                leftMirror.enabled = rightMirror.enabled = true;
                for (int i = 0; i < 2; i++)
                {
                    var mirror = i == 0 ? leftMirror : rightMirror;
                    mirror.transform.position = car.TransformPoint(new Vector3(i == 0 ? -.6f : .6f, .94f, .45f));
                    mirror.transform.rotation = Quaternion.LookRotation(-car.forward + (i == 0 ? -car.right : car.right) * .16f + Vector3.down * .06f, Vector3.up);
                }
                return;
            }
            leftMirror.enabled = rightMirror.enabled = false;
            cameraMain.orthographic = true;
            cameraMain.orthographicSize = zoom;
            cameraMain.nearClipPlane = .03f;
            // Frame-rate-independent easing: each frame covers 1 − e^(−4dt) of the gap, about 6.4%
            // at 60 fps.
            if (follow) focus = Vector3.Lerp(focus, simulation.track.At(displayed[0]), 1f - Mathf.Exp(-dt * 4f));
            var rotation = Quaternion.Euler(pitch, yaw, 0f);
            var target = root.TransformPoint(focus);
            cameraMain.transform.position = target - rotation * Vector3.forward * Mathf.Max(180f, zoom * 3f);
            cameraMain.transform.rotation = rotation;
            cameraMain.transform.position -= cameraMain.transform.up * zoom * .18f;
        }
        /// <summary>
        /// Replaces the scene with a livery studio: a backdrop camera that renders nothing clears
        /// to a dark colour behind everything, and a preview camera in a sub-rectangle frames the
        /// car. The distance uses the same frustum fit as FinishCamera on the eight bounds corners,
        /// with a 20° half-angle, the sub-rectangle's aspect and a 12% margin.
        /// </summary>
        public void Showroom(Livery livery)
        {
            Clear();
            root = new GameObject("Livery Studio").transform;
            root.SetParent(transform, false);
            var backdrop = new GameObject("Studio backdrop").AddComponent<Camera>();
            backdrop.transform.SetParent(root, false);
            backdrop.cullingMask = 0;
            backdrop.depth = -5f;
            backdrop.clearFlags = CameraClearFlags.SolidColor;
            backdrop.backgroundColor = new Color(.025f, .04f, .05f);
            Lighting();
            PreviewCar = Object.Instantiate(Resources.Load<GameObject>("Car/RogueFormula"), root);
            ApplyPreview(livery);
            Box("Display floor", Vector3.down * .07f, new Vector3(20f, .1f, 20f), Material("Display floor", new Color(.08f, .11f, .13f), .3f, .35f));
            PreviewCamera = new GameObject("Preview camera").AddComponent<Camera>();
            PreviewCamera.transform.SetParent(transform, false);
            PreviewCamera.rect = new Rect(.285f, .24f, .705f, .74f);
            var renderers = PreviewCar.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToArray();
            var bounds = renderers[0].bounds;
            foreach (var r in renderers) bounds.Encapsulate(r.bounds);
            var target = bounds.center;
            var direction = new Vector3(-5.3f, 2.9f, 6.7f).normalized;
            var rotation = Quaternion.LookRotation(-direction, Vector3.up);
            float tangent = Mathf.Tan(20f * Mathf.Deg2Rad);
            float aspect = PreviewCamera.rect.width * Screen.width / (PreviewCamera.rect.height * Screen.height);
            float distance = 0f;
            for (int i = 0; i < 8; i++)
            {
                var corner = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var q = Quaternion.Inverse(rotation) * (corner - target);
                distance = Mathf.Max(distance, Mathf.Abs(q.y) / tangent - q.z, Mathf.Abs(q.x) / (tangent * aspect) - q.z);
            }
            PreviewCamera.transform.position = target + direction * distance * 1.12f;
            PreviewCamera.transform.rotation = rotation;
            PreviewCamera.fieldOfView = 40f;
            PreviewCamera.clearFlags = CameraClearFlags.SolidColor;
            PreviewCamera.backgroundColor = new Color(.04f, .06f, .08f);
        }
        /// <summary>
        /// Applies a livery to the showroom car, or does nothing outside the showroom.
        /// </summary>
        public void ApplyPreview(Livery livery)
        {
            if (PreviewCar == null) return;
            var paint = PreviewCar.GetComponent<FormulaLivery>();
            paint.bodyColor = livery.body; paint.wingColor = livery.wings; paint.accentColor = livery.accent;
            paint.pattern = livery.pattern; paint.trimColor = livery.trim;
            paint.Apply();
        }
        /// <summary>
        /// Prepares the player car for the in-car view: collects the stock halo, adds the carbon
        /// halo mesh (plus cyan edge and divider lines unless minimap preview is enabled), turns
        /// each mirror glass into a screen showing its mirror camera's texture with a new bezel,
        /// and enlarges each side's mirror assembly.
        /// </summary>
        void SetupCockpitPresentation()
        {
            var car = cars[0];
            originalHalo = car.GetComponentsInChildren<Transform>()
                .Where(t => t.name == "Paint_Halo" || t.name == "Halo_Center_Pillar")
                .SelectMany(t => t.GetComponentsInChildren<Renderer>()).ToArray();
            cockpitHalo = new GameObject("Raised cockpit halo with integrated display").transform;
            cockpitHalo.SetParent(car, false);
            cockpitHalo.gameObject.layer = 8;
            var mesh = Resources.Load<Mesh>("Car/CockpitHalo");
            cockpitHalo.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            // A physical multi-angle halo surface, not projected screen UI. Its carbon
            // texture remains visible in shadow through the small emissive floor.
            var material = Material("Woven carbon halo", new Color(0.94f, 0.97f, 1f), .45f, .48f);
            var weave = Resources.Load<Texture2D>("UI/halo-carbon");
            weave.wrapMode = TextureWrapMode.Repeat;
            material.mainTexture = weave;
            material.SetTexture("_EmissionMap", weave);
            material.SetColor("_EmissionColor", new Color(.22f, .24f, .27f));
            material.EnableKeyword("_EMISSION");
            cockpitHalo.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
            if (!RRMinimapPreview.Enabled)
            {
                for (int side = 0; side < 2; side++)
                {
                    var rim = new GameObject("Halo display edge");
                    rim.transform.SetParent(cockpitHalo, false);
                    rim.layer = 8;
                    var line = rim.AddComponent<LineRenderer>();
                    line.useWorldSpace = false;
                    line.positionCount = 65;
                    line.widthMultiplier = .0018f;
                    line.sharedMaterial = new Material(Resources.Load<Material>("UnlitEditor"));
                    line.sharedMaterial.color = new Color(.1f, .6f, .69f);
                    // 65 points run u from −1 to 1; the two edges sit 0.061 above and below the
                    // halo curve.
                    for (int i = 0; i <= 64; i++)
                    {
                        float u = i / 32f - 1f;
                        line.SetPosition(i, new Vector3(u * 1.05f, RRHaloShape.Height(u) + (side == 0 ? .061f : -.061f),
                            .936f - .2f * u * u * u * u));
                    }
                }
            }
            if (!RRMinimapPreview.Enabled)
            {
                foreach (float u in new[] { -.4f, .4f })
                {
                    var divider = new GameObject("Halo inset divider");
                    divider.transform.SetParent(cockpitHalo, false);
                    divider.layer = 8;
                    var line = divider.AddComponent<LineRenderer>();
                    line.useWorldSpace = false;
                    line.positionCount = 2;
                    line.widthMultiplier = .0018f;
                    line.sharedMaterial = new Material(Resources.Load<Material>("UnlitEditor"));
                    line.sharedMaterial.color = new Color(.12f, .55f, .6f);
                    var x = u * 1.05f;
                    line.SetPositions(new[] { new Vector3(x, RRHaloShape.Height(u) + .065f - .018f, .908f - .2f * u * u * u * u),
                        new Vector3(x, RRHaloShape.Height(u) + .065f - .112f, .908f - .2f * u * u * u * u) });
                }
            }
            // For each glass, the renderers are hidden while their vertices are measured in car
            // space, then re-enabled with the screen material once the bezel exists.
            foreach (var wheel in car.GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("Mirror_glass_")).ToArray())
            {
                var renderers = wheel.GetComponentsInChildren<Renderer>();
                if (renderers.Length == 0) continue;
                var bounds = renderers[0].bounds;
                foreach (var r in renderers) bounds.Encapsulate(r.bounds);
                foreach (var r in renderers) r.enabled = false;
                Vector3 low = Vector3.one * float.MaxValue, high = Vector3.one * float.MinValue;
                foreach (var r in renderers)
                    foreach (var v in r.GetComponent<MeshFilter>().sharedMesh.vertices)
                    {
                        var p = car.InverseTransformPoint(r.transform.TransformPoint(v));
                        low = Vector3.Min(low, p); high = Vector3.Max(high, p);
                    }
                BuildMirrorInset(car, wheel, low, high);
                foreach (var r in renderers)
                {
                    var filter = r.GetComponent<MeshFilter>();
                    var copy = Object.Instantiate(filter.sharedMesh);
                    // Each glass gets its own mesh copy with planar UVs spanning its car-space x/y
                    // extent, so the whole render texture fills the glass.
                    copy.uv = copy.vertices.Select(vertex =>
                    {
                        var p = car.InverseTransformPoint(r.transform.TransformPoint(vertex));
                        return new Vector2(Mathf.InverseLerp(low.x, high.x, p.x), Mathf.InverseLerp(low.y, high.y, p.y));
                    }).ToArray();
                    filter.sharedMesh = copy;
                    var screen = new Material(Resources.Load<Shader>("Shaders/MirrorScreen"));
                    screen.color = Color.white;
                    // A glass centred on negative x shows the left mirror camera; scale −1 with
                    // offset 1 flips the image horizontally.
                    screen.mainTexture = low.x + high.x < 0f ? mirrorLeft : mirrorRight;
                    screen.mainTextureScale = new Vector2(-1f, 1f);
                    screen.mainTextureOffset = new Vector2(1f, 0f);
                    r.sharedMaterial = screen;
                    r.enabled = true;
                    r.shadowCastingMode = ShadowCastingMode.Off;
                }
            }
            // On each side, the glass and painted mirror pieces are moved under a new holder at
            // the glass centre, 0.044 forward. Keeping their world pose lets the holder's scale
            // (1.5, 2.35, 0.75) and tilt act around that centre.
            foreach (var side in new[] { -1f, 1f })
            {
                var pieces = car.GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("Mirror_glass_") || t.name.StartsWith("Paint_Mirror_")).Where(t => Mathf.Sign(car.InverseTransformPoint(t.GetComponentInChildren<Renderer>().bounds.center).x) == side).ToArray();
                if (pieces.Length == 0) continue;
                var glass = pieces.First(t => t.name.StartsWith("Mirror_glass_"));
                var centre = car.InverseTransformPoint(glass.GetComponentInChildren<Renderer>().bounds.center) + Vector3.forward * .044f;
                // Physical assembly belonging to this mirror only; its glass
                // reflection comes from mirrorLeft/mirrorRight, not a new probe.
                var holder = new GameObject("Enlarged physical mirror assembly").transform;
                holder.SetParent(car, false); holder.localPosition = centre;
                foreach (var piece in pieces) piece.SetParent(holder, true);
                holder.localScale = new Vector3(1.5f, 2.35f, .75f);
                holder.localRotation = Quaternion.Euler(8f, side * 12f, 0f);
            }
        }
        /// <summary>
        /// The custom halo shows only in the in-car view outside the ceremony, while the player has
        /// not finished (always in the tutorial); the stock halo shows whenever it is hidden.
        /// </summary>
        void UpdateCockpitPresentation()
        {
            if (cockpitHalo == null) return;
            bool active = view == 1 && !ceremony && (simulation == null || simulation.state.tutorial || simulation.state.racers[0].finished <= 0);
            cockpitHalo.gameObject.SetActive(active);
            foreach (var r in originalHalo) if (r != null) r.enabled = !active;
        }
        /// <summary>
        /// Draws a highlight line over the corner named by the guidance cue, 2.2 to one side at a
        /// fixed height of 0.13, and only in the overhead view when not decorating or in the
        /// ceremony. Thirty-one points cover the corner from entry to exit, wrapping across the lap
        /// start.
        /// </summary>
        void UpdateNextCorner()
        {
            if (root == null || simulation == null) return;
            if (nextCornerLine == null)
            {
                var piece = new GameObject("Next corner highlight");
                piece.transform.SetParent(root, false);
                nextCornerLine = piece.AddComponent<LineRenderer>();
                nextCornerLine.sharedMaterial = new Material(Resources.Load<Material>("UnlitEditor"));
                nextCornerLine.sharedMaterial.color = new Color(1f, .65f, .12f);
                nextCornerLine.startColor = nextCornerLine.endColor = new Color(1f, .65f, .12f);
                nextCornerLine.widthMultiplier = .1f;
                nextCornerLine.useWorldSpace = false;
                nextCornerLine.positionCount = 31;
            }
            var car = simulation.state.racers[0];
            var cue = RRRaceGuidance.Resolve(simulation.track, car, simulation.ProgressiveCorners);
            nextCornerLine.enabled = !decorationPresentation && view != 1 && !ceremony && cue.IsCorner;
            if (!nextCornerLine.enabled) return;
            var corner = cue.corner;
            float entry = simulation.track.Entry(corner);
            float span = Mathf.Repeat(corner.exit - corner.entry, simulation.track.lap);
            for (int i = 0; i < 31; i++)
            {
                var p = simulation.track.At(entry + span * i / 30f, 2.2f);
                p.y = .13f;
                nextCornerLine.SetPosition(i, p);
            }
        }
    }
}
