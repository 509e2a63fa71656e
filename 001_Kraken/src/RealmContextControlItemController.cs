/*
 * Base for the rows of the realm context panel: Awake records the full layout height through
 * overridable hooks, Setup stores the parent and by default hides the row, and
 * GetAdjustedHeightDiff reports the height a hidden row frees.
 */
using UnityEngine;
using UnityEngine.UI;

public class RealmContextControlItemController : MonoBehaviour {
	public float FullHeight { get; private set; }
	protected RealmContextControlController parent { get; private set; }

	private void Awake() {
		OnAwake();
	}

	protected virtual void OnAwake() {
		LayoutElement layoutElement = GetComponent<LayoutElement>();
		InitHeight(layoutElement);
	}
	
	protected virtual void InitHeight(LayoutElement layoutElement) {
		if (layoutElement != null) {
			// A positive preferredHeight wins, otherwise minHeight, e.g. preferred -1 and min 60
			// gives 60; with no LayoutElement FullHeight stays 0.
			FullHeight = layoutElement.preferredHeight > 0f ? layoutElement.preferredHeight : layoutElement.minHeight;
		}
	}
	
	protected void InternalSetup(RealmContextControlController parent) {
		this.parent = parent;
	}

	public virtual void Setup(RealmContextControlController parent) {
		InternalSetup(parent);
		this.gameObject.SetActive(false);
	}

	public virtual float GetAdjustedHeightDiff() {
		if (gameObject.activeSelf) {
			return 0f;
		}
		return FullHeight;
	}
}
