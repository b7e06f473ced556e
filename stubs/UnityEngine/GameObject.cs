// Stand-in for the Unity engine: GameObject (components, activation, hierarchy look-ups).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        readonly Transform m_Transform;
        bool m_ActiveSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            m_Transform = (Transform)Attach(typeof(Transform));
        }

        public Transform transform => m_Transform;
        /// <summary>
        /// Any int is kept here, while Unity logs an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity throws when the tag is not defined in its tag
        /// list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                {
                    if (!t.gameObject.m_ActiveSelf) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// This is plain string equality, so an undefined tag simply gives false, where Unity logs
        /// an error.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            RefreshTree();
        }

        internal void SetActiveSilently(bool value) => m_ActiveSelf = value;

        // Sends Awake/OnEnable/OnDisable wherever the active state of this subtree changed.
        internal void RefreshTree()
        {
            if (m_Destroyed) return;
            foreach (Component c in m_Components.ToArray()) c.Refresh();
            foreach (Transform child in m_Transform.m_Children.ToArray()) child.gameObject.RefreshTree();
        }

        // Makes and attaches a component without sending it any message.
        internal Component Attach(Type type)
        {
            Component c;
            Component.s_Owner = this;
            try
            {
                c = (Component)Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally
            {
                Component.s_Owner = null;
            }
            c.m_GameObject = this;
            m_Components.Add(c);
            if (Messages.For(type).PerFrame) Component.s_Frame.Add(c);
            return c;
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract
                || componentType == typeof(Transform))
            {
                Debug.LogError("AddComponent: cannot add a " + componentType + " to " + name);
                return null;
            }
            Component c = Attach(componentType);
            // As in Unity, a particle system brings its renderer.
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) Attach(typeof(ParticleSystemRenderer)).Refresh();
            c.Refresh();
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public T[] GetComponents<T>() => Cast<T>(m_Components.FindAll(c => c is T));

        internal void Collect(Type type, bool includeInactive, bool first, List<Component> into)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_Components)
            {
                if (!type.IsInstanceOfType(c)) continue;
                into.Add(c);
                if (first) return;
            }
            foreach (Transform child in m_Transform.m_Children)
            {
                child.gameObject.Collect(type, includeInactive, first, into);
                if (first && into.Count > 0) return;
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = new List<Component>();
            Collect(typeof(T), includeInactive, true, found);
            return found.Count > 0 ? (T)(object)found[0] : default(T);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<Component>();
            Collect(typeof(T), includeInactive, false, found);
            return Cast<T>(found);
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        // Like Unity before 2021.2: components on inactive objects are passed over.
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                Component c = t.gameObject.GetComponent(typeof(T));
                if (c != null) return (T)(object)c;
            }
            return default(T);
        }

        static T[] Cast<T>(List<Component> list)
        {
            var array = new T[list.Count];
            for (int i = 0; i < array.Length; i++) array[i] = (T)(object)list[i];
            return array;
        }

        // Active objects only; a path ("a/b") walks down from an object named like its first part.
        public static GameObject Find(string name)
        {
            bool rooted = name.StartsWith("/", StringComparison.Ordinal);
            string[] parts = name.TrimStart('/').Split(new[] { '/' }, 2);
            foreach (Object o in s_Live)
            {
                if (!(o is GameObject g) || g.name != parts[0] || !g.activeInHierarchy) continue;
                if (rooted && g.transform.parent != null) continue;
                Transform t = parts.Length > 1 ? g.transform.Find(parts[1]) : g.transform;
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }

        internal override void DestroyCore()
        {
            var tree = new List<GameObject>();
            Gather(tree);
            foreach (GameObject g in tree) g.m_Destroying = true;
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.m_Components.ToArray()) c.SendDisable();
            }
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.m_Components.ToArray()) c.SendDestroy();
            }
            m_Transform.SetParentSilently(null);
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.m_Components.ToArray()) c.MarkDestroyed();
                g.MarkDestroyed();
            }
        }

        void Gather(List<GameObject> into)
        {
            into.Add(this);
            foreach (Transform child in m_Transform.m_Children) child.gameObject.Gather(into);
        }
    }
}
