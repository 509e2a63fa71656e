using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

/// <summary>
/// An on/off switch: a click flips it while it is enabled, and every change of isOn, by click or by
/// code, shows the matching state object and tells the onValueChanged listeners.
/// </summary>
public class ToggleController : MonoBehaviour, IPointerClickHandler
{
    [Serializable]
    public class ToggleEvent : UnityEvent<bool> { }

    public GameObject onState;
    public GameObject offState;
    [Tooltip("Shown over the switch while it cannot be changed.")]
    public GameObject disabledState;
    public ToggleEvent onValueChanged = new ToggleEvent();

    [SerializeField]
    private bool _isOn;
    private bool interactable = true;

    public bool isOn
    {
        get { return _isOn; }
        set
        {
            if (_isOn == value)
            {
                return;
            }
            _isOn = value;
            UpdateVisuals();
            onValueChanged.Invoke(_isOn);
        }
    }

    void Awake()
    {
        UpdateVisuals();
    }

    public void SetEnabled(bool enabled)
    {
        interactable = enabled;
        UpdateVisuals();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (interactable)
        {
            isOn = !isOn;
        }
    }

    private void UpdateVisuals()
    {
        if (onState != null)
        {
            onState.SetActive(_isOn);
        }
        if (offState != null)
        {
            offState.SetActive(!_isOn);
        }
        if (disabledState != null)
        {
            disabledState.SetActive(!interactable);
        }
    }
}
