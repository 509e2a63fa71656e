using System.Collections.Generic;

/// <summary>
/// Values run from 0 to 35 without gaps. Add new channels at the end instead of renumbering,
/// because renumbering would change what any stored numbers mean.
/// </summary>
public enum AssetChannel
{
    /// <summary>
    /// Zero is this enum's default value, so an unset field reads as Null.
    /// </summary>
    Null = 0,                //空-----------
    RealmCharacter = 1,      //世界地图--------  角色模型
    RealmTroop = 2,          //世界地图--------  角色模型
    RealmDragon = 3,         //世界地图--------  角色模型
    RealmBuilding = 4,       //世界地图--------  角色模型
    CityCharacter = 5,       //城市--------  角色模型
    CityBuilding = 6,        //城市--------  角色模型
    City = 7,                //城市--------  场景模型
    CityPVE = 8,             //城市--------  npc模型
    MapTerrain = 9,          //世界地图--------  地形相关
    MapProps = 10,           //世界地图--------  摆件
    MapFx = 11,
    MapLayout = 12,

    Chest = 13,              //宝箱皮肤
    Equipment = 14,          //装备皮肤
    Item = 15,              //道具信息
    Research = 16,

    UI = 17,

    //剧情
    Story = 18, //--图片//字，资源表
    AudioConfig = 19,

    Audio = 20,
    Dragon = 21,
    Store = 22,
    Troop = 23,             //军队
    BattleReport = 24,

    DeprecatedAssetContainer = 25,

    //检查打包需求 预制体
    Resource = 26,              //城市中的资源点、工厂

    StringContainer = 27,          //TID_CONFIG

    //任务和主题旅程里面的Member表
    QuestRewardTier = 28,

    QuestTheme = 29,                //QuestTheme

    //Biome
    Biome = 30,
    Group = 31,
    Energy = 32,
    Font = 33,
    Shared = 34,
    WorldMap = 35,
}

public static class AssetChannelExtensions
{
    private static Dictionary<AssetChannel, string> channelToStringMap = null;

    /// <summary>
    /// The channel's name from a map built once on first use, so asset names are not rebuilt from
    /// the enum on every lookup.
    /// </summary>
    public static string ToStringCached(this AssetChannel channel)
    {
        EnumUtils.InitEnumStringCache(ref channelToStringMap, () => new EqualityComparer());
        return channelToStringMap[channel];
    }

    private class EqualityComparer : IEqualityComparer<AssetChannel>
    {
        public bool Equals(AssetChannel x, AssetChannel y)
        {
            return x == y;
        }

        public int GetHashCode(AssetChannel obj)
        {
            return (int)obj;
        }
    }
}
