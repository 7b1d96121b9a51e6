// Part of the Unity stand-in (stubs/UnityEngine): renderers. Nothing is drawn; a renderer holds its materials, property
// blocks and shadow settings, and its bounds follow its mesh (or line, or text) and its transform.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        bool on = true, instanced;
        Material[] materials = new Material[0];
        // Property blocks by material index (-1: the whole renderer); replaced, never changed in place.
        Dictionary<int, Dictionary<string, object>> blocks = new Dictionary<int, Dictionary<string, object>>();

        public bool enabled { get => on; set => on = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                var next = materials.Length > 0 ? (Material[])materials.Clone() : new Material[1];
                next[0] = value;
                materials = next; instanced = false;
            }
        }

        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set { materials = (Material[])value.Clone(); instanced = false; } }

        // This renderer's own copy of its first material, made on first use (as Unity's Renderer.material does).
        public Material material
        {
            get
            {
                if (!instanced && sharedMaterial != null)
                {
                    var source = sharedMaterial;
                    sharedMaterial = new Material(source) { name = source.name + " (Instance)" };
                    instanced = true;
                }
                return sharedMaterial;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            var next = new Dictionary<int, Dictionary<string, object>>(blocks);
            if (properties == null) next.Remove(materialIndex);
            else next[materialIndex] = new Dictionary<string, object>(properties.values);
            blocks = next;
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.values.Clear();
            if (blocks.TryGetValue(materialIndex, out var values)) foreach (var pair in values) properties.values[pair.Key] = pair.Value;
        }

        // The box of what this renderer shows, in its object's local space (world space when `world`).
        internal virtual Bounds Box(out bool world)
        {
            world = false;
            var filter = GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null) return filter.sharedMesh.bounds;
            var text = GetComponent<TextMesh>();
            if (text != null) return text.Box();
            return new Bounds(Vector3.zero, Vector3.zero);
        }

        public Bounds localBounds => Box(out _);

        // The world-space box holding the local box's eight corners under the object's transform.
        public Bounds bounds
        {
            get
            {
                var local = Box(out bool world);
                if (world) return local;
                Vector3 min = local.min, max = local.max;
                var result = new Bounds(transform.TransformPoint(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    result.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
                return result;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
        // No skinning runs, so the posed mesh is the object's mesh as it is.
        public void BakeMesh(Mesh mesh)
        {
            var source = GetComponent<MeshFilter>()?.sharedMesh;
            if (source == null) { mesh.vertices = new Vector3[0]; mesh.triangles = new int[0]; return; }
            mesh.vertices = source.vertices; mesh.uv = source.uv; mesh.colors = source.colors; mesh.triangles = source.triangles;
            mesh.RecalculateNormals();
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];

        public Color startColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public Color endColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;

        public int positionCount
        {
            get => points.Length;
            set { var next = new Vector3[System.Math.Max(0, value)]; System.Array.Copy(points, next, System.Math.Min(points.Length, next.Length)); points = next; }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) return;
            var next = (Vector3[])points.Clone(); next[index] = position; points = next;
        }

        // Sets the first positionCount positions (positionCount is set first, as in Unity).
        public void SetPositions(Vector3[] positions)
        {
            var next = (Vector3[])points.Clone();
            System.Array.Copy(positions, next, System.Math.Min(positions.Length, next.Length));
            points = next;
        }

        internal override Bounds Box(out bool world)
        {
            world = useWorldSpace;
            if (points.Length == 0) return new Bounds(world ? transform.position : Vector3.zero, Vector3.zero);
            var b = new Bounds(points[0], Vector3.zero);
            foreach (var p in points) b.Encapsulate(p);
            return b;
        }
    }
}
