/*
 * Dragged item; its DropType and Drop results match an acceptor's AcceptsType and OnDrop inputs.
 */
using UnityEngine;

public interface IDragonDroppable
{
    IDragonDroppable Drag(Vector3 originalPosition, Vector2 mousePosition);
    void UpdatePosition(Vector2 position);
    void Release();
    System.Type DropType();
    object Drop();
}
