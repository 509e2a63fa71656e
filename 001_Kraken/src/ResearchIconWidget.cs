//STANDARD

using UnityEngine;
using UnityEngine.UI;

using TMPro;

/// <summary>
/// Displays one research item as an icon with a ring, a name plaque, a level or timer display and a
/// status badge, restyled by State. Setup clears the widget, fills in text and timers, then loads
/// an item asset whose arrival triggers the visual styling.
/// </summary>
public class ResearchIconWidget : MonoBehaviour
{
#region INTERNAL STATE

    /// <summary>
    /// Each value selects one branch in SetState with its own materials, plaque and status sprite.
    /// </summary>
    public enum State
    {
        NORMAL,
        LOCKED,
        BLOCKED
    }

#endregion

#region QUERYABLE ASSETS

    [Header("Icon")]
    public Image ringImage;
    public Image iconImage;
    public Image iconAddonImage;

    [Space]
    [Tooltip("Can actually be null. Most uses of this class only use the normal state.")]
    public bool statusImageEnabled = true;
    public Image statusImage;

    public Sprite lockedSprite;
    public Sprite blockedSprite;

    [Header("Name Plaque")]
    public bool namePlaqueEnabled = true;
    public Image namePlaqueBackground;
    public TextMeshProUGUI namePlaqueText;
    public Material outlineMaterial;
    public Material shadowMaterial;

    [Header("Level Display")]
    public bool levelDisplayEnabled = true;
    public Image levelDisplayImage;
    public TextMeshProUGUI levelDisplayText;

#endregion
    
#region TIMER COMPONENTS

    [Header("Timer Components")]
    public Image radialMaskImage;
    public ClippingTimerDriver radialMaskDriver;

    [Space]
    public bool progressBarEnabled = true;
    [Space]
    public ProgressBarTimerDriver progressBarTimerDriver;

    [Space]
    public ProgressBarStyleController progressBarStyleController;
    public Image progressBarBackground;
    public Image progressBarForground;
    public Image progressBarIcon;
    public TextMeshProUGUI progressBarText;

#endregion

#region INTERNAL STATE

    [Header("Darken Data")]
    public Material darkenMaterial;
    public Color darkenColor;
    
    // Component data
    private Requirement requirement;
    private UserRequirement userRequirement;
    private ResearchTimerTracker timerTracker;

    /// <summary>
    /// Survives Clean and is reapplied whenever an asset finishes loading. The single-argument
    /// Setup also reuses it.
    /// </summary>
    private State internalState;

    // Asset data
    private ResearchItemAsset itemAsset;
    
#endregion

    #region INTERFACE METHODS

    public void Setup(ResearchTimerTracker timerTracker)
    {
        // Keeps whatever state the widget already had, since Clean does not reset internalState.
        this.Setup(timerTracker.Model.Requirement, timerTracker.Model.UserRequirement, timerTracker, internalState);
    }

    #endregion

    /// <summary>
    /// Calls Clean first, so a reused widget drops its previous tracker, sprites, materials and
    /// asset queries before new data is applied.
    /// </summary>
    public void Setup(Requirement requirement, UserRequirement userRequirement, ResearchTimerTracker timerTracker, State internalState)
    {
        this.Clean();

        this.requirement = requirement;
        this.userRequirement = userRequirement;
        this.timerTracker = timerTracker;
        this.internalState = internalState;

        // With a tracker, the widget shows the timer: the radial mask is driven and the level
        // display is blanked.
        if (timerTracker != null)
        {
            this.radialMaskDriver.Setup(timerTracker);

            if (progressBarEnabled)
            {
                this.progressBarTimerDriver.gameObject.SetActive(true);
                this.progressBarTimerDriver.Setup(timerTracker);    
            }

            if (levelDisplayEnabled)
            {
                this.levelDisplayImage.color = Color.clear;
                this.levelDisplayText.text = string.Empty;
            }

            this.radialMaskImage.gameObject.SetActive(true);
        }
        else
        {
            this.radialMaskImage.gameObject.SetActive(false);

            if (levelDisplayEnabled)
            {
                this.levelDisplayImage.color = Color.white;
                // Shows "level/max", e.g. "3/5", with 0 as the level when there is no user
                // requirement. It shows "MAX" once the level reaches or passes maxLevel.
                if (userRequirement == null || userRequirement.level < requirement.maxLevel)
                {
                    this.levelDisplayText.text = string.Format(new LocalizedString("{0}/{1}"), userRequirement != null ? userRequirement.level : 0, requirement.maxLevel);
                }
                else
                {
                    this.levelDisplayText.text = new LocalizedString("MAX");
                }
            }
        }

        if (namePlaqueEnabled)
        {
            this.namePlaqueText.text = requirement.name;
        }

        // The default asset is fetched every time and passed as the fallback argument to the
        // asynchronous load. Without an asset name, it is applied directly.
        var defaultAsset = AssetStore.Instance.GetAsset<ResearchItemAsset>(this, AssetChannel.Research, "Default_Asset");
        if (!string.IsNullOrEmpty(requirement.assetName))
        {
            AssetStore.Instance.GetAssetAsync<ResearchItemAsset>(this, AssetStore.GetAssetName(AssetChannel.Research, requirement.assetName), this.OnResearchAssetLoaded, defaultAsset);
        }
        else
        {
            this.OnResearchAssetLoaded(defaultAsset);
        }
    }

