/*
 * Draws one equipment slot or item as an icon with level text, a badge, an equipped marker,
 * crafting timers and a progress bar styled by rarity or upgrade state. Each Setup variant writes
 * the wanted look into targetState. ExecuteTransition then swaps targetState with currentState,
 * clears every visual with Clean and redraws from the new currentState. When animated is set and
 * an active, already initialized widget changes what it shows, Setup only fires the animator's
 * Transition trigger. In that case ExecuteTransition must be called afterwards for the new state
 * to appear. OnClick forwards to the delegate stored in currentState.
 */
using UnityEngine;
using UnityEngine.UI;

public class EquipmentDisplayWidget : MonoBehaviour
{
	[Header("Primary Icon")]
	public Image									equipmentIcon;
	public Mask										equipmentIconMask;
	public ClippingTimerDriver						equipmentRadialTimer;
	public Text										overrideName;
	public Button									button;
	public Text										levelText;
	public bool										colorLevelText;
	public Image									equippedIcon;

	[Header("Progress Bar")]
	public ProgressBarStyleController				progressBarStyleController;
	public ProgressBarTimerDriver					progressBarTimerDriver;
	public GameObject								progressBarForeground;
	public Text										progressBarText;
	public Mask 									progressBarMask;
	public RawImage									progressBarAnimationImage;
	public Image									progressBarIcon;
	public bool										colorProgressBarBackground;

	[Header("Badges")]
	public BadgeController							badgeController;
	public EquipmentBadgeDriver						badgeDriver;

	[Header("Animation")]
	public Animator									animator;

	[Header("Constants")]
	public Sprite									craftingProgressBarSprite;
	public Sprite									upgradeProgressBarSprite;

	protected AssetStore assetStore { get { return AssetStore.Instance; } }

	/// <summary>
	/// Holds one full description of what the widget shows. After the first setup, the two
	/// instances are swapped and reused rather than reallocated.
	/// </summary>
	protected class EquipmentDisplayWidgetTransitionState
	{
		public bool						isOverrideState;
		public string					overrideText;
		public Sprite					overrideSprite;

		public bool						isEquippedState;
		public ExperienceUnit			experienceUnit;
		public UserExperienceUnit		userExperienceUnit;
		public bool						isNewEquipment;
		public ExperienceUnitSlot		expectedSlot = ExperienceUnitSlot.HEAD;

		public EquipmentDisplayWidgetClickDelegate onClick;
	}

	private EquipmentDisplayWidgetTransitionState currentState;
	private EquipmentDisplayWidgetTransitionState targetState;

	private int? listeningId;

	/// <summary>
	/// Creates both states on the first call only and returns true then. The Setup methods use that
	/// true to skip animation, because there is no earlier look to transition from.
	/// </summary>
	public bool InitializeStates()
	{
		if (targetState == null)
		{
			targetState = new EquipmentDisplayWidgetTransitionState();
			currentState = new EquipmentDisplayWidgetTransitionState();
			return true;
		}
		return false;
	}

	/// <summary>
	/// Shows whatever is equipped in the slot. If the slot is empty, userExperienceUnit and
	/// experienceUnit are null, and ExecuteTransition then draws the slot's default icon and name.
	/// </summary>
	public void Setup(ExperienceUnitSlot expectedSlot, EquipmentDisplayWidgetClickDelegate onClick = null, bool animated = false)
	{
		var initialized = InitializeStates();

		targetState.isOverrideState = false;
		targetState.isEquippedState = true;
		targetState.expectedSlot = expectedSlot;
		targetState.userExperienceUnit = Singleton<EquipmentStore>.Instance.GetEquippedEquipment(expectedSlot);
		targetState.experienceUnit = targetState.userExperienceUnit != null ? targetState.userExperienceUnit.ExperienceUnit : null;
		targetState.isNewEquipment = false;
		targetState.onClick = onClick;

		// Animation is used only when asked for, after the first setup, while the object is active
		// (an inactive object's Animator does not update), and when the displayed item or slot
		// actually changes. Otherwise the new state is applied at once.
		if (animated && 
			!initialized && 
			gameObject.activeInHierarchy && 
			(targetState.isOverrideState != currentState.isOverrideState ||
			targetState.experienceUnit != currentState.experienceUnit ||
			targetState.expectedSlot != currentState.expectedSlot))
		{
			animator.SetTrigger("Transition");
		}
		else
		{
			ExecuteTransition();
		}
	}

