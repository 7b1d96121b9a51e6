// Part of the Unity stand-in (stubs/UnityEngine): Event and EventType, the IMGUI event being processed. The loop
// (StandInPlayer) sets Event.current before each OnGUI pass; the events come from the typed commands (StandInInput).
// mousePosition of an event made by the stand-in reads in the current GUI space (GUI.matrix and groups undone), as Unity's.
using System;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Used = 12 }

    public sealed class Event
    {
        static Event currentEvent;
        Vector2 position;
        internal bool screenSpace; // position is in screen space (GUI space, y down): read back through GUI.matrix/groups
        internal char character;
        internal bool shiftKey, controlKey;
        KeyCode key;

        // A new event sits at the mouse, as the mouse is when it is made.
        public Event() { position = Input.guiMouse; screenSpace = true; }

        public static Event current
        {
            get { return currentEvent; }
            // Set by the loop before each OnGUI call: GUI state goes back to its defaults; a new event restarts the control ids
            // (the same event handed to the next behaviour goes on counting, so every control of a pass has its own id).
            set { GUI.BeginPass(value != currentEvent); currentEvent = value; }
        }

        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 delta { get; set; }
        public KeyCode keyCode { get { return key; } internal set { key = value; } }
        public bool shift { get { return shiftKey; } }
        public bool control { get { return controlKey; } }
        public Vector2 mousePosition
        {
            get { return screenSpace ? GUI.ScreenToLocal(position) : position; }
            set { position = value; screenSpace = false; }
        }

        // The event has been handled: later controls see EventType.Used. Repaint can't be used up (Unity ignores it too).
        public void Use() { if (type != EventType.Repaint) type = EventType.Used; }

        internal static Event Make(EventType type, int button, Vector2 screenPos)
        {
            var e = new Event { type = type, button = button };
            e.position = screenPos; e.screenSpace = true;
            e.shiftKey = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            e.controlKey = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            return e;
        }
    }
}
