/*
 * Rotates this object each frame and gives it a random grey colour in Awake.
 */
using UnityEngine;

public class TestCubeRotator : MonoBehaviour
{
    public float speed = 20;

    Transform cubeTransform;

    void Awake()
    {
        cubeTransform = GetComponent<Transform>();

        // randomize the color
        float rndColor = Random.Range(0.0f, 1.0f);
        // Equal R, G and B make a grey. Reading .material gives this renderer its own material
        // copy.
        GetComponent<Renderer>().material.color = new Color(rndColor, rndColor, rndColor);
    }

    void Update()
    {
        // These are degrees for this frame; at speed 20 and 60 fps, about 0.33.
        float distance = Time.deltaTime * speed;

        cubeTransform.Rotate(new Vector3(distance, -distance, -distance));
    }
}
