/*
 * Research progress whose getters look up the tech-tree requirement and the user's requirement by
 * researchId on every read.
 */
using JALMELIO.Extension;

public class Research {
    public int researchId;
    public int level;
    public int startDate;
    public int completionDate;
    public bool helpRequested;

    public Requirement Requirement {
        get {
            // This uses the direct indexer, so a researchId missing from requirements throws
            // KeyNotFoundException.
            return Singleton<TechTreeStore>.Instance.techTree.requirements[researchId];
        }
    }

    public UserRequirement UserRequirement {
        get {
            return Singleton<RequirementStore>.Instance.userRequirements.GetValueOrNull(researchId);
        }
    }
}
