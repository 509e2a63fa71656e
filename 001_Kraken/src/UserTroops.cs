/*
 * Troop amounts and injured amounts keyed by int, plus a version number.
 */
using System.Collections.Generic;

public class UserTroops {
    public Dictionary<int, ulong> amount;
    public Dictionary<int, ulong> injuredAmount;
    public ulong version;
}
