/*
 * Shows a popup while a finger is held on this item and hides it when that finger lifts or its
 * touch is cancelled. Update hit-tests each touch against the item's rectangle, and the finger
 * that lands inside is remembered so that only its release hides the popup. While shown, the popup
 * can be moved under another parent; on hide it is put back at its saved anchored position. Setup
 * must run before any touch is handled, since it caches the transforms and the position and resets
 * the finger id.
 */
using UnityEngine;
using UnityEngine.UI;

public class ItemWithPopupController : PoolableObject
{
    public GameObject popup;
    public Image icon;
    public Text itemName;
    public Text description;
    public Transform popupParent;

    private RectTransform rectTransform;
    private RectTransform popupRectTransform;
    private Vector2 originalPopupPos;
    private int touchId;

    public void Setup(string name, string description, Sprite icon)
    {
        this.itemName.text = name;
        this.description.text = description;
        this.icon.sprite = icon;
        this.rectTransform = GetComponent<RectTransform>();
        this.popupRectTransform = popup.GetComponent<RectTransform>();
        // Read before hidePopup runs, so a popup later moved to popupParent can be returned to
        // this exact spot.
        this.originalPopupPos = new Vector2(popupRectTransform.anchoredPosition.x, popupRectTransform.anchoredPosition.y);
        // -1 marks that no finger currently owns the popup.
        this.touchId = -1;
        hidePopup();
    }

    public void ShowPopup() {
        if (popup.activeSelf) {
            return;
        }
        if (popupParent!=null) {
            // worldPositionStays true keeps the popup at the same place on screen while it renders
            // under popupParent.
            popupRectTransform.SetParent(popupParent, true);
        }
        popup.SetActive(true);
    }

    public void hidePopup() {
        if (!popup.activeSelf) {
            return;
        }
        // Reparents with worldPositionStays false and then restores the saved anchored position,
        // because a world position kept from popupParent would not match the layout here.
        if (popupParent != null && popupRectTransform.parent != this.transform) {
            popupRectTransform.SetParent(this.transform, false);
            popupRectTransform.anchoredPosition = originalPopupPos;
        }
        popup.SetActive(false);
    }

    private void Update()
    {
        foreach (Touch touch in Input.touches) {
            // The main camera turns screen positions into world points so they can be compared
            // with the rect's world-space corners.
            HandleTouch(touch.fingerId, Camera.main.ScreenToWorldPoint(touch.position), touch.phase);
        }
    }

    private void HandleTouch(int touchFingerId, Vector3 touchPosition, TouchPhase touchPhase)
    {
        switch (touchPhase)
        {
            case TouchPhase.Began:
                // Only x and y are compared below, so any depth gap between the camera plane and
                // the rect is ignored.
                Vector3 min = rectTransform.TransformPoint(rectTransform.rect.min);
                Vector3 max = rectTransform.TransformPoint(rectTransform.rect.max);
                if (touchPosition.x >= min.x && touchPosition.x <= max.x && touchPosition.y >= min.y && touchPosition.y <= max.y)
                {
                    // A second finger that lands inside takes over touchId, so its release hides
                    // the popup and the first finger's release no longer does.
                    this.touchId = touchFingerId;
                    ShowPopup();
                }
                break;

            // Moved and Stationary phases fall through the switch, so the popup stays open even if
            // the finger slides off the item.
            case TouchPhase.Ended:
            case TouchPhase.Canceled:
                if (this.touchId == touchFingerId)
                {
                    this.touchId = -1;
                    hidePopup();
                }
                break;
        }
    }
}
