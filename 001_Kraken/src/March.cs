/*
 * Models one troop march on the realm map as a RealmObject whose objectType is its MarchType, and
 * turns the server's tile coordinates and timestamps into live answers for the client. Each
 * position query takes a DateTime, usually the synced server time. Between SourceDateTime and
 * DestinationDateTime it interpolates along the straight line from source to destination, and
 * outside that window it clamps to the nearer endpoint. Setters on coordinates and times clear
 * lazily filled caches of direction, world positions and DateTimes, so derived values follow
 * whatever is written. Label and permission properties combine march type, stationing fields,
 * ownership and ongoing combat activities from the realm store.
 */
using System;
using UnityEngine;
using Debug=UnityEngine.Debug;

[Serializable]
public class March : RealmObject
{
    public static readonly float DEFAULT_MARCH_SPEED = 0.2f; //Tiles Per Second

    private int _sourceX;
    private int _sourceY;
    private int _destinationX;
    private int _destinationY;
    /// <summary>
    /// sourceTime starts movement along the path and destinationTime ends it; departureTime and
    /// arrivalTime are separate stamps compared with them by delayed, DepartureDelay and
    /// ArrivalDelay.
    /// </summary>
    private int _sourceTime;
    private int _destinationTime;
    private int _departureTime;
    private int _arrivalTime;

    /// <summary>
    /// Tiles per second, the same unit as DEFAULT_MARCH_SPEED; the interpolation scales it by the
    /// seconds still remaining to step back from the destination.
    /// </summary>
    public float speed = 0;
    
    /// <summary>
    /// Each nullable type/id pair below becomes a RealmKey only when both halves are set; otherwise
    /// the derived key property is null.
    /// </summary>
    public int? sourceSiteObjectType;
    public int? sourceSiteObjectId;
	public int? destinationSiteObjectType;
    public int? destinationSiteObjectId;
    /// <summary>
    /// Any value here means the march is stationed, either in an activity or at a site.
    /// </summary>
    public WorldModelType? stationingModelType;
    public int? stationingObjectType;
    public int? stationingObjectId;

    #region Variables for Realm Core
    /// <summary>
    /// Unit vector from source to destination, cleared by every coordinate setter and rebuilt on
    /// the next read of direction.
    /// </summary>
    private Vector2? _direction = null;

    public int sourceX
    {
        get
        {
            return _sourceX;
        }
        set
        {
            // Writing an equal value is ignored, so repeated updates with unchanged data keep the
            // caches.
            if (value != _sourceX)
            {
                _sourceX = value;
                _direction = null; // Need to recompute the direction
                _sourcePosition = null;
            }
        }
    }

    public int sourceY
    {
        get
        {
            return _sourceY;
        }
        set
        {
            if (value != _sourceY)
            {
                _sourceY = value;
                _direction = null; // Need to recompute the direction
                _sourcePosition = null;
            }
        }
    }

    public int destinationX
    {
        get
        {
            return _destinationX;
        }
        set
        {
            if (value != _destinationX)
            {
                _destinationX = value;
                _direction = null; // Need to recompute the direction
                _destinationPosition = null;
            }
        }
    }

    public int destinationY
    {
        get
        {
            return _destinationY;
        }
        set
        {
            if (value != _destinationY)
            {
                _destinationY = value;
                _direction = null; // Need to recompute the direction
                _destinationPosition = null;
            }
        }
    }

    public int sourceTime
    {
        get
        {
            return _sourceTime;
        }
        set
        {
            if (value != _sourceTime)
            {
                _sourceTime = value;
                _sourceDateTime = null; // Need to recompute date time
            }
        }
    }

    public int destinationTime
    {
        get
        {
            return _destinationTime;
        }
        set
        {
            if (value != _destinationTime)
            {
                _destinationTime = value;
                _destinationDateTime = null; // Need to recompute date time
            }
        }
    }

    public int departureTime
    {
        get
        {
            return _departureTime;
        }
        set
        {
            if (value != _departureTime)
            {
                _departureTime = value;
                _departureDateTime = null; // Need to recompute date time
            }
        }
    }

