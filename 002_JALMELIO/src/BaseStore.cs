using JALMELIO.Observation;
using JALMELIO.UI;

/// <summary>
/// Base of the data stores. A store is built on first use (see Singleton), watches the screens
/// for their start and load, and gathers its observable collections in storeTrx: while the
/// remote client runs one response's hooks the whole set is in one transaction, so observers
/// hear once per response instead of once per change.
/// </summary>
public abstract class BaseStore<T> : Singleton<T>, IScreenObserver where T : class
{
	protected readonly AggregatedTransactional storeTrx = new AggregatedTransactional();

	private RemoteClient observedClient;
	private bool hookTransactionOpen = false;

	protected BaseStore()
	{
		BaseScreenController.ObserveScreen(this);
		if (BaseApplication.Instance != null && BaseApplication.Instance.remoteClient != null)
		{
			observedClient = BaseApplication.Instance.remoteClient;
			observedClient.AddResponseHookTransactionObserver(OnResponseHookTransaction);
		}
	}

	/// <summary>
	/// true comes before a response's hooks run and false after the last one. Only the
	/// transaction this store opened is committed.
	/// </summary>
	private void OnResponseHookTransaction(bool begin)
	{
		if (begin)
		{
			hookTransactionOpen = storeTrx.BeginTransaction();
		}
		else if (hookTransactionOpen)
		{
			hookTransactionOpen = false;
			storeTrx.CommitTransaction();
		}
	}

	public virtual void OnScreenStarted(BaseScreenController screen)
	{
	}

	public virtual void OnScreenLoaded(BaseScreenController screen)
	{
	}

	/// <summary>
	/// A cleared store stops watching screens and responses (its hooks too), so only its
	/// replacement reacts.
	/// </summary>
	public override void ClearSingletonInstance()
	{
		BaseScreenController.RemoveScreenObservation(this);
		if (observedClient != null)
		{
			observedClient.RemoveResponseHookTransactionObserver(OnResponseHookTransaction);
			observedClient.ClearResponseHooks(this);
			observedClient.ClearMetaHooks(this);
			observedClient = null;
		}
		base.ClearSingletonInstance();
	}
}
