// Part of the Unity stand-in (stubs/UnityEngine): Object, the base of every engine object (name, identity, destruction,
// Instantiate as a deep copy, finding objects), plus ScriptableObject and TextAsset. Written from Unity's documented behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine {
    public class Object {
        static int nextId;
        int instanceId = Interlocked.Increment(ref nextId);
        string objectName = "";
        internal bool destroyed;

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value ?? "";

        public int GetInstanceID() => instanceId;
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object x, Object y) {
            if ((object)x == null || (object)y == null) return !Alive(x) && !Alive(y);
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => Alive(exists);

        // Destroy: the object goes at the end of the frame (after OnGUI), as in Unity.
        public static void Destroy(Object obj) { if (Alive(obj)) StandInPlayer.QueueDestroy(obj); }
        public static void DontDestroyOnLoad(Object target) { } // one scene only: nothing is ever unloaded

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        // Active scene objects of type T (GameObjects, components), in creation order (the GUI stand-in reads TextMeshes this way).
        public static T[] FindObjectsOfType<T>() where T : Object {
            var found = new List<T>();
            foreach (var go in GameObject.sceneObjects.ToArray()) {
                if (go.destroyed || !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components) if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            if (original is GameObject go) return (T)(Object)CloneTree(go, parent, map);
            if (original is Component c) { CloneTree(c.gameObject, parent, map); return (T)map[c]; }
            // An asset (Mesh, Material, Texture...): a copy of all its fields, arrays and lists copied, not shared.
            var copy = (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
            copy.instanceId = Interlocked.Increment(ref nextId);
            CopyFields(original, copy, original.GetType(), typeof(object), true, map);
            copy.objectName = original.objectName + "(Clone)";
            return (T)copy;
        }

        // Deep copy of a GameObject with its children and components; references into the copied hierarchy are remapped.
        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map) {
            var pairs = new List<(Component from, Component to)>();
            GameObject copy = CloneObject(source, map, pairs);
            copy.name = source.name + "(Clone)";
            foreach (var (from, to) in pairs) {
                Type stop = from is MonoBehaviour ? typeof(MonoBehaviour) : from is Behaviour ? typeof(Behaviour) : typeof(Component);
                CopyFields(from, to, from.GetType(), stop, from.GetType().Assembly == typeof(Object).Assembly, map);
                if (from is Behaviour fb) ((Behaviour)to).enabledFlag = fb.enabledFlag;
            }
            var t = copy.transform;
            t.localPositionRaw = source.transform.localPositionRaw; t.localRotationRaw = source.transform.localRotationRaw; t.localScaleRaw = source.transform.localScaleRaw;
            // With a parent the clone keeps the original's local values under it; without, its world position and rotation.
            if (parent != null) t.SetParent(parent, false);
            else { t.localPositionRaw = source.transform.position; t.localRotationRaw = source.transform.rotation; }
            copy.MarkInScene(true);
            return copy;
        }

        static GameObject CloneObject(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs) {
            var copy = new GameObject(source.name, false);
            copy.activeSelfFlag = source.activeSelfFlag; copy.layerValue = source.layerValue; copy.tagValue = source.tagValue;
            map[source] = copy; map[source.transform] = copy.transform;
            foreach (var c in source.components) {
                if (c is Transform || c.destroyed) continue;
                var cc = copy.CreateComponent(c.GetType());
                map[c] = cc; pairs.Add((c, cc));
            }
            foreach (var child in source.transform.children) {
                var cg = CloneObject(child.gameObject, map, pairs);
                cg.transform.localPositionRaw = child.localPositionRaw; cg.transform.localRotationRaw = child.localRotationRaw; cg.transform.localScaleRaw = child.localScaleRaw;
                cg.transform.AttachTo(copy.transform);
            }
            return copy;
        }

        // Fields of `type` and its bases up to (not including) `stop`. Engine types: every field; game types: Unity's
        // serialized fields (public, not static/readonly/[NonSerialized]).
        static void CopyFields(object from, object to, Type type, Type stop, bool allFields, Dictionary<Object, Object> map) {
            for (Type t = type; t != null && t != stop; t = t.BaseType) {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    if (!allFields && !IsSerializedField(f)) continue;
                    if (t == typeof(Object)) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map, allFields));
                }
            }
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, bool shallowObjects) {
            switch (value) {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return value;
                case Array a: {
                    var copy = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsPrimitive) for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map, shallowObjects), i);
                    return copy;
                }
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || type.IsValueType && type.Assembly == typeof(Object).Assembly) return value;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value) list.Add(CopyValue(item, map, shallowObjects));
                return list;
            }
            if (!shallowObjects && type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type)) {
                // A nested serializable class or struct: copied by value, as Unity's serializer does.
                object copy = NewInstance(type);
                CopyFields(value, copy, type, typeof(object), false, map);
                return copy;
            }
            return value;
        }

        // Unity's serializer rules: public instance fields, not readonly or [NonSerialized], of a serializable type.
        internal static bool IsSerializedField(FieldInfo f) => f.IsPublic && !f.IsStatic && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && IsSerializableType(f.FieldType, true);
        internal static bool IsSerializableType(Type t, bool allowCollection) {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), false);
            if (t.IsGenericType) return allowCollection && t.GetGenericTypeDefinition() == typeof(List<>) && IsSerializableType(t.GetGenericArguments()[0], false);
            if (t.Assembly == typeof(Object).Assembly) return t.IsValueType;
            return t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t) && t.Assembly != typeof(object).Assembly;
        }

        // A new instance through its parameterless constructor (field initializers run), else a zeroed one.
        internal static object NewInstance(Type type) {
            if (type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(type, true);
            return RuntimeHelpers.GetUninitializedObject(type);
        }
    }

    public class ScriptableObject : Object { }

    public class TextAsset : Object {
        readonly byte[] data;
        internal TextAsset(string name, byte[] data) { this.name = name; this.data = data; }
        public string text => System.Text.Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
    }
}
