/*
 * Holds display override entries for each prerequisite category, one list per category, with the
 * same category names as the condition trees in PrerequisiteSet. Each entry is a
 * PrerequisiteDisplayOverrideItem carrying a title and one condition that can be turned into a
 * BasicPrerequisite.
 */
using System;
using System.Collections.Generic;
using JALMELIO.Prerequisite;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

[Serializable]
public class PrerequisiteDisplayOverride
{
	public List<PrerequisiteDisplayOverrideItem> clanRanks;

	public List<PrerequisiteDisplayOverrideItem> heroLevels;

	public List<PrerequisiteDisplayOverrideItem> heroShards;

	public List<PrerequisiteDisplayOverrideItem> heroRanks;

	public List<PrerequisiteDisplayOverrideItem> heroTiers;

	public List<PrerequisiteDisplayOverrideItem> heroRelics;

	public List<PrerequisiteDisplayOverrideItem> heroDefences;

	public List<PrerequisiteDisplayOverrideItem> itemsOwned;

	public List<PrerequisiteDisplayOverrideItem> landStates;

	public List<PrerequisiteDisplayOverrideItem> questsUncollected;

	public List<PrerequisiteDisplayOverrideItem> requirements;

	public List<PrerequisiteDisplayOverrideItem> troopsOwned;

	public List<PrerequisiteDisplayOverrideItem> troopsInjured;
}
