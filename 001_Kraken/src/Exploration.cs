/*
 * Model of an exploration on a land; equality compares start date, completion date and help flag
 * only.
 */
using System;

/// <summary>
/// Model for an exploration on your land.
/// </summary>
public class Exploration : IEquatable<Exploration>
{
    public int startDate;
    public int completionDate;
    public bool helpRequested;
    public int landId;

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        // Non-Exploration arguments become null, which the typed overload treats as unequal.
        Exploration exploration = obj as Exploration;
        return Equals(exploration);
    }

    public bool Equals(Exploration other)
    {
        if (other == null)
        {
            return false;
        }

        return startDate == other.startDate &&
               completionDate == other.completionDate &&
               this.helpRequested == other.helpRequested;
    }
}
