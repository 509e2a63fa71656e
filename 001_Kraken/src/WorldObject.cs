/*
 * Base record for any object on the realm map, identified by a RealmKey built from objectType and
 * objectId and cached until either changes. Static helpers build keys from numbers, nullable pairs
 * or serialized text. Instance properties answer ownership and timed-state questions against the
 * current user, the group store and synced server time. RealmComponent entries describe troops,
 * dragons and resources attached to an object and convert to item views, while RealmKey wraps the
 * type/id pair.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Debug = UnityEngine.Debug;


public class RealmObject
{
	public int worldId;

	private int _objectType;
	public int objectType
	{
		get
		{
			return _objectType;
		}
		set
		{
			// Changing the type or id drops the cached key, so the next read rebuilds it.
			if (value != _objectType)
			{
				_objectType = value;
				_key = null;
			}
		}
	}
	
	private int _objectId;
	public int objectId
	{
		get
		{
			return _objectId;
		}
		set
		{
			if (value != _objectId)
			{
				_objectId = value;
				_key = null;
			}
		}
	}

	private RealmKey _key = null;
	public RealmKey key
	{
		get
		{
			if (_key == null)
			{
				_key = GetObjectKey(objectType, objectId);
			}
			return _key;
		}
	}

	public static RealmKey GetObjectKey(int objectType, int objectId)
	{
		return new RealmKey(objectType, objectId);
	}

	/// <summary>
	/// Pulls the integers out of the text, signed ones included, and uses the first two as type and
	/// id; fewer than two yields null. Example: (3, 42), the form RealmKey.ToString writes, parses
	/// back to type 3 and id 42.
	/// </summary>
	public static RealmKey GetObjectKey(string serializedKey)
	{
		//Capture All Numbers (Extract Properties)
		MatchCollection matches = Regex.Matches(serializedKey, @"-?\d+");
		if (matches.Count > 1)
		{
			int objectType = int.Parse(matches[0].Value);
			int objectId = int.Parse(matches[1].Value);
			return GetObjectKey(objectType, objectId);
		}
		return null;
	}

	//Fallback
	public static RealmKey GetObjectKey(string serializedKey, RealmObject realmObject)
	{
		// A live object's own key takes precedence over parsing the text.
		if (realmObject != null)
		{
			return realmObject.key;
		}
		return GetObjectKey(serializedKey);
	}

	public static RealmKey GetObjectKeyOrNull(int? objectType, int? objectId)
	{
		if (objectType.HasValue && objectId.HasValue)
		{
			return GetObjectKey(objectType.Value, objectId.Value);
		}
		return null;
	}

	public string ownerUsername;
	public string ownerGroupName;
	
	public string name;
	public string description;
	
	public int timestamp;
	
	// optional
	public int? ownerUserId;
	public int? ownerGroupId;

	public int? level;
	public ulong? size;
	public int? state;
	public int? stateExpiryTime;

	public List<RealmComponent> components;

	public string displayName
	{
		get 
		{
			// Unowned objects show their own name; owned ones show the owner, prefixed as
			// [group]user when a group id is set.
			if (!ownerUserId.HasValue)
				return name;

			if (ownerGroupId.HasValue)
				return string.Format("[{0}]{1}", ownerGroupName, ownerUsername);
			
			return ownerUsername;
		}
	}

	public int? ActiveState
	{
		get
		{
			// A state without an expiry never lapses; one with an expiry counts only until that
			// moment on the synced server clock and reads as null afterwards.
			if (!state.HasValue || !stateExpiryTime.HasValue)
			{
				return state;
			}

			DateTime dateTime = BaseUtility.TimestampToDateTime(stateExpiryTime.Value);
			if (dateTime > Singleton<TimeSyncStore>.Instance.CurrentServerTime)
			{
				return state;
			}
			return null;
		}
	}

	public bool OwnedByMe
	{
		get
		{
			return ownerUserId.HasValue && ownerUserId.Value == UserStore.Instance.gameUser.userId;
		}
	}

	public bool OwnedByMyClan
	{
		get
		{
			return ownerGroupId != null && ownerGroupId == Singleton<GroupStore>.Instance.groupId;
		}
	}

	public bool OwnedByMeOrMyClan
	{
		get
		{
			return OwnedByMyClan || OwnedByMe;
		}
	}

	public ulong GetAccumulatedComponentSize(RealmComponentType componentType)
	{
		// Sums the sizes of matching components; a null list gives 0.
		ulong total = 0;

		if (components != null)
		{
			foreach (RealmComponent component in components)
			{
				if (component.componentType == componentType)
				{
					total += component.size;
				}
			}
		}

		return total;
	}

	public string GetComponentsString()
	{
		string componentsString = string.Empty;

		if (components == null)
		{
			componentsString += "components is null";
		}
		else
		{
			componentsString += "components has " + components.Count + " components\n";

			foreach (RealmComponent component in components)
			{
				componentsString += component.componentType.ToString() + " " + component.componentId
					+ " " + component.level + " " + component.size + "\n";
			}
		}

		return componentsString;
	}
}

[Serializable]
public class RealmComponent
{
	public WorldModelType modelType;
	
	public RealmComponentType componentType;
	public int componentId;
	public int level;
	public ulong size;

	
	/// <summary>
	/// Each converter returns null when componentType is not its kind.
	/// </summary>
	public TroopItem AsTroopItem()
	{
		if (componentType == RealmComponentType.TROOP)
		{
			return new TroopItem(componentId, level, size);
		}
		return null;
	}

	public TroopItem AsInjuredTroopItem()
	{
		if (componentType == RealmComponentType.INJURED_TROOP)
		{
			return new TroopItem(componentId, level, size);
		}
		return null;
	}
	
	public HeroItem AsHeroItem()
	{
		if (componentType == RealmComponentType.DRAGON)
		{
			return new HeroItem(level, componentId);
		}
		return null;
	}
	
	public ResourceRowItem AsResourceItem()
	{
		if (componentType == RealmComponentType.RESOURCE)
		{
			return new ResourceRowItem((ResourceType)componentId, size);
		}
		return null;
	}

	//0-7: body type
	public const int DRAGON_BODY_MASK = 0;
	//8-15: horn type
	public const int DRAGON_HORNS_MASK = 8;
	//16-23: tail type
	public const int DRAGON_TAIL_MASK = 16;
	//24-31: dragon hue
	public const int DRAGON_HUE_MASK = 24;
}

/// <summary>
/// Pairs objectType (First) with objectId (Second); the (type, id) text from ToString is what
/// GetObjectKey(string) parses back.
/// </summary>
public class RealmKey : JALMELIO.Tuple<int, int>
{
    public RealmKey(int objectType, int objectId)
        : base(objectType, objectId)
    {
    }

	public int ObjectType
	{
		get
		{
			return First;
		}
	}

	public int ObjectId
	{
		get
		{
			return Second;
		}
	}

	public override string ToString()
	{
		return string.Format("({0}, {1})", First, Second);
	}
}
