/// <summary>
/// Values are set explicitly from 300 and skip 303. Give new kinds an unused number.
/// </summary>
public enum ActivityType
{
    COMBAT = 300, //战斗
    OFFENSIVE_REINFORCE = 301, //驻军(攻击)
    DEFENSIVE_REINFORCE = 302, //驻军(防守)
    RESOURCE_GATHERING = 304, //采集
    WONDER_CAPTURING = 305, //攻占wonder
    OFFENSIVE_REINFORCE_WONDER = 306, //wonder驻军(攻击)
}
