/*
 * Builds the hill tunnel's scenery under one parent object: a grass mesh sampled on a grid over
 * the shape's bounds, with heights taken from the shape. Cells are kept only where the shape
 * reports them visible. For a valid shape, a portal cube is added at each tunnel end, plus a few
 * unshadowed point lamps spread along the tunnel path.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public partial class RRWorld
    {
        // A hill crossing: the grass hill over the upper lane, a portal at each end of the tunnel and lamps along it.
        public void BuildHillTunnel(RRHillTunnelShape shape)
        {
            var hill = new GameObject("Hill tunnel").transform; hill.SetParent(root, false);
            // About one grid cell per 0.9 units on the longer side, clamped to 8..96 cells; for
            // example, a 45-unit side gives ceil(50) = 50 cells per axis.
            var b = shape.bounds; int n = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(b.size.x, b.size.z) / .9f), 8, 96);
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int z = 0; z <= n; z++) for (int x = 0; x <= n; x++)
            {
                var p = new Vector3(b.min.x + b.size.x * x / n, 0f, b.min.z + b.size.z * z / n); p.y = shape.Height(p);
                v.Add(p); uv.Add(new Vector2(p.x, p.z));
                // Rows hold n+1 vertices, so a cell is two triangles over vertex i and its left,
                // lower and lower-left neighbours; a cell survives only when its far corner is
                // visible.
                if (x > 0 && z > 0 && shape.Visible(p)) { int i = z * (n + 1) + x; t.AddRange(new[] { i, i - n - 1, i - 1, i - 1, i - n - 1, i - n - 2 }); }
            }
            var mesh = new Mesh { name = "Grass hill", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var ground = new GameObject("Grass hill", typeof(MeshFilter), typeof(MeshRenderer)); ground.transform.SetParent(hill, false);
            ground.GetComponent<MeshFilter>().sharedMesh = mesh; ground.GetComponent<MeshRenderer>().sharedMaterial = Surface("Grass");
            if (!shape.Valid) return;
            foreach (var end in new[] { 0, shape.tunnel.Count - 1 })
            {
                // The direction points from the end towards its neighbour, so the tunnel list
                // needs at least two points; y is zeroed so the portal stands upright.
                var at = shape.tunnel[end]; var along = shape.tunnel[end == 0 ? 1 : end - 1] - at; along.y = 0f;
                var portal = GameObject.CreatePrimitive(PrimitiveType.Cube); portal.name = "Tunnel portal"; portal.transform.SetParent(hill, false);
                portal.transform.position = at + Vector3.up * (RRHillTunnelShape.Roof + .25f);
                portal.transform.rotation = Quaternion.LookRotation(along.normalized, Vector3.up);
                portal.transform.localScale = new Vector3(RRHillTunnelShape.HalfOpening * 2f + .6f, .5f, .4f);
            }
            // One lamp per 12 tunnel points, kept within 3..6.
            int lamps = Mathf.Clamp(shape.tunnel.Count / 12, 3, 6);
            for (int i = 0; i < lamps; i++)
            {
                // Each lamp sits at the middle of its equal share of the path; with 4 lamps over
                // 49 points, the indices are 6, 18, 30 and 42.
                var at = shape.tunnel[Mathf.RoundToInt((i + .5f) / lamps * (shape.tunnel.Count - 1))];
                var lamp = new GameObject("Tunnel lamp", typeof(RRTunnelLamp)); lamp.transform.SetParent(hill, false);
                lamp.transform.position = at + Vector3.up * (RRHillTunnelShape.Roof - .2f);
                var light = lamp.AddComponent<Light>(); light.type = LightType.Point; light.intensity = 1.4f;
                light.color = new Color(1f, .86f, .62f); light.shadows = LightShadows.None;
            }
        }
    }
}
