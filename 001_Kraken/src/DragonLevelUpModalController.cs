using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Displays information about the dragon's leveling up
/// </summary>
public class DragonLevelUpModalController : KrakenModalController
{
    /// <summary>
    /// The layout element responsible for the total height of the scroll view.
    /// </summary>
	public LayoutElement heroScrollViewLayoutElement;

	/// <summary>
    /// The grid layout group, containing the hero item views.
    /// </summary>
	public GridLayoutGroup heroItemContainer;

	/// <summary>
	/// This is the button for exiting the modal.
	/// </summary>
	public Button continueButton;

	/// <summary>
	/// The prefab containing the dragon's level up view
	/// </summary>
	public DragonLevelUpItemController itemPrefab;

	/// <summary>
	/// The content height for each row.
	/// </summary>
	public int contentHeightPerRow = 275;

	/// <summary>
	/// The base content height.
	/// </summary>
	public int contentBaseHeight = 155;

	/// <summary>
	/// The maximum allowed height.
	/// </summary>
	public int contentMaxHeight = 725;

	/// <summary>
	/// The item controllers.
	/// </summary>
	public List<DragonLevelUpItemController> itemControllers = new List<DragonLevelUpItemController>();

	/// <summary>
	/// Called when the modal is shown.
	/// </summary>
	public override void OnShow()
	{
		base.OnShow();
		// Toasts are paused while this modal is open and resumed in OnHide, so they do not cover
		// the level-up results.
		KrakenScreenController.Instance.toastOverlay.SetPaused(true);
		AudioController.Instance.PlayInterfaceDragonLevelUpOpen();
	}

	/// <summary>
	/// Called when the modal is hidden.
	/// </summary>
	public override void OnHide()
	{
		base.OnHide();
		KrakenScreenController.Instance.toastOverlay.SetPaused(false);
	}

	/// <summary>
	/// Removes all hero items.
	/// </summary>
	private void Clear()
	{
		// Destroy all of our hero items.
		foreach (Transform child in heroItemContainer.transform)
		{
			// Destroy is deferred until the end of the frame, so the old children are still under
			// the container while the new items are being added.
			Destroy(child.gameObject);
		}

		// Reset all lists.
		itemControllers.Clear();	
	}

	public override void Setup(params object[] args)
	{
		Clear();

	    // args[0] must be a List<UserHeroChange>; any other type gives null here, and reading
	    // Count then throws.
	    List<UserHeroChange> userHeroChanges = args[0] as List<UserHeroChange>;
		for (int i = 0; i < userHeroChanges.Count; i++)
		{
		    UserHeroChange change = userHeroChanges[i];

			DragonLevelUpItemController newItemController =
				Instantiate(itemPrefab, heroItemContainer.transform, false);
			newItemController.Setup(change.originalUserHero, change.newUserHero);
			itemControllers.Add(newItemController);
		}

		// Height grows by one row for each constraintCount heroes and is capped. Example: 5
		// heroes, 3 per row, gives 155 + 275 * 2 = 705.
		heroScrollViewLayoutElement.preferredHeight =
		    Mathf.Min(
				contentMaxHeight,
				contentBaseHeight + contentHeightPerRow * Mathf.CeilToInt(userHeroChanges.Count / (float)heroItemContainer.constraintCount));

		continueButton.interactable = true;

		for (int i = 0; i < itemControllers.Count; i++)
		{
			// A null callback is passed, so the modal is never told when an item's animation has
			// finished.
			itemControllers[i].StartAnimation(null);
		}
	}

	/// <summary>
	/// Holds a before/after pair of hero snapshots, one for each item in the modal.
	/// </summary>
	public class UserHeroChange
	{
		public UserHero originalUserHero;
		public UserHero newUserHero;

		public UserHeroChange(UserHero originalUserHero, UserHero newUserHero)
		{
			this.originalUserHero = originalUserHero;
			this.newUserHero = newUserHero;
		}
	}
}
