using UnityEngine;
using UnityEngine.UI;

using JALMELIO.Observation;
using JALMELIO.UI;
/// <summary>
/// The controller for the Realm/City swapping button.
/// </summary>
public class RealmButtonController : AbstractViewController
{
    /// <summary>The icon of the tap to go to the @see RealmController</summary>
    public Sprite realmIcon;
    /// <summary>The icon of the tap to go to the @see CityController</summary>
    public Sprite cityIcon;
    /// <summary>
    /// The image GameObject that shows the current icon.
    /// </summary>
    public Image icon;
    /// <summary>
    /// The pulse animation component to play when we want to draw notice to this view.
    /// </summary>
    public Animation pulseAnimation;

    /// <summary>
    /// The controlling logic for the button press itself.
    /// </summary>
    public ButtonStyleController button;


    /// <summary>
    /// Exposes the button's interactable state
    /// </summary>
    /// <value>current interactable state.</value>
    public bool interactable
    {
        get { return button.interactable; }
        set { button.interactable = value; }
    }

    /// <summary>
    /// Observe camera.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        
        // Registers on Awake without a shown removal, so the icon follows every camera switch for
        // the lifetime of this object.
        NavigationController.Instance.ObserveCamera(OnCameraSwitch);
    }

    /// <summary>
    /// Moves the camera/screen to whatever the opposite of our current state in @see NavigationController is.
    /// </summary>
    public void OnClick()
    {
        // Do nothing when the navigation controller is currently navigating someplace else.
        if (NavigationController.Instance.inTransition == false) 
        {
            StopPulsing();

            if (NavigationController.Instance.inCityView) {
                
                // The realm sound plays in the navigation callback, while the city sound plays
                // before navigation starts.
                NavigationController.Instance.NavigateToRealm(delegate {
                    // Play the realm transition sound.
                    AudioController.Instance.PlayInterfaceHudTransitionRealm();
                }, null);
            } else {
                // Play the city transition sound.
                AudioController.Instance.PlayInterfaceHudTransitionCity();
                NavigationController.Instance.NavigateToCity(null, null, false);
            }
        }
    }

    /// <summary>
    /// Updates the button icon depending on where we transition to.
    /// </summary>
    public void OnCameraSwitch()
    {
        // If the camera is in neither view, the icon stays as it was.
        if (NavigationController.Instance.inCityView) {
            icon.sprite = realmIcon;
        } else if (NavigationController.Instance.inRealmView) {
            icon.sprite = cityIcon;
        }
    }

    /// <summary>
    /// Draws player attention to the realm / city button to show they may want to navigate there.
    /// Toggles on the pulse animation.
    /// </summary>
    public void Pulse()
    {
        // Stopping first restarts the pulse from its beginning if it was already playing.
        StopPulsing();
        pulseAnimation.Play();
    }

    /// <summary>
    /// Toggles off the pulse animation if its playing.
    /// </summary>
    public void StopPulsing()
    {
        if (pulseAnimation.isPlaying) {
            pulseAnimation.Stop();
        }
    }
}
