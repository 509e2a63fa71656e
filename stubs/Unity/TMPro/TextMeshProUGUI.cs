// Stand-in for TMPro.TextMeshProUGUI and TMPro.TextMeshPro (TextMeshPro): the UI and the world-space text components, both a TMP_Text.
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TextMeshPro : TMP_Text
    {
    }
}
