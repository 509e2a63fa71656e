/*
 * A player's level in one tech tree requirement, resolving the requirement model by id on demand.
 */
using System;

public class UserRequirement : IEquatable<UserRequirement> {
    public int      requirementId;
    public int      level;
    public int      lastUpdated;
    
    /// <summary>
    /// JsonIgnore keeps the looked-up model out of JSON; it is fetched from the TechTreeStore on
    /// each get.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public Requirement Requirement { get => Singleton<TechTreeStore>.Instance.techTree.requirements.GetValueOrDefault(requirementId); private set { } }

    /// <summary>
    /// Equality uses requirementId and level only. lastUpdated is ignored, and null is never equal.
    /// </summary>
    public bool Equals(UserRequirement other) {
        if (other == null)
            return false;
        return this.requirementId == other.requirementId &&
               this.level == other.level;
    }
}