    public int arrivalTime
    {
        get
        {
            return _arrivalTime;
        }
        set
        {
            if (value != _arrivalTime)
            {
                _arrivalTime = value;
                _arrivalDateTime = null; // Need to recompute date time
            }
        }
    }

    //Derived key properties
    public RealmKey SourceSiteKey
    {
        get
        {
            return GetObjectKeyOrNull(sourceSiteObjectType, sourceSiteObjectId);
        }
    }

    public RealmKey DestinationSiteKey
    {
        get
        {
            return GetObjectKeyOrNull(destinationSiteObjectType, destinationSiteObjectId);
        }
    }

    public RealmKey ActivityObjectKey
    {
        get
        {
            return GetObjectKeyOrNull(stationingObjectType, stationingObjectId);
        }
    }
    #endregion

	public MarchType marchType
	{
		get
		{
			return (MarchType)objectType;
		}
	}

	/// <summary>
	/// Converts destinationTime on every call instead of using the DestinationDateTime cache; true
	/// from that instant onward on the synced server clock.
	/// </summary>
	public bool atDestination
	{
		get
		{
			DateTime destinationDateTime = BaseUtility.TimestampToDateTime(destinationTime);
            DateTime clientTime = Singleton<TimeSyncStore>.Instance.CurrentServerTime;
			return clientTime >= destinationDateTime;
		}
	}

	/// <summary>
	/// Movement begins at sourceTime, so a march that has departed but is still delayed reads false
	/// here.
	/// </summary>
	public bool startedMarching
	{
		get
		{
			DateTime clientTime = Singleton<TimeSyncStore>.Instance.CurrentServerTime;
			return clientTime >= SourceDateTime;
		}
	}

	public RealmCoordinate CurrentCoordinate
	{
		get
		{
			return GetCoordinate(Singleton<TimeSyncStore>.Instance.CurrentServerTime);
		}
	}

	/// <summary>
	/// Walks back from the destination rather than forward from the source: destination minus
	/// direction times speed times seconds remaining, each axis rounded to a whole tile. Example:
	/// source (0,0), destination (10,0), speed 0.2 and 20 s left give x = 10 - round(1*0.2*20) = 6,
	/// y = 0.
	/// </summary>
	public RealmCoordinate GetCoordinate(DateTime dateTime)
	{
		RealmCoordinate coordinate;
		
		if(dateTime >= DestinationDateTime)
		{
			coordinate.x = destinationX;
			coordinate.y = destinationY;
		}
		else if (dateTime <= SourceDateTime)
		{
			coordinate.x = sourceX;
			coordinate.y = sourceY;
		}
		else
		{
			
			Vector2 direction = new Vector2(destinationX - sourceX, destinationY - sourceY).normalized;
			float remainingTime = (float)(DestinationDateTime - dateTime).TotalSeconds;
			coordinate.x = destinationX - Mathf.RoundToInt(direction.x * speed * remainingTime);
			coordinate.y = destinationY - Mathf.RoundToInt(direction.y * speed * remainingTime);
		}
		
		return coordinate;
	}

	public double CurrentProgress
	{
		get
		{
			return GetProgress(Singleton<TimeSyncStore>.Instance.CurrentServerTime);
		}
	}

	/// <summary>
	/// Fraction of the travel window elapsed, from 0 to 1. Example: window 100 to 200 s and a date
	/// at 150 s give 50/100 = 0.5. The early returns let the division run only strictly inside the
	/// window, so its denominator is positive even for a zero-length march.
	/// </summary>
	public double GetProgress(DateTime dateTime)
	{
		if (dateTime <= SourceDateTime) {
						return 0;
				}
			
		if (dateTime >= DestinationDateTime) {
						return 1;
				}
		
		return (dateTime-SourceDateTime).TotalSeconds / (DestinationDateTime-SourceDateTime).TotalSeconds;
	}

	public Vector2 CurrentPosition
	{
		get
		{
			return GetPosition(Singleton<TimeSyncStore>.Instance.CurrentServerTime);
		}
	}

