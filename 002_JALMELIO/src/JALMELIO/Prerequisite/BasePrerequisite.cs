using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JALMELIO.Prerequisite
{
	/// <summary>
	/// One node of a condition tree: a basic condition on one id (BasicPrerequisite) or a set of
	/// nodes joined by AND or OR (SetPrerequisite). Eval checks the tree against the player's
	/// values by id; Parse collects the ids the tree asks about, so callers fetch only those.
	/// In JSON a node with "prerequisites" is a set, any other a basic condition.
	/// </summary>
	[Serializable]
	[JsonConverter(typeof(BasePrerequisiteConverter))]
	public abstract class BasePrerequisite : IComparable<BasePrerequisite>
	{
		[JsonProperty("type")]
		public PrerequisiteType type;

		/// <summary>
		/// Adds every id the tree refers to.
		/// </summary>
		public abstract void Parse(ref HashSet<int> keys);

		/// <summary>
		/// Whether the values (by id; a missing id counts as 0) meet the tree. When not, key and
		/// value tell the first condition that failed: its id and the value it asks for.
		/// </summary>
		public abstract bool Eval(Dictionary<int, int> values, ref int key, ref int value);

		/// <summary>
		/// Basic conditions come before sets; basic ones in order of type, id and operand.
		/// </summary>
		public int CompareTo(BasePrerequisite other)
		{
			if (other == null)
			{
				return -1;
			}
			BasicPrerequisite self = this as BasicPrerequisite;
			BasicPrerequisite otherBasic = other as BasicPrerequisite;
			if (self == null || otherBasic == null)
			{
				return (self == null ? 1 : 0) - (otherBasic == null ? 1 : 0);
			}
			int result = ((int)self.type).CompareTo((int)otherBasic.type);
			if (result == 0)
			{
				result = self.prerequisiteId.CompareTo(otherBasic.prerequisiteId);
			}
			if (result == 0)
			{
				result = self.operand.CompareTo(otherBasic.operand);
			}
			return result;
		}
	}
}
