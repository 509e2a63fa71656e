/*
 * Spawns count copies of cubePrefab in Awake at random points 10 units from the origin and parents
 * them here.
 */
using UnityEngine;

public class TestCubeCreator : MonoBehaviour {

    public GameObject cubePrefab;
    public int count;

    Transform mount;

    void Awake()
    {
        mount = GetComponent<Transform>();

        for(int i = 0; i < count; ++i)
        {
            Vector3 randomPosition = Random.onUnitSphere;
            randomPosition *= 10f;

            GameObject instance = Instantiate(cubePrefab, randomPosition, Quaternion.identity);

            // With worldPositionStays false, the random position becomes an offset from this
            // transform.
            instance.transform.SetParent(mount, false);
        }
    }
}
