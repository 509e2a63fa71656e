// Stand-in for UnityEngine.UI.RawImage (uGUI): keeps the texture it shows; draws nothing.
namespace UnityEngine.UI
{
    public class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture m_Texture;

        public Texture texture
        {
            get { return m_Texture; }
            set
            {
                if (m_Texture != value)
                {
                    m_Texture = value;
                    SetVerticesDirty();
                    SetMaterialDirty();
                }
            }
        }

    }
}
