/*
 * Runs a modal that opens a chest and shows its rewards one at a time. Setup stores the container
 * name and reward packet, sorts the rewards, and queues the ones that can be revealed. OnShow
 * turns off matching toast categories, starts the chest music and loads the chest prefab
 * asynchronously. Each RevealChestReward call then opens the chest, asks it to emit the next
 * reward, or retires the last item and hides the modal. EmitNewChestReward animates the next
 * queued reward in, and OnHide undoes the toast, audio and object state. Setup must run before
 * OnShow, which reads both the packet and the queue.
 */
using System.Collections.Generic;   
using JALMELIO;
using UnityEngine;
using UnityEngine.UI;
using System;

public class ChestRevealModalController : KrakenModalController
{
    public override bool isBlockingAllScreenTouches
    {
        get { return true; }
    }

    public override bool allowSkipTransitions
    {
        get { return false; }
    }

    /// <summary>
    /// Rewards still to be shown, filled by Setup in display order and drained one per
    /// EmitNewChestReward; its count drives the items-remaining counter and which branch
    /// RevealChestReward takes.
    /// </summary>
    Queue<Reward> rewardQueue;
    string displayContainerName;
    RewardCollectingPacket displayPacket;

    /// <summary>
    /// One inspector row pairing a reward type with a toast category to disable while this modal
    /// shows a reward of that type; Awake folds all rows into rewardToastDisables.
    /// </summary>
    [System.Serializable]
    public class RewardToToastRelation
    {
        [SerializeField]
        public Reward.Type rewardType;
        [SerializeField]
        public ToastType toastType;
    }
    [Header("Controls")]
    public List<RewardToToastRelation> rewardToastDisableRelations = new List<RewardToToastRelation>();

    [Header("Components")]
    public ObjectPool rewardAnimationPool;
    public ChestRevealRewardDetailsController rewardDetailsReveal;
    [Space]
    public GameObject itemsRemainingContainer;
    public Text itemsRemainingText;
    [Space]
    public RectTransform chestPlacement;
    public RectTransform itemStartPosition;
    public RectTransform itemEndPosition;
    public Vector3 itemHorizontalOffset;

    [Header("Reveal Animation")]
    public AnimationCurve itemAnimationCurveX;
    public AnimationCurve itemAnimationCurveY;
    public AnimationCurve itemAnimationCurveScale;
    [Space]
    public float revealDuration;
    public float nameRevealTime;

    [Header("Hide Animation")]
    public AnimationCurve hideAnimationCurveScale;
    [Space]
    public float hideDuration;
    public float nameHideTime;

    private Dictionary<Reward.Type, int> rewardSortValue;
    /// <summary>
    /// Built in Awake from the inspector rows; rows with the same reward type merge into one set,
    /// and repeated type and toast pairs collapse into a single entry.
    /// </summary>
    private Dictionary<Reward.Type, HashSet<ToastType>> rewardToastDisables;

    protected override void Awake()
    {
        base.Awake();
        rewardQueue = new Queue<Reward>();
        // The shared display-order table, read by the sort comparer in Setup.
        rewardSortValue = SingletonScriptableObject<RewardDisplayOrder>.Instance.sortOrderByType;
        rewardToastDisables = new Dictionary<Reward.Type, HashSet<ToastType>>();
        foreach (RewardToToastRelation relation in rewardToastDisableRelations)
        {
            HashSet<ToastType> toastSet = null;
            if (!rewardToastDisables.TryGetValue(relation.rewardType, out toastSet))
            {
                toastSet = new HashSet<ToastType>();
                rewardToastDisables[relation.rewardType] = toastSet;
            }
            toastSet.Add(relation.toastType);
        }
    }

