/*
 * Cost, prerequisite and drop data for one land: four resources, points and time, stored as long.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class LandDetail {
    public int land_id;
    public bool active = true;
    public long costRes1;
    public long costRes2;
    public long costRes3;
    public long costRes4;
    public long costPoints;
    public long costTime;
    public PrerequisiteSet prerequisites;
    public List<Reward> drops;
}
