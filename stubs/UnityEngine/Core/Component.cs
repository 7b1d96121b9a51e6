// Part of the Unity stand-in (stubs/UnityEngine): Component, Behaviour and MonoBehaviour (coroutines). Their lifecycle
// messages (Awake, OnEnable, Start, Update...) are called by StandInPlayer. Written from Unity's documented behaviour.
using System;
using System.Collections;
using System.Linq;

namespace UnityEngine {
    public class Component : Object {
        internal GameObject owner;
        internal bool awoken, enabledState, started; // lifecycle state kept by StandInPlayer

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        internal override string GetName() => owner.name;
        internal override void SetName(string value) => owner.name = value;
        /// <summary>
        /// Any string is stored as the tag in this stub, unlike Unity, which throws a
        /// UnityException when the tag is not defined in the project's tag list.
        /// </summary>
        public string tag { get => owner.tagValue; set => owner.tagValue = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponentsOf<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentsInChildren<T>(false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component {
        internal bool enabledFlag = true;
        public bool enabled {
            get => enabledFlag;
            set { if (enabledFlag == value) return; enabledFlag = value; if (owner.inScene) StandInPlayer.Refresh(this); }
        }
    }

    public class MonoBehaviour : Behaviour {
        // Runs the routine to its first yield now; the loop resumes it (see StandInPlayer). Null on an inactive object, as in Unity.
        public Coroutine StartCoroutine(IEnumerator routine) {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (!owner.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!"); return null; }
            var co = new Coroutine(this, routine);
            StandInPlayer.coroutines.Add(co);
            StandInPlayer.Step(co);
            return co;
        }
        public void StopAllCoroutines() { foreach (var co in StandInPlayer.coroutines) if (co.owner == this) co.done = true; }
    }
}
