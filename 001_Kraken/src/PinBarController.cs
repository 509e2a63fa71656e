/*
 * Shows the realm camera's centre coordinate and opens the pin and coordinate dialogs. On enable
 * it observes NavigationController camera changes. CameraUpdate then subscribes to the realm
 * camera's coordinate event while in realm view, and OnCameraCoordinateUpdate writes the centre
 * into the two labels. cameraSubscribed tracks that event subscription so it is added once and
 * removed on disable.
 */
using JALMELIO;
using JALMELIO.UI;
using JALMELIO.Observation;
using UnityEngine;
using UnityEngine.UI;

public class PinBarController : AbstractViewController
{
    public Button pinsButton;

    public Button locateButton;

    public Text xText;

    public Text yText;

    private bool cameraSubscribed;

    protected override void Awake()
	{
		base.Awake();

        // Fix position
        var rect = (RectTransform)transform;
        // Raises the bar by the bottom safe-area inset so that area does not cover it.
        rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, rect.anchoredPosition.y + KrakenUtility.GetSafeAreaBottom());
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		SingletonBehaviour<NavigationController>.Instance.ObserveCamera(CameraUpdate);
		// Called once directly so the labels match the current view right away.
		CameraUpdate();
	}

    protected override void OnDisable()
	{
		base.OnDisable();
		// The coordinate handler is unhooked only while still in realm view with a camera
		// controller present.
		if (cameraSubscribed && SingletonBehaviour<NavigationController>.Instance != null && SingletonBehaviour<NavigationController>.Instance.inRealmView)
		{
            var camera = SingletonBehaviour<NavigationController>.Instance.realmCameraController;
			if (camera != null)
			{
				SingletonBehaviour<NavigationController>.Instance.realmCameraController.OnCoordinateChanged -= OnCameraCoordinateUpdate;
			}
			cameraSubscribed = false;
		}
		SingletonBehaviour<NavigationController>.Instance.RemoveCameraObservation(CameraUpdate);
	}

    private void CameraUpdate()
	{
		if (SingletonBehaviour<NavigationController>.Instance.inRealmView)
		{
			if (!cameraSubscribed && SingletonBehaviour<NavigationController>.Instance.realmCameraController != null)
			{
				SingletonBehaviour<NavigationController>.Instance.realmCameraController.OnCoordinateChanged += OnCameraCoordinateUpdate;
				// Fills the labels immediately instead of waiting for the first camera move.
				OnCameraCoordinateUpdate();
			}
			cameraSubscribed = true;
		}
		else 
		{
			cameraSubscribed = false;
		}
	}

    private void OnCameraCoordinateUpdate()
	{
		if (SingletonBehaviour<NavigationController>.Instance.inRealmView)
		{
			var center = SingletonBehaviour<NavigationController>.Instance.realmCameraController.currentUiCenter;
			xText.text = center.x.ToString();
			yText.text = center.y.ToString();
		}
	}

    public void OnPinsButtonClicked()
    {
        KrakenScreenController.Instance.ShowDialog<PinDialogController>();
    }

    public void OnSearchButtonClicked()
    {
        // Opens the coordinate dialog prefilled with the current centre, and does nothing outside
        // realm view.
        if (SingletonBehaviour<NavigationController>.Instance.inRealmView && SingletonBehaviour<NavigationController>.Instance.realmCameraController != null)
		{
			var center = SingletonBehaviour<NavigationController>.Instance.realmCameraController.currentUiCenter;
			KrakenScreenController.Instance.ShowDialog<CoordinateDialogController>(center.x, center.y);
		}
    }
}
