/*
 * Spins a sprite about the Z axis at 10 degrees per second. Setup sets the tint and which way it
 * turns, and Awake starts it red and clockwise.
 */
using UnityEngine;

public class DragonBreathIndicator : MonoBehaviour {

    SpriteRenderer spriteRenderer;

    float direction = -10;

    void Awake() {
        spriteRenderer = GetComponent<SpriteRenderer>();
        Setup(Color.red, true);
    }

    public void Setup(Color color, bool clockwise ) {
        spriteRenderer.color = color;
        direction = clockwise ? -10 : 10;
    }

    // Update is called once per frame
    void Update () {	
        transform.Rotate(Vector3.forward, direction * Time.deltaTime);
    }

}
