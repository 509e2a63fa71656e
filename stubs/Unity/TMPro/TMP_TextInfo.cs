// Stand-in for TMPro.TMP_TextInfo and TMP_CharacterInfo (TextMeshPro): the characters of a laid-out text with their positions.
using UnityEngine;

namespace TMPro
{
    /// <summary>
    /// Holds only the fields ForceMeshUpdate fills; TextMeshPro's version also has glyph, colour
    /// and mesh data.
    /// </summary>
    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public int lineNumber;
        public bool isVisible;
        public Vector3 topLeft;
        public Vector3 bottomLeft;
        public Vector3 topRight;
        public Vector3 bottomRight;
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int wordCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo;

        public TMP_TextInfo()
        {
            characterInfo = new TMP_CharacterInfo[8];
        }

        public TMP_TextInfo(TMP_Text textComponent)
        {
            this.textComponent = textComponent;
            characterInfo = new TMP_CharacterInfo[8];
        }
    }
}
