using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JALMELIO.Prerequisite
{
	/// <summary>
	/// Conditions joined by type: ALL needs all of them, ANY any one. Empty entries are skipped, and
	/// a set with none is met.
	/// </summary>
	[Serializable]
	public class SetPrerequisite : BasePrerequisite
	{
		[JsonProperty("prerequisites")]
		public List<BasePrerequisite> prerequisites = new List<BasePrerequisite>();

		private bool IsAny
		{
			get { return type == PrerequisiteType.ANY; }
		}

		public override void Parse(ref HashSet<int> keys)
		{
			if (prerequisites == null)
			{
				return;
			}
			foreach (BasePrerequisite prerequisite in prerequisites)
			{
				if (prerequisite != null)
				{
					prerequisite.Parse(ref keys);
				}
			}
		}

		/// <summary>
		/// An ANY set that fails reports the first of its conditions.
		/// </summary>
		public override bool Eval(Dictionary<int, int> values, ref int key, ref int value)
		{
			if (prerequisites == null)
			{
				return true;
			}
			bool any = IsAny;
			bool anyChecked = false;
			bool failureKept = false;
			int failedKey = 0;
			int failedValue = 0;
			foreach (BasePrerequisite prerequisite in prerequisites)
			{
				if (prerequisite == null)
				{
					continue;
				}
				anyChecked = true;
				int childKey = 0;
				int childValue = 0;
				bool met = prerequisite.Eval(values, ref childKey, ref childValue);
				if (met && any)
				{
					return true;
				}
				if (!met)
				{
					if (!any)
					{
						key = childKey;
						value = childValue;
						return false;
					}
					if (!failureKept)
					{
						failureKept = true;
						failedKey = childKey;
						failedValue = childValue;
					}
				}
			}
			if (any && anyChecked)
			{
				key = failedKey;
				value = failedValue;
				return false;
			}
			return true;
		}
	}
}
