/*
 * Wraps a notice whose details sit in a loosely typed data dictionary and exposes typed getters
 * for them. Numeric getters parse their key on the first read and cache the result in a backing
 * field. They use INIT_VALUE as the not-yet-read mark and NULL for a missing key. String getters
 * look their key up on every read. isAllyNotice and the casting getters branch on type.
 */
using System.Collections.Generic;

using JALMELIO.Extension;


public class Notice {
    /// <summary>
    /// Numeric getters return this when their key is absent, so a stored value of -1 can't be told
    /// apart from a missing one.
    /// </summary>
    public static int NULL = -1;
    /// <summary>
    /// Marks a backing field as not read yet. It differs from NULL, so a missing key is cached too
    /// and is not looked up again.
    /// </summary>
    private static int INIT_VALUE = -2;

    public int id;
    public NoticeType type;
    public Dictionary<string, object> data;
    public int timestamp;

    private long _deletionHandle = INIT_VALUE;
    public long deletionHandle {
        get {
            if(_deletionHandle == INIT_VALUE) {
                // The key is looked up only on the first read, and a null result caches NULL.
                // Otherwise Convert.ToInt64 parses the value, so a boxed int or the string "42"
                // becomes 42. If the conversion throws, the field keeps INIT_VALUE and the next
                // read tries again.
                var value = data.GetValueOrNull("deletion_handle");
                if(value != null) {
                    _deletionHandle = System.Convert.ToInt64(value);
                } else {
                    _deletionHandle = NULL;
                }
            }
            return _deletionHandle;
        }
    }

    private int _fromUserId = INIT_VALUE;
    public int fromUserId {
        get {
            if(_fromUserId == INIT_VALUE) {
                // Same lazy pattern as deletionHandle but parsed as int. Convert.ToInt32 throws
                // OverflowException for a value beyond int range, such as 3000000000, and the next
                // read retries.
                var value = data.GetValueOrNull("user_id");
                if(value != null) {
                    _fromUserId = System.Convert.ToInt32(value);
                } else {
                    _fromUserId = NULL;
                }
            }
            return _fromUserId;
        }
    }

    public string fromUsername {
        get {
            // Not cached, so each read looks the key up and casts it again. A value that isn't a
            // string throws InvalidCastException, while a null result passes the cast as null.
            return (string) data.GetValueOrDefault("username");
        }
    }

    public string message {
        get {
            return (string) data.GetValueOrDefault("message");
        }
    }

    private int _combatInstanceId = INIT_VALUE;
    public int combatInstanceId {
        get {
            if(_combatInstanceId == INIT_VALUE) {
                var value = data.GetValueOrNull("combat_instance_id");
                if(value != null) {
                    _combatInstanceId = System.Convert.ToInt32(value);
                } else {
                    _combatInstanceId = NULL;
                }
            }
            return _combatInstanceId;
        }
    }

    private int _scoutInstanceId = INIT_VALUE;
    public int scoutInstanceId {
        get {
            if(_scoutInstanceId == INIT_VALUE) {
                var value = data.GetValueOrNull("scout_instance_id");
                if(value != null) {
                    _scoutInstanceId = System.Convert.ToInt32(value);
                } else {
                    _scoutInstanceId = NULL;
                }
            }
            return _scoutInstanceId;
        }
    }

    private int _gatheringInstanceId = INIT_VALUE;
    public int gatheringInstanceId {
        get {
            if(_gatheringInstanceId == INIT_VALUE) {
                var value = data.GetValueOrNull("gathering_instance_id");
                if(value != null) {
                    _gatheringInstanceId = System.Convert.ToInt32(value);
                } else {
                    _gatheringInstanceId = NULL;
                }
            }
            return _gatheringInstanceId;
        }
    }

    /// <summary>
    /// Decided by type alone; data is not consulted.
    /// </summary>
    public bool isAllyNotice {
        get {
            return (type == NoticeType.ALLY_HIRE
                    || type == NoticeType.ALLY_SOLD
                    || type == NoticeType.ALLY_DROP
                    || type == NoticeType.ALLY_REFUND);
        }
    }

    /// <summary>
    /// The ally and owner id getters below follow the same int pattern and return NULL when their
    /// key is absent.
    /// </summary>
    private int _allyUserId = INIT_VALUE;
    public int allyUserId {
        get {
            if(_allyUserId == INIT_VALUE) {
                var value = data.GetValueOrNull("ally_user_id");
                if(value != null) {
                    _allyUserId = System.Convert.ToInt32(value);
                } else {
                    _allyUserId = NULL;
                }
            }
            return _allyUserId;
        }
    }

