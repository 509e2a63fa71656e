/*
 * Destroys a GameObject and, two seconds later, logs how null checks behave on references to it
 * held as a GameObject, a concrete component and an interface. Awake must find the component on
 * testObject, or the IsNull call in Test throws a NullReferenceException.
 */
using UnityEngine;

public class InterfaceReferenceDestroyTest : MonoBehaviour
{
    public GameObject testObject;

    private InterfaceReferenceDestroyTestComponent componentReference;
    private IInterfaceReferenceDestroyTestComponent interfaceReference;

    void Awake()
    {
        componentReference = testObject.GetComponent<InterfaceReferenceDestroyTestComponent>();
        interfaceReference = componentReference;
    }

    void Start()
    {
        // Destroy takes effect at the end of the frame, and Invoke waits two seconds of scaled
        // time.
        Destroy(testObject);

        Invoke("Test", 2f);
    }

    void Test()
    {
        Debug.LogErrorFormat("[InterfaceReferenceDestroyTest] Checking testObject == null: {0}", testObject == null);
        Debug.LogErrorFormat("[InterfaceReferenceDestroyTest] Checking componentReference == null: {0}", componentReference == null);
        // Through the interface type, == compares plain references and bypasses
        // UnityEngine.Object's overloaded null check.
        Debug.LogErrorFormat("[InterfaceReferenceDestroyTest] Checking interfaceReference == null: {0}", interfaceReference == null);
        Debug.LogErrorFormat("[InterfaceReferenceDestroyTest] Checking using IsNull(): {0}", interfaceReference.IsNull());

        Debug.LogError("[InterfaceReferenceDestroyTest] Try interfaceReference.GetGameObject() again");
        Debug.LogErrorFormat("[InterfaceReferenceDestroyTest] interfaceReference.GetGameObject() == null: {0}", interfaceReference.GetGameObject() == null);
    }
}
