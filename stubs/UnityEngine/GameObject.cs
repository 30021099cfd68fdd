// Stand-in for UnityEngine (no registry serves it): GameObject, Component, Behaviour, MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal Transform transformRef;
        internal bool active = true;
        internal bool dontDestroyOnLoad;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            objectName = name ?? "";
            transformRef = new Transform();
            Attach(transformRef);
            StandIn.Loop.Register(this);
            foreach (Type t in components) AddComponent(t);
        }

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
        }

        public Transform transform => transformRef;
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transformRef.parentRef == null || transformRef.parentRef.gameObject.activeInHierarchy);
        /// <summary>
        /// Any string is compared as it is here, while Unity checks the tag against the project's
        /// defined tags and reports an undefined one instead of simply returning false.
        /// </summary>
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            StandIn.Loop.RefreshHierarchy(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transformRef;
            if (type == typeof(RectTransform))
            {
                if (transformRef is RectTransform r) return r;
                var rt = new RectTransform();
                transformRef.ReplaceWith(rt);
                components[components.IndexOf(transformRef)] = rt;
                rt.go = this;
                transformRef = rt;
                StandIn.Loop.RegisterComponent(rt);
                return rt;
            }
            if (typeof(Canvas).IsAssignableFrom(type) || typeof(UI.Selectable).IsAssignableFrom(type)) AddComponent(typeof(RectTransform));
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            StandIn.Loop.RegisterComponent(c);
            StandIn.Loop.Refresh(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transformRef, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            AddLive(t.gameObject, list);
            foreach (Transform child in t.children.ToArray()) Collect(child, includeInactive, list);
        }
        static void AddLive<T>(GameObject g, List<T> list)
        {
            foreach (Component c in g.components) if (!c.destroyed && c is T x) list.Add(x);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (Transform t = transformRef; t != null; t = t.parentRef)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                AddLive(t.gameObject, list);
            }
            return list.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }
    }

    public partial class Component : Object
    {
        internal GameObject go;
        internal bool awoken, started, enabledCalled;

        public GameObject gameObject => go;
        public Transform transform => go?.transformRef;

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public partial class Behaviour : Component
    {
        internal bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set { if (enabledFlag == value) return; enabledFlag = value; StandIn.Loop.Refresh(this); }
        }
        public bool isActiveAndEnabled => enabledFlag && !destroyed && go != null && go.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // A null routine quietly gives null in this stub, unlike Unity, which throws a
            // NullReferenceException.
            if (routine == null) return null;
            if (go == null || !go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            StandIn.Loop.StartRoutine(co);
            return co;
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines) c.done = true;
            coroutines.Clear();
        }
    }
}
