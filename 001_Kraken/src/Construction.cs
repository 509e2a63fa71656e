/*
 * Model of a building construction on a land, with timing, help flag and target level. The
 * Building property looks up the building definition in the shared tech tree store by
 * levelRegenUnitId. Equality compares the two dates, the help flag, that id and level, but not
 * landId.
 */
using System;

/// <summary>
/// Model for a construction on your land.
/// </summary>
public class Construction : IEquatable<Construction>
{
    public int startDate;
    public int completionDate;
    public bool helpRequested;
    public int landId;
    public int levelRegenUnitId;
    public int level;

    public Building Building
    {
        get { return Singleton<TechTreeStore>.Instance.techTree.buildings[this.levelRegenUnitId]; }
        private set { }
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        // Non-Construction arguments become null here and compare unequal.
        Construction construction = obj as Construction;
        return Equals(construction);
    }

    public bool Equals(Construction other)
    {
        if (other == null)
        {
            return false;
        }
        else
        {
            return startDate == other.startDate &&
                   completionDate == other.completionDate &&
                   helpRequested == other.helpRequested &&
                   levelRegenUnitId == other.levelRegenUnitId &&
                   level == other.level;
        }
    }
}
