/*
 * Stores a 2D position with its signed length along a direction, so positions can be ordered along
 * that direction; Update copies both values from another instance.
 */
using UnityEngine;

public class CharacterPositionInfo
{
    public Vector2 position;
    public float projection;

    public CharacterPositionInfo(Vector2 pos, Vector2 dir)
    {
        position = pos;

        Vector2 projected = Vector3.Project(pos, dir);
        // Project gives a vector parallel to dir, so matching signs on both axes means it points
        // along dir; for example pos (-1,0) with dir (1,0) projects to (-1,0), and the length
        // becomes -1.
        if (Mathf.Sign(dir.x) == Mathf.Sign(projected.x) && Mathf.Sign(dir.y) == Mathf.Sign(projected.y))
        {
            projection = projected.magnitude;
        }
        else
        {
            projection = -projected.magnitude;
        }
    }

    public void Update(CharacterPositionInfo newVal)
    {
        position = newVal.position;
        projection = newVal.projection;
    }
}