	//Returns world position instead of tile position
	public Vector2 GetPosition(DateTime dateTime)
	{
		if (dateTime <= SourceDateTime) 
		{
			return SourcePosition;
		}
		
		if (dateTime >= DestinationDateTime) 
		{
			return DestinationPosition;
		}
		
		// Same backward interpolation as GetCoordinate, but unrounded, using the cached direction
		// and scaled by TILE_SIZE into world units.
		return DestinationPosition - direction * speed * (float)(DestinationDateTime - dateTime).TotalSeconds * RealmLayoutTileController.TILE_SIZE;
	}

	/// <summary>
	/// Eases a caller-held position toward the destination instead of computing the exact point.
	/// The lerp factor is this frame's deltaTime over the seconds left, so a 0.02 s frame with 2 s
	/// left moves 1% of the gap. Vector2.Lerp clamps the factor at 1, which snaps the position to
	/// the destination in the final frame.
	/// </summary>
	public Vector2 GetSmoothPosition(DateTime dateTime, Vector2 position)
	{
		
		if (dateTime <= SourceDateTime) 
		{
			return SourcePosition;
		}
		
		if (dateTime >= DestinationDateTime) 
		{
			return DestinationPosition;
		}
		
		return Vector2.Lerp (position, DestinationPosition, Time.deltaTime / (float)(DestinationDateTime - dateTime).TotalSeconds);
	}

	//Only valid if AllowedToDraw()
	public float distanceToDestination
	{
		get
		{
			// Euclidean distance in tiles from the rounded current tile to the destination tile, 0
			// once arrived.
			RealmCoordinate coord = CurrentCoordinate;
			int dx = coord.x - destinationX;
			int dy = coord.y - destinationY;
			return Mathf.Sqrt(dx * dx + dy * dy);
		}
	}

	//Only valid if AllowedToDraw()
	public bool isSpeededUp
	{
		get
		{
			// ActiveState turns null after stateExpiryTime passes, so an expired speedup no longer
			// counts here and speedable can become true again.
			return ActiveState == (int)MarchState.SPEEDUP;
		}
	}

	//Only valid if AllowedToDraw()
	public bool returning
	{
		get
		{
			// A player's city whose id is the owner's user id is treated as the owner's home, so
			// heading there counts as returning.
			return destinationSiteObjectType == ObjectType.USER_REALM && 
					destinationSiteObjectId.HasValue &&
					destinationSiteObjectId == ownerUserId;
		}
	}

	public bool isArriving
	{
		get
		{
			// An outbound march that is neither stationed nor heading home.
			return (!stationingModelType.HasValue && !returning);
		}
	}

	public Vector2 direction
	{
		get
		{
			if (!_direction.HasValue)
			{
				// Equal source and destination give a zero vector, because Unity's normalized
				// returns zero for near-zero length.
				_direction = new Vector2(destinationX - sourceX, destinationY - sourceY).normalized;
			}
			return _direction.Value;
		}
	}

