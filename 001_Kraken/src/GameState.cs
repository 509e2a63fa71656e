/*
 * Holds one snapshot of the player's state as public fields with no logic of its own. Most
 * collections are dictionaries keyed by int ids, and the rest are single objects, lists or plain
 * ints. LoginPacket carries one in its gameState field.
 */
using System.Collections.Generic;

public class GameState {
    public MapState mapState;
    public Dictionary<int, UserLandState> userLands;
    public Dictionary<int, Exploration> explorations;
    public Dictionary<int, Construction> constructions;
    public Dictionary<int, CityCombat> cityCombats;
    public Dictionary<int, Resource> resources;
    public RecoveryResources recoveryResources;
    /// <summary>
    /// Amounts here are long, unlike the float amounts held in Resource.
    /// </summary>
    public Dictionary<int, long> unlootableResources;
    public List<Notice> notices;
    public BankAccount bankAccount;
    public GroupInfo groupInfo;
    public QuestInfo quests;
    public List<UserConversation> conversations;
    public Dictionary<int, UserRequirement> userRequirements;
    public Research research;
    public TroopTraining troopTraining;
    public TroopHealing troopHealing;
    public Dictionary<int, UserHero> userHeroes;
    public HeroTierTimer heroTierTimer;
    public HeroRankTimer heroRankTimer;
    /// <summary>
    /// Times in this state, such as serverTime and the timers' start and completion dates, are held
    /// as int.
    /// </summary>
    public int serverTime;
    public int noticesLastViewedId;
    public int maxCreationsPerSync;
    public int productionInterrupted;
    public UserCity userCity;
    public WorldStatePacket worldState;
    public Dictionary<int, Bookmark> bookmarks;
    public World world;
    /// <summary>
    /// Two levels of int keys lead to a UserTroops record, and each record holds per-troop amounts
    /// and injured amounts.
    /// </summary>
    public Dictionary<int, Dictionary<int, UserTroops>> userTroops;
    public Dictionary<int, UserCounterUnit> userItems;
    public Dictionary<int, UserExperienceUnit> userEquipment;
    public Crafting crafting;
    public Dictionary<int, Combat> combats;
    public Dictionary<int, ScoutResult> scoutResults;
    public Dictionary<int, ResourceGathering> resourceGatherings;
    /// <summary>
    /// This is nullable, so an absent value stays distinct from zero.
    /// </summary>
    public int? combatLastUpdateTime;
    public Dictionary<int, UserRewardContainer> userRewardContainers;
    public Unlocking unlocking;
    public ClanChestRewardStats userClanChestRewardStats;
    public Dictionary<int, UserClanChest> userClanChests;
    /// <summary>
    /// This is nested like userTroops: an outer int key, then an inner int key for each stage
    /// record.
    /// </summary>
    public Dictionary<int, Dictionary<int, UserTutorialStage>> tutorial;
    public Dictionary<int, CompetitionInstance> competitionInstances;
    public Dictionary<int, UserCompetition> competitionProgresses;
    public Dictionary<int, Energy> userEnergy;
    public AllyStatsInfo allyStatsInfo;
    public List<int> blockedUserIdList;
}
