// Stand-in for BestHTTP's ServerSentEvents.Message: only the type the delegates of 002_JALMELIO/src/BestHTTP/ServerSentEvents name.
namespace BestHTTP.ServerSentEvents
{
    public sealed class Message
    {
    }
}
