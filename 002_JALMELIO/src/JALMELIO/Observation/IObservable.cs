/*
 * Observer registry: add, remove or clear callbacks, and notify the observers.
 */
namespace JALMELIO.Observation
{
	public interface IObservable
	{
		void Observe(ObserverCallback callback);

		void RemoveObservation(ObserverCallback callback);

		void ClearObservation();

		void NotifyObservers();
	}
}
