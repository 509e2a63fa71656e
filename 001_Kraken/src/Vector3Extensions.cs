/*
 * Squared distance between two points, skipping the square root Vector3.Distance takes.
 */
using UnityEngine;

public static class Vector3Extensions
{
	public static float GetSquaredDistance (this Vector3 a, Vector3 b) {
		float x = a.x - b.x;
		float y = a.y - b.y;
		float z = a.z - b.z;
		return x * x + y * y + z * z;
	}
}
