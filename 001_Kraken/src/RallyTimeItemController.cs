/*
 * Draws one selectable rally-duration row owned by a RallyTimeModalController. It shows the
 * formatted duration and swaps the text gradient and the check mark when checked.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using JALMELIO;

public class RallyTimeItemController : PoolableObject {
    public TextMeshProUGUI rallyTimeText;
    public TMP_ColorGradient rallyTimeTextSelectedColorGradient;
    public Image checkMark;

    private int rallyTime;
    private RallyTimeModalController parent;
    private bool isChecked;
    private TMP_ColorGradient rallyTimeTextOriginalColorGradient;

    public int RallyTime {
        get { return rallyTime; }
    }

    public void Setup(int rallyTime, RallyTimeModalController parent) {
        this.rallyTime = rallyTime;
        this.parent = parent;
        isChecked = false;

        // The preset is captured only on the first Setup, while it is still the original one.
        // Later UnCheck calls can then restore it even on a reused item that was last checked.
        if (rallyTimeTextOriginalColorGradient == null) {
            rallyTimeTextOriginalColorGradient = rallyTimeText.colorGradientPreset;
        }

        rallyTimeText.text = KrakenUtility.FormatFullTimeSpan(rallyTime);
        UnCheck();
    }

    public void Check() {
        rallyTimeText.colorGradientPreset = rallyTimeTextSelectedColorGradient;
        checkMark.gameObject.SetActive(true);
        isChecked = true;
    }

    public void UnCheck() {
        rallyTimeText.colorGradientPreset = rallyTimeTextOriginalColorGradient;
        checkMark.gameObject.SetActive(false);
        isChecked = false;
    }

    public void OnCheckMarkContainerClicked() {
        // Clicking a row that is already checked does nothing. Otherwise the row checks itself and
        // the parent unchecks the previous choice, so only one row stays checked.
        if (!isChecked) {
            Check();
            parent.OnRallyTimeItemChecked(this);
        }
    }

}
