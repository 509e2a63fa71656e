/*
 * Maps gestures from the KrakenInputController base to realm actions. Pinches zoom and swipes pan
 * the RealmCameraController, closing the realm context menu first when it is showing. A touch-down
 * stops camera motion, and a tap is hit-tested against sites, then marches, then the tile under
 * the finger. The camera is fetched lazily from NavigationController, where it registers in its
 * Awake. OnTouchDown and OnTap share skipNextTap so that a tap which only halts a moving camera
 * selects nothing.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Handles basic input (panning, zooming, tap) and sends messages to
/// more specific classes/methods based on current application context
/// </summary>
public class RealmInputController : KrakenInputController
{
	/// <summary>
	/// amount to add to finger tap position to get approximate center of the tile tap
	/// </summary>
	private Vector3 TAP_OFFSET = RealmLayoutTileController.TILE_UPPER_CENTER / 2f;

    private RealmCameraController _realmCamera;
    private bool skipNextTap = false;

    private RealmCameraController realmCamera
    {
        get
        {
            // Stays null until the camera controller's Awake has registered it.
            if (_realmCamera == null)
            {
                _realmCamera = SingletonBehaviour<NavigationController>.Instance.realmCameraController;
            }
            return _realmCamera;
        }
    }

    protected override void OnPinch(Vector3 fromTouchDelta, Vector3 toTouchDelta)
    {
        KrakenScreenController krakenScreenController = KrakenScreenController.Instance;
        // Only handle the touch event if we're in the realm
        if (realmCamera == null || krakenScreenController == null)
        {
            return;
        }

        if (krakenScreenController.realmContextControl != null && krakenScreenController.realmContextControl.gameObject.activeSelf)
        {
            KrakenScreenController.Instance.HideRealmMenu(false);
        }

        realmCamera.Zoom(fromTouchDelta, toTouchDelta);
    }

    protected override void OnTouchDown(Vector3 downPosition)
    {
        // Skip the tap if we are coming to a stop during the tap
        bool wasMovingFast = !realmCamera.IsStopping;
        bool stoppedPanFollow = realmCamera.StopFollowing() || realmCamera.StopPanning();
        bool stoppedZoom = realmCamera.StopZooming(); // Have to check this last otherwise it will shortcut this statement out and not stop zooming
        // A tap is skipped only if the camera had more than a tile of travel left and something
        // was actually stopped.
        skipNextTap = wasMovingFast && (stoppedPanFollow || stoppedZoom);
    }

    protected override void OnTap(Vector3 downPosition)
    {
        if (skipNextTap)
        {
            return;
        }

        RealmController realmController = SingletonBehaviour<RealmController>.Instance;
        // Only handle the touch event if we're in the realm
        if (realmCamera == null || realmController == null)
        {
            return;
        }

        // Realm-local position, which is comparable with the controllers' localPosition below.
        Vector3 realmPosition = realmCamera.ScreenToRealmPosition(downPosition);

        var clickListeners = new List<IClickListener>();

        foreach (SiteController siteController in realmController.siteControllers.Values)
        {
            // The hit radius is half a tile's diagonal, sqrt(2)*TILE_SIZE/2, around the object's
            // position shifted by TAP_OFFSET.
            if ((realmPosition - (siteController.transform.localPosition + TAP_OFFSET)).magnitude < Mathf.Sqrt(2f) * RealmLayoutTileController.TILE_SIZE / 2f)
            {
                clickListeners.Add(siteController);
            }
        }

        foreach (MarchController marchController in realmController.marchControllers.Values)
        {
            if ((realmPosition - (marchController.transform.localPosition + TAP_OFFSET)).magnitude < Mathf.Sqrt(2f) * RealmLayoutTileController.TILE_SIZE / 2f)
            {
                RealmCoordinate coordinate = marchController.march.CurrentCoordinate;
                // A march at its source or destination tile is queued after any sites it overlaps.
                if ((coordinate.x == marchController.march.destinationX && coordinate.y == marchController.march.destinationY)
                    || (coordinate.x == marchController.march.sourceX && coordinate.y == marchController.march.sourceY))
                {
                    clickListeners.Add(marchController);
                }
                else
                {
                    clickListeners.Insert(0, marchController); // Marches moving always take priority over cities
                }
            }
        }

        // The tile is tried only when no site or march was hit; TAP_OFFSET is removed before
        // converting to a tile index.
        if (clickListeners.Count <= 0)
        {
            RealmCoordinate screenCoordinate = realmCamera.RealmPositionToRealmCoordinate(realmPosition - TAP_OFFSET);
            RealmLayoutTileController tileController = realmController.layoutController.GetTileController(screenCoordinate.x, screenCoordinate.y);
            if (tileController != null)
            {
                clickListeners.Add(tileController);
            }
        }

        // Listeners are tried in order until one reports the click handled.
        foreach (IClickListener clickListener in clickListeners)
        {
            if (clickListener.OnClick())
            {
                break;
            }
        }
    }

    protected override void OnSwipe(Vector3 fromPosition, Vector3 toPosition)
    {
        KrakenScreenController krakenScreenController = KrakenScreenController.Instance;
        // Only handle the touch event if we're in the realm
        if (realmCamera == null || krakenScreenController == null)
        {
            return;
        }

        if (krakenScreenController.realmContextControl != null && krakenScreenController.realmContextControl.gameObject.activeSelf)
        {
            KrakenScreenController.Instance.HideRealmMenu(false);
        }

        realmCamera.Pan(fromPosition, toPosition);
    }

    protected override void OnBack(bool inputBlocked)
    {
        // Unhandled back input at root with input not blocked asks for confirmation, then quits
        // the application.
        bool inputHandled = PopUi(inputBlocked);

        if (!inputHandled)
        {
            // If no ui to pop and you're at root -- ask the user if they want to quit
            if (!inputBlocked)
            {
                KrakenScreenController.Instance.ShowConfirmationModal("Leave Game?", "Your villagers will be missing you.", null, () =>
                {
                    Application.Quit();
                });
            }
        }
    }
}
