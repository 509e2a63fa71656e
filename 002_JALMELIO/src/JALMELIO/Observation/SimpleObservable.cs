using System;
using System.Collections.Generic;
using JALMELIO.Utility;

namespace JALMELIO.Observation
{
	/// <summary>
	/// a raw version observable, the underlying backing support for most classes
	/// </summary>
	public class SimpleObservable : IObservable
	{
		/// <summary>
		/// A set, so observing the same callback twice registers it once, and call order is not
		/// defined.
		/// </summary>
		readonly HashSet<ObserverCallback> callbacks = new HashSet<ObserverCallback>();

		public void Observe(ObserverCallback callback)
		{
			callbacks.Add(callback);
		}

		public void RemoveObservation(ObserverCallback callback)
		{
			callbacks.Remove(callback);
		}

		public void ClearObservation()
		{
			callbacks.Clear();
		}

		public void NotifyObservers()
		{
			if (callbacks.Count > 0)
			{
				// Each call copies into its own list, so a callback that notifies this same
				// observable again does not disturb the list being looped over.
				// Callbacks are copied first so a callback may add or remove observers while the
				// loop runs.
				var snapshot = new List<ObserverCallback>(callbacks);
#pragma warning disable 618
				// One throwing callback ends the loop and the exception reaches the caller; use
				// the safe variant to keep going.
				foreach (var callback in snapshot)
				{
					callback();
				}
#pragma warning restore 618
			}
		}

		/// <summary>
		/// notify observer and with an exception safe mechenism
		/// </summary>
		public void NotifyObserversSafe()
		{
			if (callbacks.Count > 0)
			{
				var snapshot = new List<ObserverCallback>(callbacks);
				foreach (var callback in snapshot)
				{
					// A null callback is logged and skipped, not thrown.
					if (callback == null)
					{
						Logging.LogError("Attempted to call null observer callback");
					}
					else
					{
						try
						{
							callback();
						}
						catch (Exception e)
						{
							// Exceptions are logged per callback so the rest still run.
							Logging.LogException(e, "Error calling observer callback {0}\n{1}", e.Message, e.StackTrace);
						}
					}
				}
			}
		}

		public int Count
		{
			get { return callbacks.Count; }
		}
	}

	/// <summary>
	/// description same as above, ofwith specific generic args
	/// </summary>
	public class SimpleObservable<TFirst>
	{
		readonly HashSet<ObserverCallback<TFirst>> callbacks = new HashSet<ObserverCallback<TFirst>>();

		public void Observe(ObserverCallback<TFirst> callback)
		{
			callbacks.Add(callback);
		}

		public void RemoveObservation(ObserverCallback<TFirst> callback)
		{
			callbacks.Remove(callback);
		}

		public void ClearObservation()
		{
			callbacks.Clear();
		}

		public void NotifyObservers(TFirst first)
		{
			if (callbacks.Count > 0)
			{
				var snapshot = new List<ObserverCallback<TFirst>>(callbacks);
#pragma warning disable 618
				foreach (var callback in snapshot)
				{
					callback(first);
				}
#pragma warning restore 618
			}
		}

		/// <summary>
		/// notify observer and with an exception safe mechenism
		/// </summary>
		public void NotifyObserversSafe(TFirst first)
		{
			if (callbacks.Count > 0)
			{
				var snapshot = new List<ObserverCallback<TFirst>>(callbacks);
				foreach (var callback in snapshot)
				{
					if (callback == null)
					{
						Logging.LogError("Attempted to call null observer callback");
					}
					else
					{
						try
						{
							callback(first);
						}
						catch (Exception e)
						{
							Logging.LogException(e, "Error calling observer callback (first:{2}) {0}\n{1}", e.Message, e.StackTrace, first);
						}
					}
				}
			}
		}

		public bool HasObserver(ObserverCallback<TFirst> callback)
		{
			return callbacks.Contains(callback);
		}

		public int Count
		{
			get { return callbacks.Count; }
		}
	}

	public class SimpleObservable<TFirst, TSecond>
	{
		readonly HashSet<ObserverCallback<TFirst, TSecond>> callbacks = new HashSet<ObserverCallback<TFirst, TSecond>>();

		public void Observe(ObserverCallback<TFirst, TSecond> callback)
		{
			callbacks.Add(callback);
		}

		public void RemoveObservation(ObserverCallback<TFirst, TSecond> callback)
		{
			callbacks.Remove(callback);
		}

		public void ClearObservation()
		{
			callbacks.Clear();
		}

		public void NotifyObservers(TFirst first, TSecond second)
		{
			if (callbacks.Count > 0)
			{
				var snapshot = new List<ObserverCallback<TFirst, TSecond>>(callbacks);
#pragma warning disable 618
				foreach (var callback in snapshot)
				{
					callback(first, second);
				}
#pragma warning restore 618
			}
		}

		/// <summary>
		/// notify observer and with an exception safe mechenism
		/// </summary>
		public void NotifyObserversSafe(TFirst first, TSecond second)
		{
			if (callbacks.Count > 0)
			{
				var snapshot = new List<ObserverCallback<TFirst, TSecond>>(callbacks);
				foreach (var callback in snapshot)
				{
					if (callback == null)
					{
						Logging.LogError("Attempted to call null observer callback");
					}
					else
					{
						try
						{
							callback(first, second);
						}
						catch (Exception e)
						{
							Logging.LogException(e, "Error calling observer callback (first:{2}, second:{3}) {0}\n{1}", e.Message, e.StackTrace, first, second);
						}
					}
				}
			}
		}

		public bool HasObserver(ObserverCallback<TFirst, TSecond> callback)
		{
			return callbacks.Contains(callback);
		}

		public int Count
		{
			get { return callbacks.Count; }
		}
	}
}
