/*
 * Moves a group of renderers' sorting orders together, keeping each one's offset from the main
 * renderer.
 */
using UnityEngine;
public class LayeredRendererGroup : MonoBehaviour {
	public Renderer mainRenderer;
	public Renderer[] renderers;
	public int sortingOrder {
		get { return mainRenderer.sortingOrder; }
		set {
			// Raising main from 5 to 10 gives delta 5, so 6 becomes 11.
			int delta = value - mainRenderer.sortingOrder;
			mainRenderer.sortingOrder = value;
			foreach (Renderer r in renderers) {
				r.sortingOrder += delta;
			}
		}
	}
}
