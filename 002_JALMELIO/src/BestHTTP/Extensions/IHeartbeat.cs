/*
 * Callback contract whose implementers receive a TimeSpan on each heartbeat update.
 */
using System;

namespace BestHTTP.Extensions
{
	public interface IHeartbeat
	{
		void OnHeartbeatUpdate(TimeSpan dif);
	}
}
