/// <summary>
/// Success callback that receives the typed data.
/// </summary>
public delegate void RemoteSuccessCallback<T>(T data);
