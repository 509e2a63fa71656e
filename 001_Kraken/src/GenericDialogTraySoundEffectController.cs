/*
 * Plays tray collapse, highlight and expand sounds when the sibling DialogTrayStateController
 * reports a state change. It subscribes in Start and unsubscribes in OnDestroy.
 */
using UnityEngine;
using UnityEngine.EventSystems;

[RequireComponent(typeof(DialogTrayStateController))]
public class GenericDialogTraySoundEffectController : MonoBehaviour {
	private DialogTrayStateController trayController;

	private void Start() {
		trayController = GetComponent<DialogTrayStateController>();
		trayController.OnStateChanged += OnStateChangedEvent;
	}

	/// <summary>
	/// Unsubscribes so the tray controller holds no handler of a destroyed component.
	/// </summary>
	private void OnDestroy() {
		if (trayController != null) {
			trayController.OnStateChanged -= OnStateChangedEvent;
		}
	}

	private void OnStateChangedEvent(DialogTrayStateController.State? lastState, DialogTrayStateController.State newState) {
		// Only a first report (lastState null) straight into HIDDEN is silent; every other change
		// into HIDDEN, HIGHLIGHT or VISIBLE plays its sound.
		if (lastState != null || newState != DialogTrayStateController.State.HIDDEN) {
			// If we are going to minimized from created minimized due to user preference, don't play ANY event
			switch (newState) {
			case DialogTrayStateController.State.HIDDEN:
				AudioController.Instance.PlayInterfaceGenericTrayCollapse();
				break;
			case DialogTrayStateController.State.HIGHLIGHT:
				AudioController.Instance.PlayInterfaceGenericTrayHighlight();
				break;
			case DialogTrayStateController.State.VISIBLE:
				AudioController.Instance.PlayInterfaceGenericTrayExpand();
				break;
		}
		}
	}
}
