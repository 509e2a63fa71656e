/*
 * Describes an unlock identified by a string key and a level. Its prerequisites are either given
 * directly or built from one requirement id and level.
 */
using System;
using JALMELIO.Prerequisite;

[Serializable]
public class Unfolding
{
	public string key;
	public int level;
	public int requirementId;
	public int requirementLevel;
	public PrerequisiteSet prerequisites;
	private PrerequisiteSet _prerequisites;

	/// <summary>
	/// Built on first read when none were supplied, then stored back so later reads return the same
	/// set. Example: requirementId 12 and level 3 give one GREATER_EQUAL check of 12 against 3; a 0
	/// in either leaves the set without requirements.
	/// </summary>
	public PrerequisiteSet Prerequisites
	{
		get
		{
			if (prerequisites == null) 
			{
				prerequisites = new PrerequisiteSet ();	

				if (requirementId > 0 && requirementLevel > 0) 
				{
					prerequisites.requirements = new BasicPrerequisite ()
					{
						type = PrerequisiteType.GREATER_EQUAL,
						prerequisiteId = requirementId,
						operand = requirementLevel
					};
				}
			}

			return prerequisites;
		}
	}

	/// <summary>
	/// Equal when key and level match. A null key on this object makes it unequal even to itself,
	/// while the typed overload below treats two null keys as equal.
	/// </summary>
	public override bool Equals (System.Object obj)
	{
		if (obj == null) 
		{
			return false;
		}

		Unfolding p = obj as Unfolding;

		if (key == null || p == null) 
		{
			return false;
		}

		return (key == p.key) && (level == p.level);
	}

	public bool Equals(Unfolding other)
	{
		if (other == null) 
		{
			return false;
		}

		return (key == other.key) && (level == other.level);
	}
}
