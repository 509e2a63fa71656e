/*
 * Competition reward thresholds by score or rank, and whether rewards can be collected after the
 * event.
 */
using UnityEngine;
using UnityEngine.UI;

public enum CompetitionRewardThresholdType
{
    SCORE_ABSOLUTE = 1,
    RANK = 2
}

public enum CompetitionRewardCollectableMode
{
    NOT_USER_COLLECTABLE = 0,
    USER_COLLECTABLE_POST_EVENT = 1
}
