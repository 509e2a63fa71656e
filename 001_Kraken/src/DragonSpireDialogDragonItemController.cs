/*
 * Runs one dragon slot of a pooled spire dialog, showing the hero's dragon model or egg, carousel
 * showcase pieces and, when the hero is away, a pillage sign. Setup always records the controller
 * and the hatch flag. While the slot is hidden Setup only stores the data, and SetVisibility
 * builds or destroys every asset when visibility flips. While visible, SetupAssets compares old
 * and new data and reloads only the parts that changed. Showcase and dragon loads are asynchronous
 * and carry a load id; each Destroy call bumps the id, so callbacks from earlier requests throw
 * their instance away. HatchDragon plays the egg animation, and on completion the slot clears its
 * dragon objects and notifies the controller.
 */
using UnityEngine;
using System.Collections.Generic;
using JALMELIO.UI;
using JALMELIO.Extension;
using JALMELIO.Utility;

public class DragonSpireDialogDragonItemController : PoolableObject
{
    [Header("Components")]
    public Transform dragonLocation;
    public Transform eggLocation;
    public Transform showcaseLocation;
    public Transform pillageSignLocation;

    private DragonSpireDialogController controller;
    protected AssetStore assetStore { get { return AssetStore.Instance; } }

    private UserHero userHero;
    private int index;
    private int total = 1;
    private UIDragonController uiDragonController;
    private bool visible, justHatched;
    private GameObject hatchAnimationGameObject;
    private readonly List<GameObject> showcases = new List<GameObject>();
    private GameObject pillageSign;
    private const int NUM_SHOWCASE_ASSETS = 4;
    private int showcaseLoadId;
    private int dragonLoadId;
    
    public int UserHeroTypeId { get { return userHero != null ? userHero.heroType : 0; } }

    /// <summary>
    /// When hidden, the stored values are used by the next SetVisibility(true). When visible,
    /// SetupAssets diffs them against the current data first, so it must run before the fields are
    /// overwritten.
    /// </summary>
    public void Setup(int index, int total, UserHero userHero, DragonSpireDialogController controller, bool justHatched)
    {
        this.controller = controller;
        this.justHatched = justHatched;

        if (visible)
            SetupAssets(userHero, index, total);
        else
        {
            this.userHero = userHero;
            this.index = index;
            this.total = total;
        }
    }

    /// <summary>
    /// Only a change of state does anything, so calling it twice with the same value neither
    /// reloads nor destroys. Setting the field last lets later Setup calls see the new state.
    /// </summary>
    public void SetVisibility(bool visible)
    {
        if (visible && !this.visible)
        {
            SetupUserHero();
            SetupShowcase();
            SetupPillageSign();
        }
        else if (!visible && this.visible)
        {
            DestroyDragonObjects();
            DestroyShowcaseObjects();
            DestroyPillageSignObject();
        }

        this.visible = visible;
    }

    public bool IsVisible()
    {
        return visible;
    }

    void SetupAssets(UserHero newUserHero, int newIndex, int newTotal)
    {
        // Rebuild when the index moves, or when "is last" changes even at the same index. Example:
        // index 2 of 3 was last; as index 2 of 4 it no longer is, so its right-hand extra piece
        // must go.
        bool setupShowcase = newIndex != index || (newIndex == (newTotal - 1) != (index == total - 1));
        // Reload the model for a first hero, a flip between active and egg, a changed displayed
        // asset while active, or a different hero type while still an egg. Otherwise only the lock
        // shading is refreshed, below.
        bool setupUserHero = userHero == null || newUserHero.active != userHero.active ||
                (newUserHero.active && userHero.active && newUserHero.HeroRank.displayedAsset.CompareTo(userHero.HeroRank.displayedAsset) != 0) ||
                (!newUserHero.active && newUserHero.heroType != userHero.heroType);
        // The sign only depends on the away status, so it is rebuilt only when that status flips.
        bool setupPillageSign = userHero == null || newUserHero.IsAway() != userHero.IsAway();
        userHero = newUserHero;
        index = newIndex;
        total = newTotal;

        if (setupShowcase)
            SetupShowcase();

        if (setupPillageSign)
            SetupPillageSign();

        if (setupUserHero)
            SetupUserHero();
        else
            SetLockedState();
    }

