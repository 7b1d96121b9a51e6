// Part of the Unity stand-in (stubs/UnityEngine): JsonUtility with Unity's documented field rules: public fields (not
// static, readonly or [NonSerialized]) of [Serializable] classes and structs; primitives, strings, enums (as numbers),
// arrays and List<T> of those (not nested), nested serializable objects (never null: a default instance is written and
// read); no properties, dictionaries or polymorphism (the declared type is used); a field missing from the JSON keeps its
// initial value. The text is read and written with System.Text.Json's JsonDocument and Utf8JsonWriter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine {
    /// <summary>
    /// Unity's JsonUtility also has FromJsonOverwrite, which this stub does not provide.
    /// </summary>
    public static class JsonUtility {
        const int MaxDepth = 10; // Unity stops nesting serializable objects at depth 10

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) {
            if (obj == null) return "";
            var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })) {
                WriteObject(w, obj, obj.GetType(), 0);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        /// <summary>
        /// Unity exposes FromJson(string, Type) as a public method; here it is private, so code
        /// outside this class can only call the generic FromJson&lt;T&gt;.
        /// </summary>
        static object FromJson(string json, Type type) {
            if (string.IsNullOrEmpty(json)) return null;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc) {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                object target = Object.NewInstance(type);
                ReadObject(doc.RootElement, target, type, 0);
                return target;
            }
        }

        // The serialized fields, base class first, with their JSON names. The engine's own value types (Vector3, Color,
        // Rect...) write their instance fields, named without an "m_" prefix.
        static readonly Dictionary<Type, (FieldInfo f, string name)[]> fieldCache = new Dictionary<Type, (FieldInfo, string)[]>();
        static (FieldInfo f, string name)[] Fields(Type type) {
            lock (fieldCache) {
                if (!fieldCache.TryGetValue(type, out var fields)) fieldCache[type] = fields = new List<(FieldInfo, string)>(FindFields(type)).ToArray();
                return fields;
            }
        }
        static IEnumerable<(FieldInfo f, string name)> FindFields(Type type) {
            if (type.Assembly == typeof(Object).Assembly) {
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    yield return (f, f.Name.StartsWith("m_") ? f.Name.Substring(2) : f.Name);
                yield break;
            }
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t.Assembly != typeof(Object).Assembly; t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (Object.IsSerializedField(f)) yield return (f, f.Name);
        }

        static bool IsNested(Type t) => !t.IsPrimitive && !t.IsEnum && t != typeof(string) && !t.IsArray && !t.IsGenericType && !typeof(Object).IsAssignableFrom(t);

        static void WriteObject(Utf8JsonWriter w, object obj, Type type, int depth) {
            w.WriteStartObject();
            foreach (var (f, name) in Fields(type)) {
                if (IsNested(f.FieldType) && depth >= MaxDepth) continue;
                w.WritePropertyName(name);
                WriteValue(w, f.GetValue(obj), f.FieldType, depth);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object value, Type type, int depth) {
            if (type == typeof(string)) w.WriteStringValue((string)value ?? "");
            else if (type == typeof(bool)) w.WriteBooleanValue((bool)value);
            else if (type.IsEnum) w.WriteNumberValue(Convert.ToInt64(value));
            else if (type == typeof(float)) WriteReal(w, (float)value, ((float)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type == typeof(double)) WriteReal(w, (double)value, ((double)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type == typeof(ulong)) w.WriteNumberValue((ulong)value);
            else if (type == typeof(char)) w.WriteNumberValue((char)value);
            else if (type.IsPrimitive) w.WriteNumberValue(Convert.ToInt64(value));
            else if (typeof(Object).IsAssignableFrom(type)) {
                w.WriteStartObject(); w.WriteNumber("instanceID", value is Object o && o ? o.GetInstanceID() : 0); w.WriteEndObject();
            } else if (type.IsArray || type.IsGenericType) {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                w.WriteStartArray();
                if (value != null) foreach (var item in (IEnumerable)value) WriteValue(w, item, element, depth);
                w.WriteEndArray();
            } else WriteObject(w, value ?? Object.NewInstance(type), type, depth + 1);
        }

        static void WriteReal(Utf8JsonWriter w, double value, string text) {
            if (double.IsFinite(value)) w.WriteRawValue(text);
            else w.WriteNumberValue(0);
        }

        static void ReadObject(JsonElement e, object target, Type type, int depth) {
            foreach (var (f, name) in Fields(type)) {
                bool nested = IsNested(f.FieldType);
                if (nested && depth >= MaxDepth) continue;
                object current = f.GetValue(target);
                if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)) f.SetValue(target, ReadValue(v, f.FieldType, current, depth));
                else if (nested && current == null) f.SetValue(target, ReadValue(default, f.FieldType, null, depth));
            }
        }

        // The value of `e` as `type`; where the JSON has no usable value, `current` stays.
        static object ReadValue(JsonElement e, Type type, object current, int depth) {
            var kind = e.ValueKind;
            if (type == typeof(string)) return kind == JsonValueKind.String ? e.GetString() : kind == JsonValueKind.Number ? e.GetRawText() : current;
            if (type == typeof(bool)) return kind == JsonValueKind.True || kind == JsonValueKind.False ? e.GetBoolean() : kind == JsonValueKind.Number ? e.GetDouble() != 0 : current;
            if (type.IsEnum || type.IsPrimitive) {
                Type under = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
                if (kind == JsonValueKind.String && type.IsEnum && Enum.TryParse(type, e.GetString(), out var named)) return named;
                string raw = kind == JsonValueKind.Number ? e.GetRawText() : kind == JsonValueKind.String ? e.GetString() : null;
                if (raw == null || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return current;
                object n;
                if (under == typeof(float)) n = (float)d;
                else if (under == typeof(double)) n = d;
                else if (under == typeof(long) && long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l)) n = l;
                else if (under == typeof(ulong) && ulong.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong u)) n = u;
                else if (under == typeof(char)) n = (char)(long)d;
                else n = Convert.ChangeType(Math.Truncate(d), under, CultureInfo.InvariantCulture);
                return type.IsEnum ? Enum.ToObject(type, n) : n;
            }
            if (typeof(Object).IsAssignableFrom(type)) return current; // references to engine objects are not restored
            if (type.IsArray || type.IsGenericType) {
                if (kind != JsonValueKind.Array) return current;
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = new List<object>();
                foreach (var item in e.EnumerateArray()) items.Add(ReadValue(item, element, Default(element), depth));
                if (type.IsArray) { var a = Array.CreateInstance(element, items.Count); for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i); return a; }
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in items) list.Add(item);
                return list;
            }
            object target = current ?? Object.NewInstance(type);
            ReadObject(kind == JsonValueKind.Object ? e : default, target, type, depth + 1);
            return target;
        }

        static object Default(Type t) => t == typeof(string) ? "" : t.IsValueType ? Activator.CreateInstance(t) : IsNested(t) ? Object.NewInstance(t) : null;
    }
}
