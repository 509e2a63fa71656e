using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JALMELIO.Prerequisite
{
	/// <summary>
	/// A condition on the player's value for one id (a research level, an item count...). type is
	/// the comparison (EQUAL ... NOT_EQUAL) of the value with operand; ANY_OPERATOR lets any value
	/// do, and any other type asks for a value of at least operand.
	/// </summary>
	[Serializable]
	public class BasicPrerequisite : BasePrerequisite
	{
		[JsonProperty("prerequisite_id")]
		public int prerequisiteId;

		[JsonProperty("operand")]
		public int operand;

		public override void Parse(ref HashSet<int> keys)
		{
			if (keys == null)
			{
				keys = new HashSet<int>();
			}
			keys.Add(prerequisiteId);
		}

		public override bool Eval(Dictionary<int, int> values, ref int key, ref int value)
		{
			int current = 0;
			if (values != null)
			{
				values.TryGetValue(prerequisiteId, out current);
			}
			if (_Eval(current))
			{
				return true;
			}
			key = prerequisiteId;
			value = operand;
			return false;
		}

		/// <summary>
		/// Whether the given value meets this condition.
		/// </summary>
		public bool _Eval(int current)
		{
			switch (type)
			{
				case PrerequisiteType.EQUAL:
					return current == operand;
				case PrerequisiteType.GREATER:
					return current > operand;
				case PrerequisiteType.GREATER_EQUAL:
					return current >= operand;
				case PrerequisiteType.LESS:
					return current < operand;
				case PrerequisiteType.LESS_EQUAL:
					return current <= operand;
				case PrerequisiteType.NOT_EQUAL:
					return current != operand;
				case PrerequisiteType.ANY_OPERATOR:
					return true;
				default:
					return current >= operand;
			}
		}
	}
}
