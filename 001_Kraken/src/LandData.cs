/*
 * Types for land plots. UserLandState is a per-land record with optional building and PvE data
 * plus a row version. Plot and LandUpdate group building, construction, exploration, drops, PvE
 * and combat, and Land combines them under a land id. Land.DeepCopy builds a new Land from
 * another, and IsIdenticalTo compares two lands field by field.
 */
using System.Collections.Generic;
using JALMELIO.Extension;


public class UserLandState {
    public int landId;
    public LandState state;
    public int? landPveIndex;
    public long? landPveHealth;
    public int? buildingId;
    public int? buildingLevel;
    public long rowVersion;
}

public class Plot {
    public UserBuilding userBuilding;
    public Construction construction;
    public Exploration exploration;
    public List<Reward> drops;
}

public class LandUpdate {
    public Plot plot;
    public UserLandPve landPve;
    public CityCombat landCombat;
}

public class Land {
    public int landId;
    public UserBuilding userBuilding;
    public Construction construction;
    public Exploration exploration;
    public List<Reward> drops;
    public UserLandPve landPve;
    public CityCombat landCombat;
    public bool unexplored;

    public Land(int landId, UserBuilding userBuilding, Construction construction, Exploration exploration, List<Reward> drops, UserLandPve landPve, CityCombat landCombat, bool unexplored) {
        this.landId = landId;
        this.userBuilding = userBuilding;
        this.construction = construction;
        this.exploration = exploration;
        this.drops = drops;
        this.landPve = landPve;
        this.landCombat = landCombat;
        this.unexplored = unexplored;
    } 



    /// <summary>
    /// Only the drops list is rebuilt, and a null drops list stays null. The Reward items in it are
    /// shared with the source, and every other field is passed through as it is.
    /// </summary>
    public static Land DeepCopy(Land other) {
        List<Reward> rewards = null;
        if(other.drops != null) {
            rewards = new List<Reward>(other.drops);
        }
        return new Land(other.landId, other.userBuilding, other.construction, other.exploration, rewards, other.landPve, other.landCombat, other.unexplored);
    }

    public bool IsIdenticalTo(Land other) {
        if (other == null) {
            return false;
        } else {
            // The static object.Equals used here returns true when both sides are null and false
            // when only one is; otherwise it calls the left side's Equals. Through their
            // overrides, UserBuilding and UserLandPve therefore compare by value.
            return landId == other.landId &&
                   Equals(userBuilding, other.userBuilding) &&
                   Equals(construction, other.construction) &&
                   Equals(exploration, other.exploration) &&
                   drops.ScrambledEquals(other.drops) &&
                   Equals(landPve, other.landPve) &&
                   Equals(landCombat, other.landCombat) &&
                   unexplored == other.unexplored;
        }
    }
}
