/*
 * Plays the fly-out of earned rewards. From one point on the canvas, each reward bursts pooled
 * icons and an amount label to random spots in a per-type area, then moves them to the matching
 * top HUD element and hands them back to their pools. PlayAnimation places this object at the
 * start point, picks which reward carries the finish callback and starts one coroutine per reward.
 * Gold, food, stone and jewel rewards start at once, while other rewards wait a growing delay and
 * fly to the profile avatar. Start must have run first, since it caches the HUD targets and the
 * canvas rect.
 */
using JALMELIO;
using JALMELIO.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A Controller that handles the (leaving overworld view) collectebles and resources bursting and collecting animation.
/// Not a (Singleton)KrakenMonoBehaviour because this serves as the exact same function in 2+ game scenes, including both
/// KrakenGameScene and KrakenSessionScene.
/// </summary>
public class RewardBurstingCollectingAnimationController : AbstractViewController
{
    /// <summary>
    /// Invoked once per PlayAnimation call, after the chosen last reward's coroutine ends, or at
    /// once when the list is empty.
    /// </summary>
    public delegate void AnimationFinishedCallback();

    [Header("Bursting Resource Icon Pools")]
    public ObjectPool goldIconPool;
    public ObjectPool foodIconPool;
    public ObjectPool oreIconPool;
    public ObjectPool jewelIconPool;
    public ObjectPool genericRewardIconPool;

    [Header("Bursting Resource Amount Text Pools")]
    public ObjectPool goldAmountTextPool;
    public ObjectPool foodAmountTextPool;
    public ObjectPool oreAmountTextPool;
    public ObjectPool jewelAmountTextPool;

    [Header("Bursting Resource Icon Burst Area")]
    public RectTransform goldBurstArea;
    public RectTransform foodBurstArea;
    public RectTransform oreBurstArea;
    public RectTransform jewelBurstArea;
    public RectTransform genericRewardBurstArea;

    [Header("Bursting Resource Animation Parameters")]
    // Amount to (usually a multiple of) Icon Count growth base for logarithm calculation
    public int amountToResourceIconLogBase = 4;
    /// <summary>
    /// A negative value, as by default, leaves the icon count uncapped.
    /// </summary>
    public int maxResourceIconCount = -1;
    public float resourceBurstDuration;
    public float resourceMoveDuration;
    /// <summary>
    /// Final burst scale for both the icons and the amount label.
    /// </summary>
    public Vector3 resourceBurstTargetScale;
    // Reward other than resources bursting interval between each type
    public float rewardsOtherThanResourceBurstingInterval = 0.5f;
    public AnimationCurve resourceBurstCurve;
    public AnimationCurve resourceBurstScaleCurve;
    public AnimationCurve resourceMoveCurve;

    [Header("UI")]
    public GameObject blockingLayer;

    /// <summary>
    /// Counts blocking PlayAnimation calls still running, so overlapping calls keep the layer up
    /// until the last of them ends.
    /// </summary>
    private int blockingLayerCount = 0;

    private Transform topHUDGoldTransform;
    private Transform topHUDFoodTransform;
    private Transform topHUDOreTransform;
    private Transform topHUDJewelTransform;
    private Transform topHUDProfileAvatarTransform;

    private RectTransform canvasRect;

    protected override void Start()
    {
        base.Start();

        TopHudController topHudController = KrakenScreenController.Instance.topHud;
        topHUDGoldTransform = topHudController.goldMeter.icon.transform;
        topHUDFoodTransform = topHudController.foodMeter.icon.transform;
        topHUDOreTransform = topHudController.stoneMeter.icon.transform;
        topHUDJewelTransform = topHudController.jewelMeter.icon.transform;
        topHUDProfileAvatarTransform = topHudController.profileButton.transform;

        // Used to turn world positions into canvas coordinates in PlayAnimation.
        canvasRect = GetComponentInParent<Canvas>().GetComponent<RectTransform>();
    }

    public void PlayAnimation(IList<Reward> rewards, Vector3 burstingPosition, bool isWorldPosition)
    {
        PlayAnimation(rewards, burstingPosition, isWorldPosition, false, null);
    }

