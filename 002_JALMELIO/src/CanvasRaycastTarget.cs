/*
 * A Graphic that draws nothing, since its mesh is cleared, but still takes raycasts.
 */
using UnityEngine;
using UnityEngine.UI;

public class CanvasRaycastTarget : Graphic
{
    public override bool Raycast(Vector2 sp, Camera eventCamera)
    {
        return base.Raycast(sp, eventCamera);
    }

    protected override void OnPopulateMesh(Mesh toFill)
    {
        toFill.Clear();
    }
}
