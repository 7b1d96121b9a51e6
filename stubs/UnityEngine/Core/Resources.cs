// Part of the Unity stand-in (stubs/UnityEngine): Resources, loading the game's assets from
// <Application.dataPath>/Resources/<path>.<ext>: text files as TextAsset, .png as Texture2D, a prefab from its plain
// description <path>.prefab.json, and for other art a blank placeholder of the asked type when <path>.placeholder (or a
// real file of that name) exists; else null. The same path and type give the same object, as in Unity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine {
    public sealed class Resources {
        static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();

        static string Root => Path.Combine(Application.dataPath, "Resources");

        public static T Load<T>(string path) where T : Object {
            if (loaded.TryGetValue((path, typeof(T)), out var cached) && cached) return (T)cached;
            var asset = Find(path, typeof(T));
            if (asset != null) { asset.name = Path.GetFileName(path); loaded[(path, typeof(T))] = asset; }
            return (T)asset;
        }

        static Object Find(string path, Type type) {
            string file = Path.Combine(Root, path.Replace('/', Path.DirectorySeparatorChar));
            string Existing(params string[] extensions) => extensions.Select(e => file + e).FirstOrDefault(File.Exists);
            if (type == typeof(TextAsset) || type == typeof(Object)) {
                string text = Existing(".json", ".txt", ".bytes");
                if (text != null) return new TextAsset(Path.GetFileName(path), File.ReadAllBytes(text));
                if (type == typeof(TextAsset)) return null;
            }
            if (type == typeof(GameObject)) {
                string prefab = Existing(".prefab.json");
                return prefab == null ? null : Prefab(JsonDocument.Parse(File.ReadAllText(prefab)).RootElement);
            }
            if (type == typeof(Texture2D) || type == typeof(Texture)) {
                string png = Existing(".png");
                if (png != null) { var tex = new Texture2D(2, 2); ImageConversion.LoadImage(tex, File.ReadAllBytes(png)); return tex; }
            }
            string dir = Path.GetDirectoryName(file);
            bool exists = File.Exists(file + ".placeholder") || Directory.Exists(dir) && Directory.EnumerateFiles(dir, Path.GetFileName(file) + ".*").Any();
            return exists ? Placeholder(type) : null;
        }

        // A blank object of the asked art type (nothing is drawn, so it needs no content).
        static Object Placeholder(Type type) {
            if (type == typeof(Texture2D) || type == typeof(Texture)) return new Texture2D(2, 2);
            if (type == typeof(Material)) return new Material((Shader)Placeholder(typeof(Shader)));
            if (type == typeof(AudioClip)) return AudioClip.Create("placeholder", 1, 1, 44100, false);
            if (type == typeof(Object) || type.IsAbstract) return null;
            return (Object)Object.NewInstance(type);
        }

        // A prefab template from {"name":..,"components":[type names],"children":[...]}: outside the scene, as a prefab
        // asset is; the game Instantiates it.
        static GameObject Prefab(JsonElement e) {
            var go = new GameObject(e.TryGetProperty("name", out var n) ? n.GetString() : "Prefab", false);
            if (e.TryGetProperty("components", out var cs))
                foreach (var c in cs.EnumerateArray()) {
                    Type t = StandInPlayer.FindType(c.GetString());
                    if (t == null || !typeof(Component).IsAssignableFrom(t)) throw new InvalidDataException("Unknown component in prefab description: " + c.GetString());
                    go.CreateComponent(t);
                }
            if (e.TryGetProperty("children", out var children))
                foreach (var c in children.EnumerateArray()) Prefab(c).transform.AttachTo(go.transform);
            return go;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object {
            if (loaded.TryGetValue((path, typeof(T)), out var cached) && cached) return (T)cached;
            var asset = Placeholder(typeof(T));
            if (asset != null) { asset.name = Path.GetFileNameWithoutExtension(path); loaded[(path, typeof(T))] = asset; }
            return (T)asset;
        }
        public static void UnloadAsset(Object assetToUnload) { }
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { done = true };
    }
}
