// Part of the Unity stand-in (stubs/UnityEngine): GUI, Unity's immediate-mode controls. Nothing is rendered: each control
// answers the current Event as Unity's does (a button is true when the mouse is released over the control that took the press,
// a toggle flips, a text field takes the keys while it has the keyboard focus, a slider follows the mouse, a scroll view
// offsets and clips its content and takes the wheel), and in the Repaint pass every drawn control is recorded with its rect
// in screen space (after GUI.matrix, groups and scroll views) for the text screen (StandInInput).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public class GUI
    {
        internal sealed class Drawn { public string kind, text, tooltip, note; public Rect rect; public bool enabled; }
        sealed class Area { public Vector2 offset; public Rect? clip; public int id; public Rect position, view; public Vector2 scroll; }

        static Matrix4x4 guiMatrix = Matrix4x4.identity, inverse = Matrix4x4.identity;
        static GUISkin defaultSkin;
        static int nextId;
        static Vector2 offset;          // groups and scroll views: where local (0,0) sits, before GUI.matrix
        static Rect? clip;              // the visible area of the innermost group/scroll view, before GUI.matrix
        static readonly Stack<Area> areas = new Stack<Area>();
        static readonly Dictionary<int, Vector2> wheelScroll = new Dictionary<int, Vector2>();
        internal static List<Drawn> drawn; // the controls of the Repaint pass being recorded, null outside it

        public static Matrix4x4 matrix { get { return guiMatrix; } set { guiMatrix = value; inverse = value.inverse; } }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get { return defaultSkin ?? (defaultSkin = new GUISkin()); } }

        // An OnGUI call begins (Event.current was set): GUI state back to its defaults; control ids counted from the start
        // when the event is a new one.
        internal static void BeginPass(bool newEvent)
        {
            if (newEvent) nextId = 0;
            areas.Clear(); offset = Vector2.zero; clip = null;
            matrix = Matrix4x4.identity; color = Color.white; backgroundColor = Color.white; enabled = true;
        }

        internal static Vector2 ScreenToLocal(Vector2 screen)
        {
            Vector3 p = inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0f));
            return new Vector2(p.x - offset.x, p.y - offset.y);
        }

        // Is the event's mouse over r (and inside the visible area of the enclosing groups)?
        static bool Hit(Event e, Rect r)
        {
            Vector2 p = e.mousePosition;
            return r.Contains(p) && (clip == null || clip.Value.Contains(p + offset));
        }

        static Rect? Intersect(Rect? a, Rect b)
        {
            if (a == null) return b;
            Rect r = a.Value;
            return Rect.MinMaxRect(Math.Max(r.xMin, b.xMin), Math.Max(r.yMin, b.yMin), Math.Max(Math.Max(r.xMin, b.xMin), Math.Min(r.xMax, b.xMax)), Math.Max(Math.Max(r.yMin, b.yMin), Math.Min(r.yMax, b.yMax)));
        }

        static void Record(string kind, string text, Rect r, string note = null, string tooltip = "")
        {
            if (drawn == null) return;
            Rect area = new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height);
            if (clip != null) { area = Intersect(clip, area).Value; if (area.width <= 0 || area.height <= 0) return; }
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (var c in new[] { new Vector3(area.xMin, area.yMin, 0), new Vector3(area.xMax, area.yMin, 0), new Vector3(area.xMin, area.yMax, 0), new Vector3(area.xMax, area.yMax, 0) })
            {
                Vector3 s = guiMatrix.MultiplyPoint3x4(c);
                x0 = Math.Min(x0, s.x); y0 = Math.Min(y0, s.y); x1 = Math.Max(x1, s.x); y1 = Math.Max(y1, s.y);
            }
            drawn.Add(new Drawn { kind = kind, text = text ?? "", tooltip = tooltip ?? "", note = note, rect = Rect.MinMaxRect(x0, y0, x1, y1), enabled = enabled });
        }

        // The press-and-release of a clickable control: true when the mouse goes up over the control that took the press.
        static bool Press(Rect r, int id)
        {
            var e = Event.current;
            if (e == null || !enabled) return false;
            switch (e.type)
            {
                case EventType.MouseDown: if (Hit(e, r)) { GUIUtility.hotControl = id; e.Use(); } break;
                case EventType.MouseDrag: if (GUIUtility.hotControl == id) e.Use(); break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) break;
                    GUIUtility.hotControl = 0; e.Use();
                    return Hit(e, r);
            }
            return false;
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            bool clicked = Press(position, ++nextId);
            Record("Button", style.Plain(content?.text), position, null, content?.tooltip);
            return clicked;
        }
        public static bool Button(Rect position, string text, GUIStyle style) { return Button(position, new GUIContent(text), style); }

        public static bool Toggle(Rect position, bool value, string text)
        {
            if (Press(position, ++nextId)) value = !value;
            Record("Toggle", text, position, value ? "on" : "off");
            return value;
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style) { Record("Label", style.Plain(content?.text), position); }
        public static void Label(Rect position, string text, GUIStyle style) { Record("Label", style.Plain(text), position); }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { Record("Box", style.Plain(content?.text), position); }
        public static void Box(Rect position, string text, GUIStyle style) { Record("Box", style.Plain(text), position); }

        public static void DrawTexture(Rect position, Texture image) { DrawTexture(position, image, ScaleMode.StretchToFill, true); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { DrawTexture(position, image, scaleMode, true); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (image != null) Record("DrawTexture", image.name, position);
        }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { DrawTexture(position, image); }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { DrawTexture(position, image); }

        public static string TextField(Rect position, string text) { return EditText(position, text, -1, false, '\0'); }
        public static string TextField(Rect position, string text, int maxLength) { return EditText(position, text, maxLength, false, '\0'); }
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) { return EditText(position, text, maxLength, false, '\0'); }
        public static string TextArea(Rect position, string text) { return EditText(position, text, -1, true, '\0'); }
        public static string PasswordField(Rect position, string password, char maskChar) { return EditText(position, password, -1, false, maskChar); }

        // A text field: a click gives it the keyboard focus; while focused, typed characters are added (up to maxLength),
        // Backspace removes the last one, Return starts a new line in a text area.
        static string EditText(Rect position, string text, int maxLength, bool multiline, char mask)
        {
            text = text ?? "";
            int id = ++nextId;
            var e = Event.current;
            if (e != null && enabled)
                switch (e.type)
                {
                    case EventType.MouseDown: if (Hit(e, position)) { GUIUtility.keyboardControl = id; GUIUtility.hotControl = id; e.Use(); } break;
                    case EventType.MouseDrag: if (GUIUtility.hotControl == id) e.Use(); break;
                    case EventType.MouseUp: if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); } break;
                    case EventType.KeyDown:
                        if (GUIUtility.keyboardControl != id) break;
                        char c = e.character;
                        if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                        else if (c == '\n' || e.keyCode == KeyCode.Return) { if (multiline) { text += "\n"; e.Use(); } }
                        else if (c >= ' ') { if (maxLength < 0 || text.Length < maxLength) text += c; e.Use(); }
                        break;
                }
            Record(multiline ? "TextArea" : mask != '\0' ? "PasswordField" : "TextField", mask != '\0' ? new string(mask, text.Length) : text, position,
                GUIUtility.keyboardControl == id ? "focused" : null);
            return text;
        }

        // A slider: a press on it or a drag started on it sets the value from the mouse's place along it.
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            int id = ++nextId;
            var e = Event.current;
            if (e != null && enabled)
            {
                bool start = e.type == EventType.MouseDown && Hit(e, position), hot = GUIUtility.hotControl == id;
                if (start || hot && e.type == EventType.MouseDrag)
                {
                    float t = position.width > 0 ? Mathf.Clamp01((e.mousePosition.x - position.x) / position.width) : 0f;
                    value = leftValue + t * (rightValue - leftValue);
                    GUIUtility.hotControl = id; e.Use();
                }
                else if (hot && e.type == EventType.MouseUp) { GUIUtility.hotControl = 0; e.Use(); }
            }
            Record("HorizontalSlider", value.ToString("0.###", CultureInfo.InvariantCulture), position);
            return value;
        }

        public static void BeginGroup(Rect position)
        {
            areas.Push(new Area { offset = offset, clip = clip });
            offset = new Vector2(offset.x + position.x, offset.y + position.y);
            clip = Intersect(clip, new Rect(offset.x, offset.y, position.width, position.height));
        }
        public static void EndGroup() { if (areas.Count > 0) { var a = areas.Pop(); offset = a.offset; clip = a.clip; } }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { return BeginScrollView(position, scrollPosition, viewRect, false, false); }
        // The content (viewRect) shows through position, moved by scrollPosition; the wheel over it scrolls it (EndScrollView
        // takes the wheel event, the new position is returned from the next pass's BeginScrollView, as in Unity).
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            int id = ++nextId;
            if (wheelScroll.TryGetValue(id, out var wheeled)) { scrollPosition = wheeled; wheelScroll.Remove(id); }
            scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x, 0, Math.Max(0, viewRect.width - position.width)), Mathf.Clamp(scrollPosition.y, 0, Math.Max(0, viewRect.height - position.height)));
            areas.Push(new Area { offset = offset, clip = clip, id = id, position = position, view = viewRect, scroll = scrollPosition });
            clip = Intersect(clip, new Rect(offset.x + position.x, offset.y + position.y, position.width, position.height));
            offset = new Vector2(offset.x + position.x - scrollPosition.x - viewRect.x, offset.y + position.y - scrollPosition.y - viewRect.y);
            return scrollPosition;
        }
        public static void EndScrollView()
        {
            if (areas.Count == 0) return;
            var a = areas.Pop(); offset = a.offset; clip = a.clip;
            var e = Event.current;
            if (a.id == 0 || e == null || e.type != EventType.ScrollWheel || !enabled || !Hit(e, a.position)) return;
            var s = new Vector2(Mathf.Clamp(a.scroll.x + e.delta.x * 20, 0, Math.Max(0, a.view.width - a.position.width)),
                                Mathf.Clamp(a.scroll.y + e.delta.y * 20, 0, Math.Max(0, a.view.height - a.position.height)));
            if (s.x != a.scroll.x || s.y != a.scroll.y) { wheelScroll[a.id] = s; e.Use(); }
        }
    }
}
