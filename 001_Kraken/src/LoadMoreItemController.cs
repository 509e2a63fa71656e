/*
 * A table cell whose button asks a delegate to load more items, and which swaps the button for an
 * activity indicator while loading. Setup stores the delegate and label, then sets the loading
 * state. Both animation methods check the indicator's flag first.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Tacticsoft;
using UnityEngine.Events;

public class LoadMoreItemController : TableViewCell
{
	public Button button;
	public TMP_Text buttonText;
	public MiniActivityIndicatorController indicator;

	public ILoadMoreItemDelegate itemDelegate;

	/* Unity */

	private void Awake()
	{
		button.onClick.AddListener(() => OnLoadMoreClicked());
	}

	/* Interface */

	public void Setup(ILoadMoreItemDelegate itemDelegate, string actionText, bool animate)
	{
		this.itemDelegate = itemDelegate;
		buttonText.text = actionText;

		if (animate)
		{
			StartAnimation();
		}
		else
		{
			StopAnimation();
		}
	}

	public void StartAnimation()
	{
		// Because of this guard, repeated calls do not toggle the button again.
		if (!indicator.animating)
		{
			button.gameObject.SetActive(false);
			indicator.StartAnimation();
		}
	}

	public void StopAnimation()
	{
		if (indicator.animating)
		{
			button.gameObject.SetActive(true);
			indicator.StopAnimation();
		}
	}

	/* Callbacks */

	public void OnLoadMoreClicked()
	{
		if (itemDelegate != null)
		{
			itemDelegate.OnLoadMore();
		}
	}
}
