/*
 * Drives a sliding notification button from the recovery resources in ResourceStore. The button is
 * highlighted while any of res1 to res4 is positive. Each update repositions the notification
 * buttons. A click lists the positive amounts in an alert modal whose accept action claims them
 * through ResourceManager.
 */
using UnityEngine;
using JALMELIO;
using System;
using System.Text;

public class SlidingNotificationRecoveryResourcesButtonController : SlidingNotificationButtonController
{
  protected override void Awake()
  {
    base.Awake();

    ResourceStore resourceStore = Singleton<ResourceStore>.Instance;
    resourceStore.recoveryResources.Observe(OnRecoveryResourcesUpdate);
  }

  void Start()
  {
    OnRecoveryResourcesUpdate();
  }

  private void OnRecoveryResourcesUpdate()
  {
    RecoveryResources resources = Singleton<ResourceStore>.Instance.recoveryResources.val;
    // A null value is treated the same as all amounts being zero.
    if (resources != null
        && (resources.res1 > 0 || resources.res2 > 0 || resources.res3 > 0 || resources.res4 > 0))
    {
      State = VisibilityState.HIGHLIGHT;
    }
    else
    {
      State = VisibilityState.NORMAL;
    }
    notificationMenuController.RecalculateButtonPositions();
  }

  public void OnClick()
  {
    RecoveryResources resources = Singleton<ResourceStore>.Instance.recoveryResources.val;

    // Aggregate the list of collectable resources.
    var contentsStringBuilder = new StringBuilder(32);
    // Index i maps to ResourceType i + 1. Positive amounts are joined with ", ", so amounts 0,
    // 500, 0, 20 yield two entries, for types 2 and 4.
    for (int i = 0; i < 4; i++)
    {
      float amount = resources.resources[i];
      if (amount > 0)
      {
        if (contentsStringBuilder.Length != 0)
        {
          contentsStringBuilder.Append(", ");
        }
        ResourceType type = (ResourceType)(i + 1);
        // The amount is cast to long before formatting, dropping any fraction.
        contentsStringBuilder.Append(type.FormatAmount(KrakenUtility.FormatTruncatedDecimal((long)amount)));
      }
    }

    Action OnAccept = () =>
    {
      // The success callback is null; failures go to the default failure callback.
      ResourceManager.ClaimRecoveryResources(
        null,
        KrakenUtility.GetDefaultFailureCallback(null, null, null, true),
        true);
    };
    KrakenScreenController.Instance.ShowAlertModalAsync(
        "Resource Chest",
        string.Format("You've been attacked!\n\nHere's {0}\nto get back on your feet.", contentsStringBuilder.ToString()),
        (object caller, Action<Sprite> OnIconUpdate) => { AssetStore.Instance.GetChestSpriteAsync(caller, "Gold_Chest", OnIconUpdate); },
        OnAccept,
        "Collect");
  }

  void OnDestroy()
  {
    Singleton<ResourceStore>.Instance.recoveryResources.RemoveObservation(OnRecoveryResourcesUpdate);
  }
}
