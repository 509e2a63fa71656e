/*
 * Reveals a list of dragons one at a time. Setup queues the heroes, and OnShow pauses the toast
 * overlay and starts the first hero, or hides the modal at once if the queue is empty.
 * StartNextHero requests the dragon model asynchronously and shrinks the texts to zero, and
 * OnDragonAssetLoaded places the model and plays a reveal tween. Each accepted click plays a hide
 * tween that ends by starting the next hero or closing the modal, and OnHide destroys the last
 * model and resumes toasts.
 */
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.UI;
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class DragonRevealModalController : KrakenModalController
{
    [Header("Layout")]
    public Transform dragonLocation;
    public ParticleSystem dragonParticles;

    [Space]
    public Transform dragonNameSupertext;
    public Text dragonNameText;

    [Space]
    public Transform dragonBiomeContainer;
    public Image dragonBiomeIcon;
    public TextMeshProUGUI dragonBiomeText;

    [Header("Camera Settings")]
    public Transform projectionTarget;
    public Color ambience;

    [Space]
    public ShaderSwapMap dragonSwapMap;

    /// <summary>
    /// Heroes still to reveal; StartNextHero dequeues them, and the count decides whether the hide
    /// tween advances or closes the modal.
    /// </summary>
    private Queue<UserHero> userHeroesToDisplay;
    private UIDragonController uiDragonController;
    private Sequence revealSequence;
    private Sequence hideSequence;
    /// <summary>
    /// True from the model request until OnDragonAssetLoaded runs; clicks are ignored meanwhile, so
    /// the queue cannot advance past a model still loading.
    /// </summary>
    private bool isLoadingHero;

    public override void Setup(params object[] args)
    {
        base.Setup(args);
        // args[0] must be a List<UserHero>; the queue keeps its order, so the first list entry is
        // revealed first.
        userHeroesToDisplay = new Queue<UserHero>(args[0] as List<UserHero>);
    }

    public override void OnShow()
    {
        base.OnShow();
        // Clears asset queries registered for this controller before the first hero makes new
        // requests.
        this.assetStore.ClearQueriedAssets(this);

        KrakenScreenController.Instance.toastOverlay.SetPaused(true);

        if (userHeroesToDisplay.Count > 0)
        {
            StartNextHero();
        }
        else
        {
            KrakenScreenController.Instance.HideModal<DragonRevealModalController>();
        }
    }

    private void StartNextHero()
    {
        var result = userHeroesToDisplay.Dequeue();
        var assetName = AssetStore.GetAssetName(AssetChannel.Dragon, result.HeroRank.displayedAsset, "UI");
        isLoadingHero = true;
        // The model arrives later through OnDragonAssetLoaded; the texts below are filled right
        // away but stay hidden until then.
        this.assetStore.GetManagedAssetAsync<UIDragonController>(assetName, OnDragonAssetLoaded);

        dragonNameText.text = result.HeroTier.name;

        var biome = WorldService.GetBiomeName(result.HeroTier.biome);
        dragonBiomeText.text = string.Format(new LocalizedString("{0} Dragon"), biome.ToCamelCase());

        // load the biome icon
        AssetStore.Instance.GetAssetAsync<Sprite>(
            this,
            AssetStore.GetAssetName(AssetChannel.Biome, "Icon", biome),
            sprite => dragonBiomeIcon.sprite = sprite);

        // Texts start at scale zero so the reveal tween grows them from nothing.
        dragonNameSupertext.localScale = Vector3.zero;
        dragonNameText.transform.localScale = Vector3.zero;
        dragonBiomeContainer.transform.localScale = Vector3.zero;
    }

    private void CleanCurrentHero()
    {
        if (uiDragonController != null)
        {
            // The reference is nulled so a later load or OnHide does not try to destroy the same
            // object again.
            Destroy(uiDragonController.gameObject);
            uiDragonController = null;
        }
    }

    public override void OnHide()
    {
        base.OnHide();
        KrakenScreenController.Instance.toastOverlay.SetPaused(false);

        CleanCurrentHero();
        dragonBiomeIcon.sprite = null;
    }

    public void OnDragonAssetLoaded(UIDragonController dragon)
    {
        isLoadingHero = false;
        // The previous hero's model is removed only now, once its replacement has arrived.
        CleanCurrentHero();

        // A null result leaves no model and builds no reveal tween, so the texts stay at scale
        // zero; a click still advances, because isLoadingHero is already false.
        if (dragon != null)
        {
            var uiLayer = LayerMask.NameToLayer("UI");
            uiDragonController = dragon;
            uiDragonController.transform.SnapTo(this.transform, dragonLocation);
            // The mesh is moved to the "UI" layer, clipped, and its shaders swapped and projected
            // toward projectionTarget with the ambience colour before it is shown.
            uiDragonController.skinnedMeshRenderer.gameObject.layer = uiLayer;
            uiDragonController.GetComponent<UIMaterialRenderer>().Clipping = true;

            dragonSwapMap.SwapMaterialShaders(uiDragonController.skinnedMeshRenderer.materials);
            SingletonBehaviour<UIProjectionCameraController>.Instance.SetupProjectionMatrixForMaterials(
                uiDragonController.skinnedMeshRenderer.materials,
                projectionTarget.position,
                ambience);

            // The model starts at zero scale; the reveal grows it to dragonLocation's scale.
            uiDragonController.transform.localScale = Vector3.zero;

            // Finishes any hide tween at once so it does not keep shrinking the same transforms
            // during the reveal.
            if (hideSequence != null)
            {
                hideSequence.Complete();
                hideSequence = null;
            }

            // Timeline: supertext grows 0–0.1s, name 0.1–0.2s, particles and hatch start at 0.2s,
            // model grows 0.3–0.4s, biome label 0.6–0.7s.
            revealSequence = DOTween.Sequence();
            revealSequence
                .Append(dragonNameSupertext.DOScale(1f, 0.1f).SetEase(Ease.InOutBack))
                .Append(dragonNameText.transform.DOScale(1f, 0.1f).SetEase(Ease.InOutBack))
                .AppendCallback(() =>
                {
                    // Checked again because OnHide can destroy and null the model before this
                    // callback fires.
                    if (uiDragonController != null)
                    {
                        dragonParticles.Play();
                        uiDragonController.animationController.hatch = true;
                    }
                })
                .AppendInterval(0.1f)
                .Append(uiDragonController.transform.DOScale(dragonLocation.localScale, 0.1f).SetEase(Ease.InOutBack))
                .AppendInterval(0.2f)
                .Append(dragonBiomeContainer.DOScale(1f, 0.1f).SetEase(Ease.InOutBack));

            revealSequence.Play();
        }
    }

    public void OnModalClicked()
    {
        // Acts only when no model is loading and no reveal is running; a finished or paused reveal
        // counts as done.
        if (!isLoadingHero && (revealSequence == null || revealSequence.IsComplete() || !revealSequence.IsPlaying()))
        {
            // Clicks during a running hide tween are ignored, so one click advances one hero.
            if (hideSequence == null || hideSequence.IsComplete() || !hideSequence.IsPlaying())
            {
                if (revealSequence != null)
                {
                    // Completing the reveal snaps every element to full size, so the hide tween
                    // always shrinks from the same state.
                    revealSequence.Complete();
                    revealSequence = null;
                }

                hideSequence = DOTween.Sequence();

                // Insert at 0 runs the four shrink tweens in parallel over 0.2s alongside the
                // particle stop; without a model, the sequence holds only the final callback.
                if (uiDragonController != null)
                {
                    hideSequence
                        .AppendCallback(() => dragonParticles.Stop())
                        .AppendInterval(0.1f)

                        .Insert(0f, dragonNameSupertext.DOScale(0f, 0.2f).SetEase(Ease.InQuint))
                        .Insert(0f, dragonNameText.transform.DOScale(0f, 0.2f).SetEase(Ease.InQuint))
                        .Insert(0f, uiDragonController.transform.DOScale(0f, 0.2f).SetEase(Ease.InQuint))
                        .Insert(0f, dragonBiomeContainer.DOScale(0f, 0.2f).SetEase(Ease.InQuint));
                }
                // Appended after the longest tween, so at 0.2s (or at once without a model) the
                // next hero starts or the modal closes.
                hideSequence.AppendCallback(() =>
                {
                    if (userHeroesToDisplay.Count > 0)
                    {
                        StartNextHero();
                    }
                    else
                    {
                        KrakenScreenController.Instance.HideModal<DragonRevealModalController>();
                    }
                });

                hideSequence.Play();
            }
        }
    }
}