	public string action
	{
		get {
			return getAction(false);
		}
	}
	public string shortAction
	{
		get {
			return getAction(true);
		}
	}
	/// <summary>
	/// Builds the label through successive overrides, later steps winning: a marching or returning
	/// default, a resources variant, a preparing or rallying text for a delayed march not yet
	/// moving, then a stationed label chosen by march type. Types missing from the switch keep the
	/// earlier text.
	/// </summary>
	private string getAction (bool isShort)
	{
		//Default message - marching to targetName
		string actionString =(string)(returning ? (isShort ? new LocalizedString("Returning") : new LocalizedString("Returning from")) : (isShort ? new LocalizedString("Marching") : new LocalizedString("Marching to")));

		if(marchType == MarchType.USER_RESOURCE)
		{
			actionString =(string)(returning ? (isShort ? new LocalizedString("Returning") : new LocalizedString("Returning from")) : (isShort ? new LocalizedString("Sending resources") : new LocalizedString("Sending resources to")));
		}
		
		//Stationed March
		if(!returning && !startedMarching && delayed)
		{
			if (isRallyInitiator)
			{
				actionString = (string)new LocalizedString("Rallying");
			}
			else
			{
				actionString = (string)new LocalizedString("Preparing");
			}
		}
		//Attacking or returning
		bool? isOffensive = null;
		// Gathering marches scan ongoing combat at the destination site. An activity that starts
		// exactly at arrivalTime and belongs to the march owner marks the march offensive and
		// stops the scan. One starting at or after arrival with no owner, or the same owner, marks
		// it defensive, and a later entry can still change that.
		if(marchType == MarchType.USER_GATHERING)
		{
			foreach (Activity ongoingActivity in Singleton<RealmStore>.Instance.GetOngoingCombatActivities(false, DestinationSiteKey))
			{
				
				if(ongoingActivity.startTime != null && ongoingActivity.startTime == arrivalTime && ongoingActivity.ownerUserId != null && ongoingActivity.ownerUserId == ownerUserId)
				{
					isOffensive = true;
					break;
				}
				else if(ongoingActivity.startTime >= arrivalTime && !(ongoingActivity.ownerUserId != null && ongoingActivity.ownerUserId != ownerUserId))
				{
					isOffensive = false;
				}
			}
		}

		if (isStationing)
		{
			switch (marchType)
			{
				case MarchType.USER_OFFENSIVE_STATIC:
					actionString = (string)new LocalizedString("Attacking");
					break;
				case MarchType.USER_DEFENSIVE:
					actionString = (string)new LocalizedString("Defending");
					break;
				case MarchType.USER_SCOUTING:
					actionString = (string)new LocalizedString("Scouting");
					break;
				case MarchType.USER_CASTING:
					actionString = (string)new LocalizedString("Casting");
					break;
				case MarchType.USER_RESOURCE:
					actionString = (string)(isShort ? new LocalizedString("Depositing") : new LocalizedString("Gifting Resources"));
					break;
				case MarchType.USER_GATHERING:
					if(isOffensive.HasValue && isOffensive.Value)
					{
						actionString = (string)new LocalizedString("Attacking");
					}
					else if(isOffensive.HasValue && !isOffensive.Value)
					{
						actionString = (string)new LocalizedString("Defending");
					}
					else
					{
						// With no matching combat, the march's gathering activity is looked up by
						// ActivityObjectKey. Loading is shown while that activity is not ended yet
						// has no end time, or an end time already reached on the client clock;
						// otherwise the gathering label is shown.
						Activity gatherActivity=null;
						Singleton<RealmStore>.Instance.activities.TryGetValue(ActivityObjectKey, out gatherActivity);
						if(gatherActivity!=null && !gatherActivity.IsEnded && (!gatherActivity.EndDateTime.HasValue || gatherActivity.EndDateTime <= Singleton<TimeSyncStore>.Instance.CurrentClientTime))
						{
							actionString = (string)new LocalizedString("Loading...");
						}
						else
						{
							actionString = (string)(isShort ? new LocalizedString("Gathering") : new LocalizedString("Gathering Resources"));
						}
					}
					break;
				case MarchType.USER_RALLY_JOIN:
					actionString = (string)(new LocalizedString("Rallying"));
					break;
			}
		}
		return actionString;
	}

	//Only valid if AllowedToDraw()
	public int actionX
	{
		get
		{
			// A returning march points at its source tile, matching the Returning from label; any
			// other march points at its destination.
			return returning ? sourceX : destinationX;
		}
	}

	//Only valid if AllowedToDraw()
	public int actionY
	{
		get
		{
			return returning ? sourceY : destinationY;
		}
	}

	//Contains the descriptives split by ','
	//Index 0: Name
	//Index 1: GroupId
	//Index 2: GroupName
	//Index 3: ActivityID
	//Index 4: InitiatorID
	private const int TARGET_NAME_INDEX = 0;
	private const int TARGET_GROUP_ID_INDEX = 1;
	private const int TARGET_GROUP_TAG_INDEX = 2;
	private const int TARGET_ACTIVITY_ID_INDEX = 3;
	private const int TARGET_ACTIVITY_INITIATOR_ID_INDEX = 4;
	/// <summary>
	/// Split from description on first use by any target property and reused after that; each
	/// reader needs at least as many comma fields as the index it reads. Example: Name,12,TAG,,
	/// gives display name [TAG]Name, group id 12, and null activity and initiator ids.
	/// </summary>
	private string[] descriptives = null;

	//Only valid if AllowedToDraw()
	public string targetName
	{
		get
		{
			if (descriptives == null)
				descriptives = description.Split(',');	
			return descriptives[TARGET_NAME_INDEX];
		}
	}

