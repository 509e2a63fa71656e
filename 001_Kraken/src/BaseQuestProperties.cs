using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="double")]
public class BaseQuestProperties
{
	public string questGiverAsset;
	public string taskTypeTitle;
	public bool displayProgress;
	public List<ulong> progressThresholds;
	public string progressMessage;
	public string progressMessageAudioAsset;
	public string assetName;
	public string backgroundAssetName;
	public string defaultAudioAsset;

	public BaseQuestProperties()
	{
	}

	/// <summary>
	/// Determines whether the specified oldScore and newScore are in different progress thresholds.
	/// </summary>
	/// <returns><see langword="true" /> if a threshold lies between the two scores, <see langword="false" /> if there is not.</returns>
	/// <param name="oldScore">Old score.</param>
	/// <param name="newScore">New score.</param>
	public bool AreInDifferentThresholds(ulong oldScore, ulong newScore)
	{
		// If not displaying progress then no new messages can have come through.
		if (displayProgress == false || oldScore >= newScore) 
		{
			return false;
		}
		
		// If the progress thresholds are not valid...
		if (progressThresholds == null)
		{
			// ...then we just want to know if the score has gone up at all.
			return oldScore < newScore; 
		}
		
		// Loop through all the quest thresholds.
		for (int i = 0; i < progressThresholds.Count; i++)
		{
			// Find the first threshold above the oldScore.
			if (oldScore < progressThresholds [i])
			{
				// Then check if the new score is equal or above that threshold.
				// Either the oldScore or the newScore must be below the threshold but not BOTH.
				return newScore >= progressThresholds [i]; 
			}
		}
		// If no threshold was matched then false should be returned.
		return false; 
	}
	
	/// <summary>
	/// The <see cref="IEqualityComparer"/> to use for comparing BaseQuestProperties instances
	/// </summary>
	public static readonly IEqualityComparer<BaseQuestProperties> DEFAULT_EQUALITY_COMPARER = new QuestEquality.QuestPropertiesDataEquality();
	
	/// <summary>
	/// Equality and hashing both go through the shared comparer, so they stay consistent.
	/// </summary>
	public override bool Equals(object obj)
	{
		if (obj == null) return false;
		if (object.ReferenceEquals (this, obj)) return true;
		
		if (!(obj is BaseQuestProperties)) return false;
		var other = (BaseQuestProperties)obj;
		
		return BaseQuestProperties.DEFAULT_EQUALITY_COMPARER.Equals (this, other);
	}

	public override int GetHashCode()
	{
		return BaseQuestProperties.DEFAULT_EQUALITY_COMPARER.GetHashCode (this);
	}
}
