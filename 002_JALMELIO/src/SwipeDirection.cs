/// <summary>
/// Swipe directions, with NONE meaning no direction.
/// </summary>
public enum SwipeDirection
{
	NONE,
	LEFT,
	RIGHT,
	UP,
	DOWN,
}