    void SetupShowcase()
    {
        DestroyShowcaseObjects();
        // The base piece cycles through the four carousel assets. For example, index 5 gives 5 % 4
        // + 1 = 2.
        LoadShowcase(index % NUM_SHOWCASE_ASSETS + 1, Vector3.zero);

        bool first = index == 0, last = index == total - 1;
        // End slots get an extra piece one slot width outside themselves, asset 1 on the left of
        // the first and asset 4 on the right of the last. A single-item list (total 1) gets both.
        if (first || last)
        {
            RectTransform rt = transform as RectTransform;
            if (first)
                LoadShowcase(1, Vector3.left * rt.rect.width);
            if (last)
                LoadShowcase(4, Vector3.right * rt.rect.width);
        }
    }

    void LoadShowcase(int id, Vector3 offset)
    {
        string fileName = string.Format("DragonspireCarousel{0}", id);
        string assetName = AssetStore.GetAssetName(AssetChannel.UI, fileName);
        // Loads are asynchronous. Instances are added to showcases only when they arrive, and an
        // instance arriving after a destroy is discarded on arrival.
        int loadId = showcaseLoadId;
        AssetStore.Instance.GetManagedAssetAsync(assetName, (GameObject instance) =>
        {
            if (loadId != showcaseLoadId)
            {
                if (instance != null)
                    Destroy(instance);
                return;
            }
            if (instance != null)
            {
                instance.transform.SnapTo(transform, showcaseLocation);
                instance.transform.localPosition += offset;
                showcases.Add(instance);
            }
        });
    }

    void DestroyShowcaseObjects()
    {
        // Bumping the id makes every callback from earlier LoadShowcase calls fail its id check.
        showcaseLoadId++;
        foreach (GameObject showcase in showcases)
            Destroy(showcase);
        showcases.Clear();
    }

    void SetupPillageSign()
    {
        DestroyPillageSignObject();
        // Nothing is requested for a hero who is not away, so pillageSign stays null after the
        // destroy above.
        if (userHero.IsAway())
            assetStore.GetManagedAssetAsync(AssetStore.GetAssetName(AssetChannel.UI, "DragonspirePillageSign"), OnPillageSignLoaded);
    }

    void OnPillageSignLoaded(GameObject sign)
    {
        pillageSign = sign;
        if (sign != null)
        {
            sign.transform.SnapTo(transform, pillageSignLocation);
        }
    }

    void DestroyPillageSignObject()
    {
        if (pillageSign != null)
        {
            Destroy(pillageSign);
            pillageSign = null;
        }
    }

    /// <summary>
    /// An active hero loads its rank's displayed dragon asset in its UI variant. Otherwise the egg
    /// loads from the rank-1 asset in its Shard variant. The load id is captured after
    /// DestroyDragonObjects bumps it, so only this request's callback is accepted.
    /// </summary>
    public void SetupUserHero()
    {
        DestroyDragonObjects();
        if (userHero == null)
            return;
        int loadId = dragonLoadId;
        if (userHero.active)
            assetStore.GetManagedAssetAsync<UIDragonController>(AssetStore.GetAssetName(AssetChannel.Dragon, userHero.HeroRank.displayedAsset, "UI"), (UIDragonController dragon) =>
            {
                if (loadId == dragonLoadId)
                    OnDragonAssetLoaded(dragon);
                else if (dragon != null)
                    Destroy(dragon.gameObject);
            });
        else
            assetStore.GetManagedAssetAsync(AssetStore.GetAssetName(AssetChannel.Dragon, GetDragonEggDisplayedAsset(userHero.heroType), "Shard"), (GameObject egg) =>
            {
                if (loadId == dragonLoadId)
                    OnEggAssetLoaded(egg);
                else if (egg != null)
                    Destroy(egg);
            });
    }

