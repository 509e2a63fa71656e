/*
 * Geometry tests on tile coordinates: whether two segments cross, and whether a segment touches a
 * rectangular RealmRange.
 */
using UnityEngine;

public class RealmMath {
	// checks intersecting between two lines of (x1,y1) - (x2,y2) and (x3,y3) - (x4,y4)
	public static bool Intersect (RealmCoordinate m1, RealmCoordinate m2, RealmCoordinate n1, RealmCoordinate n2) {		
		Vector2 d1 = new Vector2(m2.x - m1.x, m2.y - m1.y);
		Vector2 d2 = new Vector2(n1.x - n2.x, n1.y - n2.y);
		Vector2 d3 = new Vector2(m1.x - n1.x, m1.y - n1.y);

		// b and a, as fractions of c (equal to denom), must lie in 0..1 for the crossing to fall
		// inside both segments; near-parallel segments never count. E.g. (0,0)-(2,2) against
		// (0,2)-(2,0): b = a = -4, c = -8, so true.
		float b = d2.y * d3.x - d2.x * d3.y;
		float c = d1.y * d2.x - d1.x * d2.y;
		float a = d1.x * d3.y - d1.y * d3.x;

		float denom = d1.y * d2.x - d1.x * d2.y;

		bool valid = true;

		if (Mathf.Abs(c) < 0.0001f || Mathf.Abs(denom) < 0.0001f) {
			valid = false;
		}
		else {
			if (c > 0) {
				if (b < 0 || b > c) {
					valid = false;
				}
			}
			else if (b > 0 || b < c) {
				valid = false;
			}

			if (valid && denom > 0) {
				if (a < 0 || a > denom) {
					valid = false;
				}
			}
			else if (a > 0 || a < denom) {
				valid = false;
			}
		}

		return valid;
	}

	// checks whether a line of (x1,y1) - (x2,y2) intersects against a rectangular range
	public static bool Intersect (RealmCoordinate m1, RealmCoordinate m2, RealmRange r) {
		// An inside endpoint covers segments wholly within the range; otherwise one of the four
		// edges must be crossed.
		if (r.Contains(m1.x, m1.y) || r.Contains(m2.x, m2.y)) {
			return true;
		}

		RealmCoordinate rectBottomLeft = r.BottomLeft;
		RealmCoordinate rectBottomRight = r.BottomRight;
		RealmCoordinate rectTopLeft = r.TopLeft;
		RealmCoordinate rectTopRight = r.TopRight;

		return Intersect(m1, m2, rectBottomLeft, rectBottomRight) ||
			   Intersect(m1, m2, rectTopLeft, rectTopRight) ||
			   Intersect(m1, m2, rectBottomLeft, rectTopLeft) ||
			   Intersect(m1, m2, rectBottomRight, rectTopRight);
	}
}
