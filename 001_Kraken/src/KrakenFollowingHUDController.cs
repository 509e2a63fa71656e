/*
 * Exposes FollowingHUDController as a view controller. On enable it sets the root canvas,
 * subscribes to camera changes and applies the current camera at once. The city camera wins over
 * the realm camera. When neither applies, the camera is null, and UpdateFollowers then skips all
 * positioning.
 */
using JALMELIO.UI;
using UnityEngine;

public class KrakenFollowingHUDController : AbstractViewController {
    public FollowingHUDController controller;

    public bool FollowTarget(IFollowingHUDClient client, Transform target) {
        return controller.FollowTarget(client, target);
    }

    public bool StopFollowing(IFollowingHUDClient client) {
        return controller.StopFollowing(client);
    }

    public void UpdateFollowers() {
        controller.UpdateFollowers();
    }

    // Life Cycle
    protected override void OnEnable() {
        base.OnEnable();
        controller.canvas = KrakenScreenController.Instance.rootCanvas;

        NavigationController navigation = NavigationController.Instance;
        navigation.ObserveCamera(OnCameraChanged);
        // This sets the camera now rather than waiting for the next change notification.
        OnCameraChanged();
    }

    protected override void OnDisable() {
        base.OnDisable();
        // OnDisable tolerates a missing NavigationController, but OnEnable does not.
        if (NavigationController.Instance != null) {
            NavigationController.Instance.RemoveCameraObservation(OnCameraChanged);
        }
    }

    private void OnCameraChanged() {
        NavigationController navigation = NavigationController.Instance;

        // City view is checked first, so it takes priority if both view flags are set.
        if (navigation.inCityView && navigation.cityCameraController != null) {
            controller.camera = navigation.cityCameraController.cityCamera;
        } else if (navigation.inRealmView && navigation.realmCameraController != null) {
            controller.camera = navigation.realmCameraController.realmCamera;
        } else {
            controller.camera = null;
        }
    }
}
