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
		List<ObserverCallback> enumerableCallbacks = new List<ObserverCallback>();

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
				// The shared copy buffer is refilled on each call, so a callback that notifies
				// this same observable again replaces the list being looped over.
				enumerableCallbacks.Clear();
				// Callbacks are copied first so a callback may add or remove observers while the
				// loop runs.
				enumerableCallbacks.AddRange(callbacks);
#pragma warning disable 618
				// One throwing callback ends the loop and the exception reaches the caller; use
				// the safe variant to keep going.
				foreach (var callback in enumerableCallbacks)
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
				enumerableCallbacks.Clear();
				enumerableCallbacks.AddRange(callbacks);
				foreach (var callback in enumerableCallbacks)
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
		List<ObserverCallback<TFirst>> enumerableCallbacks = new List<ObserverCallback<TFirst>>();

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
				enumerableCallbacks.Clear();
				enumerableCallbacks.AddRange(callbacks);
#pragma warning disable 618
				foreach (var callback in enumerableCallbacks)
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
				enumerableCallbacks.Clear();
				enumerableCallbacks.AddRange(callbacks);
				foreach (var callback in enumerableCallbacks)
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
		List<ObserverCallback<TFirst, TSecond>> enumerableCallbacks = new List<ObserverCallback<TFirst, TSecond>>();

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
				enumerableCallbacks.Clear();
				enumerableCallbacks.AddRange(callbacks);
#pragma warning disable 618
				foreach (var callback in enumerableCallbacks)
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
				enumerableCallbacks.Clear();
				enumerableCallbacks.AddRange(callbacks);
				foreach (var callback in enumerableCallbacks)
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
