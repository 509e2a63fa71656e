/*
 * Pooled item that shows one bonus icon with its value as a plus-prefixed percentage, styled with
 * the buffed or plain outline material and gradient. Setup fills it each time it leaves the pool,
 * and ReturnToPool releases the assets it queried before it goes back.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class BonusIconValueDisplayItemController : PoolableObject
{

	public Image bonusIcon;
	public TMP_Text bonusText;

	private AssetStore assetStore
	{
		get { return AssetStore.Instance; }
	}

	private ColorAssetContainer colorAsset
	{
		get { return AssetContainerController.Instance.colorAsset; }
	}

	public void Setup(Sprite bonusIconSprite, float bonusValue, bool isBuffed)
	{
        base.Setup();
        // Font materials are queried with this item as owner, which is what lets ReturnToPool
        // release them.
        FontMaterialAssetContainer fontAsset = assetStore.GetFontMaterials(this);
		if (isBuffed){
			bonusText.fontMaterial = fontAsset.titleOutlineBuffed;
			bonusText.colorGradientPreset = colorAsset.rewardOwned;
			}
		else{
			bonusText.fontMaterial = fontAsset.titleOutline;
			bonusText.colorGradientPreset = colorAsset.blueGradient;
		}

		bonusIcon.sprite = bonusIconSprite;
		// The raw value goes through the DisplayPercent rule before it is placed after the plus
		// sign.
		bonusText.text = string.Format(new LocalizedString("+{0}"), AttributeDisplayRuleExtensions.ApplyRule(AttributeDisplayRule.DisplayPercent, bonusValue));
	}

    protected override bool ReturnToPool()
    {
        assetStore.ClearQueriedAssets(this);
        return base.ReturnToPool();
    }
}