    /// <summary>
    /// The visual layout is applied here instead of in Setup, because it depends on the loaded
    /// asset. A null asset leaves the widget as Clean left it.
    /// </summary>
    public void OnResearchAssetLoaded(ResearchItemAsset loadedAsset)
    {
        if (loadedAsset != null)
        {
            this.itemAsset = loadedAsset;

            if (this.namePlaqueBackground != null)
            {
                this.namePlaqueBackground.type = Image.Type.Sliced;
            }

            if (this.itemAsset.icon != null)
            {
                this.iconImage.sprite = this.itemAsset.icon;
            }

            // Radius and offset are set only when the ring is a RadialGradientImage. Otherwise
            // only its sprite changes below.
            RadialGradientImage ringGimage = this.ringImage as RadialGradientImage;
            if (this.itemAsset.ringAsset != null && ringGimage != null)
            {
                ringGimage.Radius = this.itemAsset.ringAsset.radius;
                ringGimage.Offset = this.itemAsset.ringAsset.offset;
            }

            if (this.itemAsset.addon != null)
            {
                this.iconAddonImage.color = Color.white;
                this.iconAddonImage.sprite = this.itemAsset.addon;

                // Y is flipped, so the asset's position counts from the top while anchors count
                // from the bottom. For example, (0.8, 0.2) becomes anchor (0.8, 0.8), and equal
                // min and max pin the addon to that point.
                Vector2 addonPosition = new Vector2(this.itemAsset.addonPosition.x, 1f - this.itemAsset.addonPosition.y);
                this.iconAddonImage.rectTransform.anchorMin = addonPosition;
                this.iconAddonImage.rectTransform.anchorMax = addonPosition;
            }
            else
            {
                // A clear colour hides the addon without deactivating its object.
                this.iconAddonImage.color = Color.clear; 
            }

            // Like the checks above, ringAsset may be missing. maskOverride, when set, replaces
            // the ring's own mask.
            if (this.itemAsset.ringAsset != null)
            {
                this.ringImage.sprite = this.itemAsset.ringAsset.ring;
            }
            // maskOverride wins. Otherwise the ring's mask is used, or no sprite at all when there
            // is no ring asset.
            this.radialMaskImage.sprite = this.itemAsset.maskOverride == null ? (this.itemAsset.ringAsset != null ? this.itemAsset.ringAsset.mask : null) : this.itemAsset.maskOverride;

            // SetState reads itemAsset, so styling can only run after an asset has been assigned
            // here.
            this.SetState(this.internalState);
        }
    }

