/// <summary>
/// Failure callback that receives the typed data and a message string.
/// </summary>
public delegate void RemoteFailureCallback<T>(T data, string message);
