using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;

/// <summary>
/// Shows the city wall model that matches the town hall level. Awake sorts the wall levels
/// ascending once. Each land update then activates the highest level not above townHallLevel, or
/// the lowest level when none qualify, and deactivates every other level. A click invokes
/// onSelected and always reports the click as handled.
/// </summary>
public class CityLayoutWallController : MonoBehaviour,
	IClickListener
{
	[System.Serializable]
	public class CityLayoutWallLevel
	{
		public int level;
		public GameObject cityWall;
	}

	[System.Serializable]
	public class OnSelected : UnityEvent {}

	public CityLayoutWallLevel[] cityWallLevels;

	private List<CityLayoutWallLevel> sortedLevelList;

	public OnSelected onSelected;

	public void Awake()
	{
		sortedLevelList = new List<CityLayoutWallLevel>(cityWallLevels);
		sortedLevelList.Sort((wl1, wl2) =>
			{
				return wl1.level.CompareTo(wl2.level);
			});
	}

	public void OnEnable()
	{
		Singleton<LandStore>.Instance.lands.Observe(OnLandUpdate);
		OnLandUpdate();
	}
	public void OnDisable()
	{
		Singleton<LandStore>.Instance.lands.RemoveObservation(OnLandUpdate);
	}

	public void OnLandUpdate()
	{
		GameObject firstValidWall = null;
		foreach(var wallLevel in sortedLevelList)
		{
			// The first entry is always taken, and each later qualifying level hides the previous
			// one; for example, with levels 1, 5 and 10 and a town hall at 6, level 5 ends up
			// shown.
			if(firstValidWall == null || 
				wallLevel.level <= Singleton<LandStore>.Instance.townHallLevel)
			{
				if(firstValidWall != null)
				{
					firstValidWall.SetActive(false);
				}
				wallLevel.cityWall.SetActive(true);
				firstValidWall = wallLevel.cityWall;
			}
			else
			{
				wallLevel.cityWall.SetActive(false);
			}
		}
	}

	public bool OnClick()
	{
		if(onSelected != null)
			onSelected.Invoke();

		return true;
	}
}
