/// <summary>
/// Contract for singletons that can clear their stored instance.
/// </summary>
public interface IClearableSingleton
{
	void ClearSingletonInstance();
}
