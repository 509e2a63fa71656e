// Stand-in for TMPro.TextMeshProUGUI (TextMeshPro): the UI text component, a TMP_Text.
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
