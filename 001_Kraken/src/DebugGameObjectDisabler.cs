/*
 * Deactivates its own GameObject as soon as the component wakes.
 */
using UnityEngine;

public class DebugGameObjectDisabler : MonoBehaviour {
    void Awake() {
        this.gameObject.SetActive(false);
    }
}
