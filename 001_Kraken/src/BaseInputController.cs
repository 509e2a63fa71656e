/*
 * Turns mouse, two-finger touch and Escape key input into gesture callbacks that subclasses
 * override. Each frame, Update passes input through the handler list in order: pinch, then touch,
 * then escape. Each handler reports whether it consumed input, and that flag is passed on to the
 * handlers after it, so a two-finger frame suppresses tap and swipe detection. Handlers keep their
 * own gesture state between frames and call the protected On... methods. A press that begins over
 * a 2D collider hit through the UI camera does not start a gesture.
 */
using System.Collections.Generic;
using UnityEngine;

public class BaseInputController : MonoBehaviour
{
	protected interface IInputHandler
	{
		bool ProcessInput(BaseInputController inputController, bool inputConsumed, bool inputBlocked);
	}

	protected class TouchHandler : IInputHandler
	{
		/// <summary>
		/// The threshold scales with screen width. On a 1080-pixel-wide screen, moving 10.8 pixels
		/// or more from the press point turns the press into a swipe.
		/// </summary>
		public static float MAX_TAP_TRANSLATION { get { return 0.01f * Screen.width; } }
		/// <summary>
		/// In seconds. A release 0.3 s or more after the press produces no tap.
		/// </summary>
		public static float MAX_TAP_DURATION { get { return 0.3f; } }
			
		/// <summary>
		/// True while a press that started off any UI collider is being tracked.
		/// </summary>
		private bool hasMouseDown;
		private Vector3 lastMousePosition;
		private Vector3 lastMouseDownPosition;
		private float lastMouseDownTime;
		private bool isSwipe;
		/// <summary>
		/// Returns true while a press is tracked, so later handlers see input consumed. On the
		/// release frame hasMouseDown is already cleared, so it returns false.
		/// </summary>
		public bool ProcessInput(BaseInputController inputController, bool inputConsumed, bool inputBlocked)
		{
			var mousePosition = Input.mousePosition;
			bool consumeTouch = false;
			if (!inputConsumed && !inputBlocked)
			{
				if (Input.GetMouseButtonDown(0))
				{
					// Reset first, so a press landing on a UI collider leaves no gesture tracked.
					hasMouseDown = false;
					var inputHit = inputController.GetUiHitCollider2D(mousePosition);
					if (inputHit == null)
					{
						hasMouseDown = true;
						isSwipe = false;
						lastMousePosition = mousePosition;
						lastMouseDownPosition = mousePosition;
						lastMouseDownTime = Time.time;
						inputController.OnTouchDown(mousePosition);
					}
				}
				if (hasMouseDown)
				{
					if (!isSwipe)
					{
						// Once a press becomes a swipe it stays one until release, even if the
						// pointer returns near the start point.
						if ((mousePosition - lastMouseDownPosition).magnitude >= MAX_TAP_TRANSLATION)
						{
							isSwipe = true;
						}
					}
					if (Input.GetMouseButtonUp(0))
					{
						hasMouseDown = false;
						if (!isSwipe)
						{
							// A tap is reported at the press position, not the release position.
							if (Time.time - lastMouseDownTime < MAX_TAP_DURATION)
							{
								inputController.OnTap(lastMouseDownPosition);
							}
						}
						else
						{
							inputController.OnSwipeRelease(mousePosition);
						}
					}
					else if (Input.GetMouseButton(0) && isSwipe)
					{
						// Reports only this frame's movement: from last frame's position to the
						// current one.
						inputController.OnSwipe(lastMousePosition, mousePosition);
					}
					lastMousePosition = mousePosition;
				}
				consumeTouch = hasMouseDown;
			}
			else if (hasMouseDown && isSwipe)
			{
				hasMouseDown = false;
				inputController.OnSwipeRelease(mousePosition);
				lastMousePosition = mousePosition;
			}
			return consumeTouch;
		}
	}

	protected class PinchHandler : IInputHandler
	{
		bool isPinch;
		private Vector2 lastTouchDelta;
		
