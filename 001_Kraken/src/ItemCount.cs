/*
 * Holds an icon, a count label and an optional separator for one item amount, and fills them
 * either from a given sprite or from a reward. For a reward the label is set at once while the
 * sprite arrives later through an asset-store callback. Clean drops the queries made under this
 * instance and empties the icon.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using TMPro;
using DG.Tweening;

[Serializable]
public class ItemCount {
    public Image icon;
    public Text label;
    public GameObject separator;

    AssetStore assetStore { get { return AssetStore.Instance; } }

    string GetText (int count, bool positiveZero) {
        return KrakenUtility.FormatItemCount(count, positiveZero, true, true);
    }

    public void Setup (Sprite sprite, int count, bool positiveZero) {
        icon.sprite = sprite;
        label.text = GetText(count, positiveZero);
    }

    public void SetupForReward (Reward reward, bool positiveZero) {
        // The callback can run after this method returns, so the icon may keep its previous sprite
        // until the load completes.
        assetStore.GetRewardIconAssetAsync(
        this,
        reward.rewardType,
        reward.rewardId,
        SizeVarientSprite.Size.SMALL,
        (Sprite sprite) => {
            icon.sprite = sprite;
        });
        label.text = GetText(reward.amount, positiveZero);
    }

    public void SetActive (bool active) {
        icon.gameObject.SetActive(active);
        label.gameObject.SetActive(active);
        // The separator is optional, so a null one is skipped while the icon and label still
        // toggle.
        if (separator != null) {
            separator.SetActive(active);
        }
    }

    public void Clean () {
        // Uses this instance as the key, matching the owner passed to GetRewardIconAssetAsync
        // above.
        assetStore.ClearQueriedAssets(this);
        icon.sprite = null;
    }
}