    public void PlayAnimation(IList<Reward> rewards, Vector3 burstingPosition, bool isWorldPosition, bool blocking, AnimationFinishedCallback animationFinishedCallback)
    {
        if (rewards.Count == 0)
        {
            if (animationFinishedCallback != null)
            {
                animationFinishedCallback();
            }
            return;
        }

        if (isWorldPosition)
        {
            RectTransform rectTransform = (RectTransform)transform;
            Vector2 viewportPoint = Camera.main.WorldToViewportPoint(burstingPosition);
            // Maps viewport coordinates (0 to 1) onto the canvas size with the origin at its
            // center. On a 1080 by 1920 canvas, viewport (0.5, 0.25) becomes (0, -480).
            Vector2 uiLocalPoint = new Vector2(viewportPoint.x * canvasRect.sizeDelta.x - (canvasRect.sizeDelta.x * 0.5f), viewportPoint.y * canvasRect.sizeDelta.y - (canvasRect.sizeDelta.y * 0.5f));
            rectTransform.anchoredPosition = uiLocalPoint;
        }
        else
        {
            // Screen-space positions are used directly as this object's world position.
            transform.position = burstingPosition;
        }

        Reward resourceRewardToDetach = null;
        float start = 0.0f;

        // The last reward, other than the first resource reward, finishes the animation.
        foreach (Reward reward in rewards)
        {
            // The first resource or jewel reward is skipped and sets start to one interval. Every
            // other reward overwrites the choice, so the result is the last reward in the list
            // unless that is the skipped one. For [GOLD, ITEM, ITEM] the second item is chosen;
            // for [GOLD] alone nothing is, and the fallback below takes the gold.
            if (reward.rewardType == Reward.Type.RESOURCE || reward.rewardType == Reward.Type.JEWEL)
            {
                if (start == 0.0f)
                {
                    start += rewardsOtherThanResourceBurstingInterval;
                    continue;
                }
            }
            resourceRewardToDetach = reward;
        }

        Reward rewardToDetach = resourceRewardToDetach != null ? resourceRewardToDetach : rewards[0];

        // The layer count goes up before the coroutines start, since the last one can end at
        // once (a reward with no icons to show) and release the layer while starting.
        if (blocking)
        {
            blockingLayer.SetActive(true);
            blockingLayerCount++;
        }

        // start is not reset, so when any resource or jewel reward exists, every reward begins one
        // interval later; only non-resource rewards actually wait for it. For [GOLD, ITEM, ITEM]
        // with an interval of 0.5, the items wait 0.5 and 1.0 seconds.
        foreach (Reward reward in rewards)
        {
            if (reward == rewardToDetach)
            {
                StartCoroutine(AnimateLastCollectReward(reward.rewardType, reward.rewardId, reward.amount, start, blocking, animationFinishedCallback));
            }
            else
            {
                StartCoroutine(AnimateCollectReward(reward.rewardType, reward.rewardId, reward.amount, start));
            }
            if (reward.rewardType != Reward.Type.RESOURCE && reward.rewardType != Reward.Type.JEWEL)
            {
                start += rewardsOtherThanResourceBurstingInterval;
            }
        }
    }

    private IEnumerator AnimateLastCollectReward(Reward.Type rewardType, int rewardId, int amount, float delay, bool wasBlocking, AnimationFinishedCallback animationFinishedCallback)
    {
        // Runs the shared animation to its end before releasing the blocking layer and calling
        // back.
        yield return AnimateCollectReward(rewardType, rewardId, amount, delay);

        if (wasBlocking)
        {
            blockingLayerCount--;

            if (blockingLayerCount == 0)
            {
                blockingLayer.SetActive(false);
            }
        }

        if (animationFinishedCallback != null)
        {
            animationFinishedCallback();
        }
    }

