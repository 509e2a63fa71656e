/*
 * Locks the UI under this root while the tutorial highlights something or disables all
 * interactivity, by turning off interactable and raycast blocking on the root's CanvasGroup. While
 * the root is enabled, it observes three hook types on the tutorial controller and recomputes one
 * lock flag per type on each change. It locks when any of the flags is set. Elements under a
 * HIGHLIGHT_GAMEOBJECT hook stay usable because TutorialUIItem sets ignoreParentGroups for them.
 */
using UnityEngine;
using System.Collections.Generic;
using JALMELIO.Extension;

[RequireComponent(typeof(CanvasGroup))]
public class TutorialUIRoot : MonoBehaviour
{
	private CanvasGroup _canvasGroup;

	public CanvasGroup canvasGroup {
		get
		{
			if (_canvasGroup == null)
			{
				_canvasGroup = gameObject.GetComponent<CanvasGroup>();
			}
			
			return _canvasGroup;
		}
	}

	private bool started;
	private bool lockByGameObject;
	private bool lockByLand;
	private bool lockByDisableAll;

	void Start () 
	{
		// The first OnEnable comes before Start and skips subscribing; this call subscribes once,
		// and later re-enables subscribe on their own.
		started = true;
		OnEnable ();
	}

	void OnEnable() {
		if (started) {
			TutorialController.Instance.activeHooksByType.ObserveKey (TutorialHook.HookType.HIGHLIGHT_GAMEOBJECT, OnGameObjectHighlightHooksUpdated);
			// Each observer is also called at once with the current set, so the lock also reflects
			// hooks that were already active before subscribing.
			OnGameObjectHighlightHooksUpdated (null, TutorialController.Instance.activeHooksByType.BackingDictionary ().GetValueOrNull(TutorialHook.HookType.HIGHLIGHT_GAMEOBJECT));
			TutorialController.Instance.activeHooksByType.ObserveKey (TutorialHook.HookType.HIGHLIGHT_LAND, OnLandtHighlightHooksUpdated);
			OnLandtHighlightHooksUpdated (null, TutorialController.Instance.activeHooksByType.BackingDictionary ().GetValueOrNull(TutorialHook.HookType.HIGHLIGHT_LAND));
			TutorialController.Instance.activeHooksByType.ObserveKey (TutorialHook.HookType.DISABLE_ALL_INTERACTIVITY, OnDisableInteractivityHooksUpdated);
			OnDisableInteractivityHooksUpdated (null, TutorialController.Instance.activeHooksByType.BackingDictionary ().GetValueOrNull(TutorialHook.HookType.DISABLE_ALL_INTERACTIVITY));
		}
	}

	void OnDisable() {
		// Unsubscribes the same three callbacks that OnEnable added, so a disabled root ignores
		// hook changes.
		if (TutorialController.Instance != null) {
			TutorialController.Instance.activeHooksByType.RemoveObservationOnKey (TutorialHook.HookType.HIGHLIGHT_GAMEOBJECT, OnGameObjectHighlightHooksUpdated);
			TutorialController.Instance.activeHooksByType.RemoveObservationOnKey (TutorialHook.HookType.HIGHLIGHT_LAND, OnLandtHighlightHooksUpdated);
			TutorialController.Instance.activeHooksByType.RemoveObservationOnKey (TutorialHook.HookType.DISABLE_ALL_INTERACTIVITY, OnDisableInteractivityHooksUpdated);
		}
	}

	public void OnLandtHighlightHooksUpdated(HashSet<TutorialHook> oldHooks, HashSet<TutorialHook> newHooks) {
		CityLayoutLandController landController = null;
		if (newHooks != null) {
			IntTutorialHook landHook = null;
			foreach (TutorialHook hook in newHooks) {
				landHook = hook as IntTutorialHook;
				if (landHook != null && CityLayoutController.Instance != null) {
					landController = CityLayoutController.Instance.GetLandController (landHook.intParameter);
					if (landController != null) {
						break;
					}
				}
			}
		}
		// Any land highlight hook locks the UI, whether or not a matching land controller was
		// found.
		lockByLand = newHooks != null && newHooks.Count > 0;

		CheckUILock ();
	}

	public void OnGameObjectHighlightHooksUpdated(HashSet<TutorialHook> oldHooks, HashSet<TutorialHook> newHooks) {
		TutorialUIItem uiItem = null;
		if (newHooks != null) {
			StringTutorialHook strHook = null;
			foreach (TutorialHook hook in newHooks) {
				strHook = hook as StringTutorialHook;
				if (strHook != null) {
					// Only one item from the first matching set is needed, just to show that an
					// item with that name exists.
					HashSet<TutorialUIItem> uiItems = TutorialController.Instance.GetTutorialUIItems (strHook.strParameter, true);
					if (uiItems != null) {
						foreach (TutorialUIItem item in uiItems) {
							uiItem = item;
							break;
						}
						if (uiItem != null){
							break;
						}
					}
				}
			}
		}

		// Unlike the land case, the lock depends on a registered item matching a hook's name; a
		// highlight for a name with no item leaves the UI unlocked.
		lockByGameObject = uiItem != null;

		CheckUILock ();
	}

	public void OnDisableInteractivityHooksUpdated(HashSet<TutorialHook> oldHooks, HashSet<TutorialHook> newHooks) {
		lockByDisableAll = newHooks != null && newHooks.Count > 0;

		CheckUILock ();
	}

	private void CheckUILock() {
		// For example, if only the disable-all flag is true, shouldLock is true, and both clicks
		// and raycasts are turned off for the group.
		bool shouldLock = lockByGameObject || lockByLand || lockByDisableAll;
		canvasGroup.interactable = !shouldLock;
		canvasGroup.blocksRaycasts = !shouldLock;
	}
}
