/*
 * Callback signature that receives a connection when it is reported as recycled.
 */
namespace BestHTTP
{
	internal delegate void HTTPConnectionRecycledDelegate(ConnectionBase conn);
}
