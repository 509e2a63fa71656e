/*
 * On Awake, fits as many whole grid cells across the rect's width as leave at least
 * minPaddingPercent of it free, then spreads the leftover width evenly over the GridLayoutGroup's
 * horizontal spacing and left and right padding.
 */
using UnityEngine;
using UnityEngine.UI;

public class GridResizer : MonoBehaviour {
	public float minPaddingPercent = .1f;

	public void Awake() {
		this.tryScaleGrid();
	}

	public void tryScaleGrid() {
		var gridLayout = this.gameObject.GetComponent<GridLayoutGroup>();
		if (gridLayout != null) {
			var rectTransform = this.transform as RectTransform;
			if (rectTransform != null) {
				var corners = new Vector3[4];
				var cellWidth = gridLayout.cellSize.x;
				rectTransform.GetLocalCorners(corners);
				var rectMinX = corners[0].x;
				foreach (var corner in corners) {
					if (corner.x < rectMinX) {
						rectMinX = corner.x;
					}
				}
				var rectWidth = 0f;
				foreach (var corner in corners) {
					if (corner.x - rectMinX > rectWidth) {
						rectWidth = corner.x - rectMinX;
					}
				}

				//columns... need to pad this out to 10%
				var gridColumns = Mathf.Floor(rectWidth / cellWidth * (1 - minPaddingPercent));
				// For example, width 500, cell 100, padding .1: floor(4.5) gives 4 columns using
				// 400, so the 100 left over splits into 5 gaps of 20.
				var gridWidth = gridColumns * cellWidth;
				var remainingWidth = rectWidth - gridWidth;

				//spread the columns with the same padding
				var padding = remainingWidth / (gridColumns + 1);
				var spacing = gridLayout.spacing;
				spacing.x = padding;
				gridLayout.spacing = spacing;
				gridLayout.padding.left = (int)padding;
				gridLayout.padding.right = (int)padding;
			}
		}
	}
}
