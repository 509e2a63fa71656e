/*
 * Renders one resource cost entry: an icon, the formatted amount, and a met or not-met marker and
 * color chosen from the caller's flag. The icon is queried from AssetStore with this component as
 * owner. OnReturnToPool releases those queries when the item goes back to its pool.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using JALMELIO;

public class ResourceCostDisplayItem : MonoBehaviour, IPoolableLifecycleListener
{
    [Header("Resource Description")]
    public Image resourceIcon;
    public TextMeshProUGUI resourceAmount;
    public Image completedIcon;
    public Sprite requirementMet;
    public Sprite requirementNotMet;
    public Color requirementMetColor;
    public Color requirementNotMetColor;

    public void OnInitialized()
    {
    }

    public void OnGrantedFromPool()
    {
    }

    public void OnReturnToPool()
    {
        AssetStore.Instance.ClearQueriedAssets(this);
    }

    public void SetResource(ResourceType type, float amount, bool isRequirementMet)
    {
        resourceIcon.sprite = AssetStore.Instance.GetRewardIconAsset(this, Reward.Type.RESOURCE, (int)type, SizeVarientSprite.Size.SMALL);
        // The float is truncated to long before formatting, so 12.9 is formatted as 12.
        resourceAmount.text = type.FormatAmount(KrakenUtility.FormatDecimal((long)amount));
        resourceAmount.color = isRequirementMet ? requirementMetColor : requirementNotMetColor;
        completedIcon.sprite = isRequirementMet ? requirementMet : requirementNotMet;
    }
}
