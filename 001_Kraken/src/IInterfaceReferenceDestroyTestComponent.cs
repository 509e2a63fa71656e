using UnityEngine;
using BootController.Bootstrap;
using Valteren.UI.View;

interface IInterfaceReferenceDestroyTestComponent
{
    GameObject GetGameObject();
    void Dummy();
    bool IsNull();
}
