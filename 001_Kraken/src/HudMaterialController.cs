/*
 * Sets the interactable flag of registered HUD CanvasGroups from the city camera's vignette.
 * Camera switches drive the subscription. In city view it subscribes to vignette updates once,
 * tracked by observing. In realm view it unsubscribes and forces Active to false. Active sets
 * every group's interactable to the opposite of its own value, and AddHudObject applies the
 * current value to groups added later.
 */
using JALMELIO;
using System.Collections.Generic;
using UnityEngine;

public class HudMaterialController : MonoBehaviour
{
  public List<CanvasGroup> hudCanvasGroups = new List<CanvasGroup>();
  private bool observing = false;

  private bool _active = true;
  public bool Active
  {
    get { return _active; }
    set
    {
      // Setting the same value again leaves the groups untouched.
      if (_active != value)
      {
        _active = value;
        foreach (CanvasGroup canvasGroup in hudCanvasGroups)
        {
          canvasGroup.interactable = !_active;
        }
      }
    }
  }

  void Start()
  {
    NavigationController.Instance.ObserveCamera(OnCameraSwitch);
    // The immediate call applies the current camera before any switch event arrives.
    OnCameraSwitch();
  }

  public void OnCameraSwitch()
  {
    NavigationController instance = NavigationController.Instance;
    if (instance.inCityView)
    {
      if (!observing)
      {
        NavigationController.Instance.cityCameraController.VignetteController.Observe(
          new VignetteController.VignetteObserver(OnVignetteUpdate)
        );
        observing = true;
      }
    }
    else if (instance.inRealmView)
    {
      if (observing)
      {
        // Removal passes a new delegate instance. This relies on delegate equality by target and
        // method. A city scene already unloaded took its camera and vignette with it.
        if (instance.cityCameraController != null)
        {
          NavigationController.Instance.cityCameraController.VignetteController.RemoveObservation(
            new VignetteController.VignetteObserver(OnVignetteUpdate)
          );
        }
        observing = false;
      }
      // Leaving city view always makes the groups interactable.
      Active = false;
    }
  }

  public void OnVignetteUpdate(bool active, Color color)
  {
    Active = active;
  }

  public void AddHudObject(GameObject hud)
  {
    CanvasGroup canvasGroup = hud.GetComponent<CanvasGroup>();
    if (canvasGroup != null)
    {
      hudCanvasGroups.Add(canvasGroup);
      canvasGroup.interactable = !_active;
    }
  }
  public void RemoveHudObject(GameObject hud)
  {
    CanvasGroup canvasGroup = hud.GetComponent<CanvasGroup>();
    if (canvasGroup != null)
    {
      // A removed group keeps whatever interactable value it last had.
      hudCanvasGroups.Remove(canvasGroup);
    }
  }
}
