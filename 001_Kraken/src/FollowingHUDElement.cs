/*
 * Keeps one HUD client positioned over a world target. Update projects the target through the
 * camera into canvas space and stores the resulting depth. It then anchors the client at that
 * point, given as a fraction of the canvas pixel rect with zero offset, and scales it. The
 * comparer sorts by that stored depth in descending order. The controller feeds the sorted index
 * to OrderInHierarchy, so larger depths get lower sibling indices, and later siblings draw over
 * earlier ones in Unity UI.
 */
using System.Collections.Generic;
using UnityEngine;
using JALMELIO.Extension;

public class FollowingHUDElement {
    private IFollowingHUDClient client;
    private Transform targetTransform;
    /// <summary>
    /// Written only by Update, so it stays 0 until the first Update.
    /// </summary>
    private float depth;

    public FollowingHUDElement(IFollowingHUDClient client, Transform targetTransform) {
        this.client = client;
        this.targetTransform = targetTransform;
    }

    public float Depth {
        get { return depth; }
    }

    public IFollowingHUDClient Client {
        get { return client; }
    }

    public Transform TargetTransform {
        get { return targetTransform; }
    }

    public void Update(Camera camera, Canvas canvas, float hudScale) {
        // Calculate Position
        Vector3 screenPosition;
        Vector2 localScale;
        
        targetTransform.CalculateScreenSpaceCameraCanvasValues(
            camera, canvas, out screenPosition, out localScale, 
            out depth
        );

        // Set Position
        RectTransform clientTransform = client.FollowTransform;
        clientTransform.anchoredPosition = Vector2.zero;

        float pixelRectWidth = canvas.pixelRect.width;
        float pixelRectHeight = canvas.pixelRect.height;

		// Setting min and max anchors equal pins the client to one point, so a screen point of
		// (960, 540) on a 1920×1080 canvas gives (0.5, 0.5).
		clientTransform.anchorMax = clientTransform.anchorMin = 
			new Vector2(screenPosition.x / pixelRectWidth, screenPosition.y / pixelRectHeight);

        // Set Scale
        localScale *= clientTransform.rect.width / Screen.width;

        // MinimumScale sets a lower limit on the scale: 0.2 with a minimum of 0.5 becomes 0.5,
        // then it is multiplied by hudScale.
        if (client.ScalesWithDepth) {
			float scaleX = Mathf.Max(localScale.x, client.MinimumScale);
			float scaleY = Mathf.Max(localScale.y, client.MinimumScale);

            clientTransform.localScale = new Vector3(scaleX*hudScale, scaleY*hudScale, 1);
        } else {
            clientTransform.localScale = new Vector3(hudScale, hudScale, 1);
        }
    }

    // We can only sort items in the hierarchy if they are on the same IFollowingHUDClientController.
    public void OrderInHierarchy(int index) {
        RectTransform clientTransform = client.FollowTransform;
        clientTransform.SetSiblingIndex(index);
    }
}

class FollowingHUDElementComparer : IComparer<FollowingHUDElement> {
    public int Compare(FollowingHUDElement x, FollowingHUDElement y) {
        // The arguments are compared in reverse for descending order, so depths 3 and 7 sort with
        // 7 first.
        return y.Depth.CompareTo(x.Depth);
    }
}
