// Part of the Unity stand-in (stubs/UnityEngine): meshes. A Mesh keeps its vertices, triangles (by sub-mesh), normals,
// uvs, colours and bounds; MeshFilter holds the mesh of its object; CombineMeshes merges meshes under their matrices.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct CombineInstance
    {
        internal Mesh m;
        internal Matrix4x4 t;
        public Mesh mesh { get => m; set => m = value; }
        public Matrix4x4 transform { get => t; set => t = value; }
    }

    public sealed class Mesh : Object
    {
        // Arrays are replaced, never changed in place, so that a copied Mesh shares nothing that changes.
        Vector3[] verts = new Vector3[0];
        Vector3[] norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        Color[] cols = new Color[0];
        int[][] subMeshes = { new int[0] };
        internal Bounds bounds;

        public Mesh() { }

        public IndexFormat indexFormat { get; set; }
        public bool isReadable => true;

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set { verts = (Vector3[])value.Clone(); RecalculateBounds(); }
        }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = (Color[])value.Clone(); }

        public int subMeshCount
        {
            get => subMeshes.Length;
            set
            {
                var next = new int[Math.Max(1, value)][];
                for (int i = 0; i < next.Length; i++) next[i] = i < subMeshes.Length ? subMeshes[i] : new int[0];
                subMeshes = next;
            }
        }

        // All sub-meshes' triangles, one after another; setting them leaves a single sub-mesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set { subMeshes = new[] { (int[])value.Clone() }; }
        }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        public void SetColors(List<Color> inColors) { cols = inColors.ToArray(); }
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) this.uvs = uvs.ToArray(); }
        public void SetTriangles(List<int> triangles, int submesh) { SetTriangles(triangles.ToArray(), submesh); }
        public void SetTriangles(int[] triangles, int submesh)
        {
            var next = (int[][])subMeshes.Clone();
            next[submesh] = (int[])triangles.Clone();
            subMeshes = next;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex's normal: the normalised sum of the normals of the triangles that use it.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subMeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var face = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] = n[s[i]] + face; n[s[i + 1]] = n[s[i + 1]] + face; n[s[i + 2]] = n[s[i + 2]] + face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        // Tangents only serve shading, which the stand-in does not do.
        public void RecalculateTangents() { }

        // Appends every instance's vertices (moved by its matrix when useMatrices), uvs, colours and triangles; with
        // mergeSubMeshes all triangles form one sub-mesh, otherwise each source sub-mesh becomes one.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var v = new List<Vector3>(); var nr = new List<Vector3>(); var u = new List<Vector2>(); var c = new List<Color>();
            var subs = new List<List<int>>();
            bool anyColours = false;
            foreach (var ci in combine) if (ci.m != null && ci.m.cols.Length > 0) anyColours = true;
            foreach (var ci in combine)
            {
                var m = ci.m;
                if (m == null) continue;
                int start = v.Count;
                foreach (var p in m.verts) v.Add(useMatrices ? ci.t.MultiplyPoint3x4(p) : p);
                for (int i = 0; i < m.verts.Length; i++)
                {
                    nr.Add(i < m.norms.Length ? (useMatrices ? ci.t.MultiplyVector(m.norms[i]).normalized : m.norms[i]) : Vector3.zero);
                    u.Add(i < m.uvs.Length ? m.uvs[i] : Vector2.zero);
                    if (anyColours) c.Add(i < m.cols.Length ? m.cols[i] : new Color(1f, 1f, 1f, 1f));
                }
                foreach (var s in m.subMeshes)
                {
                    if (!mergeSubMeshes || subs.Count == 0) subs.Add(new List<int>());
                    var target = subs[subs.Count - 1];
                    foreach (int index in s) target.Add(start + index);
                }
            }
            verts = v.ToArray(); norms = nr.ToArray(); uvs = u.ToArray(); cols = c.ToArray();
            subMeshes = subs.Count == 0 ? new[] { new int[0] } : subs.ConvertAll(s => s.ToArray()).ToArray();
            RecalculateBounds();
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh mesh;
        public Mesh sharedMesh { get => mesh; set => mesh = value; }
    }
}
