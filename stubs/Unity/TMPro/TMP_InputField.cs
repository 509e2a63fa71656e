// Stand-in for TMPro.TMP_InputField (TextMeshPro): the input field (InputFieldBase) whose text a TMP_Text shows.
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : InputFieldBase<TMP_Text>
    {
        protected override void ShowText(string value)
        {
            m_TextComponent.text = value;
        }
    }
}
