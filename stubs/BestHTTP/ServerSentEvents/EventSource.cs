// Stand-in for BestHTTP's ServerSentEvents.EventSource: only the type the first commit's delegates name.
namespace BestHTTP.ServerSentEvents
{
    public sealed class EventSource
    {
    }
}
