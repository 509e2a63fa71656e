/*
 * Player PvE record for a land slot, equal when landId and landPveIndex match. Its LandPve
 * definition is fetched lazily from the tech tree.
 */
using System;

using Newtonsoft.Json;


[Serializable]
public class UserLandPve : IEquatable<UserLandPve> {
    public int landId;
    public int landPveIndex;

    /// <summary>
    /// Cache filled by the LandPve getter; NonSerialized keeps it out of serialized data.
    /// </summary>
    [NonSerialized]
    private LandPve _landPve;

    public override bool Equals(object obj) {
        if(obj == null) {
            return false;
        }

        var other = obj as UserLandPve;
        return Equals(other);
    }

    public bool Equals(UserLandPve other) {
        if(other == null) {
            return false;
        }

        return (landId == other.landId &&
                landPveIndex == other.landPveIndex);
    }

    public LandPve LandPve {
        get {
            // Cached after the first non-null lookup. A null result is looked up again on the next
            // read.
            if(_landPve == null) {
                _landPve = Singleton<TechTreeStore>.Instance.GetLandPveByLandId(landId, landPveIndex);
            }
            return _landPve;
        }
        private set {
            _landPve = value;
        }
    }
}
