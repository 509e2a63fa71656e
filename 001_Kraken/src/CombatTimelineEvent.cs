/*
 * Timeline entry of one type for a participant, keeping the server timestamp and a local clock
 * time derived from it.
 */
using System;
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.Utility;

public class CombatTimelineEvent
{
	public enum Type
	{
		ENGAGE,
		WITHDRAW,
		RESULT,
		REVIVE
	}

	public Type type;
	public CombatParticipant participant;
	public int timestamp;
	public DateTime clientDateTime;

	public CombatTimelineEvent(Type type, CombatParticipant participant, int timestamp)
	{
		this.type = type;
		this.participant = participant;
		this.timestamp = timestamp;
		DateTime eventServerTime = BaseUtility.TimestampToDateTime(timestamp);
		// Local now minus the event's age measured against UTC now, so an event 90 seconds old
		// lands 90 seconds before local now.
		clientDateTime = DateTime.Now.TrimMilliseconds().Subtract(DateTime.UtcNow.TrimMilliseconds().Subtract(eventServerTime));
	}
}