	/// <summary>
	/// Shows one particular owned item, which need not be equipped. The unit is dereferenced here,
	/// so it must not be null.
	/// </summary>
	public void Setup(UserExperienceUnit userExperienceUnit, ExperienceUnitSlot expectedSlot, EquipmentDisplayWidgetClickDelegate onClick = null, bool animated = false)
	{
		var initialized = InitializeStates();

		targetState.isOverrideState = false;
		targetState.isEquippedState = false;
		targetState.experienceUnit = userExperienceUnit.ExperienceUnit;
		targetState.userExperienceUnit = userExperienceUnit;
		targetState.expectedSlot = expectedSlot;
		// Counts as new only while the id is in newEquipment and the item is still level 1.
		// Example: the same item at level 2 is not flagged.
		targetState.isNewEquipment = Singleton<EquipmentStore>.Instance.newEquipment.ContainsKey(userExperienceUnit.experienceUnitId) && userExperienceUnit.level == 1;
		targetState.onClick = onClick;

		if (animated && 
			!initialized && 
			gameObject.activeInHierarchy && 
			(targetState.isOverrideState != currentState.isOverrideState ||
			targetState.experienceUnit != currentState.experienceUnit ||
			targetState.expectedSlot != currentState.expectedSlot))
		{
			animator.SetTrigger("Transition");
		}
		else
		{
			ExecuteTransition();
		}
	}

	/// <summary>
	/// Shows custom text and a sprite instead of an item. expectedSlot is left as it was, and the
	/// override branch of ExecuteTransition does not read it.
	/// </summary>
	public void SetupOverride(string overrideText, Sprite overrideSprite, EquipmentDisplayWidgetClickDelegate onClick = null, bool animated = false)
	{
		var initialized = InitializeStates();

		targetState.isOverrideState = true;
		targetState.isEquippedState = false;
		targetState.experienceUnit = null;
		targetState.userExperienceUnit = null;
		targetState.isNewEquipment = false;
		targetState.overrideText = overrideText;
		targetState.overrideSprite = overrideSprite;
		targetState.onClick = onClick;

		// Override changes are detected by comparing sprite and text, since there is no unit to
		// compare.
		if (animated && 
			!initialized && 
			gameObject.activeInHierarchy && 
			(targetState.isOverrideState != currentState.isOverrideState ||
			targetState.overrideSprite != currentState.overrideSprite ||
			targetState.overrideText != currentState.overrideText))
		{
			animator.SetTrigger("Transition");
		}
		else
		{
			ExecuteTransition();
		}
	}

	public void ExecuteTransition()
	{
		// The outgoing state becomes the next target buffer. Fields that a Setup variant does not
		// set therefore keep values from an earlier setup; override text and sprite are read only
		// in override state.
		var swap = currentState;
		currentState = targetState;
		targetState = swap;

		// Resets every element to hidden or empty first, so each branch below only has to turn on
		// what it uses.
		Clean();

		if (button != null)
		{
			// The button is clickable only when a click delegate exists.
			button.enabled = currentState.onClick != null;
		}

		if (currentState.isOverrideState)
		{
			equipmentIcon.sprite = currentState.overrideSprite;
			if (overrideName != null)
			{
				overrideName.gameObject.SetActive(true);
				overrideName.text = currentState.overrideText;
			}
			if (progressBarStyleController != null)
			{
				progressBarStyleController.gameObject.SetActive(true);
				progressBarStyleController.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_UPGRADE,
					AttemptBG(ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_UPGRADING));
				progressBarForeground.SetActive(false);
				progressBarText.gameObject.SetActive(false);
			}
		}
		else
		{
			if (levelText != null)
			{
				levelText.gameObject.SetActive(true);
			}

			// An equipped-slot widget unlocks its badge, which Clean locks. If the slot is empty,
			// it shows the default icon, the slot name and an empty bar, then returns before any
			// item asset is requested.
			if (currentState.isEquippedState)
			{
				if (badgeController != null)
				{
					badgeController.Locked = false;

					if (badgeDriver != null)
					{
						badgeDriver.equipmentSlot = currentState.expectedSlot;
						badgeDriver.UpdateBadge();
					}
				}

				if (currentState.userExperienceUnit == null)
				{
					equipmentIcon.sprite = AssetStore.Instance.GetDefaultEquipmentIcon(this, currentState.expectedSlot);
					if (levelText != null)
					{
						levelText.gameObject.SetActive(false);
					}
					if (overrideName != null)
					{
						overrideName.gameObject.SetActive(true);
						overrideName.text = SingletonBehaviour<StringContainerController>.Instance.itemStringContainer.GetSlotString(currentState.expectedSlot);
					}
					if (progressBarStyleController != null)
					{
						progressBarStyleController.gameObject.SetActive(true);
						progressBarStyleController.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_UPGRADE,
							AttemptBG(ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_UPGRADING));
						progressBarForeground.SetActive(false);
						progressBarText.gameObject.SetActive(false);
					}

					return;
				}
			}

