// Part of the Unity stand-in (stubs/UnityEngine): GUIStyle, GUIStyleState, GUIContent and GUISkin, the looks of IMGUI
// controls. Nothing is rendered: a style keeps its settings and measures text approximately (a character is 0.55 x fontSize
// wide, a line 1.2 x fontSize high, words wrapped within the width when wordWrap is on).
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
        public Texture2D background { get; set; }
        internal GUIStyleState Copy() { return new GUIStyleState { textColor = textColor, background = background }; }
    }

    public class GUIContent
    {
        public static GUIContent none = new GUIContent("");
        internal string text, tooltip;
        public GUIContent(string text) { this.text = text ?? ""; tooltip = ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
    }

    public sealed class GUIStyle
    {
        static GUIStyle noStyle;
        public static GUIStyle none { get { return noStyle ?? (noStyle = new GUIStyle()); } }

        GUIStyleState normalState = new GUIStyleState(), hoverState = new GUIStyleState(), activeState = new GUIStyleState(), focusedState = new GUIStyleState();
        internal RectOffset paddingOffset = new RectOffset(0, 0, 0, 0), borderOffset = new RectOffset(0, 0, 0, 0);
        internal bool wrap, rich;

        internal GUIStyle() { }
        // A copy with copies of its states (changing the copy leaves the original alone).
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normalState = other.normalState.Copy(); hoverState = other.hoverState.Copy();
            activeState = other.activeState.Copy(); focusedState = other.focusedState.Copy();
            paddingOffset = other.paddingOffset; borderOffset = other.borderOffset;
            wrap = other.wrap; rich = other.rich; fontSize = other.fontSize; fontStyle = other.fontStyle;
            alignment = other.alignment; clipping = other.clipping;
        }

        public GUIStyleState normal { get { return normalState; } set { normalState = value ?? new GUIStyleState(); } }
        public GUIStyleState hover { get { return hoverState; } }
        public GUIStyleState active { get { return activeState; } }
        public GUIStyleState focused { get { return focusedState; } }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool wordWrap { get { return wrap; } set { wrap = value; } }
        public bool richText { get { return rich; } set { rich = value; } }
        public RectOffset padding { get { return paddingOffset; } set { paddingOffset = value ?? new RectOffset(0, 0, 0, 0); } }
        public RectOffset border { get { return borderOffset; } set { borderOffset = value ?? new RectOffset(0, 0, 0, 0); } }

        float Size { get { return fontSize > 0 ? fontSize : 13; } }
        internal string Plain(string text) { return rich ? Regex.Replace(text ?? "", "<[^<>]*>", "") : text ?? ""; }

        // Width and height of the content on one line per '\n' (no wrapping), padding included.
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Plain(content?.text).Split('\n');
            int longest = 0;
            foreach (var line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * 0.55f * Size + paddingOffset.horizontal, lines.Length * 1.2f * Size + paddingOffset.vertical);
        }

        // Height of the content at this width: lines wrapped at word boundaries when wordWrap is on, padding included.
        public float CalcHeight(GUIContent content, float width)
        {
            float room = width - paddingOffset.horizontal, charWidth = 0.55f * Size;
            int lines = 0;
            foreach (var line in Plain(content?.text).Split('\n'))
            {
                if (!wrap || line.Length * charWidth <= room) { lines++; continue; }
                int perLine = Math.Max(1, (int)(room / charWidth)), used = 0;
                lines++;
                foreach (var word in line.Split(' '))
                {
                    int need = used == 0 ? word.Length : used + 1 + word.Length;
                    if (need <= perLine) { used = need; continue; }
                    if (used > 0) lines++;
                    used = word.Length;
                    while (used > perLine) { lines++; used -= perLine; }
                }
            }
            return lines * 1.2f * Size + paddingOffset.vertical;
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        internal GUISkin()
        {
            name = "GameSkin";
            box = new GUIStyle { alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4) };
            button = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
            label = new GUIStyle { wordWrap = true, padding = new RectOffset(0, 0, 3, 3) };
            textField = new GUIStyle { padding = new RectOffset(3, 3, 3, 3), clipping = TextClipping.Clip };
            textArea = new GUIStyle(textField) { wordWrap = true };
        }
        public GUIStyle box { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle textArea { get; set; }
    }

    public class GUIUtility
    {
        // The control with the keyboard focus (a text field), 0 for none; the control holding the mouse (between press and release).
        public static int keyboardControl { get; set; }
        internal static int hotControl;
    }
}
