/*
 * Tracks the capture of a wonder, with owner, location and end timestamp. IsEnded is true once the
 * capture is completed or the end time is at or before the current server time.
 */
using System;
using Kraken;

public class WonderCapturing : ActivityModel {
	public int instanceId;
	public int wonderId;
	public string ownerName;
	public int? ownerGroupId;
	public string ownerGroupName;
	public int endTime;
	public int? lastCombatInstanceId;
	public int x;
	public int y;
	public bool viewed;
	public bool completed;
	
	private DateTime? _endDateTime = null;
	
	public DateTime? EndDateTime {
		get {
			if ( !_endDateTime.HasValue ) {
				// Cached on first read, so later changes to endTime are not reflected.
				_endDateTime = BaseUtility.TimestampToDateTime( (double)endTime );
			}
			return _endDateTime;
		}
	}
	
	public bool IsEnded {
		get {
			return completed || ( EndDateTime != null && EndDateTime <= Singleton<TimeSyncStore>.Instance.CurrentServerTime );
		}
	}
}
