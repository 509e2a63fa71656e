/*
 * Test component interface exposing its GameObject, Dummy and a null check.
 */
using UnityEngine;

interface IInterfaceReferenceDestroyTestComponent
{
    GameObject GetGameObject();
    void Dummy();
    bool IsNull();
}
