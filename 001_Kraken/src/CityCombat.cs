/*
 * Value model for a city combat on a land; two combats are equal only when all five fields match.
 */
using System;

/// <summary>
/// Model for a city combat on your land.
/// </summary>
public class CityCombat : IEquatable<CityCombat>
{
    public int startDate;
    public int completionDate;
    public bool helpRequested;
    public int combatInstanceId;
    public int landId;

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        // A non-CityCombat argument becomes null here, so the typed overload returns false for it.
        CityCombat construction = obj as CityCombat;
        return Equals(construction);
    }

    public bool Equals(CityCombat other)
    {
        if (other == null)
        {
            return false;
        }
        else
        {
            // Every field takes part, including combatInstanceId and landId.
            return startDate == other.startDate &&
                   completionDate == other.completionDate &&
                   this.helpRequested == other.helpRequested &&
                   combatInstanceId == other.combatInstanceId &&
                   landId == other.landId;
        }
    }
}
