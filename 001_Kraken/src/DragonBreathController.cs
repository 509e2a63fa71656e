/*
 * Removes its whole game object as soon as AttackComplete is invoked on it.
 */
using UnityEngine;

public class DragonBreathController : MonoBehaviour {
    public void AttackComplete() {
        Destroy(gameObject);
    }
}
