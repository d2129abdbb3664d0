// Stand-in for Unity's object model: Object (fake null), Component, Behaviour, MonoBehaviour, ScriptableObject, GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }
    /// <summary>
    /// Only two shapes exist here, and Cube is 1, whereas Unity's enum numbers Cube 3 (Sphere is 0
    /// in both), so values cast from integers differ.
    /// </summary>
    public enum PrimitiveType { Sphere, Cube }

    public class Object
    {
        private static int nextId;
        private readonly int instanceId = System.Threading.Interlocked.Increment(ref nextId);
        private string objectName = "";
        internal bool destroyed;

        public string name
        {
            get => gameObjectOrSelf.objectName;
            set => gameObjectOrSelf.objectName = value;
        }

        internal virtual Object gameObjectOrSelf => this;

        public int GetInstanceID() => instanceId;

        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && destroyed;
        }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, position, rotation);

        public static void Destroy(Object obj) => Engine.QueueDestroy(obj, 0f);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Engine.Find<T>(false).ToArray();
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        internal override Object gameObjectOrSelf => (Object)go ?? this;

        public bool CompareTag(string tag) => go.CompareTag(tag);
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;
        internal bool enabledState;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                Engine.RefreshEnabled(this);
            }
        }

        public bool isActiveAndEnabled => !destroyed && enabledFlag && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class ScriptableObject : Object
    {
        internal static void Created(ScriptableObject so)
        {
            Messages.Call(so, Messages.Of(so.GetType()).Awake);
            Messages.Call(so, Messages.Of(so.GetType()).OnEnable);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform transformRef;
        internal bool active = true;
        internal bool templateRoot;
        internal bool building;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            Engine.Register(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => transformRef;
        /// <summary>
        /// Any string is accepted and compared as is; Unity rejects setting a tag that is not
        /// defined in the project and reports an error when CompareTag is given one.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transformRef; t != null; t = t.parentRef)
                {
                    if (!t.go.active) return false;
                }

                return !destroyed;
            }
        }

        internal bool IsTemplate
        {
            get
            {
                var t = transformRef;
                while (t.parentRef != null) t = t.parentRef;
                return t.go.templateRoot;
            }
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Engine.HierarchyChanged(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            }

            if (componentType == typeof(RectTransform))
            {
                if (transformRef is RectTransform existing) return existing;
                var rt = new RectTransform();
                transformRef.ReplaceWith(rt);
                return rt;
            }

            if (componentType == typeof(Transform)) return transformRef;
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (!building && activeInHierarchy && !IsTemplate) Engine.Awaken(c);
            return c;
        }

        internal void Attach(Component c)
        {
            c.go = this;
            if (c is Transform t)
            {
                transformRef = t;
                components.Insert(0, t);
                return;
            }

            components.Add(c);
            if (c is MonoBehaviour mb) Engine.RegisterBehaviour(mb);
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
            {
                if (c is T t && !c.destroyed) return t;
            }

            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in components)
            {
                if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            }

            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject g, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            foreach (var c in g.components)
            {
                if (c is T t && !c.destroyed) list.Add(t);
            }

            foreach (var child in g.transformRef.children) Collect(child.go, includeInactive, list);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transformRef; t != null; t = t.parentRef)
            {
                if (!includeInactive && !t.go.activeInHierarchy) continue;
                var c = t.go.GetComponent<T>();
                if (c != null) return c;
            }

            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                default:
                    go.AddComponent<BoxCollider>();
                    break;
            }

            return go;
        }
    }

    /// <summary>Messages (Awake, Update, ...) found by name on a script type, private or public, cached per type.</summary>
    internal sealed class Messages
    {
        private static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();

        public MethodInfo Awake, Start, Update, LateUpdate, OnEnable, OnDisable, OnDestroy, OnApplicationQuit;

        public static Messages Of(Type type)
        {
            lock (cache)
            {
                if (cache.TryGetValue(type, out var m)) return m;
                m = new Messages
                {
                    Awake = Find(type, "Awake"), Start = Find(type, "Start"), Update = Find(type, "Update"),
                    LateUpdate = Find(type, "LateUpdate"),
                    OnEnable = Find(type, "OnEnable"), OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
                    OnApplicationQuit = Find(type, "OnApplicationQuit"),
                };
                cache[type] = m;
                return m;
            }
        }

        private static MethodInfo Find(Type type, string name, params Type[] parameters)
        {
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, parameters, null);
                if (m != null) return m;
            }

            return null;
        }

        public static void Call(object target, MethodInfo method, params object[] args)
        {
            if (method == null) return;
            try
            {
                method.Invoke(target, args.Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target as Object);
            }
        }
    }
}
