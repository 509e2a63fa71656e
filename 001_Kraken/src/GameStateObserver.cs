/*
 * Routes each "game_state" server response to the client-side stores. StartObservation registers a
 * hook on the remote client under that key with this observer as owner. StopObservation removes
 * the hook using the same key and owner, so each start should be paired with a stop on the same
 * instance. OnGameStateUpdate is public and static, so it can also be called directly with a
 * GameState.
 */
using JALMELIO.Observation;

public class GameStateObserver : IObserver
{
	private static ResponseHookCallback<GameState> GameStateResponseHook = null;

	public void StartObservation()
    {
        KrakenApplication.Instance.remoteClient.AddResponseHook<GameState>("game_state", this, OnGameStateUpdate);
	}

	/// <summary>
	/// Nothing to do in the late phase; only the early registration is needed.
	/// </summary>
	public void StartLateObservation()
    {
	}

	public void StopObservation()
    {
        KrakenApplication.Instance.remoteClient.RemoveResponseHook("game_state", this);
	}

	public static void OnGameStateUpdate(GameState gameState)
	{
		// Stores are updated one after another in this order, so a store that reads another store
		// during its handler sees the stores listed above it already updated.
		Singleton<BankStore>.Instance.OnGameStateUpdate(gameState);
		Singleton<LandStore>.Instance.OnGameStateUpdate(gameState);
		Singleton<NoticeStore>.Instance.OnGameStateUpdate(gameState);
		Singleton<ResourceStore>.Instance.OnGameStateUpdate(gameState);
		Singleton<TroopStore>.Instance.OnGameStateUpdate(gameState);
		Singleton<GroupStore>.Instance.OnGameStateUpdate(gameState);
		Singleton<ChatStore>.Instance.OnGameStateUpdate(gameState);
		Singleton<QuestStore>.Instance.OnGameStateUpdate(gameState);
		Singleton<RequirementStore>.Instance.OnGameStateUpdate(gameState);
		Singleton<RealmStore>.Instance.OnGameStateUpdate(gameState);
		Singleton<ItemStore>.Instance.OnGameStateUpdate(gameState);
		Singleton<AttributeStore>.Instance.OnGameStateUpdate(gameState);
		Singleton<CombatStore>.Instance.OnGameStateUpdate(gameState);
		Singleton<HeroStore>.Instance.OnGameStateUpdate(gameState);
		Singleton<EquipmentStore>.Instance.OnGameStateUpdate(gameState);
		Singleton<ChestStore>.Instance.OnGameStateUpdate(gameState);
		Singleton<ClanRewardStore>.Instance.OnGameStateUpdate(gameState);
		Singleton<CompetitionStore>.Instance.OnGameStateUpdate(gameState);
		Singleton<ConversationStore>.Instance.OnGameStateUpdate(gameState);
		// AllyStore is reached through its own Instance rather than through Singleton.
		AllyStore.Instance.OnGameStateUpdate(gameState);
		Singleton<MailStore>.Instance.OnGameStateUpdate(gameState);
		Singleton<TutorialStore>.Instance.OnGameStateUpdate(gameState);
	}
}
