/*
 * Declares two plain data holders for subscriptions: a target uri with query values, and a
 * response that carries only a success flag.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

using JALMELIO.Utility;


// ----------------------------------------------------------------------------
// Subscription callback
public class SubscriptionCallback
{
	public string uri;
	public Dictionary<string, object> query;
}

// ----------------------------------------------------------------------------
public class SubscriptionResponse
{
	public bool success;
}