		public bool ProcessInput(BaseInputController inputController, bool inputConsumed, bool inputBlocked)
		{
			bool consumeTouch = false;
			// Runs only while exactly two touches exist. A third finger, or lifting one, ends the
			// pinch.
			if (!inputConsumed && !inputBlocked && Input.touchCount == 2)
			{
				var touch0 = Input.GetTouch(0);
				var touch1 = Input.GetTouch(1);
				Vector2 touchDelta = touch1.position - touch0.position;

				if (!isPinch)
				{
					var inputHit0 = inputController.GetUiHitCollider2D(touch0.position);
					var inputHit1 = inputController.GetUiHitCollider2D(touch1.position);
					// Both fingers must miss UI colliders for a pinch to begin. The frame still
					// reports consumed either way, which keeps TouchHandler out of two-finger
					// frames.
					if (inputHit0 == null && inputHit1 == null)
					{
						isPinch = true;
						inputController.OnPinchBegin(touchDelta);
					}
				}
				else
				{
					// Recovers last frame's separation by undoing this frame's finger motion.
					// Example: touches at (0,0) and (100,0), where the second touch moved +10 in
					// x, give from (90,0) to (100,0).
					Vector2 fromDelta = touchDelta + (touch0.deltaPosition - touch1.deltaPosition);
					inputController.OnPinch(fromDelta, touchDelta);
				}
				// Kept so the release callback can report the separation after the touches are
				// gone.
				lastTouchDelta = touchDelta;
				consumeTouch = true;
			}
			else if (isPinch)
			{
				isPinch = false;
				inputController.OnPinchRelease(lastTouchDelta);
			}
			return consumeTouch;
		}
	}

	protected class EscapeHandler : IInputHandler
	{
		public bool ProcessInput(BaseInputController inputController, bool inputConsumed, bool inputBlocked)
		{
			bool consume = false;
			// Escape fires even when input was consumed or blocked. The blocked flag is handed to
			// OnBack instead.
			if (Input.GetKeyDown(KeyCode.Escape))
			{
				inputController.OnBack(inputBlocked);
				consume = true;
			}
			return consume;
		}
	}

	public Camera uiCamera;
         
	/// <summary>
	/// When true, the touch and pinch handlers ignore input and end any active swipe or pinch.
	/// Escape still fires.
	/// </summary>
	protected bool inputBlocked;

	public virtual Camera UICamera
	{
		get
		{
			return uiCamera;
		}
		protected set
		{
			uiCamera = value;
		}
	}

	/// <summary>
	/// Order matters: pinch runs first so its consumption blocks touch handling in the same frame.
	/// </summary>
	protected List<IInputHandler> inputHandlers = new List<IInputHandler>()
        {
        	new PinchHandler(),
        	new TouchHandler(),
        	new EscapeHandler()
        };

	private void Awake()
	{
		OnAwake();
	}
	
	protected virtual void OnAwake()
	{
	}
	
	public virtual void Update()
	{
		bool consumed = false;
		foreach (var handler in inputHandlers)
		{
			// The OR means that once any handler consumes input, every later handler receives
			// true.
			consumed |= handler.ProcessInput(this, consumed, inputBlocked);
		}
	}

	protected virtual void OnPinchBegin(Vector3 initialTouchDelta)
	{
	}

	protected virtual void OnPinch(Vector3 fromTouchDelta, Vector3 toTouchDelta)
	{
	}

	protected virtual void OnPinchRelease(Vector3 finalTouchDelta)
	{
	}

	protected virtual void OnTouchDown(Vector3 downPosition)
	{
	}

	protected virtual void OnTap(Vector3 downPosition)
	{
	}

	protected virtual void OnSwipe(Vector3 fromPosition, Vector3 toPosition)
	{
	}

	protected virtual void OnSwipeRelease(Vector3 finalPosition)
	{
	}

	protected virtual void OnBack(bool inputBlocked)
	{
	}

	protected Collider2D GetUiHitCollider2D(Vector3 inputPosition)
	{
		// A null collider means nothing was hit, which the handlers read as "not over UI".
		var ray = UICamera.ScreenPointToRay(inputPosition);
		return Physics2D.Raycast(ray.origin, ray.direction).collider;
	}
}
