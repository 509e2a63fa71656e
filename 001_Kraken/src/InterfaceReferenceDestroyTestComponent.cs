/*
 * Exposes its GameObject and a null check through an interface.
 */
using UnityEngine;

public class InterfaceReferenceDestroyTestComponent : MonoBehaviour, IInterfaceReferenceDestroyTestComponent
{
    public GameObject GetGameObject()
    {
        return gameObject;
    }

    public void Dummy()
    {
        Debug.Log("InterfaceReferenceDestroyTestComponent.Dummy");
    }

    public bool IsNull()
    {
        // Inside the class, this == null uses UnityEngine.Object's operator, so it turns true once
        // the component is destroyed.
        return this == null;
    }
}
