// Stand-in for the Unity engine: Component, Behaviour, MonoBehaviour and the message dispatch
// (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnPreRender, OnGUI, OnDisable, OnDestroy),
// found by reflection on any component class, private methods and engine classes included.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        // The object being given this component, so a constructor body can already see it.
        [ThreadStatic] internal static GameObject s_Owner;
        // Components with a per-frame message, in creation order.
        internal static readonly List<Component> s_Frame = new List<Component>();

        internal GameObject m_GameObject;
        internal bool m_Awoken;
        internal bool m_OnEnabled;
        internal bool m_Started;

        public Component()
        {
            m_GameObject = s_Owner;
        }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject != null ? m_GameObject.transform : null;

        internal override string NameCore
        {
            get { return m_GameObject != null ? m_GameObject.name : base.NameCore; }
            set
            {
                if (m_GameObject != null) m_GameObject.name = value;
                else base.NameCore = value;
            }
        }

        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();

        internal virtual bool EnabledCore => true;

        // Brings the messages up to date with the object's state: Awake once active, then
        // OnEnable/OnDisable as "active and enabled" changes.
        internal void Refresh()
        {
            if (m_Destroyed || m_Destroying || m_GameObject == null || m_GameObject.m_Destroying) return;
            bool active = m_GameObject.activeInHierarchy;
            if (active && !m_Awoken)
            {
                m_Awoken = true;
                Messages.Send(this, Messages.For(GetType()).Awake);
                if (m_Destroyed || m_Destroying) return;
                active = m_GameObject.activeInHierarchy;
            }
            bool on = active && EnabledCore;
            if (on == m_OnEnabled) return;
            m_OnEnabled = on;
            Messages table = Messages.For(GetType());
            Messages.Send(this, on ? table.OnEnable : table.OnDisable);
        }

        internal void SendDisable()
        {
            if (m_Destroyed || !m_OnEnabled) return;
            m_OnEnabled = false;
            Messages.Send(this, Messages.For(GetType()).OnDisable);
        }

        internal void SendDestroy()
        {
            if (m_Destroyed || !m_Awoken) return;
            m_Awoken = false;
            m_Destroying = true;
            Messages.Send(this, Messages.For(GetType()).OnDestroy);
        }

        internal override void DestroyCore()
        {
            if (this is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            SendDisable();
            SendDestroy();
            m_Destroying = true;
            MarkDestroyed();
        }

        internal override void Released()
        {
            if (m_GameObject != null) m_GameObject.m_Components.Remove(this);
            s_Frame.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                Refresh();
            }
        }

        public bool isActiveAndEnabled => !m_Destroyed && m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;

        internal override bool EnabledCore => m_Enabled;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    // The message methods one component class declares (the most derived declaration wins).
    internal sealed class Messages
    {
        static readonly Dictionary<Type, Messages> s_Tables = new Dictionary<Type, Messages>();

        public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnPreRender, OnGUI, OnDisable, OnDestroy;
        public bool PerFrame;

        internal static Messages For(Type type)
        {
            lock (s_Tables)
            {
                if (!s_Tables.TryGetValue(type, out Messages m)) s_Tables[type] = m = new Messages(type);
                return m;
            }
        }

        Messages(Type type)
        {
            Awake = Find(type, "Awake");
            OnEnable = Find(type, "OnEnable");
            // Start is invoked and its return value is dropped, so an IEnumerator Start, which
            // Unity runs as a coroutine, never executes its body in this stub.
            Start = Find(type, "Start");
            FixedUpdate = Find(type, "FixedUpdate");
            Update = Find(type, "Update");
            LateUpdate = Find(type, "LateUpdate");
            OnPreRender = Find(type, "OnPreRender");
            OnGUI = Find(type, "OnGUI");
            OnDisable = Find(type, "OnDisable");
            OnDestroy = Find(type, "OnDestroy");
            PerFrame = Start != null || FixedUpdate != null || Update != null || LateUpdate != null || OnGUI != null;
        }

        static MethodInfo Find(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (m != null && !m.IsAbstract && !m.ContainsGenericParameters) return m;
            }
            return null;
        }

        // Like Unity, an exception in a message is logged and the frame goes on.
        internal static void Send(Component target, MethodInfo method)
        {
            if (method == null) return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }
}
