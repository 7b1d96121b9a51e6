// Part of the Unity stand-in (stubs/UnityEngine): StandInPlayer, the player loop. It does what Unity's player does for
// the game: the [RuntimeInitializeOnLoadMethod] methods around the scene load, the lifecycle messages (Awake, OnEnable,
// Start, Update, LateUpdate, OnGUI per input event and for Repaint, OnDisable, OnDestroy, OnApplicationQuit), coroutines,
// Destroy at the end of the frame, ~60 frames a second, and the typed commands read from a TextReader (see StandInInput).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine {
    public static class StandInPlayer {
        public static bool QuitOnExit = true;
        public static int? ExitCode;

        internal static readonly List<Component> behaviours = new List<Component>(); // MonoBehaviours in the scene, creation order
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
        static Assembly gameAssembly;
        static double waitUntil;
        static int frame;
        static bool quitting;

        // The start, then frames until Application.Quit; returns the exit code.
        public static int Run(Assembly game, Action loadScene, TextReader commands) {
            Start(game, loadScene);
            if (commands != null) new Thread(() => ReadCommands(commands)) { IsBackground = true, Name = "commands" }.Start();
            while (ExitCode == null) {
                double begin = Time.realtimeSinceStartupAsDouble;
                Frame();
                double period = 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
                double rest = begin + period - Time.realtimeSinceStartupAsDouble;
                if (ExitCode == null && rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
            return ExitCode.Value;
        }

        static void ReadCommands(TextReader reader) {
            try { for (string line; (line = reader.ReadLine()) != null;) commands.Enqueue(line); }
            catch (Exception) { } // the input closed: the loop just runs on
        }

        // [RuntimeInitializeOnLoadMethod(BeforeSceneLoad)] methods, the scene, then the AfterSceneLoad ones (the default).
        // A second Start in the same process (in-process tests) begins with an empty scene: the objects of the previous one
        // are gone (without messages) and its commands, coroutines and pending destroys dropped.
        public static void Start(Assembly game, Action loadScene) {
            gameAssembly = game;
            ExitCode = null; quitting = false; waitUntil = 0;
            foreach (var go in GameObject.sceneObjects) { go.destroyed = true; foreach (var c in go.components) c.destroyed = true; }
            GameObject.sceneObjects.Clear(); behaviours.Clear(); coroutines.Clear(); pendingDestroy.Clear(); commands.Clear();
            var methods = game.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>())).Where(x => x.a != null && x.m.GetParameters().Length == 0).ToList();
            foreach (var (m, _) in methods.Where(x => x.a.loadType == RuntimeInitializeLoadType.BeforeSceneLoad)) Guard(() => m.Invoke(null, null));
            Guard(() => loadScene?.Invoke());
            foreach (var (m, _) in methods.Where(x => x.a.loadType == RuntimeInitializeLoadType.AfterSceneLoad)) Guard(() => m.Invoke(null, null));
        }

        // One frame, in Unity's order (see the contract in the file header of StandInInput for the commands).
        public static void Frame() {
            Time.NextFrame();
            TakeCommand();
            Guard(StandInInput.BeginFrame);
            foreach (var c in Live()) if (!c.started) { c.started = true; Call(c, "OnApplicationPause", false); StartBehaviour((MonoBehaviour)c); }
            foreach (var c in Live()) if (c.started) Call(c, "Update");
            RunCoroutines(false);
            foreach (var c in Live()) if (c.started) Call(c, "LateUpdate");
            List<Event> events = null;
            Guard(() => events = StandInInput.TakeEvents());
            foreach (var e in events ?? new List<Event>()) OnGUI(e);
            Guard(StandInInput.BeginRepaint);
            OnGUI(new Event { type = EventType.Repaint });
            Guard(StandInInput.EndRepaint);
            RunCoroutines(true);
            DestroyPending();
            frame++;
        }

        static void TakeCommand() {
            if (Time.realtimeSinceStartupAsDouble < waitUntil || StandInInput.Busy || !commands.TryDequeue(out string line)) return;
            string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            if (words[0] == "quit") Application.Quit();
            else if (words[0] == "wait") {
                if (words.Length == 2 && double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double s)) waitUntil = Time.realtimeSinceStartupAsDouble + s;
                else Console.Error.WriteLine("wait: expected a number of seconds");
            } else Guard(() => StandInInput.Command(line));
        }

        static IEnumerable<Component> Live() => behaviours.ToArray().Where(c => !c.destroyed && c.enabledState);

        static void OnGUI(Event e) {
            foreach (var c in Live()) {
                if (GetMessage(c.GetType(), "OnGUI") == null) continue;
                Event.current = e;
                Call(c, "OnGUI");
            }
        }

        static void StartBehaviour(MonoBehaviour b) {
            var m = GetMessage(b.GetType(), "Start");
            if (m == null) return;
            object result = null;
            Guard(() => result = m.Invoke(b, null));
            if (result is IEnumerator routine && b) b.StartCoroutine(routine);
        }

        // ---- lifecycle ----
        internal static void Register(Component c) { if (c is MonoBehaviour) behaviours.Add(c); }

        // Awake (once, when first active), OnEnable/OnDisable as the component's and its object's activity change.
        internal static void Refresh(GameObject go) {
            if (!go.inScene || go.destroyed) return;
            foreach (var c in go.components.ToArray()) Refresh(c);
            foreach (var child in go.transform.children.ToArray()) Refresh(child.owner);
        }
        internal static void Refresh(Component c) {
            var go = c.owner;
            if (c.destroyed || !go.inScene || !(c is MonoBehaviour b)) return;
            if (go.activeInHierarchy && !c.awoken) { c.awoken = true; Call(c, "Awake"); }
            bool should = !c.destroyed && go.activeInHierarchy && b.enabledFlag;
            if (should && !c.enabledState) { c.enabledState = true; Call(c, "OnEnable"); }
            else if (!should && c.enabledState) { c.enabledState = false; Call(c, "OnDisable"); }
        }

        internal static void QueueDestroy(Object obj) { if (!pendingDestroy.Contains(obj)) pendingDestroy.Add(obj); }

        static void DestroyPending() {
            var list = pendingDestroy.ToArray();
            pendingDestroy.Clear();
            foreach (var obj in list) {
                if (obj.destroyed) continue;
                if (obj is GameObject go) { DestroyTree(go); go.transform.AttachTo(null); }
                else if (obj is Transform) Debug.LogError("Can't destroy Transform component of '" + obj.name + "'.");
                else if (obj is Component c) { DestroyComponent(c); c.owner.components.Remove(c); }
                else obj.destroyed = true;
            }
        }
        static void DestroyTree(GameObject go) {
            foreach (var child in go.transform.children.ToArray()) DestroyTree(child.owner);
            foreach (var c in go.components.ToArray()) DestroyComponent(c);
            go.destroyed = true;
            GameObject.sceneObjects.Remove(go);
        }
        static void DestroyComponent(Component c) {
            if (c.destroyed) return;
            if (c.enabledState) { c.enabledState = false; Call(c, "OnDisable"); }
            if (c.awoken) Call(c, "OnDestroy");
            c.destroyed = true;
            if (c is MonoBehaviour) behaviours.Remove(c);
        }

        internal static void Quit(int code) {
            if (quitting) return;
            quitting = true;
            foreach (var c in behaviours.ToArray()) if (!c.destroyed && c.awoken) Call(c, "OnApplicationQuit");
            if (QuitOnExit) { Console.Out.Flush(); Console.Error.Flush(); Environment.Exit(code); }
            ExitCode = code;
        }

        // ---- coroutines ----
        // Resumes the coroutines whose wait is over: in the frame (after Update) or, for WaitForEndOfFrame, after Repaint.
        static void RunCoroutines(bool endOfFrame) {
            foreach (var co in coroutines.ToArray()) {
                if (co.done) continue;
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                bool ready;
                switch (co.waitingOn) {
                    case WaitForEndOfFrame _: ready = endOfFrame; break;
                    case CustomYieldInstruction wait: ready = !endOfFrame && !wait.keepWaiting; break;
                    case Coroutine other: ready = !endOfFrame && other.done; break;
                    case AsyncOperation op: ready = !endOfFrame && op.isDone; break;
                    default: ready = !endOfFrame && co.yieldFrame != frame; break;
                }
                if (ready) Step(co);
            }
            coroutines.RemoveAll(co => co.done);
        }

        // Runs the coroutine until it yields something to wait for (a nested IEnumerator runs inside it).
        internal static void Step(Coroutine co) {
            while (!co.done) {
                if (!co.owner) { co.done = true; return; }
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                if (!more) {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                object y = top.Current;
                co.waitingOn = y; co.yieldFrame = frame;
                switch (y) {
                    case CustomYieldInstruction wait: if (wait.keepWaiting) return; break;
                    case IEnumerator nested: co.stack.Push(nested); break;
                    case Coroutine other: if (!other.done) return; break;
                    case AsyncOperation op: if (!op.isDone) return; break;
                    default: return; // null, WaitForEndOfFrame or anything else: wait (a frame)
                }
            }
        }

        // ---- messages ----
        static MethodInfo GetMessage(Type type, string name, params Type[] parameters) {
            lock (messages) {
                if (messages.TryGetValue((type, name), out var m)) return m;
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, parameters, null);
                return messages[(type, name)] = m;
            }
        }

        static void Call(Component c, string name) {
            var m = GetMessage(c.GetType(), name);
            if (m != null) Guard(() => m.Invoke(c, null));
        }
        // OnApplicationPause(bool): false once as a behaviour starts, as Unity's player does; this player never pauses.
        static void Call(Component c, string name, bool argument) {
            var m = GetMessage(c.GetType(), name, typeof(bool));
            if (m != null) Guard(() => m.Invoke(c, new object[] { argument }));
        }

        // Exceptions from game code are logged and the loop goes on, as in Unity.
        static void Guard(Action action) {
            try { action(); }
            catch (TargetInvocationException e) when (e.InnerException != null) { Debug.LogException(e.InnerException); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // A type named in a prefab description: the game's (namespace ZenneVik.RogueRacing or none), else the engine's.
        internal static Type FindType(string name) {
            var game = gameAssembly ?? AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp");
            return game?.GetType("ZenneVik.RogueRacing." + name) ?? game?.GetType(name) ?? typeof(Object).Assembly.GetType("UnityEngine." + name);
        }
    }
}
