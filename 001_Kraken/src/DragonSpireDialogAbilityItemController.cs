/*
 * Pooled entry for one hero ability. Setup sets the name and icon from the attribute strings, then
 * replaces the previous attribute rows with one pooled row per attribute. Destroy clears the
 * queried assets before calling base Destroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class DragonSpireDialogAbilityItemController : PoolableObject {
	public TextMeshProUGUI abilityName;
	public Image abilityIcon;

	[Header("Defaults")]
	public Sprite defaultIcon;
	public String zeroReplacementString;

	[Header("Ability Attributes")]
	public ObjectPool attributePool;
	public LayoutGroup attributeGroup;
	private List<DragonSpireDialogAbilityAttributeController> abilityAttributes = new List<DragonSpireDialogAbilityAttributeController> ();

	public void Setup(HeroAbility ability) {
		base.Setup ();

		AttributeStringContainer assetStrings = AssetStore.Instance.GetAttributeStrings (this);
		this.abilityName.text = ability.name;
		AttributeRenderOptions abilityAttributeOptions = assetStrings.GetAttributeRenderOptions (ability.displayedAsset);
		// Falls back to defaultIcon when the ability's displayed asset has no icon.
		abilityIcon.sprite = abilityAttributeOptions.icon != null ? abilityAttributeOptions.icon : defaultIcon;

		// Rows from an earlier Setup are destroyed first, so the group only lists this ability's
		// attributes.
		foreach (DragonSpireDialogAbilityAttributeController item in abilityAttributes) {
			item.Destroy ();
		}
		abilityAttributes.Clear ();
		foreach (KeyValuePair<string, float> attribute in ability.attributes) {
			DragonSpireDialogAbilityAttributeController abilityAttribute = this.attributePool.GetObject().GetComponentInChildren<DragonSpireDialogAbilityAttributeController> ();
			abilityAttribute.transform.SetParent (this.attributeGroup.transform, false);


			AttributeRenderOptions attributeOptions = assetStrings.GetAttributeRenderOptions (attribute.Key);

			string format = "+{0}";
			// A zero value shows zeroReplacementString; any other value goes through the
			// attribute's display rule, and either is prefixed with "+".
			string value = attribute.Value != 0f ? attributeOptions.ApplyDisplayRule (attribute.Value) : zeroReplacementString;
			string abilityAttributeValue = string.Format (format, value);
			string abilityAttributeDescription = attributeOptions.name;
			abilityAttribute.Setup (abilityAttributeDescription, abilityAttributeValue);

			abilityAttributes.Add (abilityAttribute);
		}
	}

	public override bool Destroy() {
		AssetStore.Instance.ClearQueriedAssets(this);
		return base.Destroy();
	}
}