			// Loads the item's sprite asynchronously, and the callback sets it once it arrives.
			// Clean passes this widget to ClearQueriedAssets at the start of the next transition.
			assetStore.GetEquipmentAssetAsync(this, currentState.experienceUnit, currentState.expectedSlot, (sprite) => { equipmentIcon.sprite = sprite; });

			// Only set stuff if the userExperienceUnit has been set
			if (currentState.userExperienceUnit != null)
			{
				if (levelText != null)
				{
					levelText.text = string.Format(new LocalizedString("Lv {0}"), currentState.userExperienceUnit.level);
				}

				if (progressBarStyleController != null)
				{
					progressBarStyleController.gameObject.SetActive(true);
				}

				// The equipped marker appears only when the item's location slot matches the slot
				// this widget represents.
				if (equippedIcon != null && currentState.userExperienceUnit.location != null && currentState.userExperienceUnit.location.slot == currentState.expectedSlot)
				{
					equippedIcon.gameObject.SetActive(true);
				}

				AbstractTimerTracker timer = null;
				// The branches take precedence in order: crafting, then new, then normal progress.
				// Crafting needs a non-empty crafts collection, a crafting timer keyed by this
				// item's id, and a timer that is not cleaned. Short-circuiting guarantees
				// TryGetValue has filled timer before State is read.
				if (Singleton<EquipmentStore>.Instance.crafts.Count > 0 && SingletonBehaviour<TimerTrackingController>.Instance.timers[TimerType.CRAFTING].TryGetValue(currentState.userExperienceUnit.id, out timer) && timer.State != TimerState.STATE_CLEANED)
				{
					if (progressBarStyleController != null)
					{
						progressBarStyleController.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_UPGRADE,
							AttemptBG(ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_UPGRADING));
						progressBarTimerDriver.Setup(timer);
						progressBarIcon.gameObject.SetActive(true);
						progressBarIcon.sprite = craftingProgressBarSprite;
					}
					// The icon mask is enabled together with the radial timer, and Clean disables
					// both.
					equipmentIconMask.enabled = true;
					equipmentRadialTimer.gameObject.SetActive(true);
					equipmentRadialTimer.Setup(timer);
				}
				else if (currentState.isNewEquipment)
				{
					if (overrideName != null)
					{
						overrideName.gameObject.SetActive(true);
						overrideName.text = new LocalizedString("NEW!");
					}
					if (progressBarStyleController != null)
					{
						progressBarStyleController.gameObject.SetActive(true);
						progressBarStyleController.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_UPGRADE,
							AttemptBG(ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_UPGRADING));
						progressBarForeground.SetActive(false);
						progressBarText.gameObject.SetActive(false);
					}
				}
				else
				{
					// Tracks whether the upgrade style was applied, so that the rarity style below
					// does not overwrite it.
					var isCurrentlyUpgrading = false;
					if (progressBarStyleController != null)
					{
						// The bar's maximum is the experience required and its value is the
						// current experience.
						progressBarStyleController.Setup(currentState.userExperienceUnit.ExperienceRequired());
						progressBarStyleController.SetProgress(currentState.userExperienceUnit.experience);
						
						if (currentState.userExperienceUnit.CanLevelUp())
						{
							progressBarStyleController.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_UPGRADE, 
								AttemptBG(ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_UPGRADE));
							progressBarIcon.sprite = upgradeProgressBarSprite;
							progressBarIcon.gameObject.SetActive(true);
							progressBarMask.enabled = true;
							progressBarAnimationImage.gameObject.SetActive(true);
							isCurrentlyUpgrading = true;
						}
					}

					if (!isCurrentlyUpgrading && progressBarStyleController != null)
					{
						// rarity is an int compared against enum casts. Any value other than rare
						// or epic falls through to the common style.
						switch (currentState.experienceUnit.rarity)
						{
							case (int)ExperienceUnitRarity.EXP_RARE:
							progressBarStyleController.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_RARE, 
								AttemptBG(ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_RARE));
							break;
							case (int)ExperienceUnitRarity.EXP_EPIC:
							progressBarStyleController.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_EPIC, 
								AttemptBG(ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_EPIC));
							break;
							default:
							progressBarStyleController.SetStyle(ProgressBarStyleEnum.PROGRESS_BAR_STYLE_COMMON, 
								AttemptBG(ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_COMMON));
							break;
						}
					}
				}

				// The level text color follows rarity alone, using the normal-size bar asset's
				// external text color, even when the bar shows the upgrade style.
				if (colorLevelText && levelText != null)
				{
					switch (currentState.experienceUnit.rarity)
					{
						case (int)ExperienceUnitRarity.EXP_RARE:
						levelText.color = SingletonBehaviour<AssetContainerController>.Instance.uiAsset.
							GetProgressBarAsset(ProgressBarSizeEnum.PROGRESS_BAR_SIZE_NORMAL, ProgressBarStyleEnum.PROGRESS_BAR_STYLE_RARE).externalTextColor;
						break;
						case (int)ExperienceUnitRarity.EXP_EPIC:
						levelText.color = SingletonBehaviour<AssetContainerController>.Instance.uiAsset.
							GetProgressBarAsset(ProgressBarSizeEnum.PROGRESS_BAR_SIZE_NORMAL, ProgressBarStyleEnum.PROGRESS_BAR_STYLE_EPIC).externalTextColor;
						break;
						default:
						levelText.color = SingletonBehaviour<AssetContainerController>.Instance.uiAsset.
							GetProgressBarAsset(ProgressBarSizeEnum.PROGRESS_BAR_SIZE_NORMAL, ProgressBarStyleEnum.PROGRESS_BAR_STYLE_COMMON).externalTextColor;
						break;
					}
				}
			}
			else
			{
				if (levelText != null)
				{
					levelText.text = new LocalizedString("Unowned");
				}
			}
		}
	}

	/// <summary>
	/// Returns every element to its hidden or default look. Bar foreground and text are switched
	/// back on because the override, empty-slot and new branches hide them. When the bar controller
	/// is present, its timer driver, mask, animation image and icon are required as well.
	/// </summary>
	public void Clean()
	{
		assetStore.ClearQueriedAssets(this);

		equipmentIcon.sprite = null;
		equipmentIconMask.enabled = false;
		equipmentRadialTimer.Setup(null);
		equipmentRadialTimer.gameObject.SetActive(false);
		if (levelText != null)
		{
			levelText.gameObject.SetActive(false);
		}
		if (overrideName != null)
		{
			overrideName.gameObject.SetActive(false);
		}
		if (badgeController != null)
		{
			badgeController.Locked = true;
		}
		if (equippedIcon != null)
		{
			equippedIcon.gameObject.SetActive(false);
		}
		if (progressBarStyleController != null)
		{
			progressBarTimerDriver.Setup(null);
			progressBarStyleController.SetDisplayStyle(ProgressBarDisplayType.PROGRESS_BAR_DISPLAY_DECIMAL);
			progressBarStyleController.gameObject.SetActive(false);
			progressBarMask.enabled = false;
			progressBarAnimationImage.gameObject.SetActive(false);
			progressBarIcon.gameObject.SetActive(false);
			if (progressBarForeground) { progressBarForeground.SetActive(true); }
			if (progressBarText) { progressBarText.gameObject.SetActive(true); }
		}
	}

	/// <summary>
	/// Needs a prior Setup, because currentState stays null until InitializeStates has run.
	/// </summary>
	public void OnClick()
	{
		if (currentState.onClick != null)
		{
			currentState.onClick();
		}
	}

	/// <summary>
	/// With colorProgressBarBackground off, every requested background becomes UPGRADING. Example:
	/// asking for RARE returns UPGRADING; with it on, RARE stays RARE.
	/// </summary>
	private ProgressBarBackgroundEnum AttemptBG(ProgressBarBackgroundEnum attempt)
	{
		return colorProgressBarBackground ? attempt : ProgressBarBackgroundEnum.PROGRESS_BAR_BACKGROUND_UPGRADING;
	}
}
