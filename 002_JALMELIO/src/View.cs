/*
 * Base for screens on the ViewStack. While a view is on top, an Escape key-up (the Android back
 * button) runs its back callback if it has one, or else pops the view, or quits the app when it is
 * the only view.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Views are meant to be loaded onto the ViewStack
/// </summary>
public class View : InjectionBehaviour {
	public delegate void BackButtonCallback();
	
	private bool _isOpaque = true;
	public virtual bool isOpaque {
		get { return _isOpaque; }
	}
	
	public virtual BackButtonCallback getBackButtonCallback(){
		return null;
	}
	
	private void OnGUI() {
		// Android back button
		Event e = Event.current;
		if (e.type == EventType.KeyUp && e.keyCode == KeyCode.Escape && ViewStack.instance.topView == this) {
			if (getBackButtonCallback() != null) {
				getBackButtonCallback()();
			} else {
				if (ViewStack.instance.Count > 1) {
					ViewStack.instance.pop();
				} else {
					Application.Quit();
				}
			}
		}
	}
}
