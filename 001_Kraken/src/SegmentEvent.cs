/// <summary>
/// Plain data records for a server segment event, naming the affected object and optionally its
/// original position and destination.
/// </summary>
public class SegmentEventData
{
	public int segmentId;
	public int objectType;
	public int objectId;

	public int? originalX;
	public int? originalY;
	public int? originalDestinationX;
	public int? originalDestinationY;
}

public class SegmentEvent
{
	public int id;
	public int type;
	public SegmentEventData data;
	public int timestamp;
}
