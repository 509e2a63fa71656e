/*
 * Lets tutorial hooks change how one UI element behaves. The element is registered by name with
 * the tutorial controller, and the hooks applied to it are collected in a set. After each change,
 * the effect of the highest-priority hook is written to a CanvasGroup on the element and, when one
 * is set, to a CanvasGroup on an attached Selectable's object. Priority follows the comparer's
 * list, where later entries win: HIGHLIGHT_GAMEOBJECT beats DISABLE_GAMEOBJECT, which beats
 * FORCE_INTERACTIVITY, which beats DISABLE_INTERACTIVITY. Pool callbacks and OnDestroy clear the
 * hooks, so a reused instance starts fresh.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Collections;

[RequireComponent(typeof(RectTransform))]
public class TutorialUIItem : MonoBehaviour, IPoolableLifecycleListener, ISelectableListener
{
	public String tutorialItemName;

	private PoolableObject poolEntry;
	private Selectable selectable;
	private bool ignoreParent = false;

    protected HashSet<TutorialHook> appliedHooks = new HashSet<TutorialHook>();

	private bool interactable = true;
	private bool? shouldBeForcedActive;
	private float forcedAlpha = 1f;

	private RectTransform _rectTransform;
	private CanvasGroup _canvasGroup;
	private CanvasGroup _selectableCanvasGroup;

	protected IComparer hookComparer = new UIHookPriorityComparer();
	/// <summary>
	/// A hook type missing from the list gets IndexOf -1, so it ranks below every listed type. For
	/// example, HIGHLIGHT_GAMEOBJECT (3) against DISABLE_INTERACTIVITY (0) gives 3, so the
	/// highlight wins.
	/// </summary>
	protected class UIHookPriorityComparer : IComparer 
	{
		List<TutorialHook.HookType> hookPriority = new List<TutorialHook.HookType>{
			TutorialHook.HookType.DISABLE_INTERACTIVITY,
			TutorialHook.HookType.FORCE_INTERACTIVITY,
			TutorialHook.HookType.DISABLE_GAMEOBJECT,
			TutorialHook.HookType.HIGHLIGHT_GAMEOBJECT,
		};
		public int Compare(object x, object y) 
	    {
			TutorialHook a = x as TutorialHook;
			TutorialHook b = y as TutorialHook;
			if (a.hookType == b.hookType) {
				return 0;
			}
			return hookPriority.IndexOf(a.hookType) - hookPriority.IndexOf(b.hookType);
	    }
	}

	/// <summary>
	/// The item registers itself here only while a tutorial is running; otherwise it registers
	/// later through SetTutorialItemName or when it is granted from a pool.
	/// </summary>
	private void Awake(){
		if (TutorialController.RunningInstance != null) {
			TutorialController.Instance.AddTutorialUIItem (this);
		}
	}

	void OnDestroy(){
		Clean ();
	}

	public void Clean(){
		appliedHooks.Clear ();
		if (TutorialController.Instance != null) {
			TutorialController.Instance.RemoveTutorialUIItem (this);
		}
	}

	public void SetTutorialItemName(string tutorialItemName){
		if (TutorialController.RunningInstance != null) {
			// On a name change, the old hooks are dropped and the default state is reapplied
			// before re-registering under the new name, so hooks aimed at the old name stop
			// affecting the item.
			if (tutorialItemName != this.tutorialItemName) {
				Clean ();
				OnAppliedHooksUpdate ();
			}
			this.tutorialItemName = tutorialItemName;
			TutorialController.Instance.AddTutorialUIItem (this);
		} else {
			this.tutorialItemName = tutorialItemName;
		}
	}

	public void OnInitialized () {}

	public void OnGrantedFromPool () {
		appliedHooks.Clear ();
		if (TutorialController.Instance != null) {
			TutorialController.Instance.AddTutorialUIItem (this);
		}
	}

	public void OnReturnToPool () {
		Clean ();
		OnAppliedHooksUpdate ();
	}

	public void SetSelectableComponent(Selectable selectableComponent) {
		selectable = selectableComponent;
		// Clearing the cache makes the getter fetch or add a CanvasGroup on the new selectable,
		// which then receives the current interactable and ignoreParent state.
		selectableCanvasGroup = null;
		if (selectableCanvasGroup != null) {
			selectableCanvasGroup.interactable = interactable;
			selectableCanvasGroup.ignoreParentGroups = ignoreParent;
		}
	}

	///////

	public RectTransform	rectTransform {
		get
		{
			if (_rectTransform == null)
			{
				_rectTransform = transform as RectTransform;
			}
			
			return _rectTransform;
		}
	}

	public CanvasGroup		canvasGroup {
		get
		{
			if (_canvasGroup == null)
			{
				_canvasGroup = gameObject.GetComponent<CanvasGroup>();
				if (_canvasGroup == null) {
					_canvasGroup = gameObject.AddComponent<CanvasGroup> ();
				}
			}
			
			return _canvasGroup;
		}
	}
	
	public CanvasGroup		selectableCanvasGroup {
		get
		{
			// Stays null while no selectable is set; otherwise a CanvasGroup is found on the
			// selectable's object, or added if it has none.
			if (_selectableCanvasGroup == null && selectable != null)
			{
				_selectableCanvasGroup = selectable.gameObject.GetComponent<CanvasGroup>();
				if (_selectableCanvasGroup == null) {
					_selectableCanvasGroup = selectable.gameObject.AddComponent<CanvasGroup> ();
				}
			}
			
			return _selectableCanvasGroup;
		}
		private set
		{
			_selectableCanvasGroup = value;
		}
	}

	///////

	public void ApplyHook(TutorialHook hook) {
		// HashSet.Add returns false for a duplicate, so applying the same hook twice does no extra
		// work.
		if (appliedHooks.Add (hook)) {
			OnAppliedHooksUpdate ();
		}
	}

	public void RevokeHook(TutorialHook hook) {
		if (appliedHooks.Remove (hook)) {
			OnAppliedHooksUpdate ();
		}
	}

	public void OnAppliedHooksUpdate () {
		TutorialHook highestPriorityHook = null;
		// The scan keeps whichever hook ranks highest under the comparer; with an empty set it
		// stays null and the defaults below apply.
		foreach (TutorialHook hook in appliedHooks) {
			if (highestPriorityHook == null) {
				highestPriorityHook = hook;
			}else if(hookComparer.Compare(hook, highestPriorityHook) > 0) {
				highestPriorityHook = hook;
			}
		}

		if (highestPriorityHook == null) {
			interactable = true;
			ignoreParent = false;
			shouldBeForcedActive = null;
		} else {
			switch (highestPriorityHook.hookType) {
			case TutorialHook.HookType.DISABLE_INTERACTIVITY:
				interactable = false;
				ignoreParent = false;
				shouldBeForcedActive = null;
				forcedAlpha = 1f;
				break;
			case TutorialHook.HookType.FORCE_INTERACTIVITY:
				interactable = true;
				ignoreParent = true;
				shouldBeForcedActive = null;
				forcedAlpha = 1f;
				break;
			case TutorialHook.HookType.DISABLE_GAMEOBJECT:
				interactable = true;
				ignoreParent = false;
				shouldBeForcedActive = false;
				forcedAlpha = 1f;
				break;
			case TutorialHook.HookType.HIGHLIGHT_GAMEOBJECT:
				interactable = true;
				ignoreParent = true;
				shouldBeForcedActive = true;
				forcedAlpha = 1f;
				break;
			default:
				interactable = true;
				ignoreParent = false;
				shouldBeForcedActive = null;
				break;
			}
		}

		// Setting ignoreParentGroups to true lets a highlighted or forced element stay usable
		// inside a parent group that the tutorial has locked.
		canvasGroup.interactable = interactable;
		canvasGroup.ignoreParentGroups = ignoreParent;
		canvasGroup.alpha = forcedAlpha;
		if (selectableCanvasGroup != null) {
			selectableCanvasGroup.interactable = interactable;
			selectableCanvasGroup.ignoreParentGroups = ignoreParent;
			selectableCanvasGroup.alpha = forcedAlpha;
		}

		// Null leaves the active state untouched, so removing a DISABLE_GAMEOBJECT hook does not
		// by itself reactivate the object.
		if (shouldBeForcedActive != null) {
			gameObject.SetActive ((bool)shouldBeForcedActive);
			if (selectable != null) {
				selectable.gameObject.SetActive ((bool)shouldBeForcedActive);
			}
		}
	}

}
