// Part of the Unity stand-in (stubs/UnityEngine): GameObject (components, activity, layer, tag, primitives) and PrimitiveType.
// Written from Unity's documented behaviour.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    /// <summary>
    /// Unity's PrimitiveType also has Cylinder (2) and Plane (4); this stub leaves them out, so
    /// only these four shapes can be created.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cube = 3, Quad = 5 }

    public sealed class GameObject : Object {
        internal static readonly List<GameObject> sceneObjects = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true, inScene;
        internal int layerValue;
        /// <summary>
        /// Unity's GameObject exposes this value as the tag property and offers CompareTag; this
        /// stub's class declares neither, so the value has no public accessor here.
        /// </summary>
        internal string tagValue = "Untagged";
        readonly Transform transformComponent;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true) { foreach (var t in components) AddComponent(t); }
        // inScene false: a prefab template (Resources) or a clone being built; not updated, not found, no Awake.
        internal GameObject(string name, bool inScene) {
            this.name = name;
            transformComponent = new Transform();
            transformComponent.owner = this;
            components.Add(transformComponent);
            if (inScene) { this.inScene = true; sceneObjects.Add(this); }
        }

        public Transform transform => transformComponent;
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => inScene && ActiveChain;
        internal bool ActiveChain => activeSelfFlag && (transformComponent.parentTransform == null || transformComponent.parentTransform.owner.ActiveChain);
        public int layer { get => layerValue; set => layerValue = value; }

        public void SetActive(bool value) {
            if (activeSelfFlag == value) return;
            activeSelfFlag = value;
            StandInPlayer.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        internal Component AddComponent(Type type) {
            var c = CreateComponent(type);
            if (inScene) { StandInPlayer.Register(c); StandInPlayer.Refresh(this); }
            return c;
        }
        internal Component CreateComponent(Type type) {
            if (type == typeof(Transform)) return transformComponent;
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() {
            foreach (var c in components) if (!c.destroyed && c is T t) return t;
            return default;
        }
        internal T[] GetComponentsOf<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found) {
            if (go.destroyed || !includeInactive && !go.ActiveChain) return;
            foreach (var c in go.components) if (!c.destroyed && c is T t) found.Add(t);
            foreach (var child in go.transformComponent.children) Collect(child.owner, includeInactive, found);
        }

        // The object and its children join the scene: registered for the loop, then Awake/OnEnable where active.
        internal void MarkInScene(bool refresh) {
            if (!inScene) { inScene = true; sceneObjects.Add(this); foreach (var c in components) StandInPlayer.Register(c); }
            foreach (var child in transformComponent.children) child.owner.MarkInScene(false);
            if (refresh) StandInPlayer.Refresh(this);
        }

        static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        public static GameObject CreatePrimitive(PrimitiveType type) {
            var go = new GameObject(type.ToString());
            if (!primitiveMeshes.TryGetValue(type, out var mesh)) primitiveMeshes[type] = mesh = PrimitiveMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            // Unity gives each primitive a typed collider (SphereCollider, CapsuleCollider,
            // BoxCollider, and MeshCollider for Quad); this stub adds the plain Collider type
            // instead.
            go.AddComponent(typeof(Collider));
            return go;
        }

        // Unity's sizes: a unit cube, a unit quad in the XY plane facing -Z, a sphere of diameter 1, a capsule 2 high and 1 wide.
        static Mesh PrimitiveMesh(PrimitiveType type) {
            var v = new List<Vector3>(); var tri = new List<int>();
            if (type == PrimitiveType.Quad) {
                v.AddRange(new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0) });
                tri.AddRange(new[] { 0, 3, 1, 3, 0, 2 });
            } else if (type == PrimitiveType.Cube) {
                Vector3[] n = { Vector3.right, -Vector3.right, Vector3.up, -Vector3.up, Vector3.forward, -Vector3.forward };
                foreach (var f in n) {
                    Vector3 a = Mathf.Abs(f.y) > .5f ? Vector3.forward : Vector3.up, b = Vector3.Cross(f, a);
                    int s = v.Count;
                    v.Add((f - a - b) * .5f); v.Add((f - a + b) * .5f); v.Add((f + a + b) * .5f); v.Add((f + a - b) * .5f);
                    tri.AddRange(new[] { s, s + 2, s + 1, s, s + 3, s + 2 });
                }
            } else {
                const int rings = 12, segments = 24;
                var rows = new List<(float polar, float y)>();
                for (int r = 0; r <= rings; r++) {
                    float polar = Mathf.PI * r / rings;
                    if (type == PrimitiveType.Capsule && r == rings / 2) { rows.Add((polar, .5f)); rows.Add((polar, -.5f)); }
                    else rows.Add((polar, type != PrimitiveType.Capsule ? 0f : r < rings / 2 ? .5f : -.5f));
                }
                for (int r = 0; r < rows.Count; r++) {
                    float y = .5f * Mathf.Cos(rows[r].polar) + rows[r].y, radius = .5f * Mathf.Sin(rows[r].polar);
                    for (int s = 0; s <= segments; s++) {
                        float az = 2 * Mathf.PI * s / segments;
                        v.Add(new Vector3(radius * Mathf.Cos(az), y, radius * Mathf.Sin(az)));
                        if (r < rows.Count - 1 && s < segments) { int i = r * (segments + 1) + s, j = i + segments + 1; tri.AddRange(new[] { i, i + 1, j, j, i + 1, j + 1 }); }
                    }
                }
            }
            var mesh = new Mesh();
            mesh.name = type.ToString();
            mesh.SetVertices(v);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
