/*
 * Shows a stat datum's display name as a title. It writes to the TextMeshPro label when one is
 * assigned and otherwise to the legacy Text; with neither assigned, nothing happens.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ListTitleDisplayItem : MonoBehaviour, IStatItem
{
    public Text text;
    public TMP_Text tmpText;

    public void SetTitle(string title) {
        if (this.tmpText != null) {
            tmpText.text = title;
        } else if (this.text != null) {
            this.text.text = title;
        }
    }

    public void SetupDatum(IStatDatum statDatum) {
        SetTitle(statDatum.DisplayName);
    }

    public void Clean() {
    }
}
