/*
 * An empty component that runs in edit mode and needs a ResearchIconWidget on the same object.
 */
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent(typeof(ResearchIconWidget))]
public class ResearchIconTool : MonoBehaviour
{
}
