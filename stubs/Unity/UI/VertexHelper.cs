// Stand-in for UnityEngine.UI.VertexHelper (uGUI): the vertex and index lists a Graphic and its mesh effects build.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class VertexHelper : IDisposable
    {
        private readonly List<Vector3> m_Positions = new List<Vector3>();
        private readonly List<Color32> m_Colors = new List<Color32>();
        private readonly List<Vector2> m_Uv0S = new List<Vector2>();
        private readonly List<Vector2> m_Uv1S = new List<Vector2>();
        private readonly List<Vector3> m_Normals = new List<Vector3>();
        private readonly List<Vector4> m_Tangents = new List<Vector4>();
        private readonly List<int> m_Indices = new List<int>();

        private static readonly Vector4 s_DefaultTangent = new Vector4(1f, 0f, 0f, -1f);
        private static readonly Vector3 s_DefaultNormal = Vector3.back;

        public VertexHelper()
        {
        }

        public void Clear()
        {
            m_Positions.Clear();
            m_Colors.Clear();
            m_Uv0S.Clear();
            m_Uv1S.Clear();
            m_Normals.Clear();
            m_Tangents.Clear();
            m_Indices.Clear();
        }

        public int currentVertCount
        {
            get { return m_Positions.Count; }
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i)
        {
            vertex.position = m_Positions[i];
            vertex.color = m_Colors[i];
            vertex.uv0 = m_Uv0S[i];
            vertex.uv1 = m_Uv1S[i];
            vertex.normal = m_Normals[i];
            vertex.tangent = m_Tangents[i];
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0, Vector2 uv1, Vector3 normal, Vector4 tangent)
        {
            m_Positions.Add(position);
            m_Colors.Add(color);
            m_Uv0S.Add(uv0);
            m_Uv1S.Add(uv1);
            m_Normals.Add(normal);
            m_Tangents.Add(tangent);
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            AddVert(position, color, uv0, Vector2.zero, s_DefaultNormal, s_DefaultTangent);
        }

        public void AddVert(UIVertex v)
        {
            // Unity's VertexHelper also keeps uv2 and uv3; this stub drops them here, and
            // PopulateUIVertex leaves those fields of the vertex as they were.
            AddVert(v.position, v.color, v.uv0, v.uv1, v.normal, v.tangent);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0);
            m_Indices.Add(idx1);
            m_Indices.Add(idx2);
        }

        /// <summary>
        /// Replaces the content with a triangle list: every three vertices make one triangle.
        /// </summary>
        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            if (verts == null)
            {
                return;
            }
            Clear();
            for (int i = 0; i < verts.Count; i++)
            {
                AddVert(verts[i]);
            }
            for (int i = 0; i + 2 < verts.Count; i += 3)
            {
                AddTriangle(i, i + 1, i + 2);
            }
        }

        /// <summary>
        /// The mesh as a triangle list: one vertex per index.
        /// </summary>
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            if (stream == null)
            {
                return;
            }
            stream.Clear();
            for (int i = 0; i < m_Indices.Count; i++)
            {
                var vertex = new UIVertex();
                PopulateUIVertex(ref vertex, m_Indices[i]);
                stream.Add(vertex);
            }
        }

        /// <summary>
        /// The engine's Mesh keeps only its bounds here: those of the vertices.
        /// </summary>
        public void FillMesh(Mesh mesh)
        {
            // Unlike Unity, which throws an ArgumentException once there are 65000 or more
            // vertices, this stub accepts any count.
            mesh.Clear();
            if (m_Positions.Count == 0)
            {
                return;
            }
            Vector3 min = m_Positions[0];
            Vector3 max = m_Positions[0];
            for (int i = 1; i < m_Positions.Count; i++)
            {
                min = Vector3.Min(min, m_Positions[i]);
                max = Vector3.Max(max, m_Positions[i]);
            }
            mesh.bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void Dispose()
        {
            Clear();
        }
    }
}
