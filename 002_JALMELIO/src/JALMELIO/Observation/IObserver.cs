/*
 * Observer contract to start, start late or stop observing.
 */
namespace JALMELIO.Observation
{
	public interface IObserver
	{
		void StartObservation();

		void StartLateObservation();

		void StopObservation();
	}
}
