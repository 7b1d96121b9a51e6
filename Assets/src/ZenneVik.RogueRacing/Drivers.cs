/*
 * Renders and caches 512×640 portraits of a driver model in a given pair of suit colors. On a
 * cache miss it builds a throwaway studio under this component. It instantiates the driver prefab,
 * keeps one model's renderer visible, then scales and grounds it and tints a cloned suit material.
 * It places a helmet, bends both arms toward fixed points with PoseArm and bakes the skinned pose.
 * A one-shot orthographic camera renders everything on layer 11, the pixels are copied into a
 * cached Texture2D, and the studio is destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
// Defines the visual identity of a pilot by staging the driver in a temporary rendering studio.
// Handles model selection, color application via custom shaders, and pose alignment.
public class RRDriverPortraits : MonoBehaviour {
    /// <summary>
    /// Keys combine the clamped model index with both colors, so identical requests reuse one
    /// texture; entries are destroyed on eviction or when this component is destroyed.
    /// </summary>
    private readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Models, Primary and Trim each hold four entries, matching the 0–3 clamps below; each model
    /// entry must equal a renderer name inside the driver prefab.
    /// </summary>
    public static readonly string[] Models = { "SM_Chr_Driver_Male_01", "SM_Chr_Driver_Male_02", "SM_Chr_Driver_Female_01", "SM_Chr_Driver_Female_02" };
    public static readonly Color[] Primary = { new Color(.04f,.045f,.055f), new Color(.27f,.055f,.40f), new Color(.04f,.20f,.47f), new Color(.07f,.075f,.085f) };
    public static readonly Color[] Trim = { new Color(.22f,.23f,.25f), new Color(.91f,.90f,.94f), new Color(.87f,.92f,.96f), new Color(.65f,.035f,.045f) };
    // Gets the portrait for a profile using its livery, custom suit or preset scheme.
    public Texture2D Get(Profile p) { return p.suitMatchesLivery ? GetColors(p.portrait, p.livery.body, p.livery.accent) : (p.customSuit ? GetColors(p.portrait, p.suitBody, p.suitTrim) : Get(p.portrait, p.outfitScheme)); }
    // Renders schemes from the stable appearance palette.
    public Texture2D Get(int model, int scheme) {
        // Out-of-range schemes are clamped rather than rejected, so scheme 7 renders as scheme 3
        // and −1 as scheme 0.
        scheme = Mathf.Clamp(scheme, 0, 3);
        return GetColors(model, Primary[scheme], Trim[scheme]);
    }

    // Provides a limited cache of pre-rendered portraits so roster changes are responsive.
    // Creates a temporary studio environment in the deep background to stage and frame the driver.
    public Texture2D GetColors(int model, Color primary, Color trim) {
        model = Mathf.Clamp(model, 0, 3);
        // ToHtmlStringRGB drops alpha, so colors that differ only in alpha share a key; the key is
        // the model, a dash, then six hex digits for primary and six for trim.
        var key = model + "-" + ColorUtility.ToHtmlStringRGB(primary) + ColorUtility.ToHtmlStringRGB(trim);
        if (cache.ContainsKey(key)) return cache[key];
        // With more than 24 entries, the first key the dictionary enumerates is evicted and its
        // texture destroyed, so the cache holds at most 25 textures.
        if (cache.Count > 24) { var first = cache.Keys.First(); Destroy(cache[first]); cache.Remove(first); }
        var root = new GameObject("Driver portrait studio").transform;
        root.SetParent(transform, false);
        // The studio sits far below the scene, 10 units lower per cached entry; with 3 entries it
        // is at y = −2030.
        root.localPosition = new Vector3(0, -2000 - cache.Count * 10, 0);
        var shared = Resources.Load<GameObject>("Characters/Driver");
        var driver = Instantiate(shared, root);
        driver.name = "Driver preview";
        // Every child is activated first so inactive renderers are found; only the renderer named
        // Models[model] stays enabled, and the next line requires one to exist.
        foreach (var t in driver.GetComponentsInChildren<Transform>(true)) t.gameObject.SetActive(true);
        foreach (var child in driver.GetComponentsInChildren<Renderer>(true)) child.enabled = child.name == Models[model];
        var body = driver.GetComponentsInChildren<Renderer>(true).First(r => r.enabled);
        // Normalizes the model scale and aligns its feet to the studio floor origin.
        var bounds = body.bounds; var bodyHeight = bounds.size.y; if (bodyHeight < 0.01f) bodyHeight = 1.85f;
        // Scales the driver so the chosen body is 1.85 units tall: a body measuring 0.925 doubles,
        // and a degenerate height under 0.01 falls back to factor 1.
        driver.transform.localScale *= 1.85f / bodyHeight;
        // Bounds are world-space, so they are re-read after scaling before the body's horizontal
        // center and lowest point are moved onto the studio origin.
        bounds = body.bounds;
        driver.transform.position -= new Vector3(bounds.center.x - root.position.x, bounds.min.y - root.position.y, bounds.center.z - root.position.z);
        var sharedSuit = Resources.Load<Material>("Characters/DriverSuit");
        var suit = new Material(sharedSuit);
        suit.SetColor("_ShadeDark", primary); suit.SetColor("_ShadeLight", trim);
        suit.SetFloat("_GroundY", root.position.y); suit.SetFloat("_Height", 1.85f);
        body.sharedMaterial = suit;
        var helmetObject = Instantiate(Resources.Load<GameObject>("Characters/Helmet"), root);
        // The helmet's bounds are the union of all its renderers; it is scaled to 0.34 units tall,
        // then the union is recomputed because scaling changed the world bounds.
        var helmetCombinedBounds = helmetObject.GetComponentsInChildren<Renderer>()[0].bounds;
        foreach (var r in helmetObject.GetComponentsInChildren<Renderer>()) helmetCombinedBounds.Encapsulate(r.bounds);
        helmetObject.transform.localScale *= 0.34f / Mathf.Max(.01f, helmetCombinedBounds.size.y);
        helmetCombinedBounds = helmetObject.GetComponentsInChildren<Renderer>()[0].bounds;
        foreach (var r in helmetObject.GetComponentsInChildren<Renderer>()) helmetCombinedBounds.Encapsulate(r.bounds);
        helmetObject.transform.position += root.position + new Vector3(0f, 1.10f, 0.22f) - helmetCombinedBounds.center;
        PoseArm(driver.transform, "L", root.position + new Vector3(-.15f, 1.10f, .22f));
        PoseArm(driver.transform, "R", root.position + new Vector3(.15f, 1.10f, .22f));
        // BakeMesh captures the body as currently posed, including the PoseArm rotations, into a
        // static mesh with the suit; disabling the skinned renderer leaves only the baked copy
        // visible.
        if (body is SkinnedMeshRenderer skinned) {
            var posedMesh = new Mesh(); skinned.BakeMesh(posedMesh);
            var fixedMesh = new GameObject("Posed driver", typeof(MeshFilter), typeof(MeshRenderer));
            fixedMesh.transform.SetParent(skinned.transform, false);
            fixedMesh.GetComponent<MeshFilter>().sharedMesh = posedMesh;
            fixedMesh.GetComponent<MeshRenderer>().sharedMaterial = suit;
            skinned.enabled = false;
        }
        // Layer 11 is the only layer the two lights and the camera include, so the portrait sees
        // and lights only this studio.
        foreach (var t in root.GetComponentsInChildren<Transform>()) t.gameObject.layer = 11;
        // Illuminates the subject with targeted soft boxes and positions the camera to frame them.
        foreach (var eye in new[] { new Vector3(35f, -28f, 0.0f), new Vector3(20f, 135f, 0.0f) }) { var light = new GameObject("Portrait softbox").AddComponent<Light>(); light.transform.SetParent(root, false); light.type = LightType.Directional; light.transform.rotation = Quaternion.Euler(eye); light.intensity = eye.y < 0 ? 1.3f : .65f; light.cullingMask = 1 << 11; }
        var camera = new GameObject("Portrait camera").AddComponent<Camera>();
        camera.transform.SetParent(root, false);
        camera.transform.localPosition = new Vector3(.10f, 1.10f, 3.0f);
        camera.transform.LookAt(root.position + new Vector3(0f, .96f, 0f));
        // An orthographic size of 1.02 shows 2.04 units vertically around the look point at 0.96,
        // enough for the 1.85-unit figure; at 512×640 the width is 1.632 units.
        camera.orthographic = true; camera.orthographicSize = 1.02f; camera.nearClipPlane = .01f; camera.farClipPlane = 8f;
        camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = Color.clear;
        camera.cullingMask = 1 << 11;
        camera.allowHDR = false;
        camera.enabled = false;
        var target = new RenderTexture(512, 640, 24, RenderTextureFormat.ARGB32); target.antiAliasing = 4;
        camera.targetTexture = target; camera.Render();
        // ReadPixels copies from the active render texture, so the target is made active for the
        // read and the previous one is restored afterward.
        var previous = RenderTexture.active; RenderTexture.active = target;
        var texture = new Texture2D(512, 640, TextureFormat.ARGB32, false);
        texture.ReadPixels(new Rect(0,0,512,640),0,0); texture.Apply();
        RenderTexture.active = previous;
        camera.targetTexture = null; target.Release(); Destroy(target);
        // Deactivating hides the studio at once, because Destroy only takes effect at the end of
        // the frame.
        root.gameObject.SetActive(false); Destroy(root.gameObject); Destroy(suit);
        cache[key] = texture;
        return texture;
    }

    // Iterative inverse kinematics routine so the driver's hand reaches the steering wheel.
    private void PoseArm(Transform root, string side, Vector3 target) {
        var all = root.GetComponentsInChildren<Transform>();
        var upper = all.FirstOrDefault(t => t.name == "Shoulder_" + side);
        var lower = all.FirstOrDefault(t => t.name == "Elbow_" + side);
        var hand = all.FirstOrDefault(t => t.name == "Hand_" + side);
        if (upper == null || lower == null || hand == null) return;
        var elbowTarget = upper.position + new Vector3(side == "L" ? -.13f : .13f, -.35f, .02f);
        upper.rotation = Quaternion.FromToRotation(lower.position - upper.position, elbowTarget - upper.position) * upper.rotation;
        // Eight passes rotate the forearm and then the upper arm so the hand direction points at
        // the target; each pass narrows the gap, and eight is a fixed bound, not a convergence
        // test.
        for (var i = 0; i < 8; i++) {
            lower.rotation = Quaternion.FromToRotation(hand.position - lower.position, target - lower.position) * lower.rotation;
            upper.rotation = Quaternion.FromToRotation(hand.position - upper.position, target - upper.position) * upper.rotation;
        }
    }
    /// <summary>
    /// Cached textures are engine objects not freed with the dictionary, so each one is destroyed
    /// explicitly.
    /// </summary>
    private void OnDestroy() { foreach (var texture in cache.Values) Destroy(texture); }
}
}
