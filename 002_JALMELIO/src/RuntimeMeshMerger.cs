/*
 * Statically batches the meshObjects under combineRoot, which defaults to this object, once on
 * Awake.
 */
using UnityEngine;

public class RuntimeMeshMerger : MonoBehaviour 
{
    public GameObject combineRoot;
    public GameObject[] meshObjects;

    void Awake()
    {
        if (combineRoot == null)
        {
            combineRoot = gameObject;
        }

        StaticBatchingUtility.Combine(meshObjects, combineRoot); 
    }
}
