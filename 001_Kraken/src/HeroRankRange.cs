/// <summary>
/// Two adjacent ranks around a shard count, made by HeroRank.GetRankRangeForShards. Upper is the
/// first rank whose shardsRequired exceeds the count and lower is the rank before it. Empty has
/// zero ids.
/// </summary>
public struct HeroRankRange {
    public int upperId;
    public HeroRank upperRank;
    public int lowerId;
    public HeroRank lowerRank;

    public HeroRankRange(int upperId, HeroRank upperRank, int lowerId, HeroRank lowerRank) {
        this.upperId = upperId;
        this.upperRank = upperRank;
        this.lowerId = lowerId;
        this.lowerRank = lowerRank;
    }

    public static HeroRankRange Empty() {
        var result = new HeroRankRange();
        result.upperId = 0;
        result.upperRank = null;
        result.lowerId = 0;
        result.upperRank = null;
        return result;
    }
}
