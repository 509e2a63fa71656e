using System;

/// <summary>
/// A tile of the realm map. Equal when both x and y are equal, so coordinates can key sets and
/// dictionaries. A coordinate also packs into one int index (IndexFromCoordinates), which the
/// frustum and layout code use to keep tile sets.
/// </summary>
[Serializable]
public struct RealmCoordinate : IEquatable<RealmCoordinate>
{
    public int x;
    public int y;

    /// <summary>
    /// No tile: -1 on both axes, as the map marks a missing parent tile.
    /// </summary>
    public static readonly RealmCoordinate Empty = new RealmCoordinate(-1, -1);

    public RealmCoordinate(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public RealmCoordinate Copy()
    {
        return new RealmCoordinate(x, y);
    }

    /// <summary>
    /// Lowers each axis to the other coordinate's where that is smaller, so that after several calls
    /// this is the lower corner of the box around all of them.
    /// </summary>
    public void Minimize(RealmCoordinate other)
    {
        x = Math.Min(x, other.x);
        y = Math.Min(y, other.y);
    }

    /// <summary>
    /// Raises each axis to the other coordinate's where that is larger.
    /// </summary>
    public void Maximize(RealmCoordinate other)
    {
        x = Math.Max(x, other.x);
        y = Math.Max(y, other.y);
    }

    /// <summary>
    /// x in the upper 16 bits, y in the lower 16, each as a signed 16-bit value, so coordinates off
    /// the map's edge (-1, or beyond it while the camera wraps) still round-trip through
    /// CoordinatesFromIndex.
    /// </summary>
    public static int IndexFromCoordinates(int x, int y)
    {
        return (x << 16) | (y & 0xFFFF);
    }

    public static void CoordinatesFromIndex(int index, out int x, out int y)
    {
        x = index >> 16;
        y = (short)(index & 0xFFFF);
    }

    public int ToIndex()
    {
        return IndexFromCoordinates(x, y);
    }

    /// <summary>
    /// The coordinate as players read it and as chat turns into a map link: "X: 12 Y: 34".
    /// </summary>
    public static string ToString(int x, int y)
    {
        return string.Format("X: {0} Y: {1}", x, y);
    }

    public override string ToString()
    {
        return ToString(x, y);
    }

    public bool Equals(RealmCoordinate other)
    {
        return x == other.x && y == other.y;
    }

    public override bool Equals(object obj)
    {
        return obj is RealmCoordinate && Equals((RealmCoordinate)obj);
    }

    public override int GetHashCode()
    {
        return ToIndex();
    }

    public static bool operator ==(RealmCoordinate a, RealmCoordinate b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(RealmCoordinate a, RealmCoordinate b)
    {
        return !a.Equals(b);
    }
}