    public override void Setup(params object[] args)
    {
        // args[0] is the container name used to load the chest prefab; args[1] must be a
        // RewardCollectingPacket, because the cast throws on any other type.
        displayContainerName = args[0] as string;
        displayPacket = (RewardCollectingPacket)args[1];
        // Sorts the packet's own list in place, so the caller also sees the new order. Rewards
        // order by the display value of their type. Two equipment rewards that are both found in
        // the tech tree then order by unit type, and any remaining tie goes to rarity and then
        // reward id. For example, two equipment rewards with equal sort value and unit type but
        // rarities 3 and 1 end up with the rarity 1 item first.
        displayPacket.collectedRewards.Sort((Reward r1, Reward r2) =>
        {
            int r1_sort = int.MaxValue;
            int r2_sort = int.MaxValue;
            rewardSortValue.TryGetValue(r1.rewardType, out r1_sort);
            rewardSortValue.TryGetValue(r2.rewardType, out r2_sort);
            int result = r1_sort.CompareTo(r2_sort);

            ExperienceUnit r1_unit, r2_unit;
            if (result == 0 && r1.rewardType == Reward.Type.EQUIPMENT && r2.rewardType == Reward.Type.EQUIPMENT &&
                Singleton<TechTreeStore>.Instance.techTree.equipment.TryGetValue(r1.rewardId, out r1_unit) &&
                Singleton<TechTreeStore>.Instance.techTree.equipment.TryGetValue(r2.rewardId, out r2_unit))
            {
                result = r1_unit.type.CompareTo(r2_unit.type);
            }
            if (result == 0)
            {
                result = Reward.GetRarity(r1.rewardType, r1.rewardId).CompareTo(Reward.GetRarity(r2.rewardType, r2.rewardId));
            }
            if (result == 0)
            {
                result = r1.rewardId.CompareTo(r2.rewardId);
            }
            return result;
        });
        // Cleared first, so a repeated Setup does not append to rewards left over from an earlier
        // display.
        rewardQueue.Clear();
        foreach (Reward rewardInfo in displayPacket.collectedRewards)
        {
            // Only types that Reward.CanReveal accepts are queued; the others stay in the packet
            // and still count toward toast suppression in OnShow and OnHide.
            if (Reward.CanReveal(rewardInfo.rewardType))
            {
                rewardQueue.Enqueue(rewardInfo);
            }
        }
    }

    /// <summary>
    /// Set by OnShow and cleared once the first RevealChestReward starts the chest opening
    /// animation.
    /// </summary>
    bool pendingChestOpen;
    /// <summary>
    /// True from a reward request until EmitNewChestReward runs, so repeated calls cannot request
    /// more rewards ahead of the animation. OnShow sets it, so nothing is requested before the
    /// chest opens.
    /// </summary>
    bool pendingChestReward;
    // call this to start the next reward, call it once after the chest is revealed to grab the first reward
    public void RevealChestReward()
    {
        // First call after showing: starts the chest animation with EmitNewChestReward as its
        // callback, which brings in the first reward.
        if (pendingChestOpen && rewardQueue.Count > 0)
        {
            chestController.StartChestRevealAnimation(EmitNewChestReward);
            pendingChestOpen = false;
        }
        else if (rewardQueue.Count > 0)
        {
            // Requests the next emission from the chest. The sound uses the rarity of the reward
            // at the front of the queue, read with Peek so the reward stays queued for
            // EmitNewChestReward.
            if (!pendingChestReward)
            {
                pendingChestReward = true;
                chestController.EmitNewReward();
                Reward reward = rewardQueue.Peek();
                int rarity = Reward.GetRarity(reward.rewardType, reward.rewardId);
                AudioController.Instance.PlayOneshot("animation.chest.reward_request", new Dictionary<string, float> { {"rarity", (float)rarity} });
            }
        }
        else
        {
            // The queue is empty. The last shown item is retired as in EmitNewChestReward, and its
            // timed callback hides the modal once hideDuration has elapsed; if no item is shown,
            // the modal hides at once.
            if (oldRewardItem != null)
            {
                oldRewardItem.Destroy();
                oldRewardItem = null;
            }
            if (newRewardItem != null)
            {
                oldRewardItem = newRewardItem;
                newRewardItem = null;
                oldRewardItem.SnapPosition(transform.InverseTransformPoint(itemEndPosition.TransformPoint(itemEndPosition.anchoredPosition3D)), itemEndPosition.localScale);
                oldRewardItem.AddTimedCallback(() =>
                {
                    if (KrakenScreenController.Instance != null)
                    {
                        KrakenScreenController.Instance.HideModal<ChestRevealModalController>();
                    }
                }, hideDuration);
                // The details are hidden right away here, not at nameHideTime as during a normal
                // advance.
                rewardDetailsReveal.HideReward(oldRewardItem.Reward);
                oldRewardItem.Animate(
                    transform.InverseTransformPoint(itemEndPosition.TransformPoint(itemEndPosition.anchoredPosition3D)),
                    Vector3.zero,
                    hideDuration,
                    tweenCurveScale: hideAnimationCurveScale
                );
            }
            else
            {
                if (KrakenScreenController.Instance != null)
                {
                    KrakenScreenController.Instance.HideModal<ChestRevealModalController>();
                }
            }
        }
    }

