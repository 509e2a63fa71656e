// Stand-in for UnityEngine.CanvasRenderer (UnityEngine.UIModule): keeps the colour and alpha a Graphic renders with; draws nothing.
namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
        private Color m_Color = Color.white;
        private bool m_Cull;

        public bool cull
        {
            get { return m_Cull; }
            set { m_Cull = value; }
        }

        public void SetColor(Color color)
        {
            m_Color = color;
        }

        public Color GetColor()
        {
            return m_Color;
        }

        public void SetAlpha(float alpha)
        {
            m_Color.a = alpha;
        }

        public float GetAlpha()
        {
            return m_Color.a;
        }
    }
}
