/*
 * Spawns pairs of border walls from a prefab, one at xPosLeft and one at xPosRight on each of
 * numberOfBorderWalls rows spaced by yOffset, parented under this object and sorted relative to
 * it.
 */
using UnityEngine;

public class BorderWallsController : MonoBehaviour
{
    public GameObject borderWallPrefab;
    public int numberOfBorderWalls;

    public float xPosLeft;
    public float xPosRight;
    public float yPos;
    public float yOffset;

    public void SetupBorderWalls()
    {
        int baseSortingOrder = KrakenUtility.BuildingTransformToSortingOrder(gameObject.transform);

        for (int i = 0; i < numberOfBorderWalls; i++)
        {
            // Row i sits at yPos + yOffset * i. With yPos 1, yOffset 2 and i = 2, both walls go to
            // y = 5 and get the suffix 3.
            InstantiateBorderWall(
                new Vector3(xPosLeft, yPos + (yOffset * i), 0.0f),
                "BorderWall_left_" + (i + 1),
                baseSortingOrder);
            InstantiateBorderWall(
                new Vector3(xPosRight, yPos + (yOffset * i), 0.0f),
                "BorderWall_right_" + (i + 1),
                baseSortingOrder);
        }
    }

    private void InstantiateBorderWall(Vector3 position, string name, int sortingOrder)
    {
        var borderWall = Instantiate(borderWallPrefab, position, Quaternion.identity);
        borderWall.name = name;
        borderWall.transform.SetParent(this.transform, false);
        var spriteRenderer = borderWall.GetComponentInChildren<SpriteRenderer>();
        // Adds the base order to the prefab's own renderer order, so walls keep their internal
        // offset but sort with this object.
        spriteRenderer.sortingOrder += sortingOrder;
    }
}
