// Part of the Unity stand-in (stubs/UnityEngine): StandInInput, the text screen and the typed commands. The player loop
// (StandInPlayer) hands it each command line and asks it, frame by frame, for the input events to deliver to OnGUI.
//   screen              the controls of the last frame in draw order (kind "text" (x,y,w,h) [notes] [disabled]), then the
//                       texts of the active TextMeshes, then "--- end of screen ---"
//   click X Y           left button down at (X,Y) (screen space, 1920x1080, y down), up a frame later
//   click TEXT          the same at the centre of the last-drawn enabled control whose text (or tooltip) contains TEXT
//                       (case-insensitive; an exact match is preferred)
//   rclick X Y | TEXT   the same with the right button
//   drag X1 Y1 X2 Y2    left button down at the first point, moved over a few frames, up at the second
//   rdrag X1 Y1 X2 Y2   the same with the right button (the game turns its globe and cameras so)
//   scroll N            the wheel, N notches (positive: down/towards the user, as Event.delta.y > 0)
//   key NAME            a KeyCode (Unity's name, any case) pressed, released a frame later; NAME+NAME presses them together
//   type TEXT           the characters of TEXT as KeyDown events (for the focused text field)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public static class StandInInput
    {
        static readonly Queue<Action> steps = new Queue<Action>(); // one action a frame
        static List<Event> events = new List<Event>();
        static List<GUI.Drawn> lastFrame = new List<GUI.Drawn>();

        public static bool Busy { get { return steps.Count > 0; } }

        public static void BeginFrame()
        {
            Input.NewFrame();
            if (!Input.mouseHeld[0] && !Input.mouseHeld[1] && !Input.mouseHeld[2]) GUIUtility.hotControl = 0; // no press outlives its release
            if (steps.Count > 0) steps.Dequeue()();
        }

        public static List<Event> TakeEvents() { var taken = events; events = new List<Event>(); return taken; }
        public static void BeginRepaint() { GUI.drawn = new List<GUI.Drawn>(); }
        public static void EndRepaint() { if (GUI.drawn != null) lastFrame = GUI.drawn; GUI.drawn = null; }

        public static void Command(string line)
        {
            line = (line ?? "").Trim();
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "screen": string shown = Screen(); if (shown.Length > 0) Console.Out.WriteLine(shown); Console.Out.WriteLine("--- end of screen ---"); Console.Out.Flush(); break;
                case "click": Click(rest, 0); break;
                case "rclick": Click(rest, 1); break;
                case "drag":
                case "rdrag":
                    var n = Numbers(rest);
                    if (n == null || n.Length != 4) { Say(verb + ": expected X1 Y1 X2 Y2"); break; }
                    Drag(new Vector2(n[0], n[1]), new Vector2(n[2], n[3]), verb == "drag" ? 0 : 1);
                    break;
                case "scroll":
                    if (!float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float notches)) { Say("scroll: expected a number"); break; }
                    steps.Enqueue(() =>
                    {
                        Input.scroll = new Vector2(0, -notches);
                        var e = Event.Make(EventType.ScrollWheel, 0, Input.guiMouse); e.delta = new Vector2(0, notches * 3); events.Add(e);
                    });
                    break;
                case "key": Key(rest); break;
                case "type":
                    string text = space < 0 ? "" : line.Substring(space + 1);
                    steps.Enqueue(() =>
                    {
                        foreach (char c in text)
                        {
                            var e = Event.Make(EventType.KeyDown, 0, Input.guiMouse);
                            e.character = c; e.keyCode = KeyFor(c); events.Add(e);
                        }
                    });
                    break;
                default: Say("unknown command: " + line); break;
            }
        }

        static void Say(string message) { Console.Out.WriteLine(message); Console.Out.Flush(); }

        static float[] Numbers(string text)
        {
            var parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var values = new float[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return null;
            return values;
        }

        static void MoveMouse(Vector2 to) { Input.frameMouseDelta = Input.frameMouseDelta + (to - Input.guiMouse); Input.guiMouse = to; }

        static void Press(Vector2 at, int button)
        {
            MoveMouse(at);
            Input.mouseHeld[button] = true; Input.mouseDown[button] = true;
            events.Add(Event.Make(EventType.MouseDown, button, at));
        }
        static void Release(int button)
        {
            Input.mouseHeld[button] = false; Input.mouseUp[button] = true;
            events.Add(Event.Make(EventType.MouseUp, button, Input.guiMouse));
        }

        static void Click(string target, int button)
        {
            var n = Numbers(target);
            Vector2 at;
            if (n != null && n.Length == 2) at = new Vector2(n[0], n[1]);
            else
            {
                var found = Find(target);
                if (found == null) { Say((button == 0 ? "click" : "rclick") + ": no enabled control with text \"" + target + "\""); return; }
                at = found.rect.center;
            }
            steps.Enqueue(() => Press(at, button));
            steps.Enqueue(() => Release(button));
        }

        static GUI.Drawn Find(string text)
        {
            if (text.Length == 0) return null;
            GUI.Drawn contains = null;
            for (int i = lastFrame.Count - 1; i >= 0; i--)
            {
                var d = lastFrame[i];
                if (!d.enabled) continue;
                string tip = d.tooltip;
                if (string.Equals(d.text.Trim(), text, StringComparison.OrdinalIgnoreCase) || string.Equals(tip, text, StringComparison.OrdinalIgnoreCase)) return d;
                if (contains == null && (d.text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 || tip.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)) contains = d;
            }
            return contains;
        }

        static void Drag(Vector2 from, Vector2 to, int button)
        {
            const int moves = 5;
            steps.Enqueue(() => Press(from, button));
            for (int i = 1; i <= moves; i++)
            {
                Vector2 at = Vector2.Lerp(from, to, i / (float)moves);
                steps.Enqueue(() =>
                {
                    Vector2 delta = at - Input.guiMouse;
                    MoveMouse(at);
                    var e = Event.Make(EventType.MouseDrag, button, at); e.delta = delta; events.Add(e);
                });
            }
            steps.Enqueue(() => Release(button));
        }

        static void Key(string names)
        {
            var keys = new List<KeyCode>();
            foreach (var name in names.Split('+'))
            {
                if (!Enum.TryParse(name.Trim(), true, out KeyCode key) || int.TryParse(name.Trim(), out _)) { Say("key: unknown key \"" + name.Trim() + "\""); return; }
                keys.Add(key);
            }
            steps.Enqueue(() =>
            {
                foreach (var k in keys)
                {
                    Input.held.Add(k); Input.down.Add(k);
                    var e = Event.Make(EventType.KeyDown, 0, Input.guiMouse); e.keyCode = k; events.Add(e);
                }
            });
            steps.Enqueue(() =>
            {
                foreach (var k in keys)
                {
                    Input.held.Remove(k);
                    var e = Event.Make(EventType.KeyUp, 0, Input.guiMouse); e.keyCode = k; events.Add(e);
                }
            });
        }

        static KeyCode KeyFor(char c)
        {
            if (c >= 'a' && c <= 'z') return KeyCode.A + (c - 'a');
            if (c >= 'A' && c <= 'Z') return KeyCode.A + (c - 'A');
            if (c >= '0' && c <= '9') return KeyCode.Alpha0 + (c - '0');
            return c == ' ' ? KeyCode.Space : KeyCode.None;
        }

        static string Number(float v) { return ((int)Math.Round(v)).ToString(CultureInfo.InvariantCulture); }
        static string Quote(string s) { return "\"" + s.Replace("\r", "").Replace("\n", "\\n") + "\""; }

        // The last frame's controls, one a line in draw order, then the texts of the active TextMeshes.
        public static string Screen()
        {
            var text = new StringBuilder();
            foreach (var d in lastFrame)
            {
                text.Append(d.kind).Append(' ').Append(Quote(d.text)).Append(" (").Append(Number(d.rect.x)).Append(',').Append(Number(d.rect.y))
                    .Append(',').Append(Number(d.rect.width)).Append(',').Append(Number(d.rect.height)).Append(')');
                if (d.tooltip.Length > 0) text.Append(" tooltip ").Append(Quote(d.tooltip));
                if (d.note != null) text.Append(' ').Append(d.note);
                if (!d.enabled) text.Append(" disabled");
                text.Append('\n');
            }
            foreach (var mesh in Object.FindObjectsOfType<TextMesh>())
                if (!string.IsNullOrEmpty(mesh.text)) text.Append("TextMesh ").Append(Quote(mesh.text)).Append('\n');
            return text.ToString().TrimEnd('\n');
        }
    }
}
