/*
 * Serializable pairing of a channel name with a dictionary of parameters.
 */
using System;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Utility;

[Serializable]
public class Subscription
{
	public string channel;
	public Dictionary<string, object> parameters;
}
