/*
 * Per-level data of a requirement: its prerequisites, resource costs, research time, attribute
 * values, optional display overrides for the prerequisites, and an optional required land id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class RequirementLevel
{
	public PrerequisiteSet prerequisites;

	public string description;

	public Dictionary<string, float> attributes;

	public int costRes1;

	public int costRes2;

	public int costRes3;

	public int costRes4;

	public int researchTime;

	public PrerequisiteDisplayOverride prereqDisplay;

	public int? requiredLandId;
}
