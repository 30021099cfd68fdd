// Stand-in for the Unity player loop (no registry serves it): frame driver, lifecycle messages, coroutines, deferred Destroy, prefab holder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static partial class Loop
    {
        public static bool QuitRequested { get; set; }
        // Physics integration for one fixed step (set by the physics stand-in); runs after every FixedUpdate pass.
        public static Action<float> PhysicsStep;
        // Exceptions thrown by lifecycle messages and coroutines; logged and swallowed as Unity does.
        public static readonly List<Exception> Errors = new List<Exception>();

        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Component> comps = new List<Component>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<Component> pendingStart = new List<Component>();
        static readonly List<KeyValuePair<Object, float>> pendingDestroy = new List<KeyValuePair<Object, float>>();
        static bool inEndOfFrame;

        public static GameObject[] AllObjects => objects.Where(o => !o.destroyed).ToArray();

        public static void Run(float seconds)
        {
            float end = Time.unscaledTime + seconds - 1e-4f;
            while (Time.unscaledTime < end && !QuitRequested) Step();
        }

        public static bool RunUntil(Func<bool> done, float maxSeconds)
        {
            float end = Time.unscaledTime + maxSeconds - 1e-4f;
            while (!done())
            {
                if (Time.unscaledTime >= end || QuitRequested) return false;
                Step();
            }
            return true;
        }

        // Frames stepped to their end, and the wall time the last one took (the "Main Thread" profiler counter).
        public static int StepsDone { get; private set; }
        public static long LastStepNanoseconds { get; private set; }

        public static void Step()
        {
            long began = System.Diagnostics.Stopwatch.GetTimestamp();
            // Without captureFramerate, every frame advances time by exactly 1/60 s. Unity's
            // frames advance by the measured elapsed time instead.
            float dt = Time.captureFramerate > 0 ? 1f / Time.captureFramerate : 1f / 60f;
            Time.frameCount++;
            Time.frameDelta = dt;
            Time.frameTime += dt;
            Time.realClock += dt;
            while (Time.fixedClock + Time.fixedDeltaTime <= Time.frameTime + 1e-6)
            {
                Time.fixedClock += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                try
                {
                    RunStarts();
                    Pass("FixedUpdate");
                    PhysicsStep?.Invoke(Time.fixedDeltaTime);
                    ResumeRoutines(Coroutine.Wait.Fixed);
                }
                finally { Time.inFixedStep = false; }
            }
            RunStarts();
            Pass("Update");
            ResumeRoutines(Coroutine.Wait.Frame);
            Pass("LateUpdate");
            inEndOfFrame = true;
            ResumeRoutines(Coroutine.Wait.EndOfFrame);
            inEndOfFrame = false;
            ProcessDestroys();
            LastStepNanoseconds = (long)System.Diagnostics.Stopwatch.GetElapsedTime(began).TotalNanoseconds;
            StepsDone++;
        }

        // Destroys every object not marked DontDestroyOnLoad (a scene change, or a fresh world between independent runs).
        public static void DestroyScene()
        {
            foreach (GameObject go in AllObjects)
                if (!go.destroyed && go.transform.parentRef == null && !go.dontDestroyOnLoad) DestroyNow(go);
            pendingDestroy.RemoveAll(p => Object.IsNull(p.Key));
            Sweep();
        }

        internal static void Register(GameObject go) => objects.Add(go);
        internal static void RegisterComponent(Component c) => comps.Add(c);

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(Component) && t != typeof(ScriptableObject); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            methods[(type, name)] = m;
            return m;
        }

        internal static void Message(object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return;
            try
            {
                object r = m.Invoke(target, null);
                if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
        }

        static void Report(Exception e)
        {
            Errors.Add(e);
            Debug.LogException(e);
        }

        internal static void Refresh(Component c)
        {
            if (c.destroyed || c.go == null) return;
            bool active = c.go.activeInHierarchy;
            if (active && !c.awoken)
            {
                c.awoken = true;
                Message(c, "Awake");
                if (c.destroyed) return;
                active = c.go.activeInHierarchy;
            }
            bool on = active && (!(c is Behaviour b) || b.enabledFlag);
            if (on && !c.enabledCalled)
            {
                c.enabledCalled = true;
                if (!c.started) pendingStart.Add(c);
                Message(c, "OnEnable");
            }
            else if (!on && c.enabledCalled)
            {
                c.enabledCalled = false;
                Message(c, "OnDisable");
            }
            if (!active && c is MonoBehaviour mb) mb.StopAllCoroutines();
        }

        internal static void RefreshHierarchy(GameObject go)
        {
            foreach (GameObject g in Subtree(go))
                foreach (Component c in g.components.ToArray()) Refresh(c);
        }

        // go and its live descendants, depth first in sibling order.
        internal static List<GameObject> Subtree(GameObject go)
        {
            var list = new List<GameObject>();
            var stack = new Stack<Transform>();
            stack.Push(go.transform);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                list.Add(t.gameObject);
                for (int i = t.children.Count - 1; i >= 0; i--) if (!t.children[i].destroyed) stack.Push(t.children[i]);
            }
            return list;
        }

        static void RunStarts()
        {
            while (pendingStart.Count > 0)
            {
                Component[] batch = pendingStart.ToArray();
                pendingStart.Clear();
                foreach (Component c in batch)
                {
                    if (c.destroyed || c.started || !c.enabledCalled) continue;
                    c.started = true;
                    Message(c, "Start");
                }
            }
        }

        static void Pass(string name)
        {
            // Components get each message in the order they were registered. Unity's Script
            // Execution Order settings have no effect here.
            foreach (Component c in comps.ToArray())
                if (!c.destroyed && c.started && c.enabledCalled && Find(c.GetType(), name) != null) Message(c, name);
        }

        internal static void StartRoutine(Coroutine co)
        {
            Advance(co);
            if (!co.done) routines.Add(co);
        }

        static void ResumeRoutines(Coroutine.Wait stage)
        {
            foreach (Coroutine co in routines.ToArray())
            {
                if (co.done) continue;
                if (Object.IsNull(co.owner) || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                if (Time.frameCount < co.readyFrame) continue;
                bool ready;
                switch (co.wait)
                {
                    case Coroutine.Wait.Seconds: ready = stage == Coroutine.Wait.Frame && Time.time >= co.until; break;
                    case Coroutine.Wait.Routine: ready = stage == Coroutine.Wait.Frame && co.waitFor.done; break;
                    default: ready = co.wait == stage; break;
                }
                if (ready) Advance(co);
            }
            foreach (Coroutine co in routines) if (co.done) co.owner?.coroutines.Remove(co);
            routines.RemoveAll(c => c.done);
        }

        static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Report(e); co.done = true; return; }
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0)
                    {
                        co.done = true;
                        foreach (Coroutine w in routines.ToArray())
                            if (!w.done && w.wait == Coroutine.Wait.Routine && w.waitFor == co) Advance(w);
                    }
                    continue;
                }
                object y = top.Current;
                co.readyFrame = Time.frameCount;
                switch (y)
                {
                    case IEnumerator nested: co.stack.Push(nested); continue;
                    case Coroutine other:
                        if (other.done) continue;
                        co.wait = Coroutine.Wait.Routine; co.waitFor = other; co.readyFrame++; return;
                    case WaitForSeconds w:
                        co.wait = Coroutine.Wait.Seconds; co.until = Time.time + w.seconds; co.readyFrame++; return;
                    case WaitForEndOfFrame _:
                        co.wait = Coroutine.Wait.EndOfFrame; if (inEndOfFrame) co.readyFrame++; return;
                    case WaitForFixedUpdate _:
                        co.wait = Coroutine.Wait.Fixed; if (Time.inFixedStep) co.readyFrame++; return;
                    default:
                        co.wait = Coroutine.Wait.Frame; co.readyFrame++; return;
                }
            }
        }

        internal static void ScheduleDestroy(Object obj, float delay)
            => pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + Math.Max(0f, delay)));

        static void ProcessDestroys()
        {
            var due = pendingDestroy.Where(p => p.Value <= Time.time + 1e-5f).ToList();
            pendingDestroy.RemoveAll(p => p.Value <= Time.time + 1e-5f);
            foreach (var p in due) if (!Object.IsNull(p.Key)) DestroyNow(p.Key);
            Sweep();
        }

        static void Sweep()
        {
            objects.RemoveAll(o => o.destroyed);
            comps.RemoveAll(c => c.destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                List<GameObject> all = Subtree(go);
                foreach (GameObject g in all)
                    foreach (Component c in g.components.ToArray())
                        if (c.enabledCalled) { c.enabledCalled = false; Message(c, "OnDisable"); }
                foreach (GameObject g in all)
                    foreach (Component c in g.components.ToArray())
                        if (c.awoken && !c.destroyed) { Message(c, "OnDestroy"); }
                foreach (GameObject g in all)
                {
                    foreach (Component c in g.components)
                    {
                        c.destroyed = true;
                        if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                    }
                    g.destroyed = true;
                }
                go.transform.parentRef?.children.Remove(go.transform);
                go.transform.parentRef = null;
            }
            else if (obj is Component c)
            {
                if (c is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
                if (c.enabledCalled) { c.enabledCalled = false; Message(c, "OnDisable"); }
                if (c.awoken) Message(c, "OnDestroy");
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                c.destroyed = true;
                c.go?.components.Remove(c);
            }
            else
            {
                if (obj is ScriptableObject) { Message(obj, "OnDisable"); Message(obj, "OnDestroy"); }
                obj.destroyed = true;
            }
        }
    }

    public static partial class Prefabs
    {
        static GameObject holder;
        // Inactive, kept across scene loads: prefabs parented here run no lifecycle.
        public static GameObject Holder
        {
            get
            {
                if (holder == null)
                {
                    holder = new GameObject("StandIn.Prefabs");
                    holder.SetActive(false);
                    Object.DontDestroyOnLoad(holder);
                }
                return holder;
            }
        }
    }
}
