// Part of the Unity stand-in (stubs/UnityEngine): shaders, materials and property blocks. Nothing is drawn: they hold
// the names and values the game gives them, so that the game can read them back.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal static readonly Dictionary<string, float> globals = new Dictionary<string, float>();

        internal Shader() { }

        // Every shader name is known to the stand-in: Find returns the one shader of that name.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Unity returns null for a name with no matching shader. Here a name asked for the
            // first time gets a new Shader, so a null check after Find never fires.
            if (!found.TryGetValue(name, out var shader) || shader == null) found[name] = shader = new Shader { name = name };
            return shader;
        }

        /// <summary>
        /// This is always true here. In Unity it reports whether the shader can run on the current
        /// graphics hardware.
        /// </summary>
        public bool isSupported => true;
        public static void SetGlobalFloat(string name, float value) { globals[name] = value; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values;
        readonly HashSet<string> keywords;

        internal Material() { values = new Dictionary<string, object>(); keywords = new HashSet<string>(); }
        public Material(Shader shader) : this() { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }
        public Color color { get => values.TryGetValue("_Color", out var v) ? (Color)v : new Color(1f, 1f, 1f, 1f); set => values["_Color"] = value; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => values["_MainTex"] = value; }
        public Vector2 mainTextureOffset { set => values["_MainTex_ST.offset"] = value; }
        public Vector2 mainTextureScale { set => values["_MainTex_ST.scale"] = value; }

        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void SetColor(string name, Color value) { values[name] = value; }
        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetInt(string name, int value) { values[name] = (float)value; }
        public void SetTexture(string name, Texture value) { values[name] = value; }
        public void SetVector(string name, Vector4 value) { values[name] = value; }
        public void SetVectorArray(string name, Vector4[] values) { this.values[name] = values.Clone(); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) { values[name] = value; }
        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetTexture(string name, Texture value) { values[name] = value; }
    }
}
