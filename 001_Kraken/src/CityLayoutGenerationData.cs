/*
 * An empty component; its RequireComponent attribute makes Unity attach a SpriteRenderer wherever
 * it is added.
 */
using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
public class CityLayoutGenerationData : MonoBehaviour {
}
