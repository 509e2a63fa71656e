/// <summary>
/// Helper class for mapping UserBuildings to lands
/// </summary>
public class UserBuildingLocation
{
	public int landId;
	public UserBuilding userBuilding;

	public UserBuildingLocation(int landId, UserBuilding building)
	{
		this.landId = landId;
		userBuilding = building;
	}

	public int Level
	{
		get
		{
			return userBuilding.level;
		}
	}
	
	public int Type
	{
		get
		{
			return userBuilding.Building.type;
		}
	}
}