    /// <summary>
    /// Rank 1 is looked up for eggs. If it is missing, the player is prompted to restart and null
    /// is returned.
    /// </summary>
    string GetDragonEggDisplayedAsset(int heroType)
    {
        HeroRank rank = HeroRank.GetHeroRank(heroType, 1);
        if (rank == null)
        {
            string errorMessage = string.Format("missing_hero_rank_{0}_{1}", heroType, 1);
            LocalizedString body = new LocalizedString("We are missing some info about this dragon. Please restart the game!");
            KrakenUtility.PromptToRestartGame(errorMessage, body, null, null);
            return null;
        }
        return rank.displayedAsset;
    }

    public void OnEggAssetLoaded(GameObject egg)
    {
        if (egg != null)
        {
            hatchAnimationGameObject = egg;
            hatchAnimationGameObject.transform.SnapTo(transform, eggLocation);
            SetLockedState();
        }
    }

    public void OnDragonAssetLoaded(UIDragonController dragon)
    {
        if (dragon != null)
        {
            uiDragonController = dragon;

            uiDragonController.transform.SnapTo(transform, dragonLocation);
            // The OR only ever turns the hatch flag on; it never clears a flag the prefab already
            // has.
            uiDragonController.animationController.hatch |= justHatched;

            SetLockedState();
        }
    }

    void DestroyDragonObjects()
    {
        dragonLoadId++;
        if (uiDragonController != null)
        {
            Destroy(uiDragonController.gameObject);
            uiDragonController = null;
        }
        if (hatchAnimationGameObject != null)
        {
            Destroy(hatchAnimationGameObject);
            hatchAnimationGameObject = null;
        }
    }

    void SetLockedState()
    {
        // A missing hero counts as unlocked. A locked one is drawn fully grayscale with a 0.9
        // overlay by ApplyLockMaterialSettings.
        bool unlocked = userHero == null || userHero.unlocked;

        if (hatchAnimationGameObject != null)
        {
            UIMaterialRenderer uir = hatchAnimationGameObject.GetComponentInChildren<UIMaterialRenderer>();
            ApplyLockMaterialSettings(uir, unlocked);
        }

        if (uiDragonController != null)
        {
            UIMaterialRenderer uir = uiDragonController.GetComponent<UIMaterialRenderer>();
            ApplyLockMaterialSettings(uir, unlocked);
        }
    }

    void ApplyLockMaterialSettings(UIMaterialRenderer uirenderer, bool unlocked)
    {
        if (uirenderer != null)
        {
            float grayscaleAmount = unlocked ? 0 : 1;
            float overlayAmount = unlocked ? 0.0f : 0.9f;

            uirenderer.SetGrayscaleAmount(grayscaleAmount);
            uirenderer.SetOverlayAmount(overlayAmount);
        }
    }

    /// <summary>
    /// Needs the egg loaded. Without it the error is logged and completion runs straight away, so
    /// the controller is still notified.
    /// </summary>
    public void HatchDragon()
    {
        if (hatchAnimationGameObject == null)
        {
            Logging.LogError("Missing hatch animation object. No hatch animation to play.");
            OnDragonHatchAnimationComplete();
            return;
        }

        DragonHatchAnimationController dragonHatchAnimationController = hatchAnimationGameObject.GetComponentInChildren<DragonHatchAnimationController>();
        dragonHatchAnimationController.Setup(OnDragonHatchAnimationComplete);

        Animator animator = hatchAnimationGameObject.GetComponentInChildren<Animator>();
        animator.SetBool("playHatch", true);
    }

    public void OnDragonHatchAnimationComplete()
    {
        // Removes the egg and bumps dragonLoadId, so any model load still pending for this slot is
        // discarded.
        DestroyDragonObjects();
        controller.OnDragonHatchAnimationComplete();
    }

    public void Eat(bool eat)
    {
        if (uiDragonController != null)
        {
            uiDragonController.animationController.eat = eat;
        }
        else
        {
            Logging.LogError("Missing Dragon UI Animation");
        }
    }

    public void Celebrate()
    {
        if (uiDragonController != null)
        {
            uiDragonController.animationController.celebrate = true;
        }
        else
        {
            Logging.LogError("Missing Dragon UI Animation");
        }
    }

    public void OnReturnedToPool()
    {
        // Clearing the flag without the destroy path in SetVisibility means the next
        // SetVisibility(true) reloads everything after reuse.
        visible = false;
        controller = null;
        DestroyDragonObjects();
        DestroyShowcaseObjects();
    }
}
