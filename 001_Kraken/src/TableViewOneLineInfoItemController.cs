/*
 * Table cell showing a label and a "size / capacity" value on a blue or red background. Its layout
 * element is fetched on first access and cached.
 */
using I2.Loc;
using TMPro;
using Tacticsoft;
using UnityEngine;
using UnityEngine.UI;

public class TableViewOneLineInfoItemController : TableViewCell
{
    public Image blueBackground;
    public Image redBackground;
    public TextMeshProUGUI label;
    public TextMeshProUGUI value;
    private LayoutElement _layoutElement;

    public LayoutElement layoutElement
    {
        get
        {
            // Looked up once and then reused.
            if (_layoutElement == null)
            {
                _layoutElement = GetComponent<LayoutElement>();
            }
            return _layoutElement;
        }
    }

    public void Setup(string label, ulong size, ulong capacity, bool isBlueBackground = true)
    {
        blueBackground.gameObject.SetActive(isBlueBackground);
        redBackground.gameObject.SetActive(!isBlueBackground);

        this.label.text = label;
        // The "{0} / {1}" pattern is localized, and both numbers are formatted as troop counts.
        value.text = string.Format(new LocalizedString("{0} / {1}"), size.FormatTroopCount(), capacity.FormatTroopCount());
    }
}
