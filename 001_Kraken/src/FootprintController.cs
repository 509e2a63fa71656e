/*
 * Lays footprint sprites along a march's straight path from its source, showing only a window from
 * slightly behind the march's current position to slightly ahead of it, capped at the destination.
 * Setup must run first: it stores the march, places and rotates this transform, and picks the
 * first footprint distance. Each frame Update moves footprints that fall behind the window into
 * the reusables container as inactive objects, then fills the front of the window, reusing those
 * objects before creating new ones.
 */
using UnityEngine;

public class FootprintController : MonoBehaviour
{
    /// <summary>
    /// Spacing between footprints, and how far the window reaches ahead of and behind the march's
    /// current position, in local units along the path.
    /// </summary>
    public static float FOOTPRINT_UNIT_LENGTH = 0.384f;
    public static float FOOTPRINT_FRONT_LENGTH = 2.0f;
    public static float FOOTPRINT_BACK_LENGTH = 1.6f;

    public Sprite footprint;
    public Transform components;
    public Transform reusables;

    private float maxDistance;
    private float headDistance;
    private March march;

    /// <summary>
    /// How far the march has moved from its source, since Setup puts this transform at the source
    /// position.
    /// </summary>
    private float distance
    {
        get
        {
            return (march.CurrentPosition - (Vector2)transform.localPosition).magnitude;
        }

    }

    public void Setup(March march)
    {
        this.march = march;
        transform.localPosition = march.SourcePosition;
        maxDistance = (march.DestinationPosition - march.SourcePosition).magnitude;

        Vector2 direction = march.direction;
        float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
        // Turns the local x-axis along the march direction, so footprints placed at (headDistance,
        // 0, 0) lie on the path.
        transform.rotation = Quaternion.Euler(0f, 0f, angle);

        // Starts footprints just behind the current position instead of at the source, so a march
        // that is already far along does not lay its whole trail at once; for example distance 5
        // gives a first footprint at 3.4.
        headDistance = Mathf.Max(0, distance - FOOTPRINT_BACK_LENGTH);

    }

    private void Update()
    {
        foreach (Transform component in components)
        {
            if (component.localPosition.magnitude < distance - FOOTPRINT_BACK_LENGTH)
            {
                component.SetParent(reusables);
                component.gameObject.SetActive(false);
            }
        }
        // Keeps adding footprints every 0.384 until the next one would pass either the window
        // front or the path end; with distance 3 the window ends at 5, unless maxDistance is
        // smaller.
        while (headDistance <= Mathf.Min(distance + FOOTPRINT_FRONT_LENGTH, maxDistance))
        {
            GameObject obj = null;
            if (reusables.childCount > 0)
            {
                obj = reusables.GetChild(0).gameObject;
                obj.SetActive(true);

            }
            else
            {
                obj = new GameObject();
                SpriteRenderer sr = obj.AddComponent<SpriteRenderer>();
                sr.sprite = footprint;
                sr.color = new Color(1f, 1f, 1f, 200f / 255f);
                // Draws one sorting step above the terrain layer, so footprints show on top of the
                // ground.
                sr.sortingOrder = RealmHelper.GetTerrainSortingOrder(RealmMapBiome.Unknown) + 1;
            }
            obj.transform.SetParent(components);
            obj.transform.localPosition = new Vector3(headDistance, 0f, 0f);
            obj.transform.localScale = new Vector3(0.3f, 0.3f, 1f);
            obj.transform.localRotation = Quaternion.Euler(0, 0, 0);

            headDistance += FOOTPRINT_UNIT_LENGTH;
        }
    }
}
