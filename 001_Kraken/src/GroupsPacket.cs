/*
 * Wraps a list of Group records in its own object.
 */
using System.Collections.Generic;
using UnityEngine;

public class GroupsPacket
{
    public List<Group> groups;
}
