// Part of the Unity stand-in (stubs/UnityEngine): engine types the game names without drawing through them
// (Animator, Collider, Display, ScreenCapture) and the small enums that no other part of the stand-in owns.
using System.IO;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public class Animator : Behaviour { }

    public class Collider : Component { }

    // The one display of the stand-in: the 1920x1080 screen.
    public class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    public static class ScreenCapture
    {
        // Nothing is rendered, so the screenshot is a blank (black) PNG of the screen's size.
        public static void CaptureScreenshot(string filename)
        {
            var shot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            shot.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            File.WriteAllBytes(filename, shot.EncodeToPNG());
        }
    }
}
