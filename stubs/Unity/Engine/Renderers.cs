// Stand-in for the Unity engine: renderers and mesh filters; plain data holders that keep what is set and draw nothing.
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private bool m_Enabled = true;
        private Material[] m_SharedMaterials = new Material[0];
        private bool m_MaterialsInstanced;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public int sortingOrder { get; set; }

        public int sortingLayerID { get; set; }

        public string sortingLayerName
        {
            get { return SortingLayer.IDToName(sortingLayerID); }
            set { sortingLayerID = SortingLayer.NameToID(value); }
        }

        /// <summary>
        /// Bounds here are always centred on the transform's position and sized by LocalSize with
        /// no rotation, unlike Unity, which gives the world-space box around the geometry actually
        /// drawn.
        /// </summary>
        public Bounds bounds
        {
            get { return new Bounds(transform.position, LocalSize()); }
        }

        /// <summary>The size the renderer covers before the transform's scale.</summary>
        internal virtual Vector3 LocalSize()
        {
            return Vector3.Scale(Vector3.one, transform.lossyScale);
        }

        public Material sharedMaterial
        {
            get { return m_SharedMaterials.Length > 0 ? m_SharedMaterials[0] : null; }
            set
            {
                if (m_SharedMaterials.Length == 0)
                {
                    m_SharedMaterials = new Material[1];
                }
                m_SharedMaterials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_SharedMaterials.Clone(); }
            set { m_SharedMaterials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        /// <summary>The renderer's own copies of its materials (made on first use, as the engine does).</summary>
        public Material material
        {
            get
            {
                InstanceMaterials();
                return m_SharedMaterials.Length > 0 ? m_SharedMaterials[0] : null;
            }
            set
            {
                sharedMaterial = value;
                m_MaterialsInstanced = true;
            }
        }

        public Material[] materials
        {
            get
            {
                InstanceMaterials();
                return (Material[])m_SharedMaterials.Clone();
            }
            set
            {
                sharedMaterials = value;
                m_MaterialsInstanced = true;
            }
        }

        private void InstanceMaterials()
        {
            if (m_MaterialsInstanced)
            {
                return;
            }
            m_MaterialsInstanced = true;
            for (int i = 0; i < m_SharedMaterials.Length; i++)
            {
                if (m_SharedMaterials[i] != null)
                {
                    Material copy = new Material(m_SharedMaterials[i]);
                    copy.name = m_SharedMaterials[i].name + " (Instance)";
                    m_SharedMaterials[i] = copy;
                }
            }
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }

        public Color color { get; set; } = Color.white;

        internal override Vector3 LocalSize()
        {
            if (sprite == null)
            {
                return Vector3.zero;
            }
            return Vector3.Scale(sprite.bounds.size, transform.lossyScale);
        }
    }

    public class MeshRenderer : Renderer
    {
        /// <summary>Meshes are missing art here: a mesh renderer covers no area.</summary>
        internal override Vector3 LocalSize()
        {
            return Vector3.zero;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Bounds localBounds { get; set; }

        internal override Vector3 LocalSize()
        {
            return Vector3.Scale(localBounds.size, transform.lossyScale);
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
    }

    public struct SortingLayer
    {
        private static readonly System.Collections.Generic.List<string> s_Names = new System.Collections.Generic.List<string> { "Default" };

        /// <summary>
        /// A name that is not yet known is added as a new layer with the next index, whereas
        /// Unity's sorting layers are fixed in the project settings and a lookup never creates one.
        /// </summary>
        public static int NameToID(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return 0;
            }
            int index = s_Names.IndexOf(name);
            if (index < 0)
            {
                s_Names.Add(name);
                index = s_Names.Count - 1;
            }
            return index;
        }

        public static string IDToName(int id)
        {
            return id >= 0 && id < s_Names.Count ? s_Names[id] : string.Empty;
        }

        /// <summary>The layer's order among the sorting layers (they are ordered as first named).</summary>
        public static int GetLayerValueFromName(string name)
        {
            return NameToID(name);
        }
    }

    public static class StaticBatchingUtility
    {
        /// <summary>Batching only speeds up drawing; the stand-in draws nothing, so the objects stay as they are.</summary>
        public static void Combine(GameObject[] gos, GameObject staticBatchRoot)
        {
        }
    }
}
