/*
 * Holds a PvE instance's hitpoints and optional rating, sent together with a world state.
 */
using Newtonsoft.Json;

public class PveInstance {
	public int pveId;
	public int instanceId;
	public long hitpoints;
	public int? rating;
}

public class SmallPvePacket {
	public PveInstance pveInstance;
	public WorldStatePacket worldState;
}
