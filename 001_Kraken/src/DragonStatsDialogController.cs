/*
 * Lists the hero's combined equipment attribute values and keeps that list current: it is rebuilt
 * on show and again each time the crafts collection reports a change. Vertical scrolling and the
 * scrollbar are turned on only when the list is at least as tall as its viewport. OnShow
 * subscribes to crafting updates and OnHide removes that subscription, so the two calls must stay
 * paired.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class DragonStatsDialogController : KrakenDialogController
{
	[Header("Attributes Display")]
	public GameObject							attributesList;
	public UnityEngine.UI.ScrollRect			attributesScrollRect;
	public UnityEngine.UI.Scrollbar				attributesScrollBar;
	public AttributeDisplay						attributeDisplay;

	public override void OnShow()
	{
		base.OnShow();
		attributesScrollRect.verticalNormalizedPosition = 0f;
		RepopulateView();
		Singleton<EquipmentStore>.Instance.crafts.Observe(OnCraftingUpdated);
	}

	public override void OnHide()
	{
		attributeDisplay.Clean();
		Singleton<EquipmentStore>.Instance.crafts.RemoveObservation(OnCraftingUpdated);
		base.OnHide();
	}

	protected void OnCraftingUpdated()
	{
		RepopulateView();
	}

	protected void RepopulateView()
	{
		var attributes = Singleton<AttributeStore>.Instance.GetHeroEquipmentValues();
		// Passes no current values, so only the hero's values are shown, in the order of the
		// dictionary's keys.
		attributeDisplay.DisplayAttributes(null, attributes, new List<string>(attributes.Keys));
		StartCoroutine(UpdateScrollability());
	}

	private IEnumerator UpdateScrollability()
	{
		// Waits one frame so that layout has sized the rebuilt list before the heights are
		// compared.
		yield return new WaitForEndOfFrame();

		var scrolling = (attributesList.transform as RectTransform).rect.height >= (attributesScrollRect.transform as RectTransform).rect.height;
		attributesScrollRect.vertical = scrolling;
		attributesScrollBar.gameObject.SetActive(scrolling);
	}
	
	public void OnCloseButtonPressed()
	{
		KrakenScreenController.Instance.HideDialogs();
	}

	public void OnBackButtonPressed()
	{
		KrakenScreenController.Instance.HideDialog();
	}
}
