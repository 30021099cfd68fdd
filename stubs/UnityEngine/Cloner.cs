// Stand-in for Unity's Instantiate copying (no registry serves it): clones a hierarchy and re-points references inside it at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    // Implemented by a stand-in Object (component, mesh, material...) that must un-share its own private state after being copied.
    public interface IAfterClone { void AfterClone(); }

    public static partial class Cloner
    {
        public static Object Clone(Object original, Transform parent, bool worldStays, bool setPose, Vector3 pos, Quaternion rot)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (srcRoot == null)
            {
                Object copy = original.ShallowCopy();
                copy.name = original.name + "(Clone)";
                if (copy is IAfterClone a) a.AfterClone();
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            List<GameObject> srcObjects = Loop.Subtree(srcRoot);

            var newComps = new List<Component>();
            foreach (GameObject src in srcObjects)
            {
                var go = (GameObject)src.ShallowCopy();
                go.components = new List<Component>();
                go.dontDestroyOnLoad = false;
                map[src] = go;
                foreach (Component c in src.components)
                {
                    if (c.destroyed) continue;
                    var cc = (Component)c.ShallowCopy();
                    cc.go = go;
                    cc.awoken = cc.started = cc.enabledCalled = false;
                    if (cc is MonoBehaviour mb) { mb.coroutines = new List<Coroutine>(); Unshare(mb); }
                    if (cc is Transform tr) { tr.children = new List<Transform>(); tr.parentRef = null; }
                    if (ReferenceEquals(c, src.transformRef)) go.transformRef = (Transform)cc;
                    go.components.Add(cc);
                    map[c] = cc;
                    newComps.Add(cc);
                }
            }
            foreach (GameObject src in srcObjects)
                foreach (Transform child in src.transformRef.children)
                    if (map.TryGetValue(child, out object cc))
                    {
                        var ct = (Transform)cc;
                        ct.parentRef = (Transform)map[src.transformRef];
                        ct.parentRef.children.Add(ct);
                    }
            foreach (Component cc in newComps) Remap(cc, cc.GetType(), map);

            var root = (GameObject)map[srcRoot];
            root.objectName = srcRoot.objectName + "(Clone)";
            Transform rt = root.transformRef, st = srcRoot.transformRef;
            Vector3 wp = setPose ? pos : st.position;
            Quaternion wr = setPose ? rot : st.rotation;
            Vector3 ws = setPose ? st.localScl : st.lossyScale;
            if (parent != null)
            {
                rt.parentRef = parent;
                parent.children.Add(rt);
            }
            if (parent == null || worldStays || setPose)
            {
                rt.position = wp;
                rt.rotation = wr;
                if (!setPose) rt.localScl = parent == null ? ws : Transform.Unscale(ws, parent.lossyScale);
            }

            foreach (GameObject src in srcObjects) Loop.Register((GameObject)map[src]);
            foreach (Component cc in newComps) Loop.RegisterComponent(cc);
            foreach (Component cc in newComps) if (cc is IAfterClone a) a.AfterClone();
            Loop.RefreshHierarchy(root);
            return (Object)map[original];
        }

        // Unity copies a script's serialized fields only. A HashSet, Dictionary, Queue... is never serialized, so
        // the copy holds what a new instance of the script gets from its own initializers, not the original's collection.
        static readonly Dictionary<Type, FieldInfo[]> unserialized = new Dictionary<Type, FieldInfo[]>();
        static void Unshare(MonoBehaviour copy)
        {
            Type type = copy.GetType();
            if (!unserialized.TryGetValue(type, out FieldInfo[] fields))
            {
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && !stopTypes.Contains(t); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(IEnumerable).IsAssignableFrom(f.FieldType) && !typeof(Object).IsAssignableFrom(f.FieldType) && f.FieldType != typeof(string) && !f.FieldType.IsArray
                            && !(f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>))) list.Add(f);
                unserialized[type] = fields = list.ToArray();
            }
            if (fields.Length == 0) return;
            object fresh = Activator.CreateInstance(type, true);
            foreach (FieldInfo f in fields) f.SetValue(copy, f.GetValue(fresh));
        }

        static readonly Type[] stopTypes = { typeof(object), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(ValueType) };
        static readonly Dictionary<Type, FieldInfo[]> plans = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] Plan(Type type)
        {
            if (plans.TryGetValue(type, out FieldInfo[] p)) return p;
            plans[type] = new FieldInfo[0];
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && !stopTypes.Contains(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Interesting(f.FieldType)) list.Add(f);
            return plans[type] = list.ToArray();
        }

        /// <summary>
        /// Class types other than List are not walked, so Object references inside a [Serializable]
        /// class field keep pointing at the original hierarchy, whereas Unity re-points such
        /// references to the copies as well.
        /// </summary>
        static bool Interesting(Type ft)
        {
            if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string) || ft.IsPointer) return false;
            if (typeof(Object).IsAssignableFrom(ft) || ft.IsArray || ft == typeof(object)) return true;
            if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) return true;
            return ft.IsValueType && Plan(ft).Length > 0;
        }

        static void Remap(object target, Type type, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Plan(type))
            {
                object v = f.GetValue(target);
                object n = RemapValue(v, map);
                if (!ReferenceEquals(v, n) || (v != null && v.GetType().IsValueType)) f.SetValue(target, n);
            }
        }

        static object RemapValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : v;
            if (v is Array arr)
            {
                var copy = (Array)arr.Clone();
                if (arr.Rank == 1 && Interesting(arr.GetType().GetElementType()))
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(RemapValue(copy.GetValue(i), map), i);
                return copy;
            }
            Type t = v.GetType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                bool deep = Interesting(t.GetGenericArguments()[0]);
                foreach (object e in (IList)v) list.Add(deep ? RemapValue(e, map) : e);
                return list;
            }
            if (t.IsValueType && !t.IsPrimitive && !t.IsEnum && Plan(t).Length > 0) Remap(v, t, map);
            return v;
        }
    }
}
