/*
 * Plays an on or off sound each time the sibling ToggleController changes value. The listener is
 * attached in Start and detached in OnDestroy.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(ToggleController))]
public class GenericToggleSoundEffectController : MonoBehaviour
{
    ToggleController toggle;

    void Start()
    {
        toggle = GetComponent<ToggleController>();
        toggle.onValueChanged.AddListener(OnToggleValueChanged);
    }

    void OnDestroy()
    {
        if (toggle != null)
        {
            toggle.onValueChanged.RemoveListener(OnToggleValueChanged);
        }
    }

    void OnToggleValueChanged(Boolean isOn)
    {
        if (isOn)
        {
            AudioController.Instance.PlayInterfaceGenericToggleOn();
        }
        else
        {
            AudioController.Instance.PlayInterfaceGenericToggleOff();
        }
    }
}