	//Only valid if AllowedToDraw()
	public int? targetGroupId
	{
		get
		{
			if (descriptives == null)
				descriptives = description.Split(',');	
			// An empty field means no group; any other content must parse as an int.
			return descriptives[TARGET_GROUP_ID_INDEX].Equals(string.Empty) ? null : (int?)int.Parse(descriptives[TARGET_GROUP_ID_INDEX]);
		}
	}
	
	//Only valid if AllowedToDraw()
	public string targetGroupTag
	{
		get
		{
			if (descriptives == null)
				descriptives = description.Split(',');	
			// Keyed on the group id field rather than the tag, so a tag without an id still yields
			// null.
			return descriptives[TARGET_GROUP_ID_INDEX].Equals(string.Empty) ? null : descriptives[TARGET_GROUP_TAG_INDEX];
		}
	}

	//Only valid if AllowedToDraw()
	public string displayTargetName
	{
		get
		{
			if (descriptives == null)
				descriptives = description.Split(',');	

			if (descriptives[TARGET_GROUP_ID_INDEX].Equals(string.Empty))
				return descriptives[TARGET_NAME_INDEX];
			return string.Format("[{0}]{1}", descriptives[TARGET_GROUP_TAG_INDEX], descriptives[TARGET_NAME_INDEX]);
		}
	}

	public int? targetActivityId
	{
		get
		{
			if (descriptives == null)
				descriptives = description.Split(',');	
			return descriptives[TARGET_ACTIVITY_ID_INDEX].Equals(string.Empty) ? null : (int?)int.Parse(descriptives[TARGET_ACTIVITY_ID_INDEX]);
		}
	}
	
	public int? targetActivityInitiatorId
	{
		get
		{
			if (descriptives == null)
				descriptives = description.Split(',');	
			return descriptives[TARGET_ACTIVITY_INITIATOR_ID_INDEX].Equals(string.Empty) ? null : (int?)int.Parse(descriptives[TARGET_ACTIVITY_INITIATOR_ID_INDEX]);
		}
	}

	//Only valid if AllowedToDraw()
	public bool isInitiator
	{
		get
		{
			// A march not tied to any activity counts as its own initiator.
			if (targetActivityId == null)
				return true;

			return ownerUserId.HasValue && ownerUserId == targetActivityInitiatorId;
		}
	}

	//Only valid if AllowedToDraw()
	public bool recallable
	{
		get
		{
			return OwnedByMe && !returning && marchType != MarchType.USER_RALLY_JOIN;
		}
	}

	//Only valid if AllowedToDraw()
	public bool speedable
	{
		get
		{
			// Also false once an active speedup state applies or the march has arrived.
			return OwnedByMe && !isSpeededUp && !atDestination;
		}
	}

	//Only valid if AllowedToDraw()
	public bool sendbackable
	{
		get
		{
			// Only defensive marches reinforcing the current user's own city qualify.
			return marchType == MarchType.USER_DEFENSIVE &&
					destinationSiteObjectType == ObjectType.USER_REALM &&
					destinationSiteObjectId == UserStore.Instance.gameUser.userId &&
					!returning;
		}
	}

	//Only valid if AllowedToDraw()
	public bool isStationing
	{
		get
		{
			return stationingModelType.HasValue;
		}
	}

	//Only valid if AllowedToDraw()
	public bool inActivity
	{
		get
		{
			return stationingModelType == WorldModelType.ACTIVITY;
		}
	}

	//Only valid if AllowedToDraw()
	public bool inSite
	{
		get
		{
			return stationingModelType == WorldModelType.SITE;
		}
	}

	public bool delayed
	{
		get
		{
			return sourceTime != departureTime;
		}
	}

	public bool isRallyInitiator
	{
		get
		{
			// Rally leaders are recognised as offensive static marches at level 2.
			return marchType == MarchType.USER_OFFENSIVE_STATIC && level == 2;
		}
	}

	public int speedupCost
	{
		get
		{
			return isRallyInitiator ? Singleton<ConfigStore>.Instance.GameConfig.val.pricing.rallyMarchSpeedupPointCost : Singleton<ConfigStore>.Instance.GameConfig.val.pricing.marchSpeedupPointCost;
		}
	}

