// Stand-in for BestHTTP's ServerSentEvents.Message: only the type the first commit's delegates name.
namespace BestHTTP.ServerSentEvents
{
    public sealed class Message
    {
    }
}
