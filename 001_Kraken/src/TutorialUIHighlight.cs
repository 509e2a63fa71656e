/*
 * Draws tutorial guidance over the UI. The guidance is a vignette highlight whose centre and radii
 * are pushed to global shader values, a bobbing pointer hand, and a hint text box placed at the
 * top or bottom of the screen. OnEnable subscribes to the tutorial controller's active hook sets
 * (game-object highlight, game-object point, land highlight) and to navigation camera changes;
 * each hook update resolves one target, waits a frame in a coroutine and converts the target to a
 * rect in root canvas space. Highlight, pointer and hint each run an in/out tween cycle driven by
 * target fields, where a completion handler re-reads the target to chain the next tween. While the
 * city camera animates, new targets are parked in delayed fields and applied when the animation
 * ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.Observation;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TutorialUIHighlight : MonoBehaviour
{
	[Header("Canvas (For Scaling)")]
	public Canvas rootCanvas;
	public RectTransform rootCanvasTransform;

	[Header("Hint")]
	public CanvasGroup topHintGroup;
	public RectTransform topHintContainer;
	public TextMeshProUGUI topHintText;
	[Space]
	public CanvasGroup bottomHintGroup;
	public RectTransform bottomHintContainer;
	public TextMeshProUGUI bottomHintText;

	[Header("Hint Animation")]
	public float hintAnimationInDuration;
	public Ease hintAnimationInEase = Ease.OutBack;
	[Space]
	public float hintAnimationOutDuration;
	public Ease hintAnimationOutEase = Ease.InExpo;

	[Header("Hightlight Materials")]
	public CanvasGroup highlightGroup;

	[Header("Highlight Animation")]
	public float animationInDuration;
	public float animationOutDuration;
	[Space]
	public float innerRadiusPercent = 0.95f;
	public float outerRadiusPercent = 1.5f;

	[Header("Pointer")]
	public Image pointerImage;
	public CanvasGroup pointerGroup;
	[Space]
	public Sprite pointerPalm;
	public Sprite pointerBack;
	[Space]
	public Vector2 pointUpRange = new Vector2(0.0f, 0.33f);
	public Vector2 pointDownRange = new Vector2(0.66f, 1f);

	[Header("Pointer Animation")]
	public float pointerMovementDuration = 0.2f;
	/// <summary>
	/// The pointer rests this far outside the target edge and bobs over the remaining distance up
	/// to pointerMovementDistanceMax.
	/// </summary>
	public float pointerMovementDistanceMin;
	public float pointerMovementDistanceMax = 10f;
	public Ease pointerMovementEase = Ease.InOutSine;
	[Space]
	public float pointerAlphaInDuration = 0.2f;
	public float pointerAlphaOutDuration = 0.2f;
	public Ease pointerAlphaEaseIn = Ease.Linear;
	public Ease pointerAlphaEaseOut = Ease.Linear;

	/// <summary>
	/// Set in Start so that OnEnable only subscribes once Start has run; Start then calls OnEnable
	/// itself, because Unity runs OnEnable before Start on the first activation.
	/// </summary>
	private bool started;
	/// <summary>
	/// True while the city camera animates; new targets go into the delayed fields instead of being
	/// applied, and HighlightTweenIn refuses to start.
	/// </summary>
	private bool highlightTweenBlocked;
	/// <summary>
	/// Set for land targets so that CurrentPointerRect picks a vertical direction, with pointing
	/// down taking the third branch.
	/// </summary>
	private bool forcePointDown;
	private TutorialUIItem delayedGameObjectHighlightTarget;
	private bool delayedFullHighlight = true;
	private CityLayoutLandController delayedLandHighlightTarget;
	/// <summary>
	/// Non-null while running; each in/out pair acts as a lock so only one tween of a kind runs at
	/// a time, and the matching completion handler clears it.
	/// </summary>
	private Tweener highlightInTween;
	private Tweener highlightOutTween;
	private Tweener pointerBobTween;
	private Tweener pointerInTween;
	private Tweener pointerOutTween;
	private Tweener hintInTween;
	private Tweener hintOutTween;
	private bool hintUseTop;
	/// <summary>
	/// Desired end state per element; null means the element should tween out. Completion handlers
	/// compare these with the current rects to decide whether to chain another tween.
	/// </summary>
	private Rect? targetHighlightRect;
	private Rect? targetPointerRect;
	private Rect? targetHintRect;
	/// <summary>
	/// Description from the most recently processed hook, shared by game-object and land targets,
	/// and not cleared when a hook set empties.
	/// </summary>
	private string targetHintString;
	private Coroutine highlightGameObjectCoroutine;
	private Coroutine pointGameObjectCoroutine;
	private Coroutine highlightLandCoroutine;
	/// <summary>
	/// Computed on first read and then cached, so later size changes of the container or canvas are
	/// not picked up.
	/// </summary>
	private Rect? _topHintRect;

	private Rect topHintRect
	{
		get
		{
			if (!_topHintRect.HasValue)
			{
				// if the hint container is in the same canvas as the target, use that canvas to look up local rect,
				// otherwise, fallback to root canvas
				if (topHintContainer.gameObject.layer == UILayer)
				{
					// A container on the UI layer is measured against the root canvas.
					_topHintRect = topHintContainer.GetCanvasModelRect(rootCanvas, rootCanvasTransform);
				}
				else
				{
					// Otherwise the nearest parent canvas is used; without one, the cached rect is
					// an empty rect at the origin.
					Canvas parentCanvas = topHintContainer.GetComponentInParent<Canvas>();
					if (parentCanvas != null)
					{
						_topHintRect = topHintContainer.GetCanvasModelRect(parentCanvas, rootCanvasTransform);
					}
					else
					{
						_topHintRect = new Rect();
					}
				}

			}

			return _topHintRect.Value;
		}
	}
	private Rect? _bottomHintRect;

	private Rect bottomHintRect
	{
		get
		{
			if (!_bottomHintRect.HasValue)
			{
				// if the hint container is in the same canvas as the target, use that canvas to look up local rect,
				// otherwise, fallback to root canvas
				if (bottomHintContainer.gameObject.layer == UILayer)
				{
					_bottomHintRect = bottomHintContainer.GetCanvasModelRect(rootCanvas, rootCanvasTransform);
				}
				else
				{
					Canvas parentCanvas = bottomHintContainer.GetComponentInParent<Canvas>();
					if (parentCanvas != null)
					{
						_bottomHintRect = bottomHintContainer.GetCanvasModelRect(parentCanvas, rootCanvasTransform);
					}
					else
					{
						_bottomHintRect = new Rect();
					}
				}
			}

			return _bottomHintRect.Value;
		}
	}
	/// <summary>
	/// Cached layer index where -1 means not looked up yet. NameToLayer returns -1 when no layer
	/// named UI exists, so the lookup then repeats on each read.
	/// </summary>
	private int _UILayer = -1;

	protected int UILayer
	{
		get
		{
			if (_UILayer == -1)
			{
				_UILayer = LayerMask.NameToLayer("UI");
			}
			return _UILayer;
		}
	}

	/// <summary>
	/// Hides all overlays before subscribing, so hook callbacks fired from OnEnable start from zero
	/// alpha.
	/// </summary>
	private void Start()
	{
		started = true;
		highlightGroup.alpha = 0;
		pointerGroup.alpha = 0;
		topHintGroup.alpha = 0;
		bottomHintGroup.alpha = 0;

		OnEnable();
	}

	private void OnEnable()
	{
		if (started)
		{
			// Subscribe first, then replay the current hook set so targets that were already
			// active are shown; a missing or empty set is skipped.
			SingletonBehaviour<TutorialController>.Instance.activeHooksByType.ObserveKey(TutorialHook.HookType.HIGHLIGHT_GAMEOBJECT, OnHighlightGameObjectHooksUpdated);
			HashSet<TutorialHook> highlightGameObjectHooks = SingletonBehaviour<TutorialController>.Instance.activeHooksByType.BackingDictionary().GetValueOrNull(TutorialHook.HookType.HIGHLIGHT_GAMEOBJECT);
			if (highlightGameObjectHooks != null
				&& highlightGameObjectHooks.Count > 0)
			{
				OnHighlightGameObjectHooksUpdated(null, highlightGameObjectHooks);
			}

			SingletonBehaviour<TutorialController>.Instance.activeHooksByType.ObserveKey(TutorialHook.HookType.POINT_GAMEOBJECT, OnPointGameObjectHooksUpdated);
			HashSet<TutorialHook> pointGameObjectHooks = SingletonBehaviour<TutorialController>.Instance.activeHooksByType.BackingDictionary().GetValueOrNull(TutorialHook.HookType.POINT_GAMEOBJECT);
			if (pointGameObjectHooks != null
				&& pointGameObjectHooks.Count > 0)
			{
				OnPointGameObjectHooksUpdated(null, pointGameObjectHooks);
			}

			// Land hooks are not replayed here; OnNavigationCameraChange, called below, replays
			// them when in city view.
			SingletonBehaviour<TutorialController>.Instance.activeHooksByType.ObserveKey(TutorialHook.HookType.HIGHLIGHT_LAND, OnHighlightLandHooksUpdated);

			SingletonBehaviour<NavigationController>.Instance.ObserveCamera(OnNavigationCameraChange);
			OnNavigationCameraChange();
		}
	}

	/// <summary>
	/// Each singleton is null-checked before unsubscribing, so disabling still runs when one of
	/// them no longer exists.
	/// </summary>
	private void OnDisable()
	{
		if (SingletonBehaviour<TutorialController>.Instance != null)
		{
			SingletonBehaviour<TutorialController>.Instance.activeHooksByType.RemoveObservationOnKey(TutorialHook.HookType.HIGHLIGHT_GAMEOBJECT, OnHighlightGameObjectHooksUpdated);
			SingletonBehaviour<TutorialController>.Instance.activeHooksByType.RemoveObservationOnKey(TutorialHook.HookType.POINT_GAMEOBJECT, OnPointGameObjectHooksUpdated);
			SingletonBehaviour<TutorialController>.Instance.activeHooksByType.RemoveObservationOnKey(TutorialHook.HookType.HIGHLIGHT_LAND, OnHighlightLandHooksUpdated);
		}

		if (SingletonBehaviour<NavigationController>.Instance != null)
		{
			SingletonBehaviour<NavigationController>.Instance.RemoveCameraObservation(OnNavigationCameraChange);
			if (SingletonBehaviour<NavigationController>.Instance.cityCameraController != null)
			{
				SingletonBehaviour<NavigationController>.Instance.cityCameraController.animatingObservable.RemoveObservation(OnCityCameraAnimating);
			}
		}
	}

	/// <summary>
	/// Returns the first UI item found for the first string hook that yields one, looked up by the
	/// hook's strParameter. tutorialHook holds the cast of the last hook visited, which is the
	/// matching hook when one is found and may be null otherwise. HashSet order is unspecified, so
	/// with several hooks the pick is not fixed.
	/// </summary>
	private TutorialUIItem GetHookUIItem(HashSet<TutorialHook> newHooks)
	{
		TutorialUIItem highlightTarget = null;
		StringTutorialHook tutorialHook = null;

		if (newHooks != null)
		{
			foreach (var hook in newHooks)
			{
				tutorialHook = hook as StringTutorialHook;
				if (tutorialHook != null)
				{
					var highlightCandidates = SingletonBehaviour<TutorialController>.Instance.GetTutorialUIItems(tutorialHook.strParameter, true);
					if (highlightCandidates != null)
					{
						// Only the first candidate of the enumerable is taken.
						foreach (var candidate in highlightCandidates)
						{
							highlightTarget = candidate;
							break;
						}
						if (highlightTarget != null)
						{
							break;
						}
					}
				}
			}
		}

		// Left unchanged when the last cast was null, so an earlier hint string is kept.
		if (tutorialHook != null)
		{
			targetHintString = tutorialHook.description;
		}

		return highlightTarget;
	}

	public void OnHighlightGameObjectHooksUpdated(HashSet<TutorialHook> oldHooks, HashSet<TutorialHook> newHooks)
	{
		TutorialUIItem highlightTarget = GetHookUIItem(newHooks);

		// Restarting the coroutine drops any pending frame-delayed update, so only the latest hook
		// set takes effect.
		if (highlightGameObjectCoroutine != null)
		{
			StopCoroutine(highlightGameObjectCoroutine);
		}
		highlightGameObjectCoroutine = StartCoroutine(SetHighlightTarget(highlightTarget, true));
	}

	public void OnPointGameObjectHooksUpdated(HashSet<TutorialHook> oldHooks, HashSet<TutorialHook> newHooks)
	{
		TutorialUIItem highlightTarget = GetHookUIItem(newHooks);

		if (pointGameObjectCoroutine != null)
		{
			StopCoroutine(pointGameObjectCoroutine);
		}
		// false means pointer and hint only, without the vignette.
		pointGameObjectCoroutine = StartCoroutine(SetHighlightTarget(highlightTarget, false));
	}

	/// <summary>
	/// Non-null targets wait until end of frame, then are applied or parked when blocked. A null
	/// target applies immediately and clears the parked game-object target, and it always uses
	/// fullHighlight so the vignette tweens out too.
	/// </summary>
	public IEnumerator SetHighlightTarget(TutorialUIItem highlightTarget, bool fullHighlight)
	{
		if (highlightTarget != null)
		{
			// This may occur when scene or window transition, extra time needed to ensure component is setup
			yield return new WaitForEndOfFrame();

			if (highlightTweenBlocked)
			{
				// animation is blocked, delay update until later
				delayedGameObjectHighlightTarget = highlightTarget;
				delayedFullHighlight = fullHighlight;
			}
			else
			{
				SetUIItemTarget(highlightTarget, fullHighlight);
			}
		}
		else
		{
			delayedGameObjectHighlightTarget = null;
			SetUIItemTarget(highlightTarget, true);
		}
	}

	/// <summary>
	/// Converts the item to a root-canvas rect and makes it the target for the pointer, optionally
	/// for the vignette, and for the hint when a hint string exists. Items off the UI layer with no
	/// parent canvas return early, leaving current targets as they are. A null item clears all
	/// three targets and tweens them out.
	/// </summary>
	public void SetUIItemTarget(TutorialUIItem highlightTarget, bool fullHighlight)
	{
		if (highlightTarget != null)
		{
			Rect targetRect;

			if (highlightTarget.gameObject.layer == UILayer)
			{
				targetRect = highlightTarget.rectTransform.GetCanvasModelRect(rootCanvas, rootCanvasTransform);
			}
			else
			{
				Canvas parentCanvas = highlightTarget.GetComponentInParent<Canvas>();
				if (parentCanvas != null)
				{
					targetRect = highlightTarget.rectTransform.GetCanvasModelRect(parentCanvas, rootCanvasTransform);
				} else {
					return;
				}
			}

			targetPointerRect = targetRect;
			forcePointDown = false;
			if (fullHighlight)
			{
				targetHighlightRect = targetRect;
				// If a tween of this kind is running the call returns early; its completion
				// handler then sees the new target and chains out and back in.
				HighlightTweenIn(targetHighlightRect.Value);
			}
			PointerTweenIn(targetPointerRect.Value);

			// With an empty hint string, targetHintRect keeps its previous value.
			if (!string.IsNullOrEmpty(targetHintString))
			{
				targetHintRect = targetRect;
				HintTweenIn(targetPointerRect.Value);
			}
		}
		else
		{
			targetHighlightRect = null;
			targetPointerRect = null;
			targetHintRect = null;

			HighlightTweenOut();
			PointerTweenOut();
			HintTweenOut();
		}
	}

	/// <summary>
	/// Only acts in city view; outside it, land hook changes are ignored until
	/// OnNavigationCameraChange replays them. The first int hook whose intParameter is a key with a
	/// non-null land controller wins. If no hook matches, or there is no CityLayoutController,
	/// highlightTarget ends null and the pointer and hint are cleared.
	/// </summary>
	public void OnHighlightLandHooksUpdated(HashSet<TutorialHook> oldHooks, HashSet<TutorialHook> newHooks)
	{
		CityLayoutLandController highlightTarget = null;
		IntTutorialHook tutorialHook = null;

		if (SingletonBehaviour<NavigationController>.Instance.inCityView)
		{

			if (newHooks != null
				&& SingletonBehaviour<CityLayoutController>.Instance != null)
			{
				foreach (var hook in newHooks)
				{
					tutorialHook = hook as IntTutorialHook;
					if (tutorialHook != null
						&& SingletonBehaviour<CityLayoutController>.Instance.cityLandControllers.TryGetValue(tutorialHook.intParameter, out highlightTarget)
						&& highlightTarget != null)
					{
						break;
					}
				}
			}

			if (highlightLandCoroutine != null)
			{
				StopCoroutine(highlightLandCoroutine);
			}
			// tutorialHook is the matched hook, or else whatever the last cast produced, which may
			// be null.
			if (tutorialHook != null)
			{
				targetHintString = tutorialHook.description;
			}
			highlightLandCoroutine = StartCoroutine(SetHighlightTarget(highlightTarget));
		}
	}

	/// <summary>
	/// Same wait, park or apply pattern as the UI-item overload, using the land delayed field.
	/// </summary>
	public IEnumerator SetHighlightTarget(CityLayoutLandController highlightTarget)
	{
		if (highlightTarget != null)
		{
			// This may occur when scene or window transition, extra time needed to ensure component is setup
			yield return new WaitForEndOfFrame();

			if (highlightTweenBlocked)
			{
				// animation is blocked, delay update until later
				delayedLandHighlightTarget = highlightTarget;
			}
			else
			{
				SetLandTarget(highlightTarget);
			}
		}
		else
		{
			delayedLandHighlightTarget = null;
			SetLandTarget(highlightTarget);
		}
	}

	/// <summary>
	/// Projects the land's context point and collider bounds through the city camera to screen
	/// pixels, takes their screen bounding box and maps it into root canvas units. Land targets
	/// never get the vignette, and the pointer is forced to point down.
	/// </summary>
	public void SetLandTarget(CityLayoutLandController highlightTarget)
	{
		if (highlightTarget != null)
		{
			Bounds colliderBounds = highlightTarget.GetComponent<Collider2D>().bounds;
			// The box starts at the context point with zero size and grows by four corners of the
			// collider bounds, two of which mix min and max on x and y.
			Bounds pointerScreenBounds = new Bounds(
				SingletonBehaviour<NavigationController>.Instance.cityCameraController.cityCamera.WorldToScreenPoint(highlightTarget.GetContextPoint()),
				Vector3.zero);
			pointerScreenBounds.Encapsulate(SingletonBehaviour<NavigationController>.Instance.cityCameraController.cityCamera.WorldToScreenPoint(colliderBounds.min));
			pointerScreenBounds.Encapsulate(SingletonBehaviour<NavigationController>.Instance.cityCameraController.cityCamera.WorldToScreenPoint(colliderBounds.max));
			pointerScreenBounds.Encapsulate(SingletonBehaviour<NavigationController>.Instance.cityCameraController.cityCamera.WorldToScreenPoint(new Vector3(colliderBounds.min.x, colliderBounds.max.y, colliderBounds.min.z)));
			pointerScreenBounds.Encapsulate(SingletonBehaviour<NavigationController>.Instance.cityCameraController.cityCamera.WorldToScreenPoint(new Vector3(colliderBounds.max.x, colliderBounds.min.y, colliderBounds.max.z)));
			// Normalises to fractions of the screen. On a 1080x1920 screen, a box from (270, 960)
			// to (540, 1440) gives x 0.25, y 0.5, width 0.25 and height 0.25.
			Rect targetRect = new Rect(pointerScreenBounds.min.x / Screen.width, pointerScreenBounds.min.y / Screen.height, (pointerScreenBounds.max.x - pointerScreenBounds.min.x) / Screen.width, (pointerScreenBounds.max.y - pointerScreenBounds.min.y) / Screen.height);
			// Rescales around the canvas centre, with y taken from the top edge and negated. On a
			// 1080x1920 canvas the example becomes x -270, y -480, width 270, height 480.
			targetRect.x = (targetRect.x - 0.5f) * rootCanvasTransform.rect.width;
			targetRect.y = (targetRect.y + targetRect.height - 0.5f) * -rootCanvasTransform.rect.height;
			targetRect.width = targetRect.width * rootCanvasTransform.rect.width;
			targetRect.height = targetRect.height * rootCanvasTransform.rect.height;

			targetPointerRect = targetRect;
			forcePointDown = true;
			PointerTweenIn(targetPointerRect.Value);

			if (!string.IsNullOrEmpty(targetHintString))
			{
				targetHintRect = targetRect;
				HintTweenIn(targetPointerRect.Value);
			}
		}
		else
		{
			targetPointerRect = null;
			targetHintRect = null;

			PointerTweenOut();
			HintTweenOut();
		}
	}

	/// <summary>
	/// In city view this subscribes to the city camera's animating flag, syncs with its current
	/// value and replays land hooks, because a land's screen position changes with the camera.
	/// Outside city view it unsubscribes.
	/// </summary>
	private void OnNavigationCameraChange()
	{
		if (SingletonBehaviour<NavigationController>.Instance.cityCameraController != null)
		{
			if (SingletonBehaviour<NavigationController>.Instance.inCityView)
			{
				// we only listen on camera set-up while in city view
				SingletonBehaviour<NavigationController>.Instance.cityCameraController.animatingObservable.Observe(OnCityCameraAnimating);
				OnCityCameraAnimating(SingletonBehaviour<NavigationController>.Instance.cityCameraController.Animating);

				// Refresh land target on camera switch to update target location in screen space
				HashSet<TutorialHook> highlightLandHooks = SingletonBehaviour<TutorialController>.Instance.activeHooksByType.BackingDictionary().GetValueOrNull(TutorialHook.HookType.HIGHLIGHT_LAND);
				if (highlightLandHooks != null
					&& highlightLandHooks.Count > 0)
				{
					OnHighlightLandHooksUpdated(null, highlightLandHooks);
				}
			}
			else
			{
				SingletonBehaviour<NavigationController>.Instance.cityCameraController.animatingObservable.RemoveObservation(OnCityCameraAnimating);
			}

		}
	}

	/// <summary>
	/// Blocks tweens while animating. On the change from blocked to not animating, it applies one
	/// parked target, with the game-object target taking precedence over land, or else clears the
	/// highlight and pointer targets. Any other call just copies the flag.
	/// </summary>
	private void OnCityCameraAnimating(bool animating)
	{
		if (highlightTweenBlocked
			&& !animating)
		{
			// camera animation finished
			highlightTweenBlocked = animating;

			if (delayedGameObjectHighlightTarget != null)
			{
				// process delay tween for game object
				SetUIItemTarget(delayedGameObjectHighlightTarget, delayedFullHighlight);
				delayedGameObjectHighlightTarget = null;
			}
			else if (delayedLandHighlightTarget != null)
			{
				// process delay tween for city land
				SetLandTarget(delayedLandHighlightTarget);
				delayedLandHighlightTarget = null;
			}
			else
			{
				// remove existing target since no delayed tween scheduled
				targetHighlightRect = null;
				targetPointerRect = null;

				HighlightTweenOut();
				PointerTweenOut();
			}
		}
		else
		{
			highlightTweenBlocked = animating;
		}
	}

	protected Rect _currentHightlightRect;

	/// <summary>
	/// Setting it pushes the vignette to global shader properties, so every tween step updates the
	/// rendered highlight; the centre is in canvas units.
	/// </summary>
	protected Rect CurrentHighlightRect
	{
		get
		{
			return _currentHightlightRect;
		}
		set
		{
			_currentHightlightRect = value;
			float radius = _currentHightlightRect.Diagonal() / 2;

			Shader.SetGlobalFloat("_TutorialVignetteInnerRadius", radius * innerRadiusPercent);
			Shader.SetGlobalFloat("_TutorialVignetteOuterRadius", radius * outerRadiusPercent);
			Shader.SetGlobalVector("_TutorialVignetteCenterPoint", _currentHightlightRect.center);
		}
	}

	/// <summary>
	/// Starts from a rect twice the canvas size, shifted back by one canvas size, so the vignette
	/// begins wide and shrinks onto the target. With a 1080x1920 canvas the start is 2160x3840 at
	/// (x-1080, y-1920). Returns early while another highlight tween runs or while the camera
	/// blocks.
	/// </summary>
	protected void HighlightTweenIn(Rect tweenTo)
	{
		if (highlightInTween != null
			|| highlightOutTween != null
			|| highlightTweenBlocked)
		{
			return;
		}

		highlightGroup.alpha = 1;
		Rect tweenStart = tweenTo;
		tweenStart.width = rootCanvasTransform.rect.width * 2f;
		tweenStart.height = rootCanvasTransform.rect.height * 2f;
		tweenStart.x -= rootCanvasTransform.rect.width;
		tweenStart.y -= rootCanvasTransform.rect.height;
		CurrentHighlightRect = tweenStart;

		// OnComplete snaps to the exact end value before the handler compares it with
		// targetHighlightRect.
		highlightInTween = DOTween.To(() => { return CurrentHighlightRect; }, (Rect newValue) => { CurrentHighlightRect = newValue; }, tweenTo, animationInDuration)
			.OnComplete(() =>
				{
					CurrentHighlightRect = tweenTo;
					OnHighlightTweenComplete();
				});
	}

	/// <summary>
	/// Grows the current rect to the same oversized rect used as the in tween's start. There is no
	/// block check here, so the vignette can leave while the camera moves.
	/// </summary>
	protected void HighlightTweenOut()
	{
		if (highlightInTween != null || highlightOutTween != null)
		{
			return;
		}

		Rect outRect = CurrentHighlightRect;
		outRect.width = rootCanvasTransform.rect.width * 2f;
		outRect.height = rootCanvasTransform.rect.height * 2f;
		outRect.x -= rootCanvasTransform.rect.width;
		outRect.y -= rootCanvasTransform.rect.height;

		highlightOutTween = DOTween.To(() => { return CurrentHighlightRect; }, (Rect newValue) => { CurrentHighlightRect = newValue; }, outRect, animationOutDuration)
			.OnComplete(() =>
				{
					CurrentHighlightRect = outRect;
					OnHighlightTweenComplete();
				});
	}

	/// <summary>
	/// After an in tween, tweens out if the target was cleared or changed meanwhile. After an out
	/// tween, tweens into the current target or hides the group, so a changed target is reached by
	/// going out and back in.
	/// </summary>
	protected void OnHighlightTweenComplete()
	{
		if (highlightInTween != null)
		{
			highlightInTween = null;

			if (!targetHighlightRect.HasValue
				|| targetHighlightRect.Value != CurrentHighlightRect)
			{
				HighlightTweenOut();
			}
		}
		else if (highlightOutTween != null)
		{
			highlightOutTween = null;

			if (targetHighlightRect.HasValue)
			{
				HighlightTweenIn(targetHighlightRect.Value);
			}
			else
			{
				highlightGroup.alpha = 0;
			}
		}
	}

	protected Rect _currentPointerRect;

	/// <summary>
	/// The setter chooses pointer side, sprite, rotation and bob direction from the target rect and
	/// restarts the looping bob tween. The pointer image height is the margin a side needs to count
	/// as fitting.
	/// </summary>
	protected Rect CurrentPointerRect
	{
		get
		{
			return _currentPointerRect;
		}
		set
		{
			_currentPointerRect = value;
			// Normalised rect centre across the canvas: centre (270, -480) on a 1080x1920 canvas
			// gives (0.75, 0.25).
			Vector2 anchorPoint = new Vector2(_currentPointerRect.center.x / rootCanvasTransform.rect.size.x + 0.5f, _currentPointerRect.center.y / rootCanvasTransform.rect.size.y + 0.5f);
			float arrowMovementRange = pointerMovementDistanceMax - pointerMovementDistanceMin;

			Vector2 pointDirection;
			Quaternion pointRotation;
			bool flipX = false;
			Vector2 tapMove;

			pointerImage.sprite = pointerPalm;

			// calculate point direction candidates
			bool pointLeftFit = _currentPointerRect.xMin > rootCanvasTransform.rect.xMin + pointerImage.rectTransform.rect.height;
			bool pointRightFit = _currentPointerRect.xMax < rootCanvasTransform.rect.xMax - pointerImage.rectTransform.rect.height;
			bool pointUpFit = _currentPointerRect.yMax < rootCanvasTransform.rect.yMax - pointerImage.rectTransform.rect.height;
			bool pointDownFit = _currentPointerRect.yMin > rootCanvasTransform.rect.yMin + pointerImage.rectTransform.rect.height;

			// Vertical pointing is preferred for a target in the top band with room above, or in
			// the bottom band with room below.
			bool specialPointDown = (anchorPoint.y > pointDownRange.x && anchorPoint.y < pointDownRange.y && pointUpFit)
				|| (anchorPoint.y > pointUpRange.x && anchorPoint.y < pointUpRange.y && pointDownFit);

			bool pointDown = forcePointDown || specialPointDown;

			// Horizontal pointing comes from the side nearer the canvas middle, so targets on the
			// right half get the hand on their left edge.
			if (!pointDown && pointLeftFit && anchorPoint.x >= 0.5f)
			{
				// point from left
				pointDirection = new Vector2(_currentPointerRect.xMin, (_currentPointerRect.yMin + _currentPointerRect.yMax) / 2f);
				pointRotation = Quaternion.Euler(0f, 0f, -90f);
				flipX = true;

				// sprites original pointing downward, which is reserved for pointing up or pointing down
				pointDirection -= new Vector2(pointerMovementDistanceMin, 0f);
				tapMove = new Vector3(-arrowMovementRange, 0f, 0f);
			}
			else if (!pointDown && pointRightFit && anchorPoint.x < 0.5f)
			{
				// point from right
				pointDirection = new Vector2(_currentPointerRect.xMax, (_currentPointerRect.yMin + _currentPointerRect.yMax) / 2f);
				pointRotation = Quaternion.Euler(0f, 0f, 90f);

				// sprites original pointing downward, which is reserved for pointing up or pointing down
				pointDirection += new Vector2(pointerMovementDistanceMin, 0f);
				tapMove = new Vector3(arrowMovementRange, 0f, 0f);
			}
			else if (rootCanvasTransform.rect.yMax - _currentPointerRect.yMax >= Mathf.Abs(rootCanvasTransform.rect.yMin - _currentPointerRect.yMin)
				|| forcePointDown)
			{
				// point down to hit the region
				pointDirection = new Vector2((_currentPointerRect.xMin + _currentPointerRect.xMax) / 2f, _currentPointerRect.yMax);
				pointRotation = Quaternion.Euler(0f, 0f, 180f);

				// sprites original pointing downward, which is reserved for pointing up or pointing down
				pointDirection += new Vector2(0f, pointerMovementDistanceMin);
				tapMove = new Vector3(0f, arrowMovementRange, 0f);
			}
			else
			{
				// point up to hit the region
				pointDirection = new Vector2((_currentPointerRect.xMin + _currentPointerRect.xMax) / 2f, _currentPointerRect.yMin);
				pointRotation = Quaternion.Euler(0f, 0f, 0f);

				// reused sprites with backside facing up
				pointDirection += new Vector2(0f, -pointerMovementDistanceMin);
				tapMove = new Vector3(0f, -arrowMovementRange, 0f);
				pointerImage.sprite = pointerBack;
			}

			// apply positions to image
			pointDirection += tapMove;

			pointerImage.rectTransform.anchoredPosition = pointDirection;
			pointerImage.rectTransform.localRotation = pointRotation;
			pointerImage.rectTransform.localScale = new Vector2(flipX ? -1 : 1, 1);
			if (pointerBobTween != null)
			{
				pointerBobTween.Kill();
				pointerBobTween = null;
			}
			pointerBobTween = pointerImage.rectTransform.DOLocalMove(-tapMove, pointerMovementDuration).SetRelative().SetEase(pointerMovementEase).SetLoops(-1, LoopType.Yoyo);
		}
	}

	/// <summary>
	/// Jumps the pointer to its new place, then fades colour alpha from 0 to 1. The fade is delayed
	/// by pointerMovementDuration minus the fade duration, which is 0 with the 0.2 and 0.2
	/// defaults.
	/// </summary>
	protected void PointerTweenIn(Rect tweenTo)
	{
		if (pointerInTween != null
			|| pointerOutTween != null)
		{
			return;
		}

		pointerGroup.alpha = 1;
		CurrentPointerRect = tweenTo;
		pointerImage.color = new Color(1, 1, 1, 0);
		pointerInTween = pointerImage.DOColor(Color.white, pointerAlphaInDuration)
			.SetEase(pointerAlphaEaseIn)
			.SetDelay(pointerMovementDuration - pointerAlphaInDuration)
			.OnComplete(OnPointerTweenComplete);
	}

	/// <summary>
	/// Fades from opaque, and the bob tween keeps running until the fade completes.
	/// </summary>
	protected void PointerTweenOut()
	{
		if (pointerInTween != null || pointerOutTween != null)
		{
			return;
		}

		pointerImage.color = Color.white;
		pointerOutTween = pointerImage.DOColor(new Color(1, 1, 1, 0), pointerAlphaOutDuration)
			.SetEase(pointerAlphaEaseOut)
			.OnComplete(OnPointerTweenComplete);
	}

	/// <summary>
	/// Uses the same chaining as the highlight; finishing an out tween also kills the bob loop
	/// before the pointer may tween in again.
	/// </summary>
	protected void OnPointerTweenComplete()
	{
		if (pointerInTween != null)
		{
			pointerInTween = null;

			if (!targetPointerRect.HasValue
				|| targetPointerRect.Value != CurrentPointerRect)
			{
				PointerTweenOut();
			}
		}
		else if (pointerOutTween != null)
		{
			if (pointerBobTween != null)
			{
				pointerBobTween.Kill();
				pointerBobTween = null;
			}
			pointerOutTween = null;

			if (targetPointerRect.HasValue)
			{
				PointerTweenIn(targetPointerRect.Value);
			}
			else
			{
				pointerGroup.alpha = 0;
			}
		}
	}

	protected Rect _currentTextRect;

	/// <summary>
	/// The setter stores the rect and decides hintUseTop from _currentPointerRect. PointerTweenIn
	/// sets that rect just before HintTweenIn in both target setters, unless a pointer tween was
	/// already running.
	/// </summary>
	protected Rect CurrentHintRect
	{
		get
		{
			return _currentTextRect;
		}
		set
		{
			_currentTextRect = value;

			// calculate anchor position
			Vector2 anchorPoint = new Vector2(_currentPointerRect.center.x / rootCanvasTransform.rect.size.x + 0.5f, _currentPointerRect.center.y / rootCanvasTransform.rect.size.y + 0.5f);

			// calcualte rect that includes both pointer and hint rect
			Rect hintAndPointer = new Rect(_currentTextRect);
			// Pads by half the pointer height on each side, so the hand next to the target counts
			// toward overlap.
			hintAndPointer.xMax += pointerImage.rectTransform.rect.height / 2;
			hintAndPointer.xMin -= pointerImage.rectTransform.rect.height / 2;
			hintAndPointer.yMax += pointerImage.rectTransform.rect.height / 2;
			hintAndPointer.yMin -= pointerImage.rectTransform.rect.height / 2;

			// use top container when hint and pointer rect does not overlap with top container rect and either:
			//  - anchor is within top position range
			//  - hint and pointer rect overlaps with bottom container rect
			hintUseTop = !hintAndPointer.Overlaps(topHintRect)
							&& ((anchorPoint.y > pointUpRange.x && anchorPoint.y < pointUpRange.y)
								|| hintAndPointer.Overlaps(bottomHintRect));
		}
	}

	/// <summary>
	/// Picks the container from hintUseTop, writes the hint text, and scales the container from
	/// zero to one with the same delay scheme as the pointer fade.
	/// </summary>
	protected void HintTweenIn(Rect tweenTo)
	{
		if (hintInTween != null
			|| hintOutTween != null)
		{
			return;
		}

		// change rect and apply current value
		CurrentHintRect = tweenTo;

		// apply only from top rect or bottom rect
		CanvasGroup group = hintUseTop ? topHintGroup : bottomHintGroup;
		RectTransform container = hintUseTop ? topHintContainer : bottomHintContainer;
		TextMeshProUGUI text = hintUseTop ? topHintText : bottomHintText;

		group.alpha = 1;
		text.text = targetHintString;
		container.localScale = Vector2.zero;
		hintInTween = container.DOScale(Vector3.one, hintAnimationInDuration).SetEase(hintAnimationInEase)
			.SetDelay(pointerMovementDuration - hintAnimationInDuration)
			.OnComplete(OnHintTweenComplete);
	}

	/// <summary>
	/// Uses the current hintUseTop, so the container shrunk is the one chosen by the last
	/// CurrentHintRect assignment.
	/// </summary>
	protected void HintTweenOut()
	{
		if (hintInTween != null
			|| hintOutTween != null)
		{
			return;
		}

		// apply only from top rect or bottom rect
		RectTransform container = hintUseTop ? topHintContainer : bottomHintContainer;

		hintOutTween = container.DOScale(Vector3.zero, hintAnimationOutDuration).SetEase(hintAnimationOutEase)
			.OnComplete(OnHintTweenComplete);
	}

	/// <summary>
	/// Uses the same chaining as the highlight; when fully out, both groups are hidden because
	/// either container may have been used.
	/// </summary>
	protected void OnHintTweenComplete()
	{
		if (hintInTween != null)
		{
			hintInTween = null;

			if (!targetHintRect.HasValue
				|| targetHintRect.Value != CurrentHintRect)
			{
				HintTweenOut();
			}
		}
		else if (hintOutTween != null)
		{
			hintOutTween = null;

			if (targetHintRect.HasValue)
			{
				HintTweenIn(targetHintRect.Value);
			}
			else
			{
				topHintGroup.alpha = 0;
				bottomHintGroup.alpha = 0;
			}
		}
	}
}
