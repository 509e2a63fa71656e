/*
 * Lets the player pick an avatar from those that are free or owned, shown in a CollectionView for
 * which this controller is the data source. OnShow records the current avatar and observes the
 * user's items, rebuilding the list on every change until OnHide removes the observation. Taps
 * change only the local selection. OnDoneButtonClick sends the selection to the server when it
 * differs from the current avatar.
 */
using UnityEngine;
using JALMELIO.UI;
using System.Collections.Generic;
using JALMELIO;

using Newtonsoft.Json.Linq;

public class ProfileAvatarChooseModalController : KrakenModalController, ICollectionViewDataSource {

	public CollectionView avatarCollectionView;

	private List< AvatarCounterUnit > avatarItems = new List< AvatarCounterUnit >();
	private int selectedAvatarId = 0;

    private ItemStore itemStore { 
        get { return Singleton<ItemStore>.Instance; } 
    }

	protected override void Awake() {
		base.Awake();
		avatarCollectionView.SetDataSource(this);
	}

	public override void OnShow() {
		base.OnShow();

		// Populate Items
        selectedAvatarId = UserStore.Instance.gameUser.avatarId;

        // The observation is added on show and removed in OnHide, so the list rebuilds only while
        // the modal is shown. The direct call fills the list immediately.
        Singleton<ItemStore>.Instance.userItems.Observe(OnUserItemsUpdate);
        OnUserItemsUpdate();
	}

	public override void OnHide() {
		base.OnHide();

        Singleton<ItemStore>.Instance.userItems.RemoveObservation(OnUserItemsUpdate);
	}

	private void OnUserItemsUpdate() {
        avatarItems.Clear();
        // An avatar is listed if it is marked free or the user owns at least one.
        avatarItems.AddRange(itemStore.GetItemsOfType<AvatarCounterUnit>(CounterUnitType.Avatar, (AvatarCounterUnit unit) => { return unit.free || itemStore.GetOwnedCount(unit.id) > 0; })); 

		// Sort by sort type
		avatarItems.Sort(delegate(AvatarCounterUnit x, AvatarCounterUnit y) {
            // Sorts by ascending sortType. List.Sort is not stable, so avatars that share a
            // sortType may appear in any order.
            return x.sortType.CompareTo(y.sortType);
		});

		avatarCollectionView.OnDataSetChanged();
	}

	public void OnDoneButtonClick() {
		// If the selection is unchanged, the modal closes without a server call.
		if (selectedAvatarId != UserStore.Instance.gameUser.avatarId) {
			ActivityIndicatorController.StartActivityIndicator(gameObject, true);
            UserManager.SelectAvatar((int)DataConstants.AvatarClass.NONE, selectedAvatarId,
				delegate(JObject data) {
					ActivityIndicatorController.StopActivityIndicator(gameObject);
					OnBack();
				},
				KrakenUtility.GetDefaultFailureCallback(gameObject), true);
		} else {
			OnBack();
		}
	}

	// ICollectionViewDataSource Implementation

	public int GetItemCount() {
		return avatarItems.Count;
	}

    public string GetReuseIdentifier(int index) {
        return "ProfileAvatarItem";
    }

	public BasePoolableObject GetItemAt(int index) {
        string reuseIdentifier = GetReuseIdentifier(index);
        ProfileAvatarItemController item = avatarCollectionView.GetItemInstance(index, reuseIdentifier).GetComponent<ProfileAvatarItemController>();
        if (item != null) {
            var data = avatarItems[index];
			bool selected = selectedAvatarId == data.id;
			item.Setup(data, selected);
		} else {
            JALMELIO.Utility.Logging.LogError("{0}: grid view returned null item for reuseIdentifier {1}", JALMELIO.Utility.Logging.GetLogPrefix(this), reuseIdentifier);
		}

		return item.poolableComponent;
	}

	public void OnItemSelected(int index) {
		// Refreshing the whole data set redraws every cell, which clears the highlight on the
		// previously selected avatar.
		selectedAvatarId = avatarItems[index].id;
		avatarCollectionView.OnDataSetChanged();
	}
}
