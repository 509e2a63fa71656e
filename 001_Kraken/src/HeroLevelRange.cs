/// <summary>
/// Two adjacent levels around an experience value. Upper is the first level not yet reached and
/// lower is the one before it. Empty has zero ids and null levels and is returned when experience
/// is past every level.
/// </summary>
public struct HeroLevelRange {
    public int upperId;
    public HeroLevelCurveItem upperLevel;
    public int lowerId;
    public HeroLevelCurveItem lowerLevel;

    public HeroLevelRange(int upperId, HeroLevelCurveItem upperLevel, int lowerId, HeroLevelCurveItem lowerLevel) {
        this.upperId = upperId;
        this.upperLevel = upperLevel;
        this.lowerId = lowerId;
        this.lowerLevel = lowerLevel;
    }

    public static HeroLevelRange Empty() {
        var result = new HeroLevelRange();
        result.upperId = 0;
        result.upperLevel = null;
        result.lowerId = 0;
        result.lowerLevel = null;
        return result;
    }
}
