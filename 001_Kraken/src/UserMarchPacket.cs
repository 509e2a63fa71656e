/// <summary>
/// Pairs a world state with a requested march type and id. RequestMarch returns the first march in
/// the world state with that type and object id, or null if none matches.
/// </summary>
public class UserMarchPacket {
    public WorldStatePacket worldState;
    public MarchType requestMarchType;
    public int requestMarchId;
    public March RequestMarch {
        get {
            March r = null;
            foreach (var m in worldState.marches.Values) {
                if (m.marchType == requestMarchType && m.objectId == requestMarchId) {
                    r = m;
                    break;
                }
            }
            return r;
        }
    }
}
