// Part of the Unity stand-in (stubs/UnityEngine): TextMesh, 3D text. Nothing is drawn: it holds its text and looks; the
// GUI stand-in's `screen` lists the texts of active TextMeshes. Its renderer's bounds are the text's box, estimated from
// the text's lines and characters (a line is fontSize x characterSize / 10 high, a character about half as wide).
using System;

namespace UnityEngine
{
    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }

    public sealed class TextMesh : Component
    {
        string value = "";
        Font typeface;
        FontStyle style;
        TextAlignment align;
        TextAnchor anchorPoint = TextAnchor.UpperLeft;
        float size = 1f;
        int points;
        Color tint = new Color(1f, 1f, 1f, 1f);

        // A TextMesh is drawn by a MeshRenderer on its object (Unity adds one with it): made when the text is first set up.
        void EnsureRenderer() { if (gameObject != null && GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>(); }

        public string text { get => value; set { this.value = value ?? ""; EnsureRenderer(); } }
        public Color color { get => tint; set { tint = value; EnsureRenderer(); } }
        public Font font { get => typeface; set { typeface = value; EnsureRenderer(); } }
        public FontStyle fontStyle { get => style; set { style = value; EnsureRenderer(); } }
        public TextAlignment alignment { get => align; set { align = value; EnsureRenderer(); } }
        public TextAnchor anchor { get => anchorPoint; set { anchorPoint = value; EnsureRenderer(); } }
        public float characterSize { get => size; set { size = value; EnsureRenderer(); } }
        public int fontSize { get => points; set { points = value; EnsureRenderer(); } }

        // The text's box in local space, placed by the anchor (the anchor point is at the object's origin).
        internal Bounds Box()
        {
            var lines = value.Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            float line = (points == 0 ? 13 : points) * size / 10f, w = longest * line * .5f, h = lines.Length * line;
            int column = (int)anchorPoint % 3, row = (int)anchorPoint / 3;
            var centre = new Vector3(w * (.5f - column * .5f), h * (row * .5f - .5f), 0f);
            return new Bounds(centre, new Vector3(w, h, 0f));
        }
    }
}