	public bool isTeleportingMarch
	{
		get
		{
			if (marchType != MarchType.USER_CASTING)
			{
				return false;
			}

			if (components == null || components.Count <= 0)
			{
				return false;
			}

			foreach (RealmComponent comp in components)
			{
				if (comp.componentType == RealmComponentType.SPELL && comp.componentId == ItemStore.ITEM_ID_TELEPORT)
				{
					return true;
				}
			}
			return false;
		}
	}

	public bool IsInRange(RealmRange range)
	{
		RealmCoordinate coordinate = CurrentCoordinate;
		return range.Contains(coordinate.x, coordinate.y);
	}

	public bool WillPassRange(RealmRange range)
	{
		// Tests only the remaining leg from the rounded current tile to the destination, while
		// PathInRange tests the whole source-to-destination segment.
		RealmCoordinate coordinate = CurrentCoordinate;
		RealmCoordinate destination = new RealmCoordinate();
		destination.x = destinationX;
		destination.y = destinationY;

		return RealmMath.Intersect(coordinate, destination, range);
	}

	public bool PathInRange(RealmRange range)
	{
		RealmCoordinate source = new RealmCoordinate();
		source.x = sourceX;
		source.y = sourceY;

		RealmCoordinate destination = new RealmCoordinate();
		destination.x = destinationX;
		destination.y = destinationY;

		return RealmMath.Intersect(source, destination, range);
	}

	public int DepartureDelay
	{
		get
		{
			// Example: departureTime 1000 and sourceTime 1060 give 60 in the timestamps' own
			// units; ArrivalDelay likewise measures how far arrivalTime lies past destinationTime.
			return sourceTime - departureTime;
		}
	}

	public int ArrivalDelay
	{
		get
		{
			return arrivalTime - destinationTime;
		}
	}

	#region Date Time Variables
	/// <summary>
	/// Null means not yet computed, or cleared by one of the setters above.
	/// </summary>
	private DateTime? _departureDateTime = null;
	private DateTime? _arrivalDateTime = null;
	private DateTime? _sourceDateTime = null;
	private DateTime? _destinationDateTime = null;

	private Vector2? _sourcePosition = null;
	private Vector2? _destinationPosition = null;
	
	public DateTime DepartureDateTime
	{
		get
		{
			if (!_departureDateTime.HasValue)
				_departureDateTime = BaseUtility.TimestampToDateTime(departureTime);

			return _departureDateTime.Value;
		}
	}
	
	public DateTime ArrivalDateTime
	{
		get
		{
			if (!_arrivalDateTime.HasValue)
				_arrivalDateTime = BaseUtility.TimestampToDateTime(arrivalTime);

			return _arrivalDateTime.Value;
		}
	}

	public DateTime SourceDateTime
	{
		get
		{
			if (!_sourceDateTime.HasValue)
				_sourceDateTime = BaseUtility.TimestampToDateTime(sourceTime);

			return _sourceDateTime.Value;
		}
	}
	
	public DateTime DestinationDateTime
	{
		get
		{
			if (!_destinationDateTime.HasValue)
				_destinationDateTime = BaseUtility.TimestampToDateTime(destinationTime);

			return _destinationDateTime.Value;
		}
	}

	public Vector2 SourcePosition
	{
		get
		{
			// Converted from tile to world coordinates once and kept until sourceX or sourceY
			// changes.
			if (!_sourcePosition.HasValue)
				_sourcePosition = RealmLayoutTileController.GetTilePosition(sourceX, sourceY);

			return _sourcePosition.Value;
		}
	}
	
	public Vector2 DestinationPosition
	{
		get
		{
			if (!_destinationPosition.HasValue)
				_destinationPosition = RealmLayoutTileController.GetTilePosition(destinationX, destinationY);
	
			return _destinationPosition.Value;
		}
	}
	#endregion

	public string ToDebugString()
	{
		// Reads action, so for gathering marches this also runs the combat-activity scan.
		return key + " - owner: " + ownerUsername + " action: " + action + " departureTime: " + DepartureDateTime + " arrivalTime: " + ArrivalDateTime + " serverTime: " + Singleton<TimeSyncStore>.Instance.CurrentServerTime;
	}
}
