/*
 * Spins target about its local Z axis in response to horizontal drags and the mouse wheel.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class PanRotateBehaviour : MonoBehaviour, IDragHandler
{
    public Transform target;
    public float panSpeed = 0.1f;
    public float scrollSpeed = 20f;

    public void OnDrag(PointerEventData eventData)
    {
        float horizontal = eventData.delta.x * panSpeed;
        // Post-multiplying rotates about the target's own axis; a 50-pixel drag at panSpeed 0.1
        // turns it 5 degrees.
        target.localRotation *= Quaternion.Euler(Vector3.forward * horizontal);
    }

    void Update()
    {
        float scroll = Input.GetAxis("Mouse ScrollWheel") * scrollSpeed;
        target.localRotation *= Quaternion.Euler(Vector3.forward * scroll);
    }
}
