/*
 * Drives one table cell that shows a clan chest. Setup stores the chest data and picks a style,
 * and SetupInfo fills the text, sorts the rewards and requests the chest model asynchronously.
 * When the model arrives, ChestPrefabCallback parents it under chestTransform, caches its
 * animator, glow and renderers, and sets the projection. DisplayChestAndRewards then acts once per
 * Setup: it either plays the reveal animation that ends in emitting rewards or, for a collected
 * chest, jumps to the opened pose. Update eases the rewards scroll view toward a target, and
 * StoreForReuse destroys spawned children before the cell is recycled.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Tacticsoft;

public class ClanChestViewController : TableViewCell {
    /// <summary>
    /// One style preset, matched by its style value in Setup. The first entry in styles with the
    /// requested StyleEnum wins. If none matches, the previously stored style is kept.
    /// </summary>
    [System.Serializable]
    public struct ClanChestViewStyle{
        public StyleEnum style;
        public Sprite backgroundSprite; 
        public Color thanksNameColor;
        public Color expireTimeColor;
        public Color separatorColor;
    }

    public enum StyleEnum {
        DEFAULT,
        BLUE
    }

    /// <summary>
    /// Seconds in one day (60*60*24 = 86400). A chest with between 0 and this many seconds left
    /// shows the expiring-soon text.
    /// </summary>
    private const int CHEST_EXPIRE_NOTIFY_TIME = 60 * 60 * 24;
    /// <summary>
    /// Once the scroll position is within this distance of its target, Update stops easing it.
    /// </summary>
    private const float SCROLLRECT_LERP_EPSILON = 0.001f;

    [Header("Chest Details")]
    public Image background;
    public Image separator;
    public Transform chestTransform;
    public TextMeshProUGUI chestName;
    public TextMeshProUGUI chestThanks;
    public ButtonStyleController chestButton;
    public TextMeshProUGUI chestButtonText;
    public Image chestStarIcon;

    [Header("Rewards")]
    public Transform chestRewardContent;
    public GameObject chestRewardPrefab;
    public float emitRewardWaitTime;
    public float bounceBackWaitTime;
    public float scrollSpeed;
    public ScrollRectEx scrollRect;
    /// <summary>
    /// Reward types listed here sort earlier by their index, and types not listed sort after every
    /// listed one.
    /// </summary>
    [SerializeField] public List<Reward.Type> rewardDisplayPriority;

    [Header("Style")]
    public ClanChestViewStyle[] styles;

    private IClanChestViewDelegate viewDelegate;
    private UserClanChest userClanChest;

    private GameObject chestInstance;

    private readonly List<RewardItemController> rewardControllers = new List<RewardItemController>();
    /// <summary>
    /// Maps each reward type to its index in rewardDisplayPriority. If a type appears twice, its
    /// last index wins, because later entries overwrite earlier ones.
    /// </summary>
    private readonly Dictionary<Reward.Type, int> rewardSortValue = new Dictionary<Reward.Type, int>();
    private bool isMonsterChest;
    private bool rewardCollected;
    /// <summary>
    /// When true, DisplayChestAndRewards plays the reveal animation and emits rewards on a stagger
    /// instead of placing them directly.
    /// </summary>
    private bool chestOpenAnimation;
    /// <summary>
    /// Lets DisplayChestAndRewards act only once per Setup, even though both ChestPrefabCallback
    /// and OnEnable call it.
    /// </summary>
    private bool chestAnimationStateUpdated;
    private ChestRevealAnimationHooks chestController;
    private Animator animator;
    private ParticleSystem chestGlow;
    private SkinnedMeshRenderer[] skinnedMeshRenderers;
    private List<Reward> sortedRewards;

    private const float REWARD_ITEM_SIZE = 80;

    /// <summary>
    /// Target for the eased scroll, where 0 is the leftmost and 1 the rightmost position. Update
    /// lerps toward it while the flag below is set.
    /// </summary>
    private float updatedHorizontalNormalizedPosition = 0;
    private bool needUpdateSrollRectHorizontalPosition;

    /// <summary>
    /// Horizontal position used for the chest's projection. It is captured from chestTransform the
    /// first time and recaptured when the cell's rect changes.
    /// </summary>
    private float targetPositionX;
    private bool targetPositionUpdated;

    private ClanChestViewStyle style;


    /// <summary>
    /// Must run before the cell is shown. It stores the chest and flags, clears the one-time
    /// animation guard, hands the outer scroll object to the inner ScrollRectEx, resolves the
    /// style, and then fills the view.
    /// </summary>
    public void Setup(IClanChestViewDelegate viewDelegate,
                    UserClanChest userClanChest,
                        bool isMonsterChest = false, bool chestOpenAnimation = false,
                        GameObject scrollRectParent = null,
                        StyleEnum style = StyleEnum.DEFAULT) {

        this.viewDelegate = viewDelegate;
        this.userClanChest = userClanChest;
        this.isMonsterChest = isMonsterChest;
        this.chestOpenAnimation = chestOpenAnimation;

        chestAnimationStateUpdated = false;

        // GetComponentInChildren also searches this object itself, so the first ScrollRectEx found
        // on this object or its children gets the parent.
        GetComponentInChildren<ScrollRectEx>().parentScrollRectGameObject = scrollRectParent;

        foreach (ClanChestViewController.ClanChestViewStyle styleDef in styles) {
            if (style == styleDef.style) {
                this.style = styleDef;
                break;
            }
        }
        SetupInfo();
    }

    public void CollectClanChest() {
        viewDelegate.CollectChest(userClanChest);
    }

    /// <summary>
    /// Sends each chest material a projection position so the 3D chest renders in line with this
    /// cell. The x stays frozen after the first capture unless overridePosition is set; y is fixed
    /// at 0 and z follows chestTransform.
    /// </summary>
    private void UpdateProjectionMatrixForChestPrefabs(bool overridePosition = false) {
        if (chestTransform == null) {
            return;
        }

        // Reset chest to center when instantiating new chest instances
        if (!targetPositionUpdated || overridePosition) {
            targetPositionX = chestTransform.position.x;
            targetPositionUpdated = true;
        }

        Vector3 vectorPos = new Vector3(targetPositionX, 0, chestTransform.position.z);

        if (skinnedMeshRenderers != null) {
            foreach (SkinnedMeshRenderer skinnedMeshRenderer in skinnedMeshRenderers) {
                if (skinnedMeshRenderer != null && skinnedMeshRenderer.materials != null) {
                    SingletonBehaviour<UIProjectionCameraController>.Instance.
                      SetupProjectionMatrixForMaterials(skinnedMeshRenderer.materials, vectorPos, Color.white);
                }
            }
        }
    }

    /// <summary>
    /// Runs when the chest asset has loaded. It removes any previous chest children, instantiates
    /// the new one with chestTransform's scale, and centres it under chestTransform.
    /// </summary>
    private void ChestPrefabCallback(GameObject chestPrefab) {
        ClearChestPrefab();

        chestInstance = Instantiate(chestPrefab);
        chestInstance.transform.localScale = chestTransform.localScale;
        chestInstance.transform.SetParent(chestTransform, true);
        chestInstance.transform.localPosition = Vector3.zero;

        // The prefab must carry ChestRevealAnimationHooks. Its animator and glow particle are
        // cached for the reveal and fade-out steps.
        chestController = chestInstance.GetComponent<ChestRevealAnimationHooks>();
        animator = chestController.animator;
        chestGlow = chestController.instancedGlowParticle;

        skinnedMeshRenderers = chestInstance.GetComponentsInChildren<SkinnedMeshRenderer>();

        UpdateProjectionMatrixForChestPrefabs();

        // While the cell is inactive the animator is not active, so display waits for OnEnable
        // instead.
        if (animator.isActiveAndEnabled) {
            DisplayChestAndRewards();
        }
    }

    /// <summary>
    /// Unity calls this when the RectTransform's size changes. The chest x is recaptured so the
    /// projection follows the new layout.
    /// </summary>
    protected void OnRectTransformDimensionsChange() {
        UpdateProjectionMatrixForChestPrefabs(true);
    }

    void Update() {
        if (needUpdateSrollRectHorizontalPosition) {
            UpdateScrollHorizentalNormalizedPosition();
        }
    }

    /// <summary>
    /// Each frame closes the fraction scrollSpeed*deltaTime of the remaining gap. For example, with
    /// scrollSpeed 5 at 60 fps about 8% closes per frame, until the gap falls under 0.001.
    /// </summary>
    private void UpdateScrollHorizentalNormalizedPosition() {
        scrollRect.horizontalNormalizedPosition = Mathf.Lerp(scrollRect.horizontalNormalizedPosition, updatedHorizontalNormalizedPosition, scrollSpeed * Time.deltaTime);
        if (Mathf.Abs(scrollRect.horizontalNormalizedPosition - updatedHorizontalNormalizedPosition) < SCROLLRECT_LERP_EPSILON) {
            needUpdateSrollRectHorizontalPosition = false;
        }
    }

    private void RewardsScrollToLeft() {
        RewardsScrollTo(0);        
    }

    private void RewardsScrollToRight() {
        RewardsScrollTo(1);
    }

    private void RewardsScrollTo(float normalizedPosition) {
        needUpdateSrollRectHorizontalPosition = true;
        updatedHorizontalNormalizedPosition = normalizedPosition;
    }

    /// <summary>
    /// Coroutine for reward i. It waits i*emitRewardWaitTime (i=2 with 0.3 waits 0.6 s), places the
    /// already built item in the content, scrolls right so the item is visible, and then plays its
    /// emit. The Count checks avoid indexing past a list that was cleared or shortened during the
    /// wait.
    /// </summary>
    private IEnumerator EmitChestRewards(int index) {
        yield return new WaitForSeconds(index * emitRewardWaitTime);
        if (rewardControllers.Count > index) {
            rewardControllers[index].gameObject.transform.SetParent(chestRewardContent, false);
        }
        RewardsScrollToRight();
        if (rewardControllers.Count > index) {
            rewardControllers[index].Emit();
        }
    }

    /// <summary>
    /// Called with index equal to the reward count, so the glow stops at the moment the last reward
    /// would emit.
    /// </summary>
    private IEnumerator FadeOutParticleEffects(int index) {
        yield return new WaitForSeconds(index * emitRewardWaitTime);
        if (chestGlow) {
            chestGlow.Stop();
        }
    }

    /// <summary>
    /// Returns the scroll to the first reward bounceBackWaitTime after the final emit delay.
    /// </summary>
    private IEnumerator ScrollBackToFirstReward(int index) {
        yield return new WaitForSeconds(index * emitRewardWaitTime + bounceBackWaitTime);
        RewardsScrollToLeft();        
    }

    /// <summary>
    /// Parameterless form that is handed to the reveal animation as its callback.
    /// </summary>
    public void UpdateChestAnimationStateEmit() {
        UpdateChestAnimationState(true);
    }

    /// <summary>
    /// Rebuilds one reward item per sorted reward and hides the name and thanks text. With emit,
    /// items stay unparented until their staggered coroutine places them; without emit, they join
    /// the content immediately. This relies on sortedRewards already being filled by SetupInfo.
    /// </summary>
    public void UpdateChestAnimationState(bool emit) {
        chestThanks.enabled = false;
        chestName.enabled = false;

        ClearRewardPrefabs();

        for (int i = 0; i < sortedRewards.Count; i++) {
            GameObject rewardPrefab = Instantiate(chestRewardPrefab);
            rewardControllers.Add(rewardPrefab.GetComponent<RewardItemController>());

            rewardControllers[i].SetSize(REWARD_ITEM_SIZE);
            rewardControllers[i].Setup(sortedRewards[i], new RewardItemController.RewardDisplayStyle(false, false, false, true, true, false, emit));

            if (emit) {
                StartCoroutine(EmitChestRewards(i));
            } else {
                rewardPrefab.transform.SetParent(chestRewardContent, false);
            }
        }

        if (emit) {
            StartCoroutine(FadeOutParticleEffects(sortedRewards.Count));
            // Only more than three rewards trigger the scroll back. For example, with 5 rewards
            // and emitRewardWaitTime 0.2, the glow stops at 1.0 s and the scroll returns at 1.0 s
            // plus bounceBackWaitTime.
            if (sortedRewards.Count > 3) {
                StartCoroutine(ScrollBackToFirstReward(sortedRewards.Count));
            }
        }
    }

    private void DisplayChestAndRewards() {
        if (chestAnimationStateUpdated) {
            // Already initialized, bail
            return;
        }
        chestAnimationStateUpdated = true;

        RewardsScrollToLeft();

        // If "chest collection animation"
        if (chestOpenAnimation) {
            // Rewards are cleared first so the reveal starts empty. The hooks later call
            // UpdateChestAnimationStateEmit to spawn and emit them.
            ClearRewardPrefabs();
            chestController.StartChestRevealAnimation(UpdateChestAnimationStateEmit);
        } else if (rewardCollected) {
            // For collected chest, play the chest open animation skipping the intermediate states
            animator.speed = 0;
            animator.Play("chest_opening", 0, 1f);
            UpdateChestAnimationState(false);
        }
    }

    /// <summary>
    /// Covers a chest that loaded while the cell was inactive. It is skipped until
    /// ChestPrefabCallback has cached an animator.
    /// </summary>
    void OnEnable() {
        if (animator) {
            DisplayChestAndRewards();
        }
    }

    /// <summary>
    /// Copies the chest rewards and orders them by priority index, then by equipment type when both
    /// rewards are equipment found in the tech tree, then by rarity, then by reward id.
    /// </summary>
    private void SortRewards() {
        for (int i = 0; i < rewardDisplayPriority.Count; i++) {
            rewardSortValue[rewardDisplayPriority[i]] = i;
        }

        sortedRewards = new List<Reward>(userClanChest.rewards);
        System.Comparison<Reward> comparison = new System.Comparison<Reward>((r1, r2) => {
            int rankValue1;
            int rankValue2;
            if (!rewardSortValue.TryGetValue(r1.rewardType, out rankValue1)) {
                // Unlisted types get int.MaxValue, so they tie with each other and fall through to
                // the later keys.
                rankValue1 = int.MaxValue;
            }
            if (!rewardSortValue.TryGetValue(r2.rewardType, out rankValue2)) {
                rankValue2 = int.MaxValue;
            }
            int result = rankValue1.CompareTo(rankValue2);
            if (result == 0 && r1.rewardType == Reward.Type.EQUIPMENT && r2.rewardType == Reward.Type.EQUIPMENT) {
                ExperienceUnit equipment1;
                ExperienceUnit equipment2;
                if (TechTreeStore.Instance.techTree.equipment.TryGetValue(r1.rewardId, out equipment1) &&
                    TechTreeStore.Instance.techTree.equipment.TryGetValue(r2.rewardId, out equipment2)) {
                    result = equipment1.type.CompareTo(equipment2.type);
                }
            }

            if (result == 0) {
                // If not guaranteed rewards, sort by rarity
                result = Reward.GetRarity(r1.rewardType, r1.rewardId).CompareTo(Reward.GetRarity(r2.rewardType, r2.rewardId)); ;
            }

            if (result == 0) {
                result = r1.rewardId.CompareTo(r2.rewardId);
            }

            return result;
        });
        sortedRewards.Sort(comparison);
    }
    
    private void SetupInfo() {
        // Clears asset queries registered under this cell before a new one is made, then resets
        // the text, applies the style and refills every field.
        AssetStore.Instance.ClearQueriedAssets(this);

        if (chestThanks) {
            chestThanks.enabled = true;
        }

        if (chestName) {
            chestName.enabled = true;
        }

        background.sprite = style.backgroundSprite;
        separator.color = style.separatorColor;

        SortRewards();

        ClanChest clanChest = userClanChest.ClanChest;
        if (clanChest != null) {
            rewardCollected = userClanChest.collected;

            // A chest with no expiry date counts as never expiring.
            int timeRemainingInSeconds = int.MaxValue;
            if (userClanChest.expiredDate != null) {
                // The cast truncates toward zero. For example, -0.5 s remaining becomes 0, which
                // still shows the expiring-soon text rather than the expired one.
                timeRemainingInSeconds = (int) TimeSyncStore.Instance.TimeRemained(userClanChest.expiredDate.Value).TotalSeconds;
            }
            bool isPastDeadline = timeRemainingInSeconds < 0;
            // Either an expired or a collected chest switches the button to Clear.
            bool chestIsExpired = isPastDeadline || rewardCollected;

            // Instantiate chest
            AssetStore.Instance.GetChestPrefabAsync(this, clanChest.displayedAsset, ChestPrefabCallback);

            // Configure chest name
            if (chestName != null) {
                chestName.text = clanChest.name;
            }

            // Configure chest info text
            if (chestThanks != null) {
                // Checked in order: 0 to 86400 seconds left means expiring soon, a negative value
                // means expired, and anything else shows the thanks name.
                if (timeRemainingInSeconds >= 0 && timeRemainingInSeconds <= CHEST_EXPIRE_NOTIFY_TIME) {
                    chestThanks.text = new LocalizedString("Expiring soon!");
                    chestThanks.color = style.expireTimeColor;
                } else if (isPastDeadline) {                                        
                    chestThanks.text = new LocalizedString("Chest has expired");
                    chestThanks.color = style.expireTimeColor;

                    // Greys the chest materials only if renderers from a loaded chest are already
                    // cached.
                    if (skinnedMeshRenderers != null) {
                        foreach (SkinnedMeshRenderer skinnedMeshRenderer in skinnedMeshRenderers) {
                            if (skinnedMeshRenderer != null && skinnedMeshRenderer.materials != null) {
                                foreach (Material mat in skinnedMeshRenderer.materials) {
                                    if (mat != null) {
                                        mat.SetColor("_Color", Color.grey);
                                    }
                                }
                            }
                        }
                    }
                } else {
                    string currentUsername = UserStore.Instance.gameUser.username;
                    // For world PvE chests, a missing thanks name or the player's own name shows
                    // the player's name with the star icon.
                    if (userClanChest.ClanChest.DropsFromWorldPve) {
                        if (string.IsNullOrEmpty(userClanChest.thanksUsername) || userClanChest.thanksUsername.Equals(currentUsername)) {
                            chestThanks.text = currentUsername;
                            chestStarIcon.enabled = true;
                        } else {
                            chestThanks.text = userClanChest.thanksUsername;
                            chestStarIcon.enabled = false;
                        }
                    } else {
                        chestThanks.text = userClanChest.thanksUsername;
                        chestStarIcon.enabled = false;
                    }
                    chestThanks.color = style.thanksNameColor;
                }
            }

            if (chestButton != null) {
                chestButton.SetStyle(chestIsExpired ? ButtonStyleEnum.BUTTON_STYLE_SQUARE_YELLOW : ButtonStyleEnum.BUTTON_STYLE_ROUND_YELLOW);
                chestButtonText.text = chestIsExpired ? new LocalizedString("Clear") : new LocalizedString("Open!");
            }
        } else {
            // Without chest data, the default model is loaded and the thanks text object is
            // deactivated.
            AssetStore.Instance.GetDefaultChestPrefab(this, ChestPrefabCallback);

            // Display unknown chest since the chest data doesn't say otherwise
            if (chestName != null) {
                chestName.text = new LocalizedString("Unknown Chest");
            }

            if (chestThanks != null) {
                chestThanks.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Before the table recycles the cell, this cancels asset queries and destroys the chest model
    /// and reward items, so the next Setup starts empty.
    /// </summary>
    public override void StoreForReuse() {
        AssetStore.Instance.ClearQueriedAssets(this);
        ClearChestPrefab();
        ClearRewardPrefabs();
        base.StoreForReuse();
    }

    private void ClearChestPrefab() {
        // Each child is deactivated before Destroy, which Unity applies at the end of the frame,
        // so the child disappears at once.
        foreach(Transform transform in chestTransform) {            
            transform.gameObject.SetActive(false);
            Destroy(transform.gameObject);
        }
    }

    /// <summary>
    /// Clears each tracked reward controller and empties the list. It then destroys every content
    /// child, including any that were not tracked.
    /// </summary>
    private void ClearRewardPrefabs() {        
        foreach (RewardItemController controller in rewardControllers) {            
            controller.Clear();
        }
        rewardControllers.Clear();

        foreach (Transform transform in chestRewardContent) {
            transform.gameObject.SetActive(false);
            Destroy(transform.gameObject);
        }
    }
}
