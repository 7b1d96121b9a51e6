// Part of the Unity stand-in (stubs/UnityEngine): Transform, the parent/child hierarchy with local and world position,
// rotation and scale. Written from Unity's documented behaviour (world = parent's world * local translation/rotation/scale).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
    /// <summary>
    /// Keeps the parent/child tree and each node's local position, rotation and scale, and derives
    /// world values by walking up the parents, so every world read or write recomputes through all
    /// ancestors.
    /// </summary>
    public class Transform : Component, IEnumerable {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPositionRaw = Vector3.zero, localScaleRaw = Vector3.one;
        internal Quaternion localRotationRaw = Quaternion.identity;

        internal Transform() { }

        public Transform parent => parentTransform;
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform parent, bool worldPositionStays) {
            if (parent == parentTransform) return;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            AttachTo(parent);
            if (worldPositionStays) {
                position = pos; rotation = rot;
                Vector3 ps = parent == null ? Vector3.one : parent.lossyScale;
                localScaleRaw = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (parent != null && parent.owner.inScene && !owner.inScene) owner.MarkInScene(false);
            StandInPlayer.Refresh(owner);
        }
        internal void AttachTo(Transform parent) {
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;

        public bool IsChildOf(Transform parent) {
            for (var t = this; t != null; t = t.parentTransform) if (t == parent) return true;
            return false;
        }
        // A child by name, or a path of names separated by '/'.
        public Transform Find(string n) {
            Transform t = this;
            foreach (var part in n.Split('/')) {
                Transform next = null;
                foreach (var c in t.children) if (!c.destroyed && c.owner.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 localPosition { get => localPositionRaw; set => localPositionRaw = value; }
        public Quaternion localRotation { get => localRotationRaw; set => localRotationRaw = value; }
        public Vector3 localScale { get => localScaleRaw; set => localScaleRaw = value; }
        /// <summary>
        /// Read-only in this stub, unlike Unity, where localEulerAngles can also be set.
        /// </summary>
        public Vector3 localEulerAngles => localRotationRaw.eulerAngles;

        public Vector3 position {
            get => parentTransform == null ? localPositionRaw : parentTransform.TransformPoint(localPositionRaw);
            set => localPositionRaw = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation {
            get => parentTransform == null ? localRotationRaw : parentTransform.rotation * localRotationRaw;
            set => localRotationRaw = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        /// <summary>
        /// Read-only here, unlike Unity, where eulerAngles can also be set; the same holds for
        /// forward, right and up below.
        /// </summary>
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => parentTransform == null ? localScaleRaw : Vector3.Scale(parentTransform.lossyScale, localScaleRaw);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 position) {
            Vector3 p = localPositionRaw + localRotationRaw * Vector3.Scale(localScaleRaw, position);
            return parentTransform == null ? p : parentTransform.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 position) {
            Vector3 p = parentTransform == null ? position : parentTransform.InverseTransformPoint(position);
            return InverseScale(Quaternion.Inverse(localRotationRaw) * (p - localPositionRaw));
        }
        public Vector3 TransformVector(Vector3 vector) {
            Vector3 v = localRotationRaw * Vector3.Scale(localScaleRaw, vector);
            return parentTransform == null ? v : parentTransform.TransformVector(v);
        }
        public Vector3 InverseTransformVector(Vector3 vector) {
            Vector3 v = parentTransform == null ? vector : parentTransform.InverseTransformVector(vector);
            return InverseScale(Quaternion.Inverse(localRotationRaw) * v);
        }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        Vector3 InverseScale(Vector3 v) => new Vector3(Div(v.x, localScaleRaw.x), Div(v.y, localScaleRaw.y), Div(v.z, localScaleRaw.z));

        public Matrix4x4 localToWorldMatrix {
            get {
                var local = Matrix4x4.TRS(localPositionRaw, localRotationRaw, localScaleRaw);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix {
            get {
                Vector3 s = localScaleRaw;
                var local = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(Div(1, s.x), Div(1, s.y), Div(1, s.z)))
                    * Matrix4x4.Rotate(Quaternion.Inverse(localRotationRaw)) * Matrix4x4.Translate(-localPositionRaw);
                return parentTransform == null ? local : local * parentTransform.worldToLocalMatrix;
            }
        }

        public void LookAt(Transform target) => LookAt(target.position);
        public void LookAt(Vector3 worldPosition) {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d, Vector3.up);
        }
        /// <summary>
        /// relativeTo must always be passed here; Unity's Rotate defaults it to Space.Self.
        /// </summary>
        public void Rotate(Vector3 axis, float angle, Space relativeTo) {
            if (relativeTo == Space.World) rotation = Quaternion.AngleAxis(angle, axis) * rotation;
            else localRotationRaw = localRotationRaw * Quaternion.AngleAxis(angle, axis);
        }
    }
}
