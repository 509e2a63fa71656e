// Stand-in for UnityEngine.CanvasRenderer (UnityEngine.UIModule): keeps the colour and alpha a Graphic renders with; draws nothing.
namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
        private Color m_Color = Color.white;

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

    }
}