    public string allyUsername {
        get {
            return (string) data.GetValueOrDefault("ally_username");
        }
    }

    private int _allyAvatarType = INIT_VALUE;
    public int allyAvatarType {
        get {
            if(_allyAvatarType == INIT_VALUE) {
                var value = data.GetValueOrNull("ally_avatar_type");
                if(value != null) {
                    _allyAvatarType = System.Convert.ToInt32(value);
                } else {
                    _allyAvatarType = NULL;
                }
            }
            return _allyAvatarType;
        }
    }

    private int _allyAvatarId = INIT_VALUE;
    public int allyAvatarId {
        get {
            if(_allyAvatarId == INIT_VALUE) {
                var value = data.GetValueOrNull("ally_avatar_id");
                if(value != null) {
                    _allyAvatarId = System.Convert.ToInt32(value);
                } else {
                    _allyAvatarId = NULL;
                }
            }
            return _allyAvatarId;
        }
    }

    private int _ownerUserId = INIT_VALUE;
    public int ownerUserId {
        get {
            if(_ownerUserId == INIT_VALUE) {
                var value = data.GetValueOrNull("owner_user_id");
                if(value != null) {
                    _ownerUserId = System.Convert.ToInt32(value);
                } else {
                    _ownerUserId = NULL;
                }
            }
            return _ownerUserId;
        }
    }

    /// <summary>
    /// Like fromUsername, this is read through on every access with a string cast.
    /// </summary>
    public string ownerUsername {
        get {
            return (string) data.GetValueOrDefault("owner_username");
        }
    }

    private int _ownerAvatarType = INIT_VALUE;
    public int ownerAvatarType {
        get {
            if(_ownerAvatarType == INIT_VALUE) {
                var value = data.GetValueOrNull("owner_avatar_type");
                if(value != null) {
                    _ownerAvatarType = System.Convert.ToInt32(value);
                } else {
                    _ownerAvatarType = NULL;
                }
            }
            return _ownerAvatarType;
        }
    }

    private int _ownerAvatarId = INIT_VALUE;
    public int ownerAvatarId {
        get {
            if(_ownerAvatarId == INIT_VALUE) {
                var value = data.GetValueOrNull("owner_avatar_id");
                if(value != null) {
                    _ownerAvatarId = System.Convert.ToInt32(value);
                } else {
                    _ownerAvatarId = NULL;
                }
            }
            return _ownerAvatarId;
        }
    }

    /// <summary>
    /// The four money getters, cost, previousCost, refund and profit, parse as long, so they accept
    /// values beyond int range. They still return NULL for a missing key.
    /// </summary>
    private long _cost = INIT_VALUE;
    public long cost {
        get {
            if(_cost == INIT_VALUE) {
                var value = data.GetValueOrNull("cost");
                if(value != null) {
                    _cost = System.Convert.ToInt64(value);
                } else {
                    _cost = NULL;
                }
            }
            return _cost;
        }
    }

    private long _previousCost = INIT_VALUE;
    public long previousCost {
        get {
            if(_previousCost == INIT_VALUE) {
                var value = data.GetValueOrNull("previous_cost");
                if(value != null) {
                    _previousCost = System.Convert.ToInt64(value);
                } else {
                    _previousCost = NULL;
                }
            }
            return _previousCost;
        }
    }

    private long _refund = INIT_VALUE;
    public long refund {
        get {
            if(_refund == INIT_VALUE) {
                var value = data.GetValueOrNull("refund");
                if(value != null) {
                    _refund = System.Convert.ToInt64(value);
                } else {
                    _refund = NULL;
                }
            }
            return _refund;
        }
    }

    private long _profit = INIT_VALUE;
    public long profit {
        get {
            if(_profit == INIT_VALUE) {
                var value = data.GetValueOrNull("profit");
                if(value != null) {
                    _profit = System.Convert.ToInt64(value);
                } else {
                    _profit = NULL;
                }
            }
            return _profit;
        }
    }

    public bool isCastingSuccess {
        get {
            // The && short-circuits, so data["success"] is read only for CASTING_RESULT notices.
            // For those, a missing key throws KeyNotFoundException, and a value that isn't a boxed
            // bool throws InvalidCastException.
            return type == NoticeType.CASTING_RESULT && (bool) data["success"];
        }
    }

    public string castingMessage {
        get {
            // For casting results the value's ToString is used, so a non-string value still yields
            // text. A missing key throws KeyNotFoundException, and a null value throws
            // NullReferenceException.
            if(type != NoticeType.CASTING_RESULT) {
                return null;
            }
            return data["message"].ToString();
        }
    }
}
