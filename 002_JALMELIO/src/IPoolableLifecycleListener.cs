/// <summary>
/// Pool lifecycle hooks for initialization, for being granted from the pool and for being returned
/// to it.
/// </summary>
public interface IPoolableLifecycleListener
{
	void OnInitialized();

	void OnGrantedFromPool();

	void OnReturnToPool();
}
