/*
 * Keeps a list of observers and passes start, late-start and stop calls on to each of them. An
 * observer added after a start is started at once.
 */
using System.Collections.Generic;

namespace JALMELIO.Observation
{
	public class ObserverController
	{
		private bool started = false;
		private readonly List<IObserver> observers = new List<IObserver>();

		public void StartObservation()
		{
			started = true;
			foreach (var observer in observers)
			{
				observer.StartObservation();
			}
		}

		public void StartLateObservation()
		{
			if (!started) started = true;

			foreach (var observer in observers)
			{
				observer.StartLateObservation();
			}
		}

		public void StopObservation()
		{
			// Stop does not reset the started flag, so observers added later are still started.
			if (started)
			{
				foreach (var observer in observers)
				{
					observer.StopObservation();
				}
			}
		}

		public void AddObserver(IObserver observer)
		{
			observers.Add(observer);
			if (started)
				observer.StartObservation();
		}
	}
}
