/// <summary>
/// Generic wrapper exposing one public response field of type T.
/// </summary>
public class ResponsePacket<T>
{
    public T response;
}
