using System;
using System.Collections.Generic;
using JALMELIO.Utility;
using Fabric.Answers;
using UnityEngine;

namespace Kraken.Utility
{
	public class KrakenAnswers : Singleton<KrakenAnswers>
	{
		private string operatingSystem;
		private string deviceModel;

		private Dictionary<string, object> customAttributes =
			new Dictionary<string, object>();

		private Context loginContext = new Context();
		private Context createUserContext = new Context();

		/// <summary>
		/// Replaces and unregisters any earlier instance, so the last one built wins.
		/// </summary>
		public KrakenAnswers()
		{
			if (_instance != null)
			{
				SingletonUtility.UnregisterSingleton(_instance);
			}
			_instance = this;
			SingletonUtility.RegisterSingleton(this);
			// cache some static information
			operatingSystem = SystemInfo.operatingSystem;
			deviceModel = SystemInfo.deviceModel;
		}

		/// <summary>
		/// Lets us easily use Contexts to record length of time of processes
		/// </summary>
		public void StartLogin(string method)
		{
			loginContext.Start(method);
		}

		/// <summary>
		/// Records login.. if attempt isn't found, ignores since it is too
		/// fast.
		/// </summary>
		public void EndLogin(string method, bool success, bool? isLoggedIn = null)
		{
			// check to make sure our context is valid, if so log it
			if (loginContext.End(method))
			{
				PopulateDefaultCustomAttributes();
				AddAttributesFromContext(loginContext);
				if (isLoggedIn.HasValue)
				{
					// Added after the defaults are repopulated so the dictionary holds no
					// duplicate key.
					customAttributes.Add("Is Logged In", isLoggedIn.Value);
				}
				Answers.LogLogin(null, success, customAttributes);
			}
		}

		/// <summary>
		/// Lets us easily use Contexts to record length of time of processes
		/// </summary>
		public void StartCreateUser(string context)
		{
			createUserContext.Start(context);
		}

		/// <summary>
		/// Records "Create User".. if attempt isn't found, ignores since it is
		/// too fast.
		/// </summary>
		public void EndCreateUser(string context, bool success)
		{
			// check to make sure our context is valid, if so log it
			if (createUserContext.End(context))
			{
				PopulateDefaultCustomAttributes();
				AddAttributesFromContext(createUserContext);
				customAttributes.Add("Success", success);
				Answers.LogCustom("Create User", customAttributes);
			}
		}

		/// <summary>
		/// Populate the shared, default, attributes
		/// </summary>
		private void PopulateDefaultCustomAttributes()
		{
			// clear the dictionary;
			customAttributes.Clear();
			// populate our default attributes
			customAttributes.Add("Operating System", operatingSystem);
			customAttributes.Add("Device Model", deviceModel);
		}

		/// <summary>
		/// Adds the recorded data to the dictionary
		/// </summary>
		private void AddAttributesFromContext(Context context)
		{
			customAttributes.Add("Seconds", context.TotalSeconds);
		}

		/// <summary>
		/// Reports an error with the answers system.  Hopefully this is used
		/// rarely.
		/// </summary>
		private void ReportError(
			string eventName,
			Dictionary<string, object> customAttributes)
		{
			// add the error field
			customAttributes.Add("Event Name", eventName);
			// and post it as an error
			Answers.LogCustom("Internal Answers Error", customAttributes);
		}
	}

	/// <summary>
	/// Once a Start/End pair is misused, isSane stays false for good and all later Starts and Ends
	/// fail.
	/// </summary>
	public class Context
	{
		private bool inContext;
		private bool isSane;
		private string contextName;
		private DateTime startTime;
		private double totalSeconds;

		public Context()
		{
			this.inContext = false;
			this.isSane = true;
		}

		public double TotalSeconds
		{
			get { return this.totalSeconds; }
		}

		/// <summary>
		/// Starts the timer
		/// </summary>
		/// <returns><c>true</c>, if start was successful, <c>false</c> otherwise.</returns>
		/// <param name="contextName">Context name.</param>
		public bool Start(string contextName)
		{
			this.contextName = contextName;
			// A second Start before End breaks the context permanently.
			this.isSane = isSane && !this.inContext;
			if (this.isSane)
			{
				this.inContext = true;
				this.startTime = DateTime.UtcNow;
			}
			return this.isSane;
		}

		/// <summary>
		/// Ends the timer and calculates total time
		/// </summary>
		/// <returns><c>true</c>, if end was successful, <c>false</c> otherwise.</returns>
		/// <param name="contextName">Context name.</param>
		public bool End(string contextName)
		{
			// The name must match the one given to Start, and a timing must be running.
			this.isSane =
				isSane &&
				this.contextName == contextName &&
				this.inContext == true;
			if (this.isSane)
			{
				var endTime = DateTime.UtcNow;
				// Measured in UTC, so local clock shifts do not alter the span.
				this.totalSeconds = (endTime - startTime).TotalSeconds;
				this.inContext = false;
			}
			return this.isSane;
		}
	}
}