    private IEnumerator AnimateCollectReward(Reward.Type rewardType, int rewardId, int amount, float delay)
    {
        // The icon count grows with the logarithm of the amount. With base 4, an amount of 2 gives
        // 1 icon, 16 gives 2, and 100 gives 4 (log 3.32 rounded up). Amounts of 0 or 1 give that
        // many icons.
        int numOfResourceIconToSpawn = amount <= 1 ? amount : (int)Mathf.Ceil(Mathf.Log(amount, amountToResourceIconLogBase));
        if (maxResourceIconCount >= 0)
        {
            numOfResourceIconToSpawn = Mathf.Min(numOfResourceIconToSpawn, maxResourceIconCount);
        }

        IList<PoolableObject> iconObjects = new List<PoolableObject>();
        Transform targetPositionTransform = null;
        RectTransform targetBurstArea = null;
        TextMeshProUGUI targetAmountText = null;

        if (rewardType == Reward.Type.RESOURCE)
        {
            // The reward id is read as a ResourceType. Types other than gold, food and stone get
            // no targets and end at the check below.
            ResourceType resourceType = (ResourceType)rewardId;
            if (resourceType == ResourceType.GOLD)
            {
                for (var i = 0; i < numOfResourceIconToSpawn; i++)
                {
                    iconObjects.Add(goldIconPool.GetObject<PoolableObject>());
                }
                targetPositionTransform = topHUDGoldTransform;
                targetBurstArea = goldBurstArea;
                targetAmountText = goldAmountTextPool.GetObject<TextMeshProUGUI>();
            }
            else if (resourceType == ResourceType.FOOD)
            {
                for (var i = 0; i < numOfResourceIconToSpawn; i++)
                {
                    iconObjects.Add(foodIconPool.GetObject<PoolableObject>());
                }
                targetPositionTransform = topHUDFoodTransform;
                targetBurstArea = foodBurstArea;
                targetAmountText = foodAmountTextPool.GetObject<TextMeshProUGUI>();
            }
            else if (resourceType == ResourceType.STONE)
            {
                for (var i = 0; i < numOfResourceIconToSpawn; i++)
                {
                    iconObjects.Add(oreIconPool.GetObject<PoolableObject>());
                }
                targetPositionTransform = topHUDOreTransform;
                targetBurstArea = oreBurstArea;
                targetAmountText = oreAmountTextPool.GetObject<TextMeshProUGUI>();
            }
        }
        else if (rewardType == Reward.Type.JEWEL)
        {
            for (var i = 0; i < numOfResourceIconToSpawn; i++)
            {
                iconObjects.Add(jewelIconPool.GetObject<PoolableObject>());
            }
            targetPositionTransform = topHUDJewelTransform;
            targetBurstArea = jewelBurstArea;
            targetAmountText = jewelAmountTextPool.GetObject<TextMeshProUGUI>();
        }
        else
        {
            // Only rewards in this branch honour the delay; resource and jewel rewards start
            // bursting right away.
            yield return new WaitForSeconds(delay);

            PoolableObject iconObject = genericRewardIconPool.GetObject<PoolableObject>();
            iconObjects.Add(iconObject);

            Image iconImage = iconObject.GetComponent<Image>();
            // The sprite is applied when the asset arrives, which can be after the icon has
            // started moving.
            AssetStore.Instance.GetRewardIconAssetAsync(this, rewardType, rewardId, SizeVarientSprite.Size.SMALL, (Sprite rewardSprite) =>
            {
                iconImage.sprite = rewardSprite;
            }, true);

            targetPositionTransform = topHUDProfileAvatarTransform;
            targetBurstArea = genericRewardBurstArea;
            // A label is still taken from the jewel pool, so the code below has one to move, but
            // it is hidden.
            targetAmountText = jewelAmountTextPool.GetObject<TextMeshProUGUI>();
            targetAmountText.gameObject.SetActive(false);
        }

        // An amount of 0 yields no icons and ends here, which lets the last-reward wrapper release
        // the layer and call back.
        if (iconObjects.Count == 0 || targetPositionTransform == null || targetBurstArea == null || targetAmountText == null)
        {
            yield break;
        }

        targetAmountText.text = KrakenUtility.FormatDecimal(amount, true, true);

        Vector3 amountTextStartPosition = targetAmountText.transform.position;
        Vector3 amountTextStartScale = targetAmountText.transform.localScale;

        // All icons start from the first icon's position and scale, which is why poses are reset
        // before they go back to the pool.
        Vector3 startPosition = iconObjects[0].transform.position;
        Vector3 startScale = iconObjects[0].transform.localScale;
        IList<Vector3> randomTargetPositions = new List<Vector3>();

        Vector3[] poolRectCorners = new Vector3[4];
        // Unity returns the corners as bottom-left, top-left, top-right, bottom-right, so width
        // and height are measured from corner 0.
        targetBurstArea.GetWorldCorners(poolRectCorners);

        float width = poolRectCorners[3].x - poolRectCorners[0].x;
        float height = poolRectCorners[1].y - poolRectCorners[0].y;

        for (int i = 0; i < iconObjects.Count; i++)
        {
            float randomWidth = UnityEngine.Random.Range(0f, width);
            float randomHeight = UnityEngine.Random.Range(0f, height);
            // Each icon gets a uniform random point inside the burst area, keeping the start
            // depth.
            randomTargetPositions.Add(new Vector3(poolRectCorners[0].x + randomWidth, poolRectCorners[0].y + randomHeight, startPosition.z));
        }

        Vector3 targetBurstAreaPosition = targetBurstArea.transform.position;

        float burstStartTime = Time.time;

        while (true)
        {
            // Progress is elapsed time over the duration. The curves are applied unclamped, so
            // curve values outside 0 to 1 overshoot the path.
            float timePassedRatio = (Time.time - burstStartTime) / resourceBurstDuration;

            for (int i = 0; i < iconObjects.Count; i++)
            {
                iconObjects[i].transform.position = Vector3.LerpUnclamped(startPosition, randomTargetPositions[i], resourceBurstCurve.Evaluate(timePassedRatio));
                iconObjects[i].transform.localScale = Vector3.LerpUnclamped(startScale, resourceBurstTargetScale, resourceBurstScaleCurve.Evaluate(timePassedRatio));
            }

            targetAmountText.transform.position = Vector3.LerpUnclamped(amountTextStartPosition, targetBurstAreaPosition, resourceBurstCurve.Evaluate(timePassedRatio));
            targetAmountText.transform.localScale = Vector3.LerpUnclamped(amountTextStartScale, resourceBurstTargetScale, resourceBurstScaleCurve.Evaluate(timePassedRatio));

            // The pose for a ratio of 1 or more is applied before leaving, so the burst ends at
            // its targets.
            if (timePassedRatio >= 1.0)
            {
                break;
            }
            yield return 0;
        }

        // The move starts from wherever the burst left each icon.
        IList<Vector3> currentStartPositions = new List<Vector3>();
        for (int i = 0; i < iconObjects.Count; i++)
        {
            currentStartPositions.Add(iconObjects[i].transform.position);
        }

        Vector3 amountTextCurrentStartPosition = targetAmountText.transform.position;

        float moveStartTime = Time.time;

        while (true)
        {
            float timePassedRatio = (Time.time - moveStartTime) / resourceMoveDuration;

            for (int i = 0; i < iconObjects.Count; i++)
            {
                // The HUD target is read every frame, so the icons follow it if it moves during
                // the flight.
                iconObjects[i].transform.position = Vector3.LerpUnclamped(currentStartPositions[i], targetPositionTransform.position, resourceMoveCurve.Evaluate(timePassedRatio));
            }

            targetAmountText.transform.position = Vector3.LerpUnclamped(amountTextCurrentStartPosition, targetPositionTransform.position, resourceMoveCurve.Evaluate(timePassedRatio));

            if (timePassedRatio >= 1.0)
            {
                break;
            }
            yield return 0;
        }

        // reset positions
        foreach (PoolableObject poolable in iconObjects)
        {
            ((RectTransform)poolable.transform).anchoredPosition = Vector3.zero;
            // Resets to the default pose so the next GetObject starts from the same position and
            // scale.
            poolable.transform.localScale = Vector3.one;
            poolable.Destroy();
        }

        ((RectTransform)targetAmountText.transform).anchoredPosition = Vector3.zero;
        targetAmountText.transform.localScale = Vector3.one;
        targetAmountText.GetComponent<PoolableObject>().Destroy();
    }
}
