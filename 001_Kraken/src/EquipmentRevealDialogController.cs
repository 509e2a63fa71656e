/*
 * Shows a level-up reveal for one owned equipment item: its icon, name, level, experience bar and
 * a background chosen by rarity. It adds one pooled row per displayable attribute, giving the
 * value at the previous level and the gain at the new level. Setup must run before OnShow, which
 * reads the unit and level that Setup stores. While the reveal is shown, crafting-complete toasts
 * are disabled, and OnHide re-enables them. Update spins two ray images in opposite directions.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
using JALMELIO.Extension;

public class EquipmentRevealAttributeDisplay : PoolableObject
{
	[Header("Name Infos")]
	public Image							attributeIcon;
	public Text								attributeName;

	[Header("Value Displays")]
	public Text								oldValueDisplay;
	public Text								newValueDisplay;

	[Header("Constants")]
	public string							zeroReplacementString;

	/// <summary>
	/// A zero value is shown as zeroReplacementString, and the new value gets a plus prefix. The
	/// caller passes the gain, not the total: old 10 and new 12 arrive as 10 and 2.
	/// </summary>
	public void SetAttribute(string attribute, float oldValue, float newValue)
	{
		var options = AssetStore.Instance.GetAttributeStrings(this).GetAttributeRenderOptions(attribute);
		attributeIcon.sprite = options.icon;
		attributeName.text = options.name;
		oldValueDisplay.text = oldValue != 0 ? options.ApplyDisplayRule(oldValue) : zeroReplacementString;
		newValueDisplay.text = string.Format(new LocalizedString("+{0}"), newValue != 0 ? options.ApplyDisplayRule(newValue) : zeroReplacementString);
	}

	/// <summary>
	/// Clears assets queried for this row before handing it back to the pool's base handling.
	/// </summary>
	public override bool Destroy()
	{
		AssetStore.Instance.ClearQueriedAssets(this);
		return base.Destroy();
	}
}

public class EquipmentRevealDialogController : KrakenDialogController
{
	[Header("Header Information")]
	public Text								nameText;
	public ProgressBarStyleController		progressBarController;

	[Header("Equipment Display")]
	public Image							iconImage;
	public Text								levelText;
	public Image							backgroundImage;
	public Image							gradientImage;

	[Header("Animation Components")]
	public ParticleSystem					loopingParticleSystem;
	public RectTransform					rays1Transform;
	public RectTransform					rays2Transform;

	[Header("Attribute Display")]
	public ObjectPool						attributeRowObjectPool;
	public GameObject						attributeListParent;

	[Header("Background Assets")]
	public EquipmentRevealBackground[]		backgrounds;

	UserExperienceUnit 						displayUnit;
	int 									displayLevel;

	Dictionary<int, EquipmentRevealBackground> backgroundByRarity = new Dictionary<int, EquipmentRevealBackground>();

	float SPARKLE_SPEED = 17f;

	protected override void Awake()
	{
		base.Awake();

		// Dictionary.Add throws on a repeated key, so each rarity may appear only once in
		// backgrounds.
		foreach (var bg in backgrounds)
		{
			backgroundByRarity.Add(bg.rarity, bg);
		}
	}

	public override void Setup(params object[] args)
	{
		// args[0] must be a UserExperienceUnit or null. args[1] must be a boxed int, or the
		// unboxing cast throws.
		displayUnit = (UserExperienceUnit)args[0];
		displayLevel = (int)args[1];

		if (displayUnit != null)
		{
			assetStore.GetEquipmentAssetAsync(this, displayUnit.ExperienceUnit, displayUnit.ExperienceUnit.GetValidSlot(), (sprite) => { iconImage.sprite = sprite; });
		}
	}

	public override void OnShow()
	{
		base.OnShow();

		// With no unit to show, the dialog closes itself at once.
		if (displayUnit == null)
		{
			Dismiss();
			return;
		}

		nameText.text = displayUnit.ExperienceUnit.name;
		levelText.text = string.Format("LV {0}", displayLevel);

		progressBarController.Setup(displayUnit.ExperienceRequired());
		progressBarController.SetProgress(displayUnit.experience);

		// The indexer throws if no background was configured for the unit's rarity.
		backgroundImage.sprite = backgroundByRarity[displayUnit.ExperienceUnit.rarity].backgroundGradient;
		gradientImage.sprite = backgroundByRarity[displayUnit.ExperienceUnit.rarity].backgroundShadow;
		
		var attributes = new List<string>();

		// Get all attributes for attribute list
		if (displayUnit.ExperienceUnit.attributes != null)
		{
			attributes = attributes.Union(displayUnit.ExperienceUnit.attributes.Keys).ToList();
		}
		if (displayUnit.ExperienceUnit.attributeCurves != null)
		{
			attributes = attributes.Union(displayUnit.ExperienceUnit.attributeCurves.Keys).ToList();
		}

		// Compares the previous level with the shown one. Example: displayLevel 3 compares levels
		// 2 and 3, while level 1 compares against level 0.
		var oldAttributes = Singleton<EquipmentStore>.Instance.GetAttributesOfEquipment(displayUnit.ExperienceUnit, displayLevel - 1, attributes);
		var newAttributes = Singleton<EquipmentStore>.Instance.GetAttributesOfEquipment(displayUnit.ExperienceUnit, displayLevel, attributes);

		// Resets the pool before taking rows for this showing.
		attributeRowObjectPool.Reset();
		var attributeStrings = AssetStore.Instance.GetAttributeStrings(this);

		// Display attributes
		foreach (var attribute in attributes)
		{
			var options = attributeStrings.GetAttributeRenderOptions(attribute);

			if (!options.ShouldDisplay())
			{
				continue;
			}

			var attributeDisplay = attributeRowObjectPool.GetObject().GetComponent<EquipmentRevealAttributeDisplay>();
			attributeDisplay.transform.SetParent(attributeListParent.transform, false);
			// An attribute missing from either result counts as 0, and the row receives the old
			// value plus the gain.
			attributeDisplay.SetAttribute(attribute, oldAttributes.GetValueOrDefault(attribute, 0), newAttributes.GetValueOrDefault(attribute, 0) - oldAttributes.GetValueOrDefault(attribute, 0));
		}

		// Assuming they're leveling up, don't display them if they're doing something else
		KrakenScreenController.Instance.toastOverlay.DisableCategory(ToastType.CraftingComplete);
	}

	public override void OnHide()
	{
		KrakenScreenController.Instance.toastOverlay.EnableCategory(ToastType.CraftingComplete);
		base.OnHide();
	}

    public override void OnPop()
    {
        // Will clean whatever assets were loaded into it
        assetStore.ClearQueriedAssets(this);

        base.OnPop();
    }

	void Update()
	{
		// Rotates at SPARKLE_SPEED degrees per second, independent of frame rate.
		rays1Transform.Rotate(Vector3.forward, SPARKLE_SPEED * Time.deltaTime);
		// The negative factor turns the second ray image the opposite way, at a slightly higher
		// rate.
		rays2Transform.Rotate(Vector3.forward, SPARKLE_SPEED * Time.deltaTime * -1.3541f);
	}

	public void Dismiss()
	{
		KrakenScreenController.Instance.HideDialog<EquipmentRevealDialogController>();
	}
}
