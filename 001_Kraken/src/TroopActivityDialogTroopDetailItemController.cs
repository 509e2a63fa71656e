/*
 * Fills one troop detail row with a title and a formatted troop count, both colored from the
 * shared color asset.
 */
using JALMELIO;
using TMPro;
using UnityEngine;

public class TroopActivityDialogTroopDetailItemController : MonoBehaviour
{
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI valueText;
    public GameObject backgroundObject;

    public void Setup(string title, ulong value, bool turnOnBackground = false)
    {
        ColorAssetContainer colorContainer = SingletonBehaviour<AssetContainerController>.Instance.colorAsset;

        titleText.text = title;
        titleText.color = colorContainer.statNameText;

        valueText.text = KrakenUtility.FormatTroopCount(value);
        valueText.color = colorContainer.statValueAbsoluteText;

        // The background is set on every call and is hidden by default, so a reused row never
        // keeps an earlier highlight.
        backgroundObject.gameObject.SetActive(turnOnBackground);
    }
}
