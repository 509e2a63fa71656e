/*
 * Shows a single reward as an icon, an amount and an optional detail line, with per-call styling
 * and pooling support. Every Setup overload leads to the five-argument Setup. That method resets
 * the visuals, loads the icon asynchronously, fills detail and amount from a RewardDisplayStyle,
 * colors the amount, and applies the first matching per-type icon tweak from the inspector.
 * OnRectTransformDimensionsChange scales the amount and detail by the current width relative to
 * the first recorded layout width. Emit plays a scale-in animation, and returning to the pool
 * clears the style, icon and queried assets.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using JALMELIO;

public class RewardItemController : UIBehaviour, IPoolableLifecycleListener
{
    /// <summary>
    /// Inspector entry that adjusts how one reward type is drawn; Setup applies only the first
    /// entry whose type matches.
    /// </summary>
    [Serializable]
    public class RewardTypeStyleModification
    {
        public Reward.Type rewardType;
        public bool useGenericBackground = false;
        public Vector3 iconPosition = Vector3.zero;
        public Vector3 iconScale = Vector3.one;
    }

    /// <summary>
    /// Display flags for one Setup call; DEFAULT is a single shared instance, used whenever no
    /// style is passed.
    /// </summary>
    public class RewardDisplayStyle
    {
        public static readonly RewardDisplayStyle DEFAULT = new RewardDisplayStyle();

        public bool ignoreMods = false;
        public bool owned = false;
        public bool full = false;
        public bool showAmount = true;
        public bool showDetail = true;
        public bool amountAsDetail = false;
        public bool emit = false;

        public RewardDisplayStyle(
            bool ignoreMods = false,
            bool owned = false,
            bool full = false,
            bool showAmount = true,
            bool showDetail = true,
            bool amountAsDetail = false,
            bool emit = false)
        {
            this.ignoreMods = ignoreMods;
            this.owned = owned;
            this.full = full;
            this.showAmount = showAmount;
            this.showDetail = showDetail;
            this.amountAsDetail = amountAsDetail;
            this.emit = emit;
        }
    }

    private BasePoolableObject _poolableObject;
    private RectTransform _rectTransform;

    /// <summary>
    /// _originalSize is taken lazily from the LayoutElement's preferred size on first read and is
    /// never updated afterwards. _previousSize starts equal to it and then tracks the last rect
    /// size seen.
    /// </summary>
    private Vector2? _originalSize;
    protected Vector2 originalSize { get { if (!_originalSize.HasValue) { _originalSize = new Vector2(layoutElement.preferredWidth, layoutElement.preferredHeight); } return _originalSize.Value; } }
    private Vector2? _previousSize;
    protected Vector2 previousSize { get { if (!_previousSize.HasValue) { _previousSize = originalSize; } return _previousSize.Value; } set { _previousSize = value; } }

    [Header("Layout")]
    public Image genericBackground;
    public Image icon;
    public TMP_Text amount;
    [Space()]
    public GameObject detailContainer;
    public GameObject detailIcon;
    public TMP_Text detail;
    [Space()]
    public LayoutElement layoutElement;
    [Header("Config")]
    public RewardTypeStyleModification[] styleModifications;

    private RewardDisplayStyle style;
    /// <summary>
    /// Setup sets only rewardType and rewardId on this reward; it is what OnClick passes to the
    /// description modal.
    /// </summary>
    private Reward onClickReward = new Reward();

    public BasePoolableObject poolableObject
    {
        get
        {
            if (_poolableObject == null)
            {
                _poolableObject = GetComponent<PoolableObject>();
            }
            return _poolableObject;
        }
    }

    public RectTransform rectTransform
    {
        get
        {
            if (_rectTransform == null)
            {
                _rectTransform = GetComponent<RectTransform>();
            }

            return _rectTransform;
        }
    }

    public void Setup(RewardDescription rewardDescription, RewardDisplayStyle style = null)
    {
        Setup(rewardDescription.rewardType, rewardDescription.rewardAssetId, rewardDescription.countText, rewardDescription.majorText, style);
    }

    public void Setup(Reward reward, RewardDisplayStyle style = null)
    {
        Setup(reward.rewardType, reward.rewardId, reward.amount, style);
    }

    public void Setup(Reward.Type rewardType, int rewardId, int rewardAmount, RewardDisplayStyle style = null)
    {
        Setup(rewardType, rewardId, KrakenUtility.FormatDecimal(rewardAmount), null, style);
    }

    public void Setup(Reward.Type rewardType, int rewardId, string rewardAmount, string detailOverride = null, RewardDisplayStyle style = null)
    {
        onClickReward.rewardType = rewardType;
        onClickReward.rewardId = rewardId;

        if (style == null)
        {
            this.style = RewardDisplayStyle.DEFAULT;
        }
        else
        {
            this.style = style;
        }

        // With emit set, the item starts at scale zero, ready for Emit to grow it; otherwise any
        // scale left by an earlier use is reset to one.
        if (this.style.emit)
        {
            rectTransform.localScale = Vector3.zero;
        }
        else
        {
            rectTransform.localScale = Vector3.one;
        }

        // Every optional part is reset before being re-enabled below, because a pooled item may
        // still carry state from its previous reward.
        genericBackground.gameObject.SetActive(false);
        icon.transform.localScale = Vector3.one;
        icon.transform.localPosition = Vector3.zero;
        icon.gameObject.SetActive(false);

        if (detailIcon != null)
        {
            detailIcon.gameObject.SetActive(false);
        }

        detail.enableVertexGradient = false;
        detailContainer.gameObject.SetActive(false);

        // The icon stays hidden until the async load delivers a non-null sprite. The gameObject is
        // the owner key, the same one Clear releases.
        AssetStore.Instance.GetRewardIconAssetAsync(gameObject, rewardType, rewardId, SizeVarientSprite.Size.LARGE, (Sprite sprite) =>
        {
            if (sprite != null)
            {
                icon.sprite = sprite;
                icon.gameObject.SetActive(true);
            }
        }, true);

        if (this.style.showDetail)
        {
            detailContainer.gameObject.SetActive(true);

            // A null or empty detailOverride falls back to Reward.GetValue for this type and id.
            string detailValue = string.IsNullOrEmpty(detailOverride) ? Reward.GetValue(rewardType, rewardId) : detailOverride;

            // For example, with amountAsDetail set and no detail value, an amount of "5" becomes
            // the detail text. showAmount is also turned off on the style object itself, so the
            // amount label below stays empty, and a style instance reused later keeps showAmount
            // false.
            if (this.style.amountAsDetail && string.IsNullOrEmpty(detailValue))
            {
                detailValue = rewardAmount;
                this.style.showAmount = false;
            }

            detail.text = detailValue;
            // The container shown just above is hidden again when the detail text ends up empty.
            detailContainer.SetActive(!string.IsNullOrEmpty(detailValue));

            // if its a relic
            // gold color and icon
            if (!this.style.amountAsDetail && rewardType == Reward.Type.ITEM)
            {
                // For an ITEM reward, a tech tree item of type Relic gets the gold gradient and,
                // when one is assigned, the detail icon.
                var unit = TechTreeStore.Instance.techTree.items.GetValueOrNull(rewardId);
                if (unit != null && unit.type == CounterUnitType.Relic)
                {
                    if (detailIcon != null)
                    {
                        detailIcon.gameObject.SetActive(true);
                    }
                    detail.colorGradientPreset = AssetContainerController.Instance.colorAsset.goldGradient;
                    detail.enableVertexGradient = true;
                }
            }
        }

        if (this.style.showAmount)
        {
            // An empty amount stays empty rather than turning into a bare multiplication sign.
            amount.text = string.IsNullOrEmpty(rewardAmount) ? string.Empty : string.Format(new LocalizedString("×{0}"), rewardAmount);
        }
        else
        {
            amount.text = string.Empty;
        }

        // full takes priority over owned; when neither is set, the blue gradient is used.
        if (this.style.full)
        {
            amount.colorGradientPreset = AssetContainerController.Instance.colorAsset.redGradient;
        }
        else if (this.style.owned)
        {
            amount.colorGradientPreset = AssetContainerController.Instance.colorAsset.rewardOwned;
        }
        else
        {
            amount.colorGradientPreset = AssetContainerController.Instance.colorAsset.blueGradient;
        }

        // With ignoreMods set, no per-type tweak is applied, so the icon keeps the unit scale and
        // zero position set above.
        if (!this.style.ignoreMods)
        {
            foreach (RewardTypeStyleModification modification in styleModifications)
            {
                if (modification.rewardType == rewardType)
                {
                    if (modification.useGenericBackground)
                    {
                        genericBackground.gameObject.SetActive(true);
                    }

                    icon.transform.localScale = modification.iconScale;
                    icon.transform.localPosition = modification.iconPosition;
                    break;
                }
            }
        }
    }

    public void OnClick()
    {
        KrakenScreenController.Instance.ShowModal<RewardDescriptionModalController>(onClickReward);
    }

    public void Emit()
    {
        Sequence sequence = DOTween.Sequence();
        rectTransform.localScale = Vector3.zero;

        // Scales from zero to one over 0.66 seconds with a bounce ease. The sound callback fires
        // 0.16 seconds in, and only plays if an AudioPlayerController is on the same object.
        sequence.Append(rectTransform.DOScale(1.0f, 0.66f).SetEase(Ease.OutBounce, 1.2f));

        sequence.InsertCallback(0.16f, () =>
        {
            AudioPlayerController audioPlayerController = GetComponent<AudioPlayerController>();
            if (audioPlayerController != null)
            {
                audioPlayerController.PlayOneshot("animation.chest.reward_request");
            }
        });
    }

    protected override void OnRectTransformDimensionsChange()
    {
        base.OnRectTransformDimensionsChange();

        // For example, with an original width of 100 and a new rect width of 150, the ratio is
        // 1.5, so amount and detail scale by 1.5 on every axis. Only width feeds the ratio, and
        // comparing against previousSize skips rescaling when the size is unchanged.
        if (rectTransform.rect.size != previousSize)
        {
            float ratio = rectTransform.rect.size.x / originalSize.x;
            Vector3 scale = new Vector3(ratio, ratio, ratio);
            amount.rectTransform.localScale = scale;
            detailContainer.transform.localScale = scale;

            previousSize = rectTransform.rect.size;
        }
    }

    public void SetSize(float dimension)
    {
        // originalSize is read first so it keeps the layout size from before any change.
        Vector2 baseSize = originalSize;
        // Width and height both take dimension, so the item is square. When the width already
        // matches, nothing changes and no rebuild is requested.
        if (dimension != layoutElement.preferredWidth)
        {
            layoutElement.preferredWidth = dimension;
            layoutElement.preferredHeight = dimension;
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        }
    }

    /// <summary>
    /// Releases the queries owned by gameObject, the same owner used for the icon load in Setup.
    /// </summary>
    public void Clear()
    {
        style = null;
        icon.sprite = null;
        AssetStore.Instance.ClearQueriedAssets(gameObject);
    }

    public void OnInitialized()
    {
    }

    public void OnGrantedFromPool()
    {
    }

    public void OnReturnToPool()
    {
        Clear();
    }
}
