/*
 * Level curve data: levels keyed by int, each with experience cost and value plus optional time,
 * resource and point costs.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class ExperienceUnitLevelCurve {
	public int curve_id;
	public Dictionary<int, ExperienceUnitLevel> levels;
}

[Serializable]
public class ExperienceUnitLevel {
	public int experienceCost;
	public int experienceValue;

	public int? costTime;
	public int? costRes1;
	public int? costRes2;
	public int? costRes3;
	public int? costRes4;
	public int? costPoints;
}
