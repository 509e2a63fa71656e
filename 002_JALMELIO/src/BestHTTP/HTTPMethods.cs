/*
 * Lists the HTTP verbs, stored as a byte and numbered from Get (0) to Merge (6).
 */
namespace BestHTTP
{
	public enum HTTPMethods : byte
	{
		Get,
		Head,
		Post,
		Put,
		Delete,
		Patch,
		Merge,
	}
}
