/*
 * Maps integer keys to lists of GameUser entries, one list per key.
 */
using System.Collections.Generic;

public class LinkSelectionPacket
{
	public Dictionary<int, List<GameUser>> linkSelections;
}
