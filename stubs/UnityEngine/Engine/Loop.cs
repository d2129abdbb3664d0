// Stand-in for Unity's player loop and Time: a steppable fixed-step frame loop (stand-in only: static class Engine), object lifetimes and a main-thread SynchronizationContext.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; internal set; }
        public static double unscaledTimeAsDouble { get; internal set; }
        public static double realtimeSinceStartupAsDouble { get; internal set; }
    }

    /// <summary>Stand-in only: drives the frame loop and object lifetimes (Unity's player loop has no public counterpart).</summary>
    public static class Engine
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static MonoBehaviour[] snapshot = Array.Empty<MonoBehaviour>();
        private static bool snapshotDirty;
        private static readonly List<(Object obj, double due)> pendingDestroys = new List<(Object, double)>();
        private static LoopSyncContext syncContext;

        /// <summary>Seconds of game time one Step advances (default 1/60).</summary>
        public static float FrameTime { get; set; } = 1f / 60f;

        /// <summary>Makes a prefab: a template GameObject (with its children) that gets no messages and is never found; Instantiate makes live copies.</summary>
        public static GameObject CreatePrefab(string name)
        {
            var go = new GameObject(name);
            go.templateRoot = true;
            return go;
        }

        /// <summary>Runs one frame: posted continuations, Start for new scripts, Update, LateUpdate, then pending Destroys.</summary>
        public static void Step()
        {
            if (syncContext == null || SynchronizationContext.Current != syncContext) InstallSyncContext();
            Pump();
            // Each Step sets deltaTime to FrameTime, and every clock, realtimeSinceStartup
            // included, grows by exactly that much however long the frame takes to run. In Unity
            // these follow the wall clock, and time is scaled by timeScale.
            Time.deltaTime = FrameTime;
            Time.timeAsDouble += Time.deltaTime;
            Time.unscaledTimeAsDouble += FrameTime;
            Time.realtimeSinceStartupAsDouble += FrameTime;
            InputSystem.Keyboard.current.NextFrame();
            InputSystem.Mouse.current.NextFrame();

            var list = Snapshot();
            foreach (var b in list)
            {
                if (!b.started && b.awoken && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Messages.Call(b, Messages.Of(b.GetType()).Start);
                }
            }

            // Step calls no FixedUpdate, unlike Unity's player loop, which runs it at fixed steps
            // before Update.
            RunPhase(list, m => m.Update);
            RunPhase(Snapshot(), m => m.LateUpdate);
            ProcessDestroys();
        }

        /// <summary>Runs the continuations posted to the loop's SynchronizationContext so far, without advancing time.</summary>
        public static void Pump()
        {
            syncContext?.RunPending();
        }

        /// <summary>Installs the loop's SynchronizationContext on the calling thread (the loop's thread).</summary>
        public static void InstallSyncContext()
        {
            if (syncContext == null || syncContext.Thread != Thread.CurrentThread) syncContext = new LoopSyncContext(Thread.CurrentThread, syncContext);
            SynchronizationContext.SetSynchronizationContext(syncContext);
        }

        /// <summary>Destroys every object at once (with OnDestroy), resets Time and input, and drops queued work and cached PlayerPrefs.</summary>
        public static void Reset()
        {
            foreach (var go in objects.Where(g => g.transformRef.parentRef == null).ToList()) DestroyNow(go);
            objects.Clear();
            behaviours.Clear();
            snapshotDirty = true;
            pendingDestroys.Clear();
            syncContext = null;
            InstallSyncContext();
            Time.timeAsDouble = Time.unscaledTimeAsDouble = Time.realtimeSinceStartupAsDouble = 0;
            Application.targetFrameRate = -1;
            Time.deltaTime = FrameTime = 1f / 60f;
            InputSystem.Keyboard.current.Clear();
            InputSystem.Mouse.current.Clear();
            Application.QuitRequested = false;
            PlayerPrefs.Unload();
        }

        /// <summary>Calls the static [RuntimeInitializeOnLoadMethod] methods of the given load types, in the order given.</summary>
        public static void RunRuntimeInitializeMethods(Assembly assembly, params RuntimeInitializeLoadType[] loadTypes)
        {
            var methods = assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.a != null).ToList();
            foreach (var type in loadTypes)
            {
                // Unity calls [RuntimeInitializeOnLoadMethod] methods by itself at startup. Here
                // they run only when this method is called, and only for the load types passed in.
                foreach (var (m, _) in methods.Where(x => x.a.loadType == type)) Messages.Call(null, m);
            }
        }

        // ---- object registry and lifetimes (used by Object, GameObject, Transform) ----

        internal static void Register(GameObject go) => objects.Add(go);

        internal static void RegisterBehaviour(MonoBehaviour b)
        {
            behaviours.Add(b);
            snapshotDirty = true;
        }

        internal static IEnumerable<GameObject> LiveObjects(bool includeInactive) =>
            objects.ToArray().Where(g => !g.destroyed && (includeInactive || g.activeInHierarchy) && !g.IsTemplate);

        internal static IEnumerable<T> Find<T>(bool includeInactive) where T : Object
        {
            if (typeof(T) == typeof(GameObject)) return LiveObjects(includeInactive).Cast<T>();
            return LiveObjects(includeInactive).SelectMany(g => g.components.ToArray()).OfType<T>().Where(c => !c.destroyed);
        }

        private static MonoBehaviour[] Snapshot()
        {
            if (snapshotDirty)
            {
                snapshot = behaviours.ToArray();
                snapshotDirty = false;
            }

            return snapshot;
        }

        private static void RunPhase(MonoBehaviour[] list, Func<Messages, MethodInfo> pick)
        {
            foreach (var b in list)
            {
                var m = pick(Messages.Of(b.GetType()));
                if (m != null && b.started && b.isActiveAndEnabled) Messages.Call(b, m);
            }
        }

        /// <summary>Awake (and OnEnable) for a component of an active, live object.</summary>
        internal static void Awaken(Component c)
        {
            if (c.awoken || c.destroyed) return;
            c.awoken = true;
            if (c is MonoBehaviour) Messages.Call(c, Messages.Of(c.GetType()).Awake);
            if (c is Behaviour b) RefreshEnabled(b);
        }

        internal static void RefreshEnabled(Behaviour b)
        {
            bool want = b.awoken && b.isActiveAndEnabled;
            if (want == b.enabledState) return;
            b.enabledState = want;
            if (b is MonoBehaviour) Messages.Call(b, want ? Messages.Of(b.GetType()).OnEnable : Messages.Of(b.GetType()).OnDisable);
        }

        /// <summary>After SetActive or SetParent: Awake for newly active components, OnEnable/OnDisable for changed ones.</summary>
        internal static void HierarchyChanged(GameObject go)
        {
            if (go == null || go.building) return;
            bool live = go.activeInHierarchy && !go.IsTemplate;
            foreach (var c in go.components.ToArray())
            {
                if (live && !c.awoken) Awaken(c);
                else if (c is Behaviour b) RefreshEnabled(b);
            }

            foreach (var child in go.transformRef.children.ToArray()) HierarchyChanged(child.go);
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            pendingDestroys.Add((obj, Time.timeAsDouble + delay));
        }

        private static void ProcessDestroys()
        {
            for (int guard = 0; guard < 100 && pendingDestroys.Count > 0; guard++)
            {
                var due = pendingDestroys.Where(p => p.due <= Time.timeAsDouble + 1e-9).ToList();
                if (due.Count == 0) break;
                pendingDestroys.RemoveAll(p => p.due <= Time.timeAsDouble + 1e-9);
                foreach (var (obj, _) in due) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyObject(go);
                    go.transformRef.parentRef?.children.Remove(go.transformRef);
                    go.transformRef.parentRef = null;
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.go.components.Remove(c);
                    break;
                default:
                    obj.destroyed = true;
                    if (obj is ScriptableObject) Messages.Call(obj, Messages.Of(obj.GetType()).OnDestroy);
                    break;
            }
        }

        private static void DestroyObject(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                if (!(c is Transform)) DestroyComponent(c);
            }

            foreach (var child in go.transformRef.children.ToArray()) DestroyObject(child.go);
            go.destroyed = true;
            go.transformRef.destroyed = true;
            objects.Remove(go);
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b && b.enabledState)
            {
                b.enabledState = false;
                if (b is MonoBehaviour) Messages.Call(b, Messages.Of(b.GetType()).OnDisable);
            }

            if (c is MonoBehaviour mb)
            {
                if (mb.awoken) Messages.Call(mb, Messages.Of(mb.GetType()).OnDestroy);
                behaviours.Remove(mb);
                snapshotDirty = true;
            }

            c.destroyed = true;
        }

        /// <summary>Posted continuations run on the loop's thread at the start of each frame (or on Pump).</summary>
        private sealed class LoopSyncContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> queue;
            public readonly Thread Thread;

            public LoopSyncContext(Thread thread, LoopSyncContext previous)
            {
                Thread = thread;
                queue = previous?.queue ?? new ConcurrentQueue<(SendOrPostCallback, object)>();
            }

            /// <summary>
            /// Send is not overridden, so the base SynchronizationContext runs the callback at once
            /// on the calling thread, even off the loop's thread. Unity's main-thread context
            /// instead queues such a call to the main thread and waits for it.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

            public override SynchronizationContext CreateCopy() => this;

            public void RunPending()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
                {
                    try
                    {
                        item.callback(item.state);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
