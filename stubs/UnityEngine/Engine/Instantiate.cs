// Stand-in for Unity's Object.Instantiate: a deep copy of a hierarchy with new component instances, serialized fields copied and references into the copied hierarchy remapped.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        public static Object Clone(Object original, Vector3 position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            // A ScriptableObject or any other asset that is neither a GameObject nor a Component
            // leaves sourceRoot null, so CopyHierarchy fails with a NullReferenceException. Unity
            // instead returns a copy of that asset.
            GameObject sourceRoot = original is GameObject g ? g : (original as Component)?.gameObject;

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copies = new List<GameObject>();
            var root = CopyHierarchy(sourceRoot, map, copies);
            root.name = sourceRoot.name + "(Clone)";
            foreach (var pair in map)
            {
                if (pair.Key is Component src && !(src is Transform)) CopyFields(src, pair.Value, map);
            }

            root.transform.position = position;
            root.transform.rotation = rotation;
            foreach (var copy in copies) copy.building = false;
            Engine.HierarchyChanged(root);
            return map[original];
        }

        private static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map, List<GameObject> copies)
        {
            var copy = new GameObject(source.name) { building = true, tag = source.tag };
            copy.active = source.active;
            copies.Add(copy);
            map[source] = copy;
            if (source.transform is RectTransform) copy.AddComponent<RectTransform>();
            copy.transform.CopyFrom(source.transform);
            map[source.transform] = copy.transform;
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)nc).enabledFlag = b.enabledFlag;
                copy.Attach(nc);
                map[c] = nc;
            }

            foreach (var child in source.transform.children)
            {
                var cc = CopyHierarchy(child.gameObject, map, copies);
                cc.transform.parentRef = copy.transform;
                copy.transform.children.Add(cc.transform);
            }

            return copy;
        }

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            foreach (var f in JsonUtility.SerializedFields(source.GetType()))
            {
                f.SetValue(target, CopyValue(f.GetValue(source), f.GetValue(target), map));
            }
        }

        private static object CopyValue(object value, object existing, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _:
                    return value;
                case Array array:
                    var newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) newArray.SetValue(CopyValue(array.GetValue(i), null, map), i);
                    return newArray;
            }

            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return value;
            if (type.IsValueType)
            {
                var boxed = RuntimeHelpers.GetObjectValue(value);
                CopyFields(value, boxed, map);
                return boxed;
            }

            var target = existing ?? RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, target, map);
            return target;
        }
    }
}
