/*
 * Shows a loading spinner while polling or spawning is flagged and the realm view is active,
 * optionally after a one-time delay; its rotation animation plays only while the object is
 * enabled.
 */
using UnityEngine;
using JALMELIO.UI;

using JALMELIO;

public class RealmLoadingIndicatorController : AbstractViewController {

	public Animation rotation;

	public float delay { get; set; }

	bool _isPolling;
	public bool isPolling {
		get { return _isPolling; }
		set {
			if (value != _isPolling) {
				_isPolling = value;
				UpdateState();
			}
		}
	}

	bool _isSpawning;
	public bool IsSpawning {
		get { return _isSpawning; }
		set {
			if (value != _isSpawning) {
				_isSpawning = value;
				UpdateState();
			}
		}
	}

	/// <summary>
	/// Runs only when a flag actually changes. It activates when either flag is set in realm view
	/// and the object is hidden, and it hides and cancels any pending delayed activation when both
	/// flags are clear or the view has left the realm.
	/// </summary>
	void UpdateState() {
		NavigationController nav = SingletonBehaviour<NavigationController>.Instance;
		if ((_isPolling || _isSpawning) && nav.inRealmView && !gameObject.activeSelf) {
			if (delay > 0) {
				Invoke("ActivateWithDelay", delay);
			} else {
				gameObject.SetActive(true);
			}
		} else if (!_isPolling && !_isSpawning || !nav.inRealmView) {
			gameObject.SetActive(false);
			CancelInvoke("ActivateWithDelay");
		}
	}

	/// <summary>
	/// The delay is used once: it is reset to zero after firing, so later activations are
	/// immediate.
	/// </summary>
	void ActivateWithDelay() {
		if (delay > 0) {
			gameObject.SetActive(true);
			delay = 0;
		}
	}

	override protected void OnEnable() {
		base.OnEnable();

		if (!rotation.isPlaying) {
			rotation.Play();
		}
	}

	override protected void OnDisable() {
		base.OnDisable();

		if (rotation.isPlaying) {
			rotation.Stop();
		}
	}
}
