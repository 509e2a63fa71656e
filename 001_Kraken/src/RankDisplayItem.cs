/*
 * Shows a rank datum's DisplayName and DisplayIcon. A datum whose DisplayIcon is null, as with
 * PermissionDatum, leaves the image without a sprite.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RankDisplayItem : MonoBehaviour, IRankItem {

    public TextMeshProUGUI name;
    public Image display;

    public void Clean () {

    }

    public void SetupDatum (IRankDatum rankDatum) {
        this.name.text = rankDatum.DisplayName;
        display.sprite = rankDatum.DisplayIcon;
    }
}
