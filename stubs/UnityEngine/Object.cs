// Stand-in for the Unity engine: Object (lifetime, Unity's null semantics, Destroy, Instantiate, look-ups) and Resources.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        static int s_LastId;
        // Every live object in creation order; instance ids grow, so this is also id order.
        internal static readonly LinkedList<Object> s_Live = new LinkedList<Object>();
        static readonly List<Object> s_PendingDestroy = new List<Object>();

        int m_InstanceID;
        LinkedListNode<Object> m_Node;
        string m_Name = "";
        internal bool m_Destroyed;
        internal bool m_Destroying;
        // Assets that live for the whole run (shaders) survive EngineLoop.Reset.
        internal bool m_Persistent;

        public Object()
        {
            RegisterLive();
        }

        internal void RegisterLive()
        {
            m_InstanceID = ++s_LastId;
            m_Destroyed = false;
            m_Destroying = false;
            m_Node = s_Live.AddLast(this);
        }

        public string name
        {
            get { return NameCore; }
            set { NameCore = value; }
        }

        internal virtual string NameCore
        {
            get { return m_Name; }
            set { m_Name = value ?? ""; }
        }

        public int GetInstanceID() => m_InstanceID;

        public override string ToString() => (object)this == null || m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return Compare(this, (Object)other);
        }

        public override int GetHashCode() => m_InstanceID;

        static bool Compare(Object x, Object y)
        {
            bool xNull = (object)x == null, yNull = (object)y == null;
            if (xNull && yNull) return true;
            if (yNull) return x.m_Destroyed;
            if (xNull) return y.m_Destroyed;
            return ReferenceEquals(x, y);
        }

        public static bool operator ==(Object x, Object y) => Compare(x, y);
        public static bool operator !=(Object x, Object y) => !Compare(x, y);

        // Destroy takes effect at the end of the frame (the last stage of EngineLoop.Step).
        public static void Destroy(Object obj)
        {
            if (obj != null) s_PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        /// <summary>
        /// This does nothing here, unlike Unity, which keeps the object alive across scene loads.
        /// DestroyAll still removes such an object, because only m_Persistent objects survive it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj != null && !obj.m_Destroyed && !obj.m_Destroying) obj.DestroyCore();
        }

        internal static void FlushDestroys()
        {
            while (s_PendingDestroy.Count > 0)
            {
                Object[] batch = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        internal virtual void DestroyCore() => MarkDestroyed();

        internal void MarkDestroyed()
        {
            if (m_Destroyed) return;
            m_Destroyed = true;
            if (m_Node != null)
            {
                s_Live.Remove(m_Node);
                m_Node = null;
            }
            Released();
        }

        internal virtual void Released()
        {
        }

        // Destroys everything but persistent assets at once, messages included; used between tests.
        internal static void DestroyAll()
        {
            s_PendingDestroy.Clear();
            for (int pass = 0; pass < 10; pass++)
            {
                var left = new List<Object>();
                foreach (Object o in s_Live) if (!o.m_Persistent) left.Add(o);
                if (left.Count == 0) break;
                foreach (Object o in left)
                {
                    if (o is GameObject g && !g.m_Destroyed && g.transform != null && (object)g.transform.parent == null) DestroyNow(g);
                }
                foreach (Object o in left) DestroyNow(o);
            }
            s_PendingDestroy.Clear();
        }

        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, null, null);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return Cloner.Clone(original, parent, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation, parent);
        }

        // Scene objects count only while active; other live objects (materials, meshes...) always.
        internal static List<Object> FindAll(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (Object o in s_Live)
            {
                if (!type.IsInstanceOfType(o)) continue;
                if (!includeInactive)
                {
                    GameObject go = o is Component c ? c.gameObject : o as GameObject;
                    if (go != null && !go.activeInHierarchy) continue;
                }
                found.Add(o);
            }
            return found;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindAll(typeof(T), false).ConvertAll(o => (T)o).ToArray();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll(typeof(T), true).ConvertAll(o => (T)o).ToArray();
    }
}
