/*
 * Moves cameraTransform along the world axes while the assigned keys are held. Opposite keys
 * cancel out.
 */
using UnityEngine;

public class WorldCanvasTestCameraController : MonoBehaviour {
    public Transform cameraTransform;
    public float unitsPerSecond;
    public KeyCode left;
    public KeyCode right;
    public KeyCode forward;
    public KeyCode back;
    void Update () {
	    // At 5 units per second and a 0.02 s frame, a held key moves 0.1 units.
	    float dT = Time.deltaTime * unitsPerSecond;
        if (Input.GetKey(left)) cameraTransform.position += Vector3.left * dT;
        if (Input.GetKey(right)) cameraTransform.position += Vector3.right * dT;
        if (Input.GetKey(forward)) cameraTransform.position += Vector3.forward * dT;
        if (Input.GetKey(back)) cameraTransform.position += Vector3.back * dT;
	}
}
