/*
 * Reports whether the running device's model appears in a configured list.
 */
using System.Collections.Generic;
using JALMELIO.Utility;
using UnityEngine;

public class KrakenDeviceSettings : MonoBehaviour
{
    public List<string> problemDeviceModels;

    private HashSet<string> problemDeviceModelSet;

    public bool IsProblemDevice
    {
        get
        {
            InitProblemDeviceModelSet();
            return problemDeviceModelSet.Contains(SystemInfo.deviceModel);
        }
    }

    private void InitProblemDeviceModelSet()
    {
        if (problemDeviceModelSet == null)
        {
            // Built once on first use, so later edits to problemDeviceModels are ignored; matching
            // is exact and case-sensitive.
            problemDeviceModelSet = new HashSet<string>(problemDeviceModels);
        }
    }
}
