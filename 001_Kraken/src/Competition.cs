/*
 * Holds the definition of a competition, with its display properties, scoring action descriptions,
 * leaderboards and rewards. Several properties read string codes in properties to classify it.
 * Every derived property dereferences properties, so it must be set before any of them is read.
 */
using System;
using System.Collections.Generic;


public class Competition
{
    public class LeaderboardTypeInfo
    {
        public LeaderboardType type;
        public string name;
    }

    public class CompetitionProperties
    {
        /// <summary>
        /// String codes compared against properties.type and properties.participantFn by the
        /// Competition properties below.
        /// </summary>
        public const string COMPETITION_TYPE_RESOURCE_CREATION = "resource_creation";
        public const string COMPETITION_PARTICIPANT_TYPE_USER = "user";
        public const string COMPETITION_PARTICIPANT_TYPE_GROUP = "group";
        public const string COMPETITION_PARTICIPANT_TYPE_WORLD = "world";
        public List<CompetitionAction> actionsDescription;
        public string type;
        public string participantFn;
        public string backgroundAssetName;
        public string taskTypeTitle;
        public string themeAsset;
        public string questGiverAsset;
        public string defaultAudioAsset;
        public string startedMessage;
        public string rewardMessage;
        public string endingMessage;
        public string startedMessageAudioAsset;
        public string rewardMessageAudioAsset;
        public string endingMessageAudioAsset;
        /// <summary>
        /// Defaults used when the data does not supply these values: sort order 100, and the
        /// DEFAULT group stored as its int value 0.
        /// </summary>
        public int globalSortOrder = 100;
        public List<LeaderboardTypeInfo> leaderboards;
        public int group = (int)CompetitionGroupType.DEFAULT;
    }

    /// <summary>
    /// Sorts by sortRank ascending, then by points in descending string order, then by description
    /// ascending.
    /// </summary>
    public class CompetitionAction : IComparable<CompetitionAction>
    {
        public string description;
        public int sortRank;
        public string points;

        public int CompareTo(CompetitionAction otherAction)
        {
            if (sortRank != otherAction.sortRank)
            {
                return sortRank - otherAction.sortRank;
            }
            if (points != otherAction.points)
            {
                // The arguments are reversed to get descending order. The comparison is on the
                // strings, so "9" sorts before "10".
                return String.Compare(otherAction.points, points);
            }
            return description.CompareTo(otherAction.description);
        }
    }

    public enum CompetitionGroupType
    {
        DEFAULT = 0,
        RULE_THE_REALM = 1
    }

    public enum LeaderboardType
    {
        TOP = 0
    }

    public enum ParticipantType
    {
        USER = 0,
        GROUP = 1,
        WORLD = 2
    }


    public int id;
    public string title;
    public string description;
    public List<int> scoreTypes;
    public CompetitionProperties properties;
    /// <summary>
    /// Reward lists keyed by an int.
    /// </summary>
    public Dictionary<int, List<CompetitionReward>> rewards;

    public bool isUserCompetition
    {
        get { return properties.participantFn == CompetitionProperties.COMPETITION_PARTICIPANT_TYPE_USER; }
    }

    public bool isGroupCompetition
    {
        get { return properties.participantFn == CompetitionProperties.COMPETITION_PARTICIPANT_TYPE_GROUP; }
    }

    public bool isWorldCompetition
    {
        get { return properties.participantFn == CompetitionProperties.COMPETITION_PARTICIPANT_TYPE_WORLD; }
    }
    
    /// <summary>
    /// A null or unrecognized participantFn falls back to USER, the same as the explicit user code.
    /// </summary>
    public ParticipantType participantType
    {
        get
        {
            switch (properties.participantFn)
            {
                case CompetitionProperties.COMPETITION_PARTICIPANT_TYPE_WORLD:
                    return ParticipantType.WORLD;
                case CompetitionProperties.COMPETITION_PARTICIPANT_TYPE_GROUP:
                    return ParticipantType.GROUP;
                case CompetitionProperties.COMPETITION_PARTICIPANT_TYPE_USER:
                    return ParticipantType.USER;
                default:
                    return ParticipantType.USER;
            }
        }
    }

    public bool isResourceCreationCompetition
    {
        get
        {
            return properties.type == CompetitionProperties.COMPETITION_TYPE_RESOURCE_CREATION;    
        }
    }
}
