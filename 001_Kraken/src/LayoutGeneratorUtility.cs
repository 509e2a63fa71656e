/*
 * Holds serializable settings for prop placement, namely scale ranges and weighted sprites, plus
 * helpers that draw a weighted prop set or sprite, a random slanted angle, and positions shifted
 * along an angle. Weighted picks draw one integer below the total weight and walk the entries,
 * subtracting each weight until the draw falls inside one.
 */
using UnityEngine;
using System;

[Serializable]
public class FloatRange
{
	public float min = 1f;
	public float max = 1f;

	public FloatRange(float min, float max) {
		this.min = min;
		this.max = max;
	}
}

[Serializable]
public class IntRange
{
	public int min = 1;
	public int max = 1;

	public IntRange(int min, int max) {
		this.min = min;
		this.max = max;
	}
}

[Serializable]
public class PropSprite
{
	public Sprite sprite;
	public int weight = 100;
}

[Serializable]
public class PropSet
{
	public FloatRange scale = new FloatRange(1f, 1f);
	public float radius;
	public PropSprite[] sprites;

	private int _sumOfWeights;
	public int sumOfWeights {
		get {
			// Zero marks the sum as not yet computed, so all-zero weights are summed again on
			// every read; weight changes after the first non-zero sum are not seen.
			if (_sumOfWeights == 0) {
				_sumOfWeights = 0;
				for (int i = sprites.Length - 1; i >= 0; i--) {
					_sumOfWeights += sprites [i].weight;
				}
			}
			return _sumOfWeights;
		}
	}

	public float GetRandomScale() {
		return UnityEngine.Random.Range (scale.min, scale.max);
	}
}

public static class LayoutGeneratorUtility {
	public static PropSet ChoosePropSet(params PropSet[] sets) {
		int totalWeight = 0;
		for (int i = 0; i < sets.Length; i++) {
			totalWeight += sets [i].sumOfWeights;
		}
		// The int overload of Random.Range excludes the maximum. With sums 100 and 300, a draw of
		// 250 skips the first set (250 ≥ 100), leaving 150, which selects the second.
		int index = Mathf.FloorToInt (UnityEngine.Random.Range (0, totalWeight));
		// With no sets, the loop never runs and null is returned.
		PropSet result = null;
		for (int i = 0; i < sets.Length; i++) {
			result = sets [i];
			if (index < result.sumOfWeights) {
				break;
			}
			index -= result.sumOfWeights;
		}
		return result;
	}

	public static Sprite ChooseSprite(PropSprite[] list) {
		int totalWeight = 0;
		for (int i = 0; i < list.Length; i++) {
			totalWeight += list [i].weight;
		}
		int index = Mathf.FloorToInt (UnityEngine.Random.Range (0, totalWeight));
		// The list needs at least one entry; when empty, result stays null and reading its sprite
		// throws NullReferenceException.
		PropSprite result = null;
		for (int i = 0; i < list.Length; i++) {
			result = list [i];
			if (index < result.weight) {
				break;
			}
			index -= result.weight;
		}
		return result.sprite;
	}

	public static float GetValidSlantedAngle() {
		float angle = 0; // Default to 0.
		// Prevent the angle from being within 15 degrees off of any right angle.
		while (angle % 90 < 15 || angle % 90 > 75) {
			// The int overload gives whole degrees from 0 to 359. For example, 100 is rejected
			// (100 % 90 = 10), while 130 is kept (40).
			angle = UnityEngine.Random.Range (0, 360);
		}
		return angle;
	}

	/// <summary>
	/// Angles run from +y towards +x, so angle 90 with distance 2 adds 2 to x and leaves y
	/// unchanged; z is kept.
	/// </summary>
	public static Vector3 ShiftVector3(Vector3 position, float angle, float distance) {
		return new Vector3 (
			position.x + distance * Mathf.Sin (Mathf.Deg2Rad * angle), 
			position.y + distance * Mathf.Cos (Mathf.Deg2Rad * angle), 
			position.z
		);
	}

	public static Vector2 ShiftVector2(Vector2 position, float angle, float distance) {
		return new Vector2 (
			position.x + distance * Mathf.Sin (Mathf.Deg2Rad * angle), 
			position.y + distance * Mathf.Cos (Mathf.Deg2Rad * angle)
		);
	}
}
