// Part of the Unity stand-in (stubs/UnityEngine): Coroutine and the things a coroutine may yield (YieldInstruction,
// WaitForEndOfFrame, CustomYieldInstruction, WaitForSecondsRealtime, AsyncOperation). StandInPlayer resumes them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;   // what the innermost routine last yielded
        internal int yieldFrame;     // the frame it was yielded in
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // Keeps the coroutine waiting while keepWaiting is true (checked once a frame).
    public abstract class CustomYieldInstruction : IEnumerator {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    // Waits `time` seconds of real (unscaled) time, counted from the first check.
    public class WaitForSecondsRealtime : CustomYieldInstruction {
        readonly float time;
        double until = -1;
        public WaitForSecondsRealtime(float time) { this.time = time; }
        public override bool keepWaiting {
            get {
                if (until < 0) until = Time.realtimeSinceStartupAsDouble + time;
                if (Time.realtimeSinceStartupAsDouble < until) return true;
                until = -1;
                return false;
            }
        }
    }

    // An operation that finishes later; a coroutine yielding it resumes once isDone. Subclasses (the web request's
    // operation) set `done` (any thread) when they finish.
    public class AsyncOperation : YieldInstruction {
        internal volatile bool done;
        internal float progressValue;
        public bool isDone => done;
        public float progress => done ? 1f : progressValue;
    }
}
