/*
 * Fills a TextMeshPro label with a rank datum's DisplayValue rather than its name, which suits
 * PermissionDatum, whose DisplayName is always empty.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class PermissionDisplayItem : MonoBehaviour, IRankItem {

    public TextMeshProUGUI name;

    public void Clean() {
        
    }

    public void SetupDatum(IRankDatum rankDatum) {
        this.name.text = rankDatum.DisplayValue;
    }
}
