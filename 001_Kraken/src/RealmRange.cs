/*
 * An inclusive integer rectangle of tile coordinates with union, overlap, clamping, shifting and
 * extending helpers. Both edges count as inside, so Left 2 and Right 4 hold three columns.
 */
using UnityEngine;

public struct RealmRange {
	public int Left;
	public int Right;
	public int Bottom;
	public int Top;

	public RealmCoordinate BottomLeft { get { return new RealmCoordinate {x = Left, y = Bottom}; } }
	public RealmCoordinate BottomRight { get { return new RealmCoordinate {x = Right, y = Bottom}; } }
	public RealmCoordinate TopLeft { get { return new RealmCoordinate {x = Left, y = Top}; } }
	public RealmCoordinate TopRight { get { return new RealmCoordinate {x = Right, y = Top}; } }

	/// <summary>
	/// Each low edge sits above its high edge, so IsValid is false and Count is 0 * 0 = 0.
	/// </summary>
	public static RealmRange Invalid = new RealmRange {
		Left = -1,
		Right = -2,
		Bottom = -1,
		Top = -2
	};

	/// <summary>
	/// Returns the smallest range covering both inputs.
	/// </summary>
	public static RealmRange Max (RealmRange rr1,
								  RealmRange rr2)
	{
		return new RealmRange {
			Left = Mathf.Min(rr1.Left, rr2.Left),
			Right = Mathf.Max(rr1.Right, rr2.Right),
			Bottom = Mathf.Min(rr1.Bottom, rr2.Bottom),
			Top = Mathf.Max(rr1.Top, rr2.Top)
		};
	}

	/// <summary>
	/// Returns the overlap; disjoint inputs invert it, e.g. columns 0..3 and 5..8 give Left 5,
	/// Right 3, which IsValid rejects.
	/// </summary>
	public static RealmRange Min(RealmRange rr1, RealmRange rr2) {
		return new RealmRange {
			Left = Mathf.Max(rr1.Left, rr2.Left),
			Right = Mathf.Min(rr1.Right, rr2.Right),
			Bottom = Mathf.Max(rr1.Bottom, rr2.Bottom),
			Top = Mathf.Min(rr1.Top, rr2.Top)
		};
	}

	public bool Contains (int x, int y)
	{
		return x >= Left && x <= Right && y >= Bottom && y <= Top;
	}

	public override bool Equals (object obj)
	{
		if (obj is RealmRange)
		{
			RealmRange other = (RealmRange) obj;
			return other.Left == Left && other.Right == Right && other.Bottom == Bottom && other.Top == Top;
		}
		return false;
	}

	/// <summary>
	/// Width times height counting both edges; meaningful only when IsValid holds.
	/// </summary>
	public int Count {
		get {
			return (Right - Left + 1) * (Top - Bottom + 1);
		}
	}

	public static bool operator == (RealmRange r1, RealmRange r2) {
	    return r1.Equals(r2);
	}

	public static bool operator != (RealmRange r1, RealmRange r2) {
	    return !r1.Equals(r2);
	}
	
	/// <summary>
	/// Clamps this range in place, like Min against a range built from the arguments.
	/// </summary>
	public void Bound (int left, int right, int bottom, int top) {
		Left = Mathf.Max(Left, left);
		Right = Mathf.Min(Right, right);
		Bottom = Mathf.Max(Bottom, bottom);
		Top = Mathf.Min(Top, top);
	}
	
	public static RealmRange Shift (RealmRange range, int x, int y) {
		return new RealmRange {
			Left = range.Left + x,
			Right = range.Right + x,
			Bottom = range.Bottom + y,
			Top = range.Top + y
		};
	}
	
	/// <summary>
	/// Each argument pushes its side outward, so x 2..5 extended by left 1 and right 1 becomes
	/// 1..6.
	/// </summary>
	public static RealmRange Extend (RealmRange range, int left, int right, int bottom, int top) {
		return new RealmRange {
			Left = range.Left - left,
			Right = range.Right + right,
			Bottom = range.Bottom - bottom,
			Top = range.Top + top
		};
	}
	
	public bool IsValid {
		get {
			return Left <= Right && Bottom <= Top;
		}
	}
	
	public override string ToString () {
		return string.Format ("[RealmRange: ({0}, {1}) - ({2}, {3})]", Left, Bottom, Right, Top);
	}
	
	/// <summary>
	/// Mixes all four fields that Equals compares, so equal ranges hash alike.
	/// </summary>
	public override int GetHashCode () {
		int hash = 17;
		hash = hash * 23 + Left.GetHashCode();
		hash = hash * 23 + Right.GetHashCode();
		hash = hash * 23 + Top.GetHashCode();
		hash = hash * 23 + Bottom.GetHashCode();
		return hash;
	}
}
