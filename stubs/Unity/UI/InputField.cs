// Stand-in for UnityEngine.UI.InputField (uGUI): the input field (InputFieldBase) whose text a Text shows.
using System;

namespace UnityEngine.UI
{
    public class InputField : InputFieldBase<Text>
    {
        public int characterLimit
        {
            get { return m_CharacterLimit; }
            set
            {
                m_CharacterLimit = Math.Max(0, value);
                SetText(m_Text, true);
            }
        }

        public bool readOnly
        {
            get { return m_ReadOnly; }
            set { m_ReadOnly = value; }
        }

        protected override void ShowText(string value)
        {
            m_TextComponent.text = value;
        }
    }
}
