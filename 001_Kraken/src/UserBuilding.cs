/*
 * Player building record that compares by unit id and level and reads its Building definition from
 * the tech tree.
 */
using System;
using UnityEngine;

using JALMELIO.Extension;
using Newtonsoft.Json;

[Serializable]
public class UserBuilding : IEquatable<UserBuilding> {
    public int levelRegenUnitId;
    public int level;

    /// <summary>
    /// JsonIgnore keeps this looked-up property out of JSON. The indexer throws
    /// KeyNotFoundException for an unknown levelRegenUnitId.
    /// </summary>
    [JsonIgnore]
    public Building Building {
        get {
            return Singleton<TechTreeStore>.Instance.techTree.buildings[levelRegenUnitId];
        }
        private set {
        }
    }

    public override bool Equals(object obj) {
        if(obj == null) {
            return false;
        } else {
            // An object that isn't a UserBuilding gives null from as, and Equals(null) returns
            // false.
            UserBuilding other = obj as UserBuilding;
            return Equals(other);
        }
    }

    public bool Equals(UserBuilding other) {
        if(other == null) {
            return false;
        } else {
            return (levelRegenUnitId == other.levelRegenUnitId &&
                    level == other.level);
        }
    }
}
