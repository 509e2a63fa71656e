/*
 * One display override entry: a title plus the type, id and operand of a single condition, which
 * asBasic copies into a new BasicPrerequisite.
 */
using System;
using JALMELIO.Prerequisite;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

[Serializable]
public class PrerequisiteDisplayOverrideItem
{
	public string title;

	public int prerequisiteId;

	public int operand;

	/// <summary>
	/// Newtonsoft reads and writes this enum by name, and ANY_OPERATOR stays when the JSON omits
	/// the field.
	/// </summary>
	[JsonConverterAttribute(typeof(StringEnumConverter))]
	public PrerequisiteType prereqType = PrerequisiteType.ANY_OPERATOR;

	public BasicPrerequisite asBasic()
	{
		return new BasicPrerequisite
		{
			type = this.prereqType,
			prerequisiteId = this.prerequisiteId,
			operand = this.operand
		};
	}
}
