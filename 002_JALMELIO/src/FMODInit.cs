/*
 * Unity component whose Awake makes FMOD plugin libraries load in order.
 */
using UnityEngine;
using FMODUnity;

public class FMODInit: MonoBehaviour
{
    private void Awake()
    {
        // Ensures our FMOD Plugins initialize in the order we need
        RuntimeUtils.EnforceLibraryOrder();
    }
}
