using UnityEngine;

public static class MathUtils
{
	/// <summary>
	/// A sixteenth of a turn (22.5 degrees) in radians.
	/// </summary>
	public const float PiOverEight = Mathf.PI / 8f;
}
