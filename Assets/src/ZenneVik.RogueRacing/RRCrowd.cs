/*
 * Seats a grandstand with low-poly spectators and then merges them into a few batched meshes. Init
 * builds two shared meshes (a head, and a seated body with bent limbs) from Unity primitives, plus
 * shirt and skin materials, only once. Populate places one body and one head per seat on a fixed
 * grid in the stand's local space, then combines every renderer that shares a material into one
 * mesh parented to the stand. The per-fan objects are destroyed, and a LODGroup hides the batches
 * when the stand is small on screen.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
public static class RRCrowd {
    static Mesh body, head;
    static Material[] shirts, skins;
    /// <summary>
    /// Builds one mesh from posed primitives: a single sphere when heads is true, otherwise a torso
    /// capsule plus a thigh, shin and arm capsule on each side.
    /// </summary>
    static Mesh PartMesh(bool heads) {
        var parts = new List<CombineInstance>();
        // Spawns a primitive only to read its built-in mesh and its world matrix at the given
        // pose, and records both for CombineMeshes.
        void Part(PrimitiveType type, Vector3 p, Vector3 scale, Quaternion rotation) {
            var temporary = GameObject.CreatePrimitive(type);
            temporary.transform.SetPositionAndRotation(p, rotation);
            temporary.transform.localScale = scale;
            parts.Add(new CombineInstance { mesh = temporary.GetComponent<MeshFilter>().sharedMesh, transform = temporary.transform.localToWorldMatrix });
            // Only the temporary GameObject is destroyed; the recorded sharedMesh is Unity's
            // built-in primitive mesh, so the CombineInstance stays usable.
            Object.Destroy(temporary);
        }
        if (heads) Part(PrimitiveType.Sphere, new Vector3(0f, .70f, .02f), new Vector3(.23f, .28f, .23f), Quaternion.identity);
        else {
            Part(PrimitiveType.Capsule, new Vector3(0f, .34f, 0f), new Vector3(.32f, .25f, .23f), Quaternion.identity);
            for (int side = -1; side <= 1; side += 2) {
                // A 90° turn about X lays the thigh capsule flat and pointing forward, which gives
                // the seated pose; the shin below it stays upright.
                Part(PrimitiveType.Capsule, new Vector3(side * .10f, .03f, .19f), new Vector3(.13f, .20f, .13f), Quaternion.Euler(90f, 0f, 0));
                Part(PrimitiveType.Capsule, new Vector3(side * .10f, -.23f, .37f), new Vector3(.12f, .22f, .12f), Quaternion.identity);
                Part(PrimitiveType.Capsule, new Vector3(side * .21f, .29f, .12f), new Vector3(.10f, .20f, .10f), Quaternion.Euler(35f, 0f, side * 15f));
            }
        }
        var mesh = new Mesh { name = heads ? "Seated spectator head" : "Seated spectator body and bent limbs" };
        // Merging sub-meshes with matrices applied bakes every part into one single-material mesh
        // in the parts' shared space.
        mesh.CombineMeshes(parts.ToArray(), true, true);
        mesh.RecalculateBounds(); return mesh;
    }
    static void Init() {
        // Lazy one-time setup: once body exists, later calls reuse the same meshes and materials
        // for every stand.
        if (body != null) return;
        body = PartMesh(false); head = PartMesh(true);
        shirts = new[] { new Color(.10f, .30f, .60f), new Color(.75f, .12f, .07f), new Color(.86f, .75f, .16f), new Color(.10f, .48f, .30f), new Color(.65f, .65f, .67f), new Color(.35f, .12f, .50f) }.Select(c => new Material(Shader.Find("Standard")) { color = c }).ToArray();
        skins = new[] { new Color(.78f, .54f, .37f), new Color(.35f, .19f, .12f), new Color(.92f, .72f, .54f) }.Select(c => new Material(Shader.Find("Standard")) { color = c }).ToArray();
    }
    public static int Populate(Transform stand) {
        Init();
        var visible = stand.GetComponentsInChildren<Transform>(true);
        var spots = new List<Vector3>();
        // 7 rows by 16 lanes, with x running from -6.8 to 6.4 in 0.88 steps; lanes 7 (x = -0.64)
        // and 8 (x = 0.24) fall inside |x| < 0.8 and stay empty as an aisle. That gives 14 seats
        // per row and 98 in all, each row 0.62 higher and 1.05 further back.
        for (int row = 0; row < 7; row++)
            for (int lane = 0; lane < 16; lane++) {
                float x = -6.8f + lane * .88f;
                if (Mathf.Abs(x) < .8f) continue;
                spots.Add(new Vector3(x, .35f + row * .62f + .29f, -(row * 1.05f - .06f)));
            }
        int used = 0; var renderers = new List<Renderer>();
        foreach (var spot in spots) {
            // used also advances on skipped seats, so it equals the seat index: seats 7, 18, 29, …
            // 95 stay empty (9 gaps), which leaves 89 fans.
            if (used % 11 == 7) { used++; continue; }
            var pos = stand.TransformPoint(spot);
            var toTrack = stand.forward;
            var group = new GameObject("Seated fan " + used).transform;
            group.SetParent(stand, false); group.position = pos + Vector3.up * .025f;
            group.rotation = Quaternion.LookRotation(toTrack.sqrMagnitude < .1f ? stand.forward : toTrack);
            // Cycles through scales 0.92, 0.96, 1.00 and 1.04 by seat index.
            group.localScale = Vector3.one * (.92f + (used % 4) * .04f);
            for (int part = 0; part < 2; part++) {
                var go = new GameObject(part == 0 ? "Clothed seated body" : "Head", typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(group, false);
                go.GetComponent<MeshFilter>().sharedMesh = part == 0 ? body : head;
                // Shirts cycle through 6 colours and skins through 3, so neighbours rarely match,
                // and at most 9 materials exist for batching.
                go.GetComponent<Renderer>().sharedMaterial = part == 0 ? shirts[used % shirts.Length] : skins[used % skins.Length];
                renderers.Add(go.GetComponent<Renderer>());
            }
            used++;
        }
        // Each fan adds exactly two renderers, so half the count is the number of seated fans
        // returned.
        int count = renderers.Count / 2;
        if (renderers.Count > 0) {
            var batched = new List<Renderer>();
            foreach (var group in renderers.GroupBy(r => r.sharedMaterial)) {
                // UInt32 indices let one batch hold more than 65,535 vertices, because many copies
                // of the same material are merged into it.
                var combined = new Mesh { name = "Batched seated audience", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                combined.CombineMeshes(group.Select(r => new CombineInstance {
                    mesh = r.GetComponent<MeshFilter>().sharedMesh,
                    transform = stand.worldToLocalMatrix * r.transform.localToWorldMatrix
                }).ToArray(), true, true);
                var go = new GameObject("Audience batch", typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(stand, false);
                go.GetComponent<MeshFilter>().sharedMesh = combined;
                go.GetComponent<Renderer>().sharedMaterial = group.Key;
                batched.Add(go.GetComponent<Renderer>());
            }
            // The renderers are disabled before Destroy because Destroy takes effect only at the
            // end of the frame; without this, the fans would draw twice for one frame.
            foreach (var renderer in renderers) { renderer.enabled = false; Object.Destroy(renderer.transform.parent.gameObject); }
            var lodGroup = new GameObject("Crowd detail").AddComponent<LODGroup>();
            lodGroup.transform.SetParent(stand, false);
            // The batches show while the stand covers more than 0.6% of screen height and draw
            // nothing below that.
            lodGroup.SetLODs(new[] { new LOD(.006f, batched.ToArray()), new LOD(.0005f, new Renderer[0]) });
            lodGroup.RecalculateBounds();
        }
        return count;
    }
}
}
