/*
 * Creates one prefab copy per rarity colour on Awake, numbering rarities from 1. Five colours, for
 * example, give items for rarities 1 to 5.
 */
using UnityEngine;

public class RarityDisplay : MonoBehaviour
{
    public GameObject rarityDisplayPrefab;

    void Awake () {
        for (int i = 1; i <= SingletonBehaviour<AssetContainerController>.Instance.equipmentAsset.rarityColors.Length; ++i) {
            var rarityDisplay = Instantiate(rarityDisplayPrefab, this.transform, false);
            rarityDisplay.GetComponent<RarityDisplayItem>().Setup(i);
        }
    }
}