    /// <summary>
    /// Hooks on the instantiated chest; null until the async prefab load started in OnShow
    /// completes, and set back to null by OnHide.
    /// </summary>
    ChestRevealAnimationHooks chestController;
    SkinnedMeshRenderer[] skinnedMeshRenderers;
    void ChestPrefabCallback(GameObject chestPrefab)
    {
        // Instantiated without a parent, given the placement's scale, then reparented with its
        // world transform kept and centered on the placement.
        GameObject chest = Instantiate(chestPrefab);
        chestController = chest.GetComponent<ChestRevealAnimationHooks>();
        chestController.transform.localScale = chestPlacement.localScale;
        chestController.transform.SetParent(chestPlacement, true);
        chestController.transform.localPosition = Vector3.zero;

        skinnedMeshRenderers = chest.GetComponentsInChildren<SkinnedMeshRenderer>();
        // Passes the materials of each skinned mesh to the UI projection camera controller,
        // together with this modal's world position and white.
        foreach (SkinnedMeshRenderer renderer in skinnedMeshRenderers)
        {
            UIProjectionCameraController.Instance.SetupProjectionMatrixForMaterials(renderer.materials, gameObject.transform.position, Color.white);
        }
    }
    /// <summary>
    /// Two display slots: newRewardItem is the reward currently shown, and oldRewardItem is the
    /// previous one shrinking away. Each advance destroys the old item, moves the new one into the
    /// old slot and takes a fresh item from the pool.
    /// </summary>
    ChestRevealRewardController oldRewardItem;
    ChestRevealRewardController newRewardItem;

    public override void OnShow()
    {
        base.OnShow();
        if (KrakenScreenController.Instance != null)
        {
            // close down any other notifications
            var processedTypes = new HashSet<Reward.Type>();
            // processedTypes makes each reward type disable its categories once, however many
            // rewards share that type.
            foreach (Reward rewardInfo in displayPacket.collectedRewards)
            {
                HashSet<ToastType> toastTypes = null;
                if (!processedTypes.Contains(rewardInfo.rewardType) &&
                    rewardToastDisables.TryGetValue(rewardInfo.rewardType, out toastTypes))
                {
                    foreach (ToastType toastType in toastTypes)
                    {
                        KrakenScreenController.Instance.toastOverlay.DisableCategory(toastType);
                    }
                    processedTypes.Add(rewardInfo.rewardType);
                }
            }

            // Toasts stay paused until OnHide resumes them.
            KrakenScreenController.Instance.toastOverlay.SetPaused(true);
        }

        BackgroundAudioSequenceController.Instance.StopBackgroundAudio();
        AudioController.Instance.PlayEvent("animation.chest.music");
        pendingChestReward = true;
        // The counter shows the whole queue before any reward is taken.
        itemsRemainingContainer.SetActive(rewardQueue.Count > 0);
        itemsRemainingText.text = KrakenUtility.FormatDecimal(rewardQueue.Count);
        // The load completes asynchronously; ChestPrefabCallback sets chestController when it
        // does.
        AssetStore.Instance.GetChestPrefabAsync(this, displayContainerName, ChestPrefabCallback);
        pendingChestOpen = true;
    }