    public void SetState(State newState)
    {
        this.internalState = newState;

        switch(this.internalState)
        {
            case State.NORMAL:
            {
                // Passing null restores default materials, undoing any darkening from the locked
                // state.
                this.OverrideMaterials(null);

                // Ring
                if (this.itemAsset.ringAsset != null)
                {
                    this.ringImage.material = this.itemAsset.ringAsset.defaultMaterial;
                }

                // Name Plaque
                if (namePlaqueEnabled)
                {
                    this.namePlaqueBackground.sprite = this.itemAsset.defaultPlaque.plaque;
                    this.namePlaqueText.color = this.itemAsset.defaultPlaque.textColor;

                    if (this.itemAsset.defaultPlaque.isOutline)
                    {
                        // The outline and shadow materials are shared materials, and each plaque
                        // takes its colours from the asset.
                        this.namePlaqueText.fontSharedMaterial = this.outlineMaterial;
                        this.namePlaqueText.outlineColor = this.itemAsset.defaultPlaque.outlineColor;
                    }
                    else
                    {
                        this.namePlaqueText.fontSharedMaterial = this.shadowMaterial;
                        // The shadow style carries its colour in the material's underlay colour
                        // rather than in outlineColor.
                        this.namePlaqueText.fontMaterial.SetColor("_UnderlayColor", this.itemAsset.defaultPlaque.outlineColor);
                    }
                }
                
                // Status
                if (statusImageEnabled)
                {
                    this.statusImage.color = Color.clear;
                }

                break;
            }

            case State.LOCKED:
            {
                // The locked state darkens the icon, addon, plaque background and progress bar
                // through the shared darken material.
                this.OverrideMaterials(darkenMaterial);
                
                // Level Display
                if (levelDisplayEnabled)
                {
                    this.levelDisplayText.color = darkenColor;
                }

                // Ring
                if (this.itemAsset.ringAsset != null)
                {
                    this.ringImage.material = this.itemAsset.ringAsset.lockedMaterial;
                }

                // Name Plaque
                if (namePlaqueEnabled)
                {
                    this.namePlaqueBackground.sprite = this.itemAsset.defaultPlaque.plaque;
                    // Colours are multiplied component-wise by darkenColor to tint the plaque's
                    // normal colours down.
                    this.namePlaqueText.color = this.itemAsset.defaultPlaque.textColor * this.darkenColor;
                    this.namePlaqueText.outlineColor = this.itemAsset.defaultPlaque.outlineColor * this.darkenColor;

                    if (this.itemAsset.defaultPlaque.isOutline)
                    {
                        this.namePlaqueText.fontMaterial = this.outlineMaterial;
                    }
                    else
                    {
                        this.namePlaqueText.fontMaterial = this.shadowMaterial;
                    }
                }

                // Progress Bar
                if (progressBarEnabled)
                {
                    this.progressBarStyleController.SetStyle(this.progressBarStyleController.style, this.progressBarStyleController.background);
                    // Multiplies the text's current colour, so the result depends on the colour it
                    // had before.
                    this.progressBarText.color = this.progressBarText.color * this.darkenColor;
                }

                // Status
                if (statusImageEnabled)
                {
                    this.statusImage.color = Color.white;
                    this.statusImage.sprite = this.lockedSprite;
                }

                break;
            }

            // The blocked state keeps default materials and marks itself with the blocked ring
            // material, the blocked plaque and the blocked sprite.
            case State.BLOCKED:
            {
                this.OverrideMaterials(null);

                // Ring
                if (this.itemAsset.ringAsset != null)
                {
                    this.ringImage.material = this.itemAsset.ringAsset.blockedMaterial;
                }
                
                // Name Plaque
                if (namePlaqueEnabled)
                {
                    this.namePlaqueBackground.sprite = this.itemAsset.blockedPlaque.plaque;
                    this.namePlaqueText.color = this.itemAsset.blockedPlaque.textColor;
                    this.namePlaqueText.outlineColor = this.itemAsset.blockedPlaque.outlineColor;

                    if (itemAsset.defaultPlaque.isOutline)
                    {
                        this.namePlaqueText.fontMaterial = this.outlineMaterial;
                    }
                    else
                    {
                        this.namePlaqueText.fontMaterial = this.shadowMaterial;
                    }
                }

                // Status
                if (statusImageEnabled)
                {
                    this.statusImage.color = Color.white;
                    this.statusImage.sprite = this.blockedSprite;
                }

                break;
            }
        }
    }

    /// <summary>
    /// A null material restores each image's defaultMaterial. The ring and status images are not
    /// touched, because the ring takes its materials from the ring asset.
    /// </summary>
    public void OverrideMaterials(Material material)
    {
        this.iconImage.material = material != null ? material : this.iconImage.defaultMaterial;
        this.iconAddonImage.material = material != null ? material : this.iconAddonImage.defaultMaterial;

        if (namePlaqueEnabled)
        {
            this.namePlaqueBackground.material = material != null ? material : this.namePlaqueBackground.defaultMaterial;
        }

        if (progressBarEnabled)
        {
            this.progressBarBackground.material = material != null ? material : this.progressBarBackground.defaultMaterial;
            this.progressBarForground.material = material != null ? material : this.progressBarForground.defaultMaterial;
            this.progressBarIcon.material = material != null ? material : this.progressBarIcon.defaultMaterial;
        }
    }

    /// <summary>
    /// Returns the widget to a blank state with timers detached and hidden.
    /// </summary>
    public void Clean()
    {
        this.OverrideMaterials(null);
        
        // Radial Timer
        this.radialMaskImage.gameObject.SetActive(false);
        this.radialMaskDriver.Setup(null);

        // Clear Fields
        this.itemAsset = null;        

        // ring stuff
        this.ringImage.sprite = null;
        this.iconImage.sprite = null;
        this.iconAddonImage.sprite = null;
        this.radialMaskImage.sprite = null;

        // Uses the same owner that Setup passes to its GetAsset calls.
        AssetStore.Instance.ClearQueriedAssets(this);

        // Progress Timer
        if (progressBarEnabled)
        {
            this.progressBarTimerDriver.gameObject.SetActive(false);
            this.progressBarTimerDriver.Setup(null);

            // Reapplies the controller's current style and background to the progress bar.
            this.progressBarStyleController.SetStyle(this.progressBarStyleController.style, this.progressBarStyleController.background);
        }

        // name plaque
        if (namePlaqueEnabled)
        {
            // Resets the plaque text to the outline material, the variant that SetState uses for
            // outline plaques.
            this.namePlaqueText.fontMaterial = this.outlineMaterial;
            this.namePlaqueBackground.sprite = null;
        }

        // level
        if (levelDisplayEnabled)
        {
            this.levelDisplayText.color = Color.white;
        }

        // The requirement fields are not cleared here, because Setup overwrites them right after
        // calling Clean.
        this.timerTracker = null;
    }
}
