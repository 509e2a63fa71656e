using System;

/// <summary>
/// How many allies the player owns and what they cost together.
/// </summary>
[Serializable]
public class BaseAllyStatsInfo
{
	public int count;
	public long totalCost;
}
