/*
 * Wraps a list of User records in its own object.
 */
using System.Collections.Generic;
using UnityEngine;

public class UsersPacket
{
    public List<User> users;
}
