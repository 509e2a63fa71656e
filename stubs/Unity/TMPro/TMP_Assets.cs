// Stand-in for the TextMeshPro assets (TMP_Asset, TMP_FontAsset, TMP_SpriteAsset, TMP_ColorGradient) and VertexGradient: data holders, nothing is rendered.
using UnityEngine;

namespace TMPro
{
    [System.Serializable]
    public struct VertexGradient
    {
        public Color topLeft;
        public Color topRight;
        public Color bottomLeft;
        public Color bottomRight;

        public VertexGradient(Color color)
        {
            topLeft = color;
            topRight = color;
            bottomLeft = color;
            bottomRight = color;
        }

        public VertexGradient(Color color0, Color color1, Color color2, Color color3)
        {
            topLeft = color0;
            topRight = color1;
            bottomLeft = color2;
            bottomRight = color3;
        }
    }

    public class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    /// <summary>
    /// A font asset here carries only the inherited material; the TextMeshPro font asset also holds
    /// face info and glyph and character tables.
    /// </summary>
    public class TMP_FontAsset : TMP_Asset
    {
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
    }

    public class TMP_ColorGradient : ScriptableObject
    {
        public Color topLeft = Color.white;
        public Color topRight = Color.white;
        public Color bottomLeft = Color.white;
        public Color bottomRight = Color.white;

        public TMP_ColorGradient()
        {
        }
    }
}
