/*
 * Chest dialog with two views of the player's chests. A grid shows chests that need no unlock time
 * and is fed through the collection view data source. A fixed row of slots shows locked chests
 * ordered by receive date. Picking either kind selects it and opens the context tray, while owned
 * grid chests and collectable slot chests are collected at once. OnShow subscribes to the chest
 * store and redraws both views, and OnHide removes each subscription. Selection state is kept in
 * the selected container, its unlocking flag, whether it has a state, and two highlight indices
 * where -1 means none.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ChestSelectionDialogController : KrakenDialogController, JALMELIO.UI.ICollectionViewDataSource
{
	private List<UserRewardContainer> displayedContainers;

	private UserRewardContainer selectedContainer;

	/// <summary>
	/// Slot index whose chest art is lifted into the highlight parent, or -1.
	/// </summary>
	private int lockedHighlightIndex = -1;

	/// <summary>
	/// Grid index detached into the highlight parent, or -1.
	/// </summary>
	private int normalHighlightIndex = -1;

	/// <summary>
	/// Whether the selected slot chest was unlocking when it was last shown; a change forces the
	/// tray to be redrawn.
	/// </summary>
	private bool selectionUnlocking;

	/// <summary>
	/// True when the selection's state has a value; the grid's placeholder entries never have one.
	/// </summary>
	private bool selectionIsUnlockable;

	[Header("Grid View")]
	public JALMELIO.UI.CollectionView itemGridView;

	public string reuseIdentifier;

	public JALMELIO.UI.ExtendedScrollRect scrollRect;

	[Header("Components")]
	public DialogTrayStateController trayController;

	public ChestSelectionContextTray contextTray;

	public ChestUnlockItem[] unlockItems;

	public RectTransform highlightParent;

	protected override void Awake()
	{
		base.Awake();
		selectedContainer = null;
		// From now on the grid pulls its item count and items from this dialog.
		itemGridView.SetDataSource(this);
	}

	public override void Setup(params object[] args)
	{
		displayedContainers = new List<UserRewardContainer>();
		contextTray.Clean();
	}

	public override void OnShow()
	{
		// Locked chests and unlockings both feed the slot row, so one handler serves both stores.
		Singleton<ChestStore>.Instance.chests.Observe(OnChestUpdate);
		Singleton<ChestStore>.Instance.lockedChests.Observe(OnUnlockableChestUpdate);
		Singleton<ChestStore>.Instance.unlockings.Observe(OnUnlockableChestUpdate);
		// Unlock-complete toasts are muted while the dialog is open and restored in OnHide.
		KrakenScreenController.Instance.toastOverlay.DisableCategory(ToastType.UnlockingComplete);
		// Redraws both views right away instead of waiting for a store change.
		OnChestUpdate();
		OnUnlockableChestUpdate();
		base.OnShow();
	}

	public override void OnHide()
	{
		Singleton<ChestStore>.Instance.chests.RemoveObservation(OnChestUpdate);
		Singleton<ChestStore>.Instance.lockedChests.RemoveObservation(OnUnlockableChestUpdate);
		Singleton<ChestStore>.Instance.unlockings.RemoveObservation(OnUnlockableChestUpdate);
		KrakenScreenController.Instance.toastOverlay.EnableCategory(ToastType.UnlockingComplete);
		itemGridView.Clean();
		base.OnHide();
	}

	public void OnUnlockableChestUpdate()
	{
		int instanceIdSelected = ((selectedContainer == null) ? (-1) : selectedContainer.instanceId);
		UserRewardContainer selectedChest = null;
		List<UserRewardContainer> slotChests = new List<UserRewardContainer>(Singleton<ChestStore>.Instance.lockedChests.Values);
		// Sorts oldest first, with instance id breaking ties, so each slot keeps a stable chest.
		// OnUnlockableChestSelected sorts the same way, so slot indices agree between the two
		// methods.
		slotChests.Sort(delegate(UserRewardContainer u1, UserRewardContainer u2)
		{
			int comparison = u1.receive_date.CompareTo(u2.receive_date);
			if (comparison == 0)
			{
				comparison = u1.instanceId.CompareTo(u2.instanceId);
			}
			return comparison;
		});
		for (int i = 0; i < unlockItems.Length; i++)
		{
			// Example: two locked chests and four slots fill slots 0 and 1 and pass null to slots
			// 2 and 3, which show the empty sprite.
			UserRewardContainer slotChest = ((slotChests.Count > i) ? slotChests[i] : null);
			unlockItems[i].UpdateData(slotChest);
		}
		// A selection without a state is not tied to the slots, so it is left alone.
		if (!selectionIsUnlockable)
		{
			return;
		}
		int selectionIndex = -1;
		for (int j = 0; j < slotChests.Count; j++)
		{
			UserRewardContainer lockedChest = slotChests[j];
			if (lockedChest.instanceId == instanceIdSelected)
			{
				selectedChest = lockedChest;
				selectionIndex = j;
				break;
			}
		}
		// If the selected chest has left the list, null and -1 close the tray.
		UpdateUnitSelection(selectedChest, selectionIndex);
	}

	/// <summary>
	/// A tray already showing a chest stays highlighted, and the tray ignores a request for the
	/// state it shows, so the new chest is drawn in it at once.
	/// </summary>
	void ShowInTray(DialogTrayStateController.EnterDelegate showSelection)
	{
		if (contextTray.gameObject.activeSelf)
		{
			showSelection();
		}
		else
		{
			trayController.BeginTransition(DialogTrayStateController.State.HIGHLIGHT, showSelection);
		}
	}

	public void OnUnlockableChestSelected(int index)
	{
		List<UserRewardContainer> slotChests = new List<UserRewardContainer>(Singleton<ChestStore>.Instance.lockedChests.Values);
		slotChests.Sort(delegate(UserRewardContainer u1, UserRewardContainer u2)
		{
			int comparison = u1.receive_date.CompareTo(u2.receive_date);
			if (comparison == 0)
			{
				comparison = u1.instanceId.CompareTo(u2.instanceId);
			}
			return comparison;
		});
		// An out-of-range or empty slot index gives null, which clears the selection.
		UserRewardContainer userRewardContainer = ((slotChests.Count > index && index >= 0) ? slotChests[index] : null);
		if (userRewardContainer != null && userRewardContainer.state == UserRewardContainer.State.COLLECTABLE)
		{
			// A collectable chest is collected instead of being selected, so the tray closes.
			ChestService.CollectChest(base.gameObject, userRewardContainer.instanceId);
			userRewardContainer = null;
		}
		UpdateUnitSelection(userRewardContainer, ((userRewardContainer == null) ? (-1) : index));
		if (userRewardContainer != null)
		{
			// Scrolls only when a chest stays selected.
			scrollRect.ScrollTo(unlockItems[index].transform as RectTransform);
		}
	}

	public void UpdateLockedHighlight(int highlightIndex)
	{
		// Moves the art only when the index changes, but the index is stored either way.
		if (lockedHighlightIndex != highlightIndex)
		{
			if (lockedHighlightIndex != -1)
			{
				// Passing null returns the previous slot's art to its own item.
				unlockItems[lockedHighlightIndex].Highlight(null);
			}
			if (highlightIndex != -1)
			{
				StartCoroutine(HighlightLockedCoroutine(highlightIndex));
			}
		}
		lockedHighlightIndex = highlightIndex;
	}

	private IEnumerator HighlightLockedCoroutine(int highlightIndex)
	{
		yield return new WaitForEndOfFrame();
		unlockItems[highlightIndex].Highlight(highlightParent);
	}

	public void UpdateUnitSelection(UserRewardContainer selectedContainer, int index)
	{
		// Clearing a shown selection hides the tray first and resets both highlights only after
		// the transition ends.
		if (selectedContainer == null)
		{
			if (this.selectedContainer != null)
			{
				trayController.BeginTransition(DialogTrayStateController.State.HIDDEN, delegate
				{
					contextTray.Clean();
					UpdateLockedHighlight(-1);
					UpdateNormalHighlight(-1);
					scrollRect.UpdateScrollability();
				});
			}
			else
			{
				scrollRect.UpdateScrollability();
			}
			this.selectedContainer = selectedContainer;
			selectionUnlocking = false;
			return;
		}
		selectionIsUnlockable = selectedContainer.state.HasValue;
		if (selectionIsUnlockable)
		{
			bool unlocking = Singleton<ChestStore>.Instance.unlockings.ContainsKey(selectedContainer.instanceId);
			// A collectable chest closes any open tray instead of showing one.
			if (selectedContainer.state.Value == UserRewardContainer.State.COLLECTABLE)
			{
				if (this.selectedContainer != null)
				{
					trayController.BeginTransition(DialogTrayStateController.State.HIDDEN, delegate
					{
						contextTray.Clean();
						UpdateLockedHighlight(-1);
						scrollRect.UpdateScrollability();
					});
				}
			}
			else if (this.selectedContainer == null || this.selectedContainer.instanceId != selectedContainer.instanceId || selectionUnlocking != unlocking)
			{
				// A different chest, or the same one whose unlocking state changed, is shown
				// through ShowInTray.
				DialogTrayStateController.EnterDelegate showSelection = delegate
				{
					contextTray.Setup(selectedContainer);
					UpdateNormalHighlight(-1);
					UpdateLockedHighlight(index);
					scrollRect.UpdateScrollability();
				};
				ShowInTray(showSelection);
			}
			else
			{
				// Same chest in the same state: the tray is refreshed in place.
				contextTray.Setup(selectedContainer);
				UpdateLockedHighlight(index);
				scrollRect.UpdateScrollability();
			}
			this.selectedContainer = selectedContainer;
			selectionUnlocking = unlocking;
			return;
		}
		// Grid entries are compared by container id, because every unowned placeholder has
		// instance id -1.
		if (this.selectedContainer == null || this.selectedContainer.rewardContainerId != selectedContainer.rewardContainerId)
		{
			DialogTrayStateController.EnterDelegate showSelection = delegate
			{
				contextTray.Setup(selectedContainer);
				UpdateLockedHighlight(-1);
				UpdateNormalHighlight(index);
				scrollRect.UpdateScrollability();
			};
			ShowInTray(showSelection);
		}
		else
		{
			contextTray.Setup(selectedContainer);
			UpdateNormalHighlight(index);
			scrollRect.UpdateScrollability();
		}
		this.selectedContainer = selectedContainer;
		selectionUnlocking = false;
	}

	public void OnChestUpdate()
	{
		displayedContainers.Clear();
		// Maps container id to the owned chest; a later chest with the same id replaces an earlier
		// one.
		Dictionary<int, UserRewardContainer> ownedByContainerId = new Dictionary<int, UserRewardContainer>();
		foreach (UserRewardContainer ownedContainer in Singleton<ChestStore>.Instance.chests.Values)
		{
			ownedByContainerId[ownedContainer.rewardContainerId] = ownedContainer;
		}
		foreach (RewardContainer rewardContainer in Singleton<TechTreeStore>.Instance.techTree.rewardContainers.Values)
		{
			// Only containers with no unlock time go in the grid.
			if (rewardContainer.unlockTime <= 0)
			{
				if (ownedByContainerId.TryGetValue(rewardContainer.id, out UserRewardContainer userRewardContainer))
				{
					displayedContainers.Add(userRewardContainer);
					continue;
				}
				// An unowned container appears only when it can be bought, as a placeholder with
				// instance id -1, a null state and count 0.
				if (rewardContainer.costPoints > 0)
				{
					userRewardContainer = new UserRewardContainer();
					userRewardContainer.instanceId = -1;
					userRewardContainer.rewardContainerId = rewardContainer.id;
					userRewardContainer.state = null;
					userRewardContainer.count = 0;
					displayedContainers.Add(userRewardContainer);
				}
			}
		}
		displayedContainers.Sort(delegate(UserRewardContainer u1, UserRewardContainer u2)
		{
			// Example: two containers with sortingOrder 5 and ids 7 and 3 are ordered 3, then 7.
			int comparison = u1.RewardContainer.sortingOrder.CompareTo(u2.RewardContainer.sortingOrder);
			if (comparison == 0)
			{
				comparison = u1.RewardContainer.id.CompareTo(u2.RewardContainer.id);
			}
			return comparison;
		});
		itemGridView.OnDataSetChanged();
		// After the rebuild, the highlighted grid item is detached into the highlight parent
		// again.
		if (normalHighlightIndex >= 0)
		{
			itemGridView.DetachItem(normalHighlightIndex, highlightParent);
		}
	}

	public int GetItemCount()
	{
		return displayedContainers.Count;
	}

	public string GetReuseIdentifier(int index)
	{
		return reuseIdentifier;
	}

	public BasePoolableObject GetItemAt(int index)
	{
		// Logs an error and returns null when the pooled item has no ChestSelectionItem component.
		ChestSelectionItem chestItem = itemGridView.GetItemInstance(index, reuseIdentifier).GetComponent<ChestSelectionItem>();
		if (chestItem != null)
		{
			chestItem.Setup(displayedContainers[index]);
		}
		else
		{
			JALMELIO.Utility.Logging.LogError("ChestSelectionDialogController: Gridview returned null item for reuseIdentifier {0}", reuseIdentifier);
		}
		return chestItem;
	}

	public void OnItemSelected(int chestIndex)
	{
		UserRewardContainer userRewardContainer = displayedContainers[chestIndex];
		// Owned chests are collected on tap; unowned ones can be selected only when buyable, and
		// other entries do nothing.
		if (userRewardContainer.count > 0)
		{
			ChestService.CollectChest(base.gameObject, userRewardContainer.instanceId);
		}
		else if (userRewardContainer.RewardContainer.costPoints > 0)
		{
			UpdateUnitSelection(userRewardContainer, chestIndex);
			scrollRect.ScrollTo(itemGridView.GetItemRect(chestIndex));
		}
	}

	public void UpdateNormalHighlight(int highlightIndex)
	{
		if (normalHighlightIndex != highlightIndex)
		{
			if (normalHighlightIndex != -1)
			{
				// The previous item is detached with a null parent and the new one into the
				// highlight parent.
				itemGridView.DetachItem(normalHighlightIndex, null);
			}
			if (highlightIndex != -1)
			{
				itemGridView.DetachItem(highlightIndex, highlightParent);
			}
		}
		normalHighlightIndex = highlightIndex;
	}

	public void OnUnlockPressed()
	{
		// Uses the selection's instance id, so a chest must already be selected.
		ChestService.UnlockingStart(base.gameObject, selectedContainer.instanceId);
	}

	public void OnBuyPressed()
	{
		// Buys by container id, which also works for placeholders whose instance id is -1.
		ChestService.BuyChest(base.gameObject, selectedContainer.rewardContainerId);
	}

	public void OnCloseButtonPress()
	{
		KrakenScreenController.Instance.HideDialogs();
	}

	public void OnBackButtonPress()
	{
		KrakenScreenController.Instance.HideDialog();
	}
}
