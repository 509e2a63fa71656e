/*
 * Holds a serialized array of trophy sprites for leaderboards.
 */
using UnityEngine;

[System.Serializable]
public class LeaderboardAssetContainer : ScriptableObject {
	public Sprite[] trophies;
} 
