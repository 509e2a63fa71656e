using UnityEngine;

//Used for ambient props
public class RealmPropController : BasePoolableObject
{
    // The element's sprite is put onto the SpriteRenderer
    public SpriteRenderer spriteRenderer;
    // To keep all props on the same rotation as the camera, we enforce a rotation based on the camera angle
    public Transform propTransform;

    /// <summary>
    /// Props and decals share Setup and differ only in how the sorting order is derived.
    /// </summary>
    public void SetupProp(RealmLayoutElement[] elements, int i, Quaternion cameraAngle)
    {
        spriteRenderer.sortingOrder = RealmHelper.GetPropSortingOrder(elements, i);

        Setup(elements, i, cameraAngle);
    }

    public void SetupDecal(RealmLayoutElement[] elements, int i, Quaternion cameraAngle)
    {
        spriteRenderer.sortingOrder = RealmHelper.GetDecalSortingOrder(elements, i);

        Setup(elements, i, cameraAngle);
    }

    /// <summary>
    /// An element's own rotation replaces the camera angle; with no rotation the prop is turned to
    /// face the camera.
    /// </summary>
    public void Setup(RealmLayoutElement[] elements, int i, Quaternion cameraAngle)
    {
        if (elements[i].HasScale)
        {
            propTransform.localScale = new Vector3(elements[i].scale, elements[i].scale, elements[i].scale);
        }
        else
        {
            propTransform.localScale = Vector3.one;
        }

        if (elements[i].HasRotation)
        {
            propTransform.localRotation = Quaternion.Euler(0, 0, elements[i].rotation);
        }
        else
        {
            propTransform.localRotation = cameraAngle;
        }

        spriteRenderer.sprite = elements[i].sprite;
        spriteRenderer.enabled = true;
    }

    /// <returns>If this game object is being destroyed (release to the pool) or reused</returns>
    public override bool Destroy()
    {
        // Clearing the sprite stops a pooled object from showing stale art before its next Setup.
        spriteRenderer.sprite = null;
        spriteRenderer.enabled = false;

        return base.Destroy();
    }

    public void SetVisible(bool visible)
    {
        spriteRenderer.enabled = visible;
    }
}
