// Stand-in for the cakeslice outline package the game uses: outlined renderers and the camera's
// outline pass.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace cakeslice
{
    public class Outline : MonoBehaviour
    {
        /// <summary>
        /// Calls GetComponent on each read; cakeslice sets it once in Awake.
        /// </summary>
        public Renderer Renderer => GetComponent<Renderer>();

        /// <summary>
        /// Registers only with the static Instance, so enabling before its Awake registers nothing;
        /// cakeslice adds itself to every camera's OutlineEffect.
        /// </summary>
        private void OnEnable()
        {
            if (OutlineEffect.Instance != null)
            {
                OutlineEffect.Instance.AddOutline(this);
            }
        }

        private void OnDisable()
        {
            if (OutlineEffect.Instance != null)
            {
                OutlineEffect.Instance.RemoveOutline(this);
            }
        }
    }

    // A set that keeps insertion order.
    public class LinkedSet<T> : IEnumerable<T>
    {
        private readonly LinkedList<T> list = new LinkedList<T>();
        private readonly Dictionary<T, LinkedListNode<T>> nodes = new Dictionary<T, LinkedListNode<T>>();

        public bool Add(T item)
        {
            if (nodes.ContainsKey(item))
            {
                return false;
            }
            nodes[item] = list.AddLast(item);
            return true;
        }

        public bool Remove(T item)
        {
            if (!nodes.TryGetValue(item, out LinkedListNode<T> node))
            {
                return false;
            }
            nodes.Remove(item);
            list.Remove(node);
            return true;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    // On the camera: the outline pass runs before it renders (nothing is drawn).
    public class OutlineEffect : MonoBehaviour
    {
        public static OutlineEffect Instance;
        private LinkedSet<Outline> outlines = new LinkedSet<Outline>();

        private void Awake()
        {
            Instance = this;
        }

        public void AddOutline(Outline outline)
        {
            outlines.Add(outline);
        }

        public void RemoveOutline(Outline outline)
        {
            outlines.Remove(outline);
        }

        private void OnPreRender()
        {
        }
    }
}
