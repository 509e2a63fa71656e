/*
 * Displays one avatar cell in a pooled collection. The cell shows the avatar's icon, loaded
 * asynchronously, and marks the selected avatar with an overlay icon and a darkened material.
 */
using UnityEngine;
using UnityEngine.UI;

using JALMELIO;

public class ProfileAvatarItemController : MonoBehaviour, IPoolableLifecycleListener 
{
	public Image avatarIcon;
	public Image selectedIcon;

	public Material darkenedMaterial;

	private BasePoolableObject _poolableComponent = null;
	/// <summary>
	/// The component is looked up on first access and then cached.
	/// </summary>
	public BasePoolableObject poolableComponent { 
		get {
			if(_poolableComponent == null) { 
				_poolableComponent = gameObject.GetComponent<BasePoolableObject>();
			}
			return _poolableComponent;
		}
	}

    private AvatarCounterUnit avatarItem = null;
    private bool selected = false;

	private AssetStore assetStore { 
		get { return AssetStore.Instance; }
	}

	public void Setup(AvatarCounterUnit avatarItem, bool selected) {
		// Pooled cells are reused, so assets queried for this cell's previous avatar are released
		// before the new one is requested.
		OnReturnToPool();
        this.selected = selected;
        this.avatarItem = avatarItem;

        assetStore.GetItemAssetAsync(this, avatarItem, (Sprite sprite) => {
			avatarIcon.sprite = sprite;
        }, "Default_Avatar");
        UpdateSelection();
	}

	private void UpdateSelection() {
		selectedIcon.gameObject.SetActive(selected);

        // A null material makes the Image go back to its default material.
        var desatMat = selected ? darkenedMaterial : null;
		avatarIcon.material = desatMat;
	}

  	#region IPoolableLifecycleListener
  	public void OnInitialized() {
	}

	public void OnGrantedFromPool() {
	}

	public void OnReturnToPool() {
        assetStore.ClearQueriedAssets(this);
	}
	#endregion
}
