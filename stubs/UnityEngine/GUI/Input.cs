// Part of the Unity stand-in (stubs/UnityEngine): Input (the legacy input manager) and KeyCode. The state is set by the
// typed commands (StandInInput) and advanced once a frame; mousePosition is in Unity's screen space (origin bottom-left).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Unity's key codes (ASCII for the printable keys), those the game names plus what `type` and `key` need.
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308
    }

    public class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        internal static readonly bool[] mouseHeld = new bool[3], mouseDown = new bool[3], mouseUp = new bool[3];
        internal static Vector2 guiMouse = new Vector2(960, 540); // GUI screen space (y down)
        internal static Vector2 frameMouseDelta, scroll;

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        public static bool GetMouseButton(int button) { return button >= 0 && button < 3 && mouseHeld[button]; }
        public static bool GetMouseButtonDown(int button) { return button >= 0 && button < 3 && mouseDown[button]; }
        public static bool GetMouseButtonUp(int button) { return button >= 0 && button < 3 && mouseUp[button]; }
        public static Vector3 mousePosition { get { return new Vector3(guiMouse.x, Screen.height - guiMouse.y, 0f); } }
        public static Vector2 mouseScrollDelta { get { return scroll; } }

        // The mouse axes: this frame's movement in pixels times the default sensitivity (0.1), y up.
        public static float GetAxis(string axisName)
        {
            if (axisName == "Mouse X") return frameMouseDelta.x * 0.1f;
            if (axisName == "Mouse Y") return -frameMouseDelta.y * 0.1f;
            if (axisName == "Mouse ScrollWheel") return scroll.y * 0.1f;
            throw new ArgumentException("Input Axis " + axisName + " is not setup.");
        }

        internal static void NewFrame()
        {
            down.Clear();
            for (int i = 0; i < 3; i++) mouseDown[i] = mouseUp[i] = false;
            frameMouseDelta = Vector2.zero; scroll = Vector2.zero;
        }
    }
}
