// Stand-in for the Unity engine: the copy behind Object.Instantiate.
// Every instance field of a component is copied (engine components included, so their private state
// clones too); arrays, collections and plain class objects are deep-copied with shared references kept
// shared; references to Unity objects inside the cloned hierarchy are remapped, others stay shared.
// Delegates and [NonSerialized] fields are not copied.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    internal sealed class Cloner
    {
        enum Kind
        {
            Keep,
            Drop,
            Struct,
            Array,
            Collection,
            Dictionary,
            Plain
        }

        sealed class ByReference : IEqualityComparer<object>
        {
            public static readonly ByReference Instance = new ByReference();
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, Kind> s_Kinds = new Dictionary<Type, Kind>();
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Assembly, bool> s_System = new Dictionary<Assembly, bool>();

        readonly Dictionary<object, object> map = new Dictionary<object, object>(ByReference.Instance);
        readonly List<KeyValuePair<Component, Component>> components = new List<KeyValuePair<Component, Component>>();

        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var cloner = new Cloner();
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return cloner.CloneAsset(original);

            Transform from = source.transform;
            Vector3 worldPosition = from.position, worldScale = from.lossyScale;
            Quaternion worldRotation = from.rotation;
            GameObject root = cloner.Build(source, null);
            foreach (var pair in cloner.components) cloner.CopyFields(pair.Key, pair.Value, typeof(Component));
            root.name = source.name + "(Clone)";

            Transform t = root.transform;
            if (parent == null || worldSpace)
            {
                t.localPosition = position ?? worldPosition;
                t.localRotation = rotation ?? worldRotation;
                t.localScale = worldScale;
            }
            if (parent != null) t.SetParent(parent, worldSpace);
            // Awake and OnEnable run once the whole clone stands.
            root.RefreshTree();
            return (Object)cloner.map[original];
        }

        Object CloneAsset(Object original)
        {
            var copy = (Object)FormatterServices.GetUninitializedObject(original.GetType());
            copy.RegisterLive();
            map[original] = copy;
            CopyFields(original, copy, typeof(Object));
            copy.name = original.name + "(Clone)";
            return copy;
        }

        GameObject Build(GameObject source, Transform parent)
        {
            var go = new GameObject(source.name);
            go.layer = source.layer;
            go.tag = source.tag;
            go.SetActiveSilently(source.activeSelf);
            map[source] = go;
            map[source.transform] = go.transform;
            Transform from = source.transform, to = go.transform;
            if (parent != null) to.SetParentSilently(parent);
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            foreach (Component c in source.m_Components.ToArray())
            {
                if (c is Transform) continue;
                Component copy = go.Attach(c.GetType());
                map[c] = copy;
                components.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in from.m_Children.ToArray()) Build(child.gameObject, to);
            return go;
        }

        // Copies the fields declared from the object's own class down to, not including, stop.
        void CopyFields(object from, object to, Type stop)
        {
            for (Type t = from.GetType(); t != null && t != stop; t = t.BaseType)
            {
                // Unity's Instantiate copies only serialized fields (public or marked
                // [SerializeField], and not readonly), so private and readonly fields of a Unity
                // clone start from their initialisers, while here they take the original's values.
                foreach (FieldInfo f in FieldsOf(t)) f.SetValue(to, Copy(f.GetValue(from)));
            }
        }

        static FieldInfo[] FieldsOf(Type t)
        {
            lock (s_Fields)
            {
                if (!s_Fields.TryGetValue(t, out FieldInfo[] fields))
                {
                    var list = new List<FieldInfo>();
                    foreach (FieldInfo f in t.GetFields(Declared))
                    {
                        if (!f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType)) list.Add(f);
                    }
                    s_Fields[t] = fields = list.ToArray();
                }
                return fields;
            }
        }

        object Copy(object value)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            Type t = value.GetType();
            Kind kind = KindOf(t);
            if (kind == Kind.Keep) return value;
            if (kind == Kind.Drop) return null;
            if (kind == Kind.Struct)
            {
                object box = RuntimeHelpers.GetObjectValue(value);
                foreach (FieldInfo f in FieldsOf(t)) f.SetValue(box, Copy(f.GetValue(value)));
                return box;
            }
            // Unity inlines a serialized plain class object into each field that holds it, so two
            // fields sharing one object become two separate copies there; this map keeps them as
            // one shared copy here.
            if (map.TryGetValue(value, out object done)) return done;
            switch (kind)
            {
                case Kind.Array:
                {
                    var array = (Array)value;
                    // Unity does not serialize arrays of more than one dimension, so such fields
                    // are left at their initialisers in a Unity clone; here they are copied
                    // shallowly with Clone.
                    var copy = (Array)array.Clone();
                    map[value] = copy;
                    if (array.Rank == 1 && !Simple(t.GetElementType()))
                    {
                        for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i)), i);
                    }
                    return copy;
                }
                case Kind.Dictionary:
                {
                    // Unity cannot serialize dictionaries, so a Unity clone's dictionary field
                    // keeps its initialiser; here the entries are copied into a new dictionary.
                    var copy = (IDictionary)New(t, value);
                    map[value] = copy;
                    foreach (DictionaryEntry e in (IDictionary)value) copy[Copy(e.Key)] = Copy(e.Value);
                    return copy;
                }
                case Kind.Collection:
                {
                    object copy = New(t, value);
                    map[value] = copy;
                    MethodInfo add = CollectionOf(t).GetMethod("Add");
                    var args = new object[1];
                    foreach (object item in (IEnumerable)value)
                    {
                        args[0] = Copy(item);
                        add.Invoke(copy, args);
                    }
                    return copy;
                }
                default:
                {
                    object copy = FormatterServices.GetUninitializedObject(t);
                    map[value] = copy;
                    CopyFields(value, copy, null);
                    return copy;
                }
            }
        }

        // An empty collection of the same type, keeping the original's comparer.
        static object New(Type t, object original)
        {
            PropertyInfo comparer = t.GetProperty("Comparer");
            return comparer != null
                ? Activator.CreateInstance(t, comparer.GetValue(original, null))
                : Activator.CreateInstance(t);
        }

        static Type CollectionOf(Type t)
        {
            foreach (Type i in t.GetInterfaces())
            {
                if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICollection<>)) return i;
            }
            return null;
        }

        static bool IsSystem(Type t)
        {
            Assembly a = t.Assembly;
            lock (s_System)
            {
                if (!s_System.TryGetValue(a, out bool system))
                {
                    string name = a.GetName().Name;
                    s_System[a] = system = a == typeof(object).Assembly || name == "mscorlib" || name == "netstandard"
                        || name.StartsWith("System", StringComparison.Ordinal) || name.StartsWith("Microsoft", StringComparison.Ordinal);
                }
                return system;
            }
        }

        // True when a value of this static type can be shared as it is.
        static bool Simple(Type t)
        {
            if (t.IsValueType) return KindOf(t) == Kind.Keep;
            if (t == typeof(string)) return true;
            return IsSystem(t) && t != typeof(object) && !t.IsInterface && !t.IsAbstract && KindOf(t) == Kind.Keep;
        }

        static Kind KindOf(Type t)
        {
            lock (s_Kinds)
            {
                if (s_Kinds.TryGetValue(t, out Kind kind)) return kind;
            }
            Kind k = Classify(t);
            lock (s_Kinds)
            {
                s_Kinds[t] = k;
            }
            return k;
        }

        static Kind Classify(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t.IsPointer || t == typeof(string) || t == typeof(decimal)) return Kind.Keep;
            if (typeof(Delegate).IsAssignableFrom(t)) return Kind.Drop;
            if (typeof(Object).IsAssignableFrom(t)) return Kind.Keep;
            if (t.IsArray) return Kind.Array;
            if (t.IsValueType)
            {
                foreach (FieldInfo f in t.GetFields(Declared))
                {
                    Type ft = f.FieldType;
                    if (typeof(Object).IsAssignableFrom(ft) || !Simple(ft)) return Kind.Struct;
                }
                return Kind.Keep;
            }
            if (IsSystem(t))
            {
                if (!t.IsGenericType) return Kind.Keep;
                if (typeof(IDictionary).IsAssignableFrom(t)) return Kind.Dictionary;
                return CollectionOf(t) != null && t.GetConstructor(Type.EmptyTypes) != null ? Kind.Collection : Kind.Keep;
            }
            return Kind.Plain;
        }
    }
}