    public override void OnHide()
    {
        base.OnHide();
        if (KrakenScreenController.Instance != null)
        {
            KrakenScreenController.Instance.toastOverlay.SetPaused(false);

            // restore the notifications
            var processedTypes = new HashSet<Reward.Type>();
            // Guarded so that hiding without a packet skips the restore step instead of throwing.
            if (displayPacket != null && displayPacket.collectedRewards != null)
            {
                foreach (Reward rewardInfo in displayPacket.collectedRewards)
                {
                    HashSet<ToastType> toastTypes = null;
                    if (!processedTypes.Contains(rewardInfo.rewardType) &&
                        rewardToastDisables.TryGetValue(rewardInfo.rewardType, out toastTypes))
                    {
                        foreach (ToastType toastType in toastTypes)
                        {
                            KrakenScreenController.Instance.toastOverlay.EnableCategory(toastType);
                        }
                        processedTypes.Add(rewardInfo.rewardType);
                    }
                }
            }
        }

        BackgroundAudioSequenceController.Instance.ResumeBackgroundAudio();
        AudioController.Instance.StopEvent("animation.chest.music");
        rewardDetailsReveal.Clean();
        displayContainerName = null;
        displayPacket = null;
        if (chestController != null && chestController.gameObject != null)
        {
            chestController.StartChestRevealAnimation(null);
            Destroy(chestController.gameObject);
        }
        chestController = null;
        // Queue and both item slots are emptied, and pooled items destroyed, so the next Setup and
        // OnShow start from nothing.
        rewardQueue.Clear();
        if (oldRewardItem != null)
        {
            oldRewardItem.Destroy();
            oldRewardItem = null;
        }
        if (newRewardItem != null)
        {
            newRewardItem.Destroy();
            newRewardItem = null;
        }
    }

    static System.Action asy; 

    /// <summary>
    /// Shows the next queued reward. The queue must not be empty here, because Dequeue throws on an
    /// empty queue.
    /// </summary>
    public void EmitNewChestReward()
    {
        // Clearing this lets the next RevealChestReward request another reward.
        pendingChestReward = false;
        if (oldRewardItem != null)
        {
            oldRewardItem.Destroy();
            oldRewardItem = null;
        }
        if (newRewardItem != null)
        {
            oldRewardItem = newRewardItem;
            newRewardItem = null;
            // The retiring item starts at the end position shifted by the end rect's offsets,
            // shrinks to zero over hideDuration, and hides its details at nameHideTime.
            oldRewardItem.SnapPosition(transform.InverseTransformPoint(itemEndPosition.TransformPoint(itemEndPosition.anchoredPosition3D + (Vector3)itemEndPosition.offsetMin + (Vector3)itemEndPosition.offsetMax)), itemEndPosition.localScale);
            oldRewardItem.AddTimedCallback(() => rewardDetailsReveal.HideReward(oldRewardItem.Reward), nameHideTime);
            oldRewardItem.Animate(
                transform.InverseTransformPoint(itemEndPosition.TransformPoint(itemEndPosition.anchoredPosition3D + (Vector3)itemEndPosition.offsetMin + (Vector3)itemEndPosition.offsetMax)),
                Vector3.zero,
                hideDuration,
                tweenCurveScale: hideAnimationCurveScale
            );
        }
        newRewardItem = rewardAnimationPool.GetObject<ChestRevealRewardController>();
        // The counter is updated after the dequeue, so it shows how many rewards remain after this
        // one.
        newRewardItem.Reward = rewardQueue.Dequeue();
        itemsRemainingContainer.SetActive(rewardQueue.Count > 0);
        itemsRemainingText.text = KrakenUtility.FormatDecimal(rewardQueue.Count);
        // Starts at the start position with zero scale, then grows to the end rect's scale at the
        // end position shifted by itemHorizontalOffset. It uses the reveal curves and sparkles,
        // and its details appear at nameRevealTime.
        newRewardItem.SnapPosition(transform.InverseTransformPoint(itemStartPosition.position), Vector3.zero);
        newRewardItem.AddTimedCallback(() => rewardDetailsReveal.RevealReward(newRewardItem.Reward), nameRevealTime);
        newRewardItem.Animate(
            transform.InverseTransformPoint(itemEndPosition.position) + itemHorizontalOffset, itemEndPosition.localScale, revealDuration,
            itemAnimationCurveX, itemAnimationCurveY, null, itemAnimationCurveScale,
            true
        );
        // The reveal sound receives the rarity of the reward that just arrived.
        int rarity = Reward.GetRarity(newRewardItem.Reward.rewardType, newRewardItem.Reward.rewardId);
        AudioController.Instance.PlayOneshot("animation.chest.reward_reveal", new Dictionary<string, float> { {"rarity", (float)rarity} });
    }
}
