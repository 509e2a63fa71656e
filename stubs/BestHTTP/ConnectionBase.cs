// Stand-in for BestHTTP's ConnectionBase; the connections themselves are System.Net.Http's here, so
// only the type that HTTPConnectionRecycledDelegate names is kept.
namespace BestHTTP
{
    internal abstract class ConnectionBase
    {
    }
}
