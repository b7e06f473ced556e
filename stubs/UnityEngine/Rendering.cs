// Stand-in for the Unity engine: renderers, meshes and the UnityEngine.Rendering enums. Nothing is drawn;
// every setting but a mesh's texture coordinates is stored.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        // The copies this renderer made through .material; a clone does not own them.
        [NonSerialized] readonly List<Material> m_Owned = new List<Material>();
        MaterialPropertyBlock m_Block;
        Dictionary<int, MaterialPropertyBlock> m_SlotBlocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        /// <summary>
        /// In this stub, isVisible only checks that the renderer is enabled and active in the
        /// hierarchy. Unity's isVisible is true only while some camera renders the renderer, and
        /// nothing here renders.
        /// </summary>
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;

        // Centred on the object; sized by its mesh when it has one.
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                // In this stub, rotation and the mesh bounds' own centre are ignored: the size is
                // the mesh size scaled by lossyScale. Unity instead encloses the mesh bounds as
                // transformed into world space.
                Vector3 size = filter != null && filter.sharedMesh != null
                    ? Vector3.Scale(filter.sharedMesh.bounds.size, transform.lossyScale)
                    : Vector3.zero;
                return new Bounds(transform.position, new Vector3(Math.Abs(size.x), Math.Abs(size.y), Math.Abs(size.z)));
            }
        }

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        /// <summary>
        /// There is only a setter here, unlike Unity, where sharedMaterials can also be read; in
        /// this stub the array is reachable only through GetSharedMaterials.
        /// </summary>
        public Material[] sharedMaterials
        {
            set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        // The first read makes this renderer's own copy of the shared material and uses it from then on.
        public Material material
        {
            get { return Own(0); }
        }

        Material Own(int index)
        {
            if (index >= m_Materials.Length || m_Materials[index] == null) return null;
            Material shared = m_Materials[index];
            if (m_Owned.Contains(shared)) return shared;
            var copy = new Material(shared) { name = shared.name + " (Instance)" };
            m_Owned.Add(copy);
            m_Materials[index] = copy;
            return copy;
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(m_Materials);
        }

        public bool HasPropertyBlock() => m_Block != null || m_SlotBlocks.Count > 0;

        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_Block = Copy(properties);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            MaterialPropertyBlock copy = Copy(properties);
            if (copy != null) m_SlotBlocks[materialIndex] = copy;
            else m_SlotBlocks.Remove(materialIndex);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(m_Block);

        // An empty block clears, as in Unity.
        static MaterialPropertyBlock Copy(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) return null;
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            return copy;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float sortingFudge { get; set; }
        public Vector3 flip { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Color[] m_Colors = new Color[0];
        List<int[]> m_SubMeshes = new List<int[]> { new int[0] };

        public Bounds bounds { get; set; }
        public int vertexCount => m_Vertices.Length;

        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set { m_Vertices = Copy(value); }
        }

        // Nothing is drawn, so the texture coordinates are taken and dropped.
        public Vector2[] uv
        {
            set { }
        }

        public Color[] colors
        {
            get { return (Color[])m_Colors.Clone(); }
            set { m_Colors = Copy(value); }
        }

        public Color32[] colors32
        {
            set { m_Colors = value != null ? Array.ConvertAll(value, c => (Color)c) : new Color[0]; }
        }

        // Setting the triangles leaves one submesh holding them and refits the bounds, as in Unity.
        public int[] triangles
        {
            set
            {
                m_SubMeshes = new List<int[]> { Copy(value) };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            set
            {
                while (m_SubMeshes.Count > Math.Max(value, 0)) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
            }
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            m_SubMeshes[submesh] = Copy(triangles);
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = default(Bounds);
                return;
            }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>
        /// The body is empty. In Unity this call only hints that the mesh will be updated often, so
        /// skipping it changes no stored data.
        /// </summary>
        public void MarkDynamic()
        {
        }

        static T[] Copy<T>(T[] array) => array != null ? (T[])array.Clone() : new T[0];
    }
}
