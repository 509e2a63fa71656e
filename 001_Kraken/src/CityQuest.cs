/*
 * Defines a quest kind whose properties add completion-message and displayed-asset fields. It
 * always counts as started and counts as completed once its visible score reaches the visible
 * required score. TechTreeCityQuest is a separate serializable id record.
 */
using System;

#region CityQuestProperties

public class CityQuestProperties : BaseQuestProperties
{
	public string completeMessage;
	public string completeMessageAudioAsset;
	public string displayedAsset;
	
	public CityQuestProperties ()
	{
	}	
}
#endregion

#region CityQuest

public class CityQuest : BaseQuest, IComparable<CityQuest>
{
	public CityQuestProperties properties;

	public CityQuest ()
	{
	}	

	public override BaseQuestProperties GetProperties ()
	{
		return this.properties;
	}

	public override bool started
	{
		get 
		{
			// City quests always show as started
			return true;
		}
	}

	public override bool completed
	{
		get 
		{
			// A null visibleRequiredScore makes the lifted comparison false, so the quest is never
			// complete; a score of 100 against a required 100 is complete.
			return visibleRequiredScore != null && this.visibleScore >= visibleRequiredScore;
		}
	}
	
    /// <summary>
    /// IComparable
    /// </summary>
    public int CompareTo(CityQuest other)
    {
        return Compare(this, other);
    }
    

}
#endregion

#region TechTreeCityQuest integration with BaseQuest
[Serializable]
public class TechTreeCityQuest
{
    public int id;
    public int buildingId;

}
#endregion
