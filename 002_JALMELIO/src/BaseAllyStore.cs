using JALMELIO.Observation;

/// <summary>
/// Holds the player's ally stats (null until the game's store takes them from "ally_stats_info").
/// </summary>
public class BaseAllyStore : BaseStore<BaseAllyStore>
{
	public readonly ObservableObject<BaseAllyStatsInfo> allyStatsInfo = new ObservableObject<BaseAllyStatsInfo>();

	public BaseAllyStore()
	{
		storeTrx.Add(allyStatsInfo);
	}
}
