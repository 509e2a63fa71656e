/// <summary>
/// How a dialog comes on and off screen: sliding in from the side, or shown and hidden in place.
/// </summary>
public enum ViewControllerTransitionType
{
    None = 0,
    Slide = 1
}
