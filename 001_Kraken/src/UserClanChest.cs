/*
 * Models clan chests a user has received. The shallow form is compared by chest id, receive date
 * and thanks username, and the full form adds rewards, expiry and collected state. IsLaterThan
 * orders two snapshots of the same instance by receive date and then by collected state.
 * UserClanChestComparer sorts unexpired chests first, then by receive date, chest id and instance
 * id.
 */
using System;
using System.Collections.Generic;
using Kraken;
using Newtonsoft.Json;

public class UserClanChestShallow {
	public int clanChestId;
	public int receiveDate;
	public string thanksUsername;
	public string message;

	/// <summary>
	/// The message field is left out, so two entries that differ only in message are equal.
	/// GetHashCode uses the same three fields to stay consistent with this.
	/// </summary>
	public override bool Equals(object obj) {
		if (obj == null || GetType() != obj.GetType())
			return false;
		var ucc = (UserClanChestShallow)obj;
		return clanChestId == ucc.clanChestId &&
			receiveDate == ucc.receiveDate &&
			thanksUsername == ucc.thanksUsername;
	}

	public override int GetHashCode() {
		var hash = 17;
		hash = hash * 23 + clanChestId;
		hash = hash * 23 + receiveDate;
		// A null username adds 0 to the hash.
		hash = hash * 23 + (thanksUsername != null ? thanksUsername.GetHashCode() : 0);
		return hash;
	}
}

public class UserClanChest : ICloneable {
	/// <summary>
	/// Excluded from JSON, so this flag exists only on the client and starts as true.
	/// </summary>
	[JsonIgnore]
	public bool active = true;

	public int instanceId;
	public int clanChestId;
	public int receiveDate;
	public string thanksUsername;
	public int? expiredDate;
	
	public bool collected;

	public List<Reward> rewards;

	public ClanChest ClanChest {
		get {
			return Singleton<TechTreeStore>.Instance.techTree.clanChests.GetValueOrDefault(clanChestId, false);
		}
	}

	#region ICloneable implementation
	public object Clone() {
		// A shallow copy, so the clone shares the same rewards list.
		return MemberwiseClone();
	}
	#endregion

	// to determine if current ucc is later than ucc based on receive time if instanceId equals
	public bool IsLaterThan(UserClanChest ucc) {
		// Mismatched instances log an error and return false instead of being compared.
		if (ucc != null && instanceId != ucc.instanceId) {
			UnityEngine.Debug.LogError("UserClanChest.IsLaterThan: InstanceId should be the same.");
			return false;
		}

		if (ucc == null)
			return true;

		if (receiveDate > ucc.receiveDate)
			return true;

		if (receiveDate < ucc.receiveDate)
			return false;

		// When receive dates are equal, a collected copy is later than an uncollected one, and any
		// other pair gives false.
		return collected && !ucc.collected;
	}
}

public class UserClanChestComparer : IComparer<UserClanChest> {
	int IComparer<UserClanChest>.Compare(UserClanChest x, UserClanChest y) {
		// A chest counts as expired once the whole seconds remaining drop below zero, so -0.5 s
		// truncates to 0 and is not yet expired. A null expiredDate never expires.
		var xExpired = x.expiredDate == null ? false : (int)Singleton<TimeSyncStore>.Instance.TimeRemained((int)x.expiredDate).TotalSeconds < 0;
		var yExpired = y.expiredDate == null ? false : (int)Singleton<TimeSyncStore>.Instance.TimeRemained((int)y.expiredDate).TotalSeconds < 0;

		// Expired chests sort after unexpired ones, whatever their dates.
		if (xExpired && !yExpired) {
			return 1;
		}

		if (!xExpired && yExpired) {
			return -1;
		}

		if (x.receiveDate > y.receiveDate) {
			return 1;
		}

		if (x.receiveDate < y.receiveDate) {
			return -1;
		}

		if (x.clanChestId > y.clanChestId) {
			return 1;
		}

		if (x.clanChestId < y.clanChestId) {
			return -1;
		}

		if (x.instanceId > y.instanceId) {
			return 1;
		}

		if (x.instanceId < y.instanceId) {
			return -1;
		}

		return 0;
	}
}
