/*
 * Binds a pooled scene object to one realm activity. Setup subscribes to that activity's key in
 * the realm store and applies the model. After that, each store change either re-applies the model
 * or, when the value becomes null, tears the object down. Destroy unsubscribes, deregisters from
 * the realm controller, clears the popup items and disposes of character children before handing
 * back to the pool base. Destroy needs the activity still set to undo the subscription and
 * registration, so it clears the activity only afterwards.
 */
using UnityEngine;
using System.Collections.Generic;

public class ActivityController : PoolableObject
{
	public Activity activity { get; protected set; }
	public bool IsActivityEnding { get; protected set; }
	public Transform characterContainer;
	public RealmPopupBookController popup;

	public virtual bool IsDestroying {
		get {
			return false;
		}
	}

	public virtual void UpdateModel(Activity activity) {
		this.activity = activity;
		
		name = string.Format ("Activity ({0}, {1})",
		                      activity.activityType.ToString (),
		                      activity.objectId);

		// Places the object at the centre of its tile: with x = 3 and y = 1, the position is
		// TILE_SIZE * 3.5 by TILE_SIZE * 1.5.
		float xPos = RealmLayoutTileController.TILE_SIZE * (activity.x + 0.5f);
		float yPos = RealmLayoutTileController.TILE_SIZE * (activity.y + 0.5f);
		transform.localPosition = new Vector3 (xPos, yPos, 0);
	}

	public void Setup(Activity activity)
	{
		Singleton<RealmStore>.Instance.activities.ObserveKey (activity.key, OnActivityUpdate);
		UpdateModel (activity);
	}

	public void Deactivate(bool force) {
		// Without force, only activities owned by another user are destroyed, and only while no
		// subclass reports that destruction is already under way.
		if (force || (activity.ownerUserId != UserStore.Instance.gameUser.userId && !IsDestroying)) {
			Destroy ();
		}
	}

	public virtual void OnActivityUpdate(Activity oldValue, Activity newValue)
	{
		// Changes that arrive while the store is paused are dropped, not queued, so the object
		// keeps its last model.
		if (Singleton<RealmStore>.Instance.Paused) {
			return;
		}

		if (newValue == null)
		{
			Destroy();
		}
		else
		{
			UpdateModel(newValue);
		}
	}

	public override bool Destroy()
	{
		if (activity != null) {
			RealmKey realmKey = activity.key;
			Singleton<RealmStore>.Instance.activities.RemoveObservationOnKey (realmKey, OnActivityUpdate);
			SingletonBehaviour<RealmController>.Instance.RemoveActivityController(realmKey, activity.siteKey);
		}
		activity = null;
		popup.popupBookItems = null;
		
		// Children are collected first so that removing or reparenting them during destruction
		// cannot disturb the loop over characterContainer.
		List<GameObject> childGameObjects = new List<GameObject>();
		foreach (Transform characterTransform in characterContainer)
		{
			childGameObjects.Add(characterTransform.gameObject);
		}
		foreach (GameObject childGameObject in childGameObjects)
		{
			// Character controllers are ended through their own Destroy; any other child is
			// destroyed as a plain GameObject.
			RealmCharacterController realmCharacterController = childGameObject.GetComponent<RealmCharacterController>();
			if (realmCharacterController != null)
			{
				realmCharacterController.Destroy();
			}
			else
			{
				GameObject.Destroy(childGameObject);
			}
		}
		IsActivityEnding = false;
		return base.Destroy();
	}
}
