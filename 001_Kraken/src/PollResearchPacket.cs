/*
 * Maps integer keys to UserRequirement entries, one per key.
 */
using System.Collections.Generic;

public class PollResearchPacket
{
    public Dictionary<int, UserRequirement> userRequirements;
}
