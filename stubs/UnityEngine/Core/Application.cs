// Part of the Unity stand-in (stubs/UnityEngine): Application, Time (the real clock), Debug (log to stderr and
// Application.logMessageReceived), SystemInfo and Screen (a fixed 1920x1080 text screen).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Application {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);

        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string productName => "Rogue Racing Unity";
        // The game's release setting: the InformationalVersion of the game assembly (Assembly-CSharp).
        static string gameVersion;
        public static string version => string.IsNullOrEmpty(gameVersion) ? gameVersion = GameVersion() : gameVersion;
        static string GameVersion() {
            var game = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp");
            string v = game?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
            int plus = v.IndexOf('+');
            return plus < 0 ? v : v.Substring(0, plus);
        }
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "RogueRacing_Data");
        public static string persistentDataPath {
            get {
                string root = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                if (string.IsNullOrEmpty(root)) root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
                string path = Path.Combine(root, "ZenneVik", "Rogue Racing Unity");
                Directory.CreateDirectory(path);
                return path;
            }
        }
        public static void OpenURL(string url) { Console.Out.WriteLine("OpenURL " + url); Console.Out.Flush(); }
        public static void Quit() => Quit(0);
        // OnApplicationQuit on every behaviour, then the process ends with the code (or, for in-process tests, the loop stops).
        public static void Quit(int exitCode) => StandInPlayer.Quit(exitCode);
    }

    public class Time {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static readonly double sinceProcessStart = Math.Max(0, (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds);
        internal static float frameStart = -1, frameDelta = 1f / 60;
        internal static void NextFrame() { float now = realtimeSinceStartup; if (frameStart >= 0) frameDelta = now - frameStart; frameStart = now; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble => sinceProcessStart + clock.Elapsed.TotalSeconds;
        public static float unscaledTime => Math.Max(frameStart, 0);
        public static float unscaledDeltaTime => frameDelta;
    }

    public class Debug {
        public static void Log(object message) => Write(message, null, LogType.Log);
        public static void LogWarning(object message) => Write(message, null, LogType.Warning);
        public static void LogError(object message) => Write(message, null, LogType.Error);
        public static void LogException(Exception exception) =>
            Write(exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        static void Write(object message, string trace, LogType type) {
            string text = message?.ToString() ?? "Null";
            trace ??= new StackTrace(2, true).ToString();
            Console.Error.WriteLine((type == LogType.Log ? "" : type + ": ") + text + (type == LogType.Exception ? "\n" + trace : ""));
            Application.RaiseLog(text, trace, type);
        }
    }

    public sealed class SystemInfo {
        static string id;
        // A stable id of this machine: its machine-id (systemd/dbus), else one made from the host name.
        public static string deviceUniqueIdentifier => id ??= ReadId();
        static string ReadId() {
            foreach (var f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                try { string s = File.ReadAllText(f).Trim(); if (s.Length > 0) return s; } catch (Exception) { }
            var hash = System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
    }

    // The stand-in's screen is a fixed 1920x1080 text screen; SetResolution asks for a window mode and size the
    // virtual display has no use for.
    public sealed class Screen {
        public static int width => 1920;
        public static int height => 1080;
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { }
    }
}
